/*
 * Turns a WireGuard .conf text into a sing-box JSON configuration, writes it to a uniquely named
 * temp file and runs sing-box on it with both output streams redirected. BuildConfig parses the
 * conf with ParseConf, adds the split-tunnel rules from SplitRules and the stats section, and
 * ConnectAsync then polls for the TUN adapter while OnLine flags fatal log lines through the
 * shared _sawError field. DisconnectAsync kills the process tree, deletes the temp config and
 * stops stats, and it is also the cleanup path when a connect attempt fails. LocalIp is reset at
 * the start of each connect and filled in only after it succeeds.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SmartVpn;

/// WireGuard provider via sing-box's native WireGuard endpoint (plain
/// WireGuard with ChaCha20-Poly1305, NOT AmneziaWG, which sing-box can't speak).
/// Spawns sing-box in TUN mode and watches its log for fatal errors;
/// always cleaned up on disconnect.
public sealed class SingBoxWireGuardProvider : IConnectionProvider
{
    /// <summary>
    /// Used both as the sing-box TUN interface_name and by TunUp to find the adapter, so the two
    /// always agree.
    /// </summary>
    private const string TunName = "nfv-wg";
    private const string TunAddress = "172.19.0.1/30";

    public string Type => "wireguard";
    public string Kind => "vpn";
    /// <summary>
    /// Availability depends only on finding the executable, which is the same lookup ConnectAsync
    /// uses.
    /// </summary>
    public bool IsEnabled => OpenConnectProvider.FindExe() != null;
    public bool AuthFailed => false;
    public string? LocalIp { get; private set; }
    public static event Action<string>? Log;

    private readonly string _conf;
    private Process? _proc;
    private string? _configPath;
    private bool _sawError;

    /// <summary>
    /// A null conf becomes an empty string, so ParseConf returns two empty sections instead of
    /// throwing.
    /// </summary>
    public SingBoxWireGuardProvider(string confContent) => _conf = confContent ?? "";

    public Task<bool> ProbeAsync(string host, CancellationToken ct) => Task.FromResult(IsEnabled);

    /// Parse the .conf into Interface / Peer K=V dictionaries (conf may carry
    /// Amnezia fields Jc/S1/H*, which are ignored here since sing-box's pure-WG
    /// endpoint can't use them).
    private static Dictionary<string, Dictionary<string, string>> ParseConf(string conf)
    {
        // Both sections exist up front, so callers can index sec["Interface"] and sec["Peer"] even
        // when the conf lacks those headers.
        var sec = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Interface"] = new(StringComparer.OrdinalIgnoreCase),
            ["Peer"] = new(StringComparer.OrdinalIgnoreCase),
        };
        string? cur = null;
        foreach (var raw in conf.Split('\n'))
        {
            var l = raw.Trim();
            // A repeated header such as a second [Peer] selects the same dictionary again, so its
            // keys overwrite the earlier ones.
            if (l.StartsWith('[') && l.EndsWith(']')) { cur = l[1..^1]; continue; }
            // Lines before any header, lines inside unknown sections and '#' comments are skipped.
            if (cur == null || !sec.ContainsKey(cur) || l.StartsWith('#')) continue;
            var eq = l.IndexOf('=');
            // The split is at the first '=' only, so base64 values keep their padding: "PublicKey
            // = abc=" stores key "PublicKey" with value "abc=". eq > 0 rejects lines with an empty
            // key.
            if (eq > 0) sec[cur][l[..eq].Trim()] = l[(eq + 1)..].Trim();
        }
        return sec;
    }

    private static JsonArray Csv(string? s) => new(
        (s ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                 .Select(x => (JsonNode)x).ToArray());

    private string BuildConfig()
    {
        var sec = ParseConf(_conf);
        var iface = sec["Interface"];
        var peer = sec["Peer"];
        var (host, port) = WireGuardProvider.ParseEndpoint(_conf);
        // A missing or non-numeric MTU falls back to 1420, and the same value is used for both the
        // TUN inbound and the WireGuard endpoint.
        var mtu = int.TryParse(iface.GetValueOrDefault("MTU"), out var m) ? m : 1420;

        // The peer gets port 51820 when the endpoint has none and a keepalive of 25 when
        // PersistentKeepalive is missing or not a number; all traffic is allowed through the peer.
        var peerJ = new JsonObject
        {
            ["address"] = host, ["port"] = port ?? 51820,
            ["public_key"] = peer.GetValueOrDefault("PublicKey", ""),
            ["allowed_ips"] = new JsonArray("0.0.0.0/0", "::/0"),
            ["persistent_keepalive_interval"] =
                int.TryParse(peer.GetValueOrDefault("PersistentKeepalive"), out var ka) ? ka : 25,
        };
        // The pre-shared key is added only when present and non-empty.
        if (peer.TryGetValue("PresharedKey", out var psk) && psk.Length > 0)
            peerJ["pre_shared_key"] = psk;

        // App split-tunneling rules.
        var cfg = AppConfig.Load();
        var mode = SplitRules.Mode(cfg);
        // Order matters because rules are tried in sequence: sniffing first so later domain rules
        // can see hostnames, then DNS hijack, then private addresses direct, and only after these
        // the split rules.
        var rules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" },
        };
        // "wg" is the endpoint tag, so Build returns either "wg" or "direct" as finalOut, and
        // needsProcess switches on process lookup in the route.
        var splitRules = SplitRules.Build(cfg, "wg", out var finalOut, out var needsProcess);
        foreach (var r in splitRules)
            rules.Add(r);

        var json = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = false },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray
                {
                    new JsonObject { ["tag"] = "dns-remote", ["type"] = "udp", ["server"] = "1.1.1.1", ["detour"] = "wg" },
                    new JsonObject { ["tag"] = "dns-local", ["type"] = "local" },
                },
                ["final"] = "dns-remote",
            },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = TunName,
                    ["address"] = new JsonArray(TunAddress), ["mtu"] = mtu,
                    ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "system",
                    ["route_exclude_address"] = new JsonArray("192.168.137.0/24"),
                },
            },
            ["endpoints"] = new JsonArray
            {
                new JsonObject
                {
                    // The tag "wg" must match the DNS detour and the vpnOutbound passed to
                    // SplitRules.Build.
                    ["type"] = "wireguard", ["tag"] = "wg", ["mtu"] = mtu,
                    ["address"] = Csv(iface.GetValueOrDefault("Address")),
                    ["private_key"] = iface.GetValueOrDefault("PrivateKey", ""),
                    ["peers"] = new JsonArray(peerJ),
                },
            },
            ["outbounds"] = new JsonArray { new JsonObject { ["type"] = "direct", ["tag"] = "direct" } },
            ["route"] = new JsonObject
            {
                ["auto_detect_interface"] = true,
                ["find_process"] = needsProcess,
                ["default_domain_resolver"] = "dns-local",
                ["final"] = finalOut,
                ["rules"] = rules,
            },
        };

        // Bypass is parsed again here only to count entries for the log line.
        var bypass = SplitRules.Bypass(cfg);
        Log?.Invoke($"[wg/sing-box] {host}:{port} mtu {mtu}, split {mode}, bypass {bypass.Domains.Count + bypass.Cidr.Count} site/IP(s)");
        SingBoxStats.AddTo(json);
        return json.ToJsonString();
    }

    // ---- connect ------------------------------------------------------------

    public async Task<bool> ConnectAsync(string host, CancellationToken ct)
    {
        LocalIp = null;
        _sawError = false;
        var exe = OpenConnectProvider.FindExe();
        if (exe == null) { Log?.Invoke("[wg/sing-box] sing-box.exe not found"); return false; }

        // A fresh GUID name per connect keeps the files of separate connects apart; the path is
        // kept so DeleteConfig can remove it.
        _configPath = Path.Combine(Path.GetTempPath(), $"nfv-wg-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(_configPath, BuildConfig(), ct);

        // The config path is quoted so a temp folder with spaces still parses as one argument.
        var psi = new ProcessStartInfo(exe, $"run -c \"{_configPath}\" --disable-color")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        try
        {
            // Both stdout and stderr feed OnLine, so fatal messages on either stream set
            // _sawError.
            _proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            _proc.OutputDataReceived += (_, e) => OnLine(e.Data);
            _proc.ErrorDataReceived += (_, e) => OnLine(e.Data);
            _proc.Start();
            KillOnCloseJob.Add(_proc);
            // Asynchronous reading can only begin after Start; without it the redirected pipes
            // would not be drained.
            _proc.BeginOutputReadLine();
            _proc.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            Log?.Invoke("[wg/sing-box] start failed: " + ex.Message);
            // The config file is removed here because no process owns it yet.
            DeleteConfig(); return false;
        }

        // Wait up to 3s for the TUN interface to come up (or the process/log
        // shows a fatal error).
        try
        {
            var sw = Stopwatch.StartNew();
            // The wait ends after 3 s, when the process exits, or when a fatal line was seen; if
            // the adapter never shows up but none of these happen, the connect still counts as a
            // success.
            while (sw.ElapsedMilliseconds < 3000 && _proc is { HasExited: false } && !_sawError)
            {
                // Once the adapter is up, a further 500 ms pass before the check below.
                if (TunUp()) { await Task.Delay(500, ct); break; }
                await Task.Delay(150, ct);
            }
        }
        catch (OperationCanceledException) { }
        // Cancellation raised by Task.Delay is swallowed above and handled here; cleanup runs with
        // CancellationToken.None so it cannot itself be cancelled.
        if (ct.IsCancellationRequested || _proc is not { HasExited: false } || _sawError)
        {
            Log?.Invoke("[wg/sing-box] failed to start the tunnel");
            await DisconnectAsync(CancellationToken.None);
            return false;
        }
        LocalIp = InterfaceIp();
        return true;
    }

    private static bool TunUp()
    {
        try
        {
            // Enumeration errors are treated as "not up" so the wait loop just keeps polling.
            return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.Name.Equals(TunName, StringComparison.OrdinalIgnoreCase)
                && n.OperationalStatus == OperationalStatus.Up);
        }
        catch { return false; }
    }

    private string? InterfaceIp()
    {
        var iface = ParseConf(_conf)["Interface"].GetValueOrDefault("Address");
        return iface?.Split(',')[0].Split('/')[0].Trim();
    }

    private void OnLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        Log?.Invoke("[wg/sing-box] " + line);
        var l = line.ToLowerInvariant();
        // Runs on the stream reader threads; the match is case-insensitive, and the flag is read
        // only by the wait loop in ConnectAsync.
        if (l.Contains("fatal") || l.Contains("start service")) _sawError = true;
    }

    public Task DisconnectAsync(CancellationToken ct)
    {
        try
        {
            // Kills the whole process tree and waits up to 3 s; any exception is ignored.
            if (_proc is { HasExited: false }) { _proc.Kill(entireProcessTree: true); _proc.WaitForExit(3000); }
        }
        catch { } finally { _proc?.Dispose(); _proc = null; DeleteConfig(); SingBoxStats.Stop(); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Alive means only that the sing-box process has not exited.
    /// </summary>
    public Task<bool> IsAliveAsync(CancellationToken ct) => Task.FromResult(_proc is { HasExited: false });

    private void DeleteConfig()
    {
        try { if (_configPath != null && File.Exists(_configPath)) File.Delete(_configPath); }
        catch { }
        // The path is cleared even if deletion failed, so a later call does not retry the old
        // file.
        _configPath = null;
    }
}
