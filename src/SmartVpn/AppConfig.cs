/*
 * The program's settings: one JSON file, settings.json, beside the program. Load gives the
 * defaults when there is no file; Save writes the whole object back.
 */
using System.IO;
using System.Text.Json;

namespace SmartVpn;

public sealed class AppConfig
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "settings.json");

    /// <summary>نسخه‌ی نماینده؛ با ثابت ساخت RESELLER روشن می‌شود.</summary>
#if RESELLER
    public static bool IsReseller => true;
#else
    public static bool IsReseller => false;
#endif

    /// <summary>The portal's base URL; empty until it is set.</summary>
    public string PanelUrl { get; set; } = "";

    public string? CustomerUsername { get; set; }
    public string? CustomerPassword { get; set; }
    public string? CustomerAccessToken { get; set; }
    public string? CustomerRefreshToken { get; set; }
    public DateTime? CustomerTokenExpiresAt { get; set; }
    public string? CustomerDeviceId { get; set; }
    public string? CustomerLoginMode { get; set; }
    public string? CustomerPackageName { get; set; }
    public string? CustomerRemainingTime { get; set; }
    public string? CustomerRemainingTraffic { get; set; }
    public string? CustomerStatus { get; set; }

    public List<ConnectionEntry> Connections { get; set; } = [];

    public List<string> SplitTunnelList { get; set; } = [];
    /// <summary>off, deny or allow (SplitRules).</summary>
    public string? SplitTunnelMode { get; set; } = "off";
    public List<string> SplitBypassList { get; set; } = [];

    public static AppConfig Load() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath), Json) ?? new AppConfig()
        : new AppConfig();

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
}

/// <summary>One server connection; Source "portal" marks the ones the account sync wrote.</summary>
public sealed class ConnectionEntry
{
    public string? Source { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Host { get; set; } = "";
    public string? Username { get; set; }
    public string? Password { get; set; }
    /// <summary>The WireGuard .conf text for Type "wireguard".</summary>
    public string? Conf { get; set; }
}
