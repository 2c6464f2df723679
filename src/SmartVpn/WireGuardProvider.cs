using System.Text.RegularExpressions;

namespace SmartVpn;

public static class WireGuardProvider
{
    /// <summary>Host and optional port of the conf's Endpoint: "vpn.example.com:51820",
    /// "[2001:db8::1]:51820", or a host alone. Without an Endpoint the host is empty.</summary>
    public static (string Host, int? Port) ParseEndpoint(string conf)
    {
        var m = Regex.Match(conf ?? "", @"^\s*Endpoint\s*=\s*(.*?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        var value = m.Groups[1].Value;
        var hp = Regex.Match(value, @"^\[(.+)\](?::(\d+))?$");
        if (!hp.Success) hp = Regex.Match(value, @"^([^:\[\]]+)(?::(\d+))?$");
        // A bare IPv6 address has colons but no port.
        if (!hp.Success) return (value, null);
        return (hp.Groups[1].Value, int.TryParse(hp.Groups[2].Value, out var port) ? port : null);
    }
}
