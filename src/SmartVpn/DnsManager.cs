/*
 * Pins the VPN tunnel adapter's IPv4 DNS to the account's servers and later puts those adapters
 * back on automatic DNS. ApplyToTunnelAsync finds the adapter, first by the tunnel's own IPv4 and
 * otherwise by driver names in its description. It then sets the servers through
 * SetInterfaceDnsSettings, falling back to NetConfig's registry writer, records the adapter in
 * _touched and flushes the resolver cache. RevertAsync walks that shared list, clears each
 * adapter's name servers and empties the list. A revert therefore only affects adapters applied
 * since the previous revert.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SmartVpn;

/// <summary>
/// Pins the tunnel adapter's IPv4 DNS to the account's configured servers and
/// puts every adapter it touched back on automatic DNS when asked to revert.
/// </summary>
public static class DnsManager
{
    /// <summary>(interface GUID, friendly name) touched in this session, so stop
    /// can restore exactly these.</summary>
    private static readonly List<(string Id, string Name)> _touched = [];

    /// <summary>
    /// Receives the "[dns]" progress lines and is also handed to the registry fallback so its
    /// messages reach the same listeners.
    /// </summary>
    public static event Action<string>? Log;

    /// <summary>
    /// Sequential layout must match the native struct field for field, and CharSet.Unicode makes
    /// the string fields marshal as wide strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DNS_INTERFACE_SETTINGS
    {
        public uint    Version;
        public ulong   Flags;              // 0x2 = name servers
        public string? Domain;
        public string? NameServer;         // comma-separated
        public string? SearchList;
        public uint    RegistrationEnabled;
        public uint    RegisterAdapterName;
        public uint    EnableLLMNR;
        public uint    QueryAdapterName;
        public string? ProfileNameServer;
    }

    /// <summary>
    /// SetNameServers treats a return value of 0 as success and any other value as failure.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    private static extern uint SetInterfaceDnsSettings(Guid Interface, ref DNS_INTERFACE_SETTINGS Settings);

    [DllImport("dnsapi.dll")]
    private static extern bool DnsFlushResolverCache();

    /// <param name="tunnelLocalIp">the adapter's own IPv4, when known</param>
    public static async Task ApplyToTunnelAsync(string? tunnelLocalIp, string? primary, string? secondary)
    {
        // Without a primary server nothing changes, and the adapter is not recorded for revert.
        if (string.IsNullOrWhiteSpace(primary)) return;

        var nic = FindTunnelInterface(tunnelLocalIp);
        if (nic is null) { Log?.Invoke("[dns] tunnel interface not found — skipped"); return; }

        var servers = string.IsNullOrWhiteSpace(secondary) ? primary : primary + "," + secondary;

        // API first, the registry if the API refuses this build of Windows.
        if (!SetNameServers(nic.Id, servers))
            NetConfig.SetDnsServersInRegistry(nic.Id, servers, Log);

        // Deduplicated by interface id, so reapplying on reconnect leaves one entry and one
        // restore per adapter.
        if (!_touched.Any(t => t.Id == nic.Id))
            _touched.Add((nic.Id, nic.Name));
        Log?.Invoke($"[dns] {servers.Replace(",", ", ")} applied on '{nic.Name}'");

        // Flushes after the change so answers resolved through the old servers are not reused.
        try { DnsFlushResolverCache(); } catch { /* best effort */ }
    }

    /// <summary>Clears the resolver cache so answers cached through an earlier
    /// tunnel are not served any longer. Safe at any time.</summary>
    public static void FlushCache()
    {
        try { DnsFlushResolverCache(); } catch { /* best effort */ }
    }

    /// <summary>Put every touched adapter back on automatic DNS.</summary>
    public static async Task RevertAsync()
    {
        // Iterates a snapshot copy of the list.
        foreach (var (id, name) in _touched.ToList())
        {
            try
            {
                // An empty server string with the name-server flag returns the adapter to
                // automatic DNS.
                if (!SetNameServers(id, ""))
                    NetConfig.SetDnsServersInRegistry(id, "", Log);
                Log?.Invoke($"[dns] restored automatic DNS on '{name}'");
            }
            catch { /* adapter gone */ }
        }
        // Cleared even when an adapter threw, so a vanished adapter is not retried on a later
        // revert.
        _touched.Clear();
    }

    private static NetworkInterface? FindTunnelInterface(string? tunnelLocalIp)
    {
        var all = NetworkInterface.GetAllNetworkInterfaces();

        if (!string.IsNullOrWhiteSpace(tunnelLocalIp))
        {
            // Matches on the exact IPv4 string; an adapter that throws while being read counts as
            // no match through Safe.
            var byIp = all.FirstOrDefault(n => Safe(() =>
                n.GetIPProperties().UnicastAddresses
                 .Any(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                           && a.Address.ToString() == tunnelLocalIp)));
            if (byIp is not null) return byIp;
        }

        // fall back on the driver's own fingerprints, highest index first. Safe():
        // an adapter can vanish between enumerating and reading it (VPN up/down).
        return all
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && Regex.IsMatch(n.Description, @"WAN Miniport|TAP|Wintun|OpenVPN|DCO"))
            .OrderByDescending(n => Safe(() => n.GetIPProperties().GetIPv4Properties()?.Index ?? 0))
            .FirstOrDefault();
    }

    /// <summary>
    /// On NetworkInformationException this returns default, so the match test yields false and the
    /// sort key yields 0 instead of aborting the search.
    /// </summary>
    private static T Safe<T>(Func<T> read)
    {
        try { return read(); }
        catch (NetworkInformationException) { return default!; }
    }

    /// <summary>
    /// Returns true only when the native call reports 0. A missing entry point or DLL, or an id
    /// that is not a GUID, returns false so the caller falls back to the registry.
    /// </summary>
    private static bool SetNameServers(string interfaceId, string servers)
    {
        try
        {
            var settings = new DNS_INTERFACE_SETTINGS
            {
                Version    = 1,
                Flags      = 0x2,     // DNS_SETTING_NAMESERVER
                NameServer = servers, // "" with flags=0x2 reverts to automatic
            };
            return SetInterfaceDnsSettings(Guid.Parse(interfaceId), ref settings) == 0;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException or FormatException)
        {
            return false; // -> registry fallback
        }
    }
}
