/*
 * Runs SingBoxWireGuardProvider against the sing-box program placed beside the tests, then reads
 * back the JSON config it wrote to the temp folder to check keys, peer defaults and split-tunnel
 * rules. It also checks DnsManager's apply and revert log lines and the EAP credential call. The
 * constructor saves a split-tunnel AppConfig that the provider reads when it builds routes.
 * Dispose deletes that file and unhooks the log, so each test starts from the same settings.
 */
using System.Text.Json.Nodes;

namespace SmartVpn.Tests;

/// <summary>WireGuard through sing-box (the stand-in beside the tests), DNS pinning and EAP.</summary>
public sealed class ConnectTests : IDisposable
{
    /// <summary>
    /// The Endpoint has no port, so the default port path is taken.
    /// </summary>
    private const string Conf = "[Interface]\nPrivateKey = cHJpdg==\nAddress = 10.66.0.2/32, fd00::2/128\nMTU = 1380\n\n" +
                                "[Peer]\nPublicKey = cHVi\nPresharedKey = cHNr\nEndpoint = [2001:db8::10]\n";
    private readonly List<string> _log = [];

    public ConnectTests()
    {
        SingBoxWireGuardProvider.Log += _log.Add;
        new AppConfig
        {
            // Deny mode with one app, one folder and one URL. The connect test expects the URL
            // reduced to its host and the app name lowercased.
            SplitTunnelMode = "deny", SplitTunnelList = ["Steam.exe", @"dir:D:\Games\"],
            SplitBypassList = ["https://bank.example.ir/login"],
        }.Save();
    }

    public void Dispose()
    {
        SingBoxWireGuardProvider.Log -= _log.Add;
        File.Delete(AppConfig.FilePath);
    }

    [Fact]
    public async Task ConnectRunsSingBoxOnTheBuiltConfigAndDisconnectCleansUp()
    {
        // Earlier config files are listed first, so the new file is found by difference even when
        // old runs left files behind.
        var before = Directory.GetFiles(Path.GetTempPath(), "nfv-wg-*.json");
        IConnectionProvider provider = new SingBoxWireGuardProvider(Conf);
        Assert.True(await provider.ConnectAsync("ignored", default));
        Assert.True(await provider.IsAliveAsync(default));
        // This is the first Address, without its prefix length.
        Assert.Equal("10.66.0.2", provider.LocalIp);

        var path = Assert.Single(Directory.GetFiles(Path.GetTempPath(), "nfv-wg-*.json").Except(before));
        var cfg = JsonNode.Parse(File.ReadAllText(path))!;
        var wg = cfg["endpoints"]![0]!;
        var peer = wg["peers"]![0]!;
        // The two comma-separated addresses become separate array entries, without the space after
        // the comma.
        Assert.Equal(("cHJpdg==", 1380, "10.66.0.2/32,fd00::2/128"), ((string?)wg["private_key"], (int)wg["mtu"]!, string.Join(",", wg["address"]!.AsArray())));
        // Endpoint without a port: 51820; no keepalive: 25.
        Assert.Equal(("2001:db8::10", 51820, 25, "cHNr"), ((string?)peer["address"], (int)peer["port"]!, (int)peer["persistent_keepalive_interval"]!, (string?)peer["pre_shared_key"]));
        var route = cfg["route"]!;
        // Deny mode keeps the tunnel as the final route but turns on process lookup, so listed
        // apps can go direct.
        Assert.Equal(("wg", true), ((string?)route["final"], (bool)route["find_process"]!));
        var rules = route["rules"]!.AsArray().Select(r => r!.ToJsonString()).ToList();
        // Sniffing leads the rule list, ahead of the domain rule that matches on a sniffed host
        // name.
        Assert.Equal("{\"action\":\"sniff\"}", rules[0]);
        Assert.Contains("{\"domain_suffix\":[\"bank.example.ir\"],\"outbound\":\"direct\"}", rules);
        Assert.Contains("{\"process_name\":[\"steam.exe\"],\"outbound\":\"direct\"}", rules);
        Assert.NotNull(cfg["experimental"]?["clash_api"]?["external_controller"]);
        Assert.Contains(_log, l => l.Contains("split deny, bypass 1 site/IP(s)"));

        await provider.DisconnectAsync(default);
        Assert.False(await provider.IsAliveAsync(default));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task FatalLineFromSingBoxFailsTheConnect()
    {
        // There is no PrivateKey here, so sing-box prints a FATAL line about the missing key and
        // exits 1.
        var provider = new SingBoxWireGuardProvider("[Interface]\nAddress = 10.0.0.2/32\n[Peer]\nEndpoint = vpn.example.net:443\n");
        Assert.False(await provider.ConnectAsync("vpn.example.net", default));
        Assert.Contains(_log, l => l.Contains("FATAL") && l.Contains("private key"));
        // LocalIp stays unset on failure, even though an Address is given.
        Assert.Null(provider.LocalIp);
        Assert.False(await provider.IsAliveAsync(default));
    }

    [Fact]
    public async Task DnsIsPinnedOnTheTunnelAndReverted()
    {
        var log = new List<string>();
        DnsManager.Log += log.Add;
        try
        {
            // With no DNS server given, nothing is applied and nothing is logged.
            await DnsManager.ApplyToTunnelAsync("127.0.0.1", null, "10.0.0.2");
            Assert.Empty(log);
            // Here the native call is missing, so the registry fallback runs and logs its failure.
            await DnsManager.ApplyToTunnelAsync("127.0.0.1", "10.0.0.1", "10.0.0.2");
            await DnsManager.ApplyToTunnelAsync("127.0.0.1", "10.0.0.1", null);
            Assert.Contains(log, l => l.StartsWith("[dns] registry write for lo failed"));
            Assert.Contains("[dns] 10.0.0.1, 10.0.0.2 applied on 'lo'", log);
            log.Clear();
            await DnsManager.RevertAsync();
            Assert.Single(log, l => l == "[dns] restored automatic DNS on 'lo'");
        }
        finally { DnsManager.Log -= log.Add; }
    }

    [Fact]
    public void EapCredentialsNeedWindows()
    {
        // Passes only when SetCredentials returns a non-empty string for a password that holds <
        // and &.
        Assert.False(string.IsNullOrEmpty(dravefen.RasEap.SetCredentials("SmartVpn", "ali", "a<b&c")));
    }
}
