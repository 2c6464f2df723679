/*
 * Unit tests that need no server or process. FairUseText turns fair-use byte counts and speed
 * strings into display text. SplitRules turns AppConfig lists into app, bypass and route rules.
 * ParseEndpoint reads the peer endpoint from WireGuard config text.
 */
namespace SmartVpn.Tests;

public sealed class FairUseTextTests
{
    /// <summary>
    /// Builds a throttled fair-use record from a limit, the bytes used and an optional speed.
    /// </summary>
    private static CustomerFairUse Fup(long limit, long used, string? speed = null) =>
        new() { LimitBytes = limit, UsedBytes = used, Speed = speed, Throttled = true };

    [Fact]
    public void SizesRemainingAndFraction()
    {
        // Units are binary: 1,610,612,736 is 1.5 × 2^30 and 524,288,000 is 500 × 2^20.
        Assert.Equal(("1.5 GB", "500 MB"), (FairUseText.FormatBytes(1_610_612_736), FairUseText.FormatBytes(524_288_000)));
        Assert.Equal(1L << 30, FairUseText.Remaining(Fup(4L << 30, 3L << 30)));
        // Usage over the limit clamps the remaining amount to 0.
        Assert.Equal(0, FairUseText.Remaining(Fup(1, 5)));
        Assert.Equal(0.75, FairUseText.UsedFraction(Fup(4L << 30, 3L << 30)));
        // A zero limit counts as fully used rather than dividing by zero.
        Assert.Equal(1, FairUseText.UsedFraction(Fup(0, 0)));
    }

    [Fact]
    public void SpeedAndThrottledNote()
    {
        // Only the part before a slash is shown. M and k suffixes get a unit word, a bare number
        // or another word passes through, and a blank value gives null.
        Assert.Equal("2 مگابیت", FairUseText.Speed(Fup(1, 1, "2M/2M")));
        Assert.Equal("512 کیلوبیت", FairUseText.Speed(Fup(1, 1, "512k")));
        Assert.Equal("256", FairUseText.Speed(Fup(1, 1, "256")));
        Assert.Equal("unlimited", FairUseText.Speed(Fup(1, 1, "unlimited")));
        Assert.Null(FairUseText.Speed(Fup(1, 1, " ")));
        Assert.Equal("🐢 سرعت سرویس کاهش یافته است (1 گیگابیت). برای بازگشت سرعت، حجم اضافه بخرید.", FairUseText.ThrottledNote(Fup(1, 1, "1G")));
        // Without a speed, the note leaves out the value in brackets.
        Assert.StartsWith("🐢 سرعت سرویس کاهش یافته است. ", FairUseText.ThrottledNote(Fup(1, 1)));
    }

    [Fact]
    public void BuyMessageIsTheServersOrGeneric()
    {
        Assert.Equal("ربات", FairUseText.BuyMessage(new CustomerExtraVolume { Message = "ربات" }));
        // A blank server message falls back to the generic text.
        Assert.Equal("حجم اضافه را از پورتال یا ربات خرید کنید.", FairUseText.BuyMessage(new CustomerExtraVolume { Message = " " }));
    }
}

public sealed class SplitRulesTests
{
    [Fact]
    public void AppsAndModes()
    {
        var cfg = new AppConfig
        {
            SplitTunnelMode = "allow",
            SplitTunnelList = ["# c", "!x.exe", "C:/Apps/Chrome.exe", "chrome.exe", @"DIR:C:\Steam\\", @"dir:c:\steam", "dir:"],
        };
        // The comment line and the ! line give nothing, and the two Chrome entries collapse to one
        // lowercase name. The two spellings of the Steam folder collapse to one with trailing
        // slashes trimmed, and an empty dir: entry is dropped.
        var (names, dirs) = SplitRules.Apps(cfg);
        Assert.Equal(["chrome.exe"], names);
        Assert.Equal([@"C:\Steam"], dirs);
        Assert.Equal("allow", SplitRules.Mode(cfg));
        Assert.Equal("off", SplitRules.Mode(new AppConfig { SplitTunnelMode = "other", SplitTunnelList = ["a.exe"] }));
        // Modes other than allow and deny count as off, and deny with an empty list is off too.
        Assert.Equal("off", SplitRules.Mode(new AppConfig { SplitTunnelMode = "deny" }));
    }

    [Fact]
    public void BypassTakesDomainsUrlsIpsAndCidrs()
    {
        var (doms, cidrs) = SplitRules.Bypass(new AppConfig
        {
            SplitBypassList = ["https://Shop.Example.com/a?b", "*.cdn.ir", ".site.ir", "localhost", "10.0.0.0/8", "1.2.3.4", "2001:db8::1", "# x", "site.ir"],
        });
        // URLs give their lowercased host, a leading *. or . is stripped, duplicates merge, and
        // localhost is left out.
        Assert.Equal(["shop.example.com", "cdn.ir", "site.ir"], doms);
        // Bare addresses get a /32 or /128 prefix.
        Assert.Equal(["10.0.0.0/8", "1.2.3.4/32", "2001:db8::1/128"], cidrs);
    }

    [Fact]
    public void BuildRoutesByMode()
    {
        var allow = SplitRules.Build(new AppConfig { SplitTunnelMode = "allow", SplitTunnelList = [@"dir:C:\My Apps"] }, "wg", out var final, out var proc);
        Assert.Equal(("direct", true), (final, proc));
        // A folder becomes a case-insensitive regex anchored at its start, with the path escaped.
        // The string is escaped a second time by JSON.
        Assert.Equal("{\"process_path_regex\":[\"(?i)^C:\\\\\\\\My\\\\ Apps\\\\\\\\\"],\"outbound\":\"wg\"}", Assert.Single(allow).ToJsonString());

        var off = SplitRules.Build(new AppConfig { SplitTunnelList = ["a.exe"], SplitBypassList = ["1.1.1.1"] }, "wg", out final, out proc);
        // Without a mode the app list is ignored, so only the bypass rule remains and process
        // lookup stays off.
        Assert.Equal(("wg", false), (final, proc));
        Assert.Equal("{\"ip_cidr\":[\"1.1.1.1/32\"],\"outbound\":\"direct\"}", Assert.Single(off).ToJsonString());
    }

    [Fact]
    public void EndpointHostAndPort()
    {
        Assert.Equal(("vpn.example.net", 443), WireGuardProvider.ParseEndpoint("[Peer]\nendpoint = vpn.example.net:443\n"));
        Assert.Equal(("2001:db8::1", 51821), WireGuardProvider.ParseEndpoint("Endpoint=[2001:db8::1]:51821"));
        Assert.Equal(("vpn.example.net", (int?)null), WireGuardProvider.ParseEndpoint("Endpoint = vpn.example.net"));
        // Key case is ignored, IPv6 brackets are removed, a missing port is null, and no Endpoint
        // line gives an empty host.
        Assert.Equal(("", (int?)null), WireGuardProvider.ParseEndpoint("[Peer]\nPublicKey = x"));
    }
}
