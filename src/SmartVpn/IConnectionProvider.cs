namespace SmartVpn;

/// <summary>One way of bringing the VPN up, driven by the main window.</summary>
public interface IConnectionProvider
{
    /// <summary>The connection type it serves, e.g. "wireguard".</summary>
    string Type { get; }
    string Kind { get; }
    /// <summary>False when what it needs (an executable) is missing.</summary>
    bool IsEnabled { get; }
    bool AuthFailed { get; }
    /// <summary>The tunnel's own IPv4 once connected.</summary>
    string? LocalIp { get; }
    Task<bool> ProbeAsync(string host, CancellationToken ct);
    Task<bool> ConnectAsync(string host, CancellationToken ct);
    Task DisconnectAsync(CancellationToken ct);
    Task<bool> IsAliveAsync(CancellationToken ct);
}
