/*
 * Turns the two user lists in AppConfig into sing-box route rules. Apps splits SplitTunnelList
 * into process names and folder prefixes, Mode falls back to "off" when that list is empty or the
 * mode is unknown, and Bypass splits SplitBypassList into domain suffixes and CIDRs. Build joins
 * these into rule objects and also returns the final outbound and whether process lookup is
 * needed. Each call re-parses the lists from the config it is given.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SmartVpn;

/// Per-app / per-folder / per-domain split tunneling vocabulary.
///   SplitTunnelList entries (case-insensitive, one per line):
///     chrome.exe            → match by process NAME
///     dir:C:\Steam          → match by process PATH prefix (folder tree)
///   SplitTunnelMode:
///     off    — everything through the VPN (split off)
///     deny   — ONLY the listed apps bypass the VPN (use the connection directly) — safest
///     allow  — ONLY the listed apps go through the VPN (everything else direct) — `process_name` route
public static class SplitRules
{
    /// <summary>
    /// Matched case-insensitively, so "DIR:C:\Steam" is also a folder entry.
    /// </summary>
    public const string DirPrefix = "dir:";

    /// Parse the list into bare process names and directory prefixes.
    public static (List<string> Names, List<string> Dirs) Apps(AppConfig cfg)
    {
        var names = new List<string>();
        var dirs = new List<string>();
        foreach (var raw in cfg.SplitTunnelList ?? new List<string>())
        {
            var l = raw.Trim();
            // Lines starting with '!' are skipped like '#' comments.
            if (l.Length == 0 || l.StartsWith('#') || l.StartsWith('!')) continue;
            if (l.StartsWith(DirPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Trailing backslashes are removed so Build can append exactly one:
                // "dir:C:\Steam\" becomes "C:\Steam". Duplicates are dropped case-insensitively.
                var d = l[DirPrefix.Length..].Trim().TrimEnd('\\');
                if (d.Length > 0 && !dirs.Contains(d, StringComparer.OrdinalIgnoreCase)) dirs.Add(d);
            }
            else
            {
                // Names are lowercased before the duplicate check, so "Chrome.exe" and
                // "chrome.exe" count once.
                var name = Path.GetFileName(l).ToLowerInvariant(); // "C:\x\chrome.exe" → "chrome.exe"
                if (name.Length > 0 && !names.Contains(name)) names.Add(name);
            }
        }
        return (names, dirs);
    }

    /// Effective mode: "off" when disabled or the list is empty.
    public static string Mode(AppConfig cfg)
    {
        var (n, d) = Apps(cfg);
        // A null or unrecognised SplitTunnelMode gives "off", just like an empty list.
        if (n.Count + d.Count == 0 || cfg.SplitTunnelMode is not ("deny" or "allow")) return "off";
        return cfg.SplitTunnelMode;
    }

    /// App routing for SING-BOX providers (openconnect + WireGuard modes): the
    /// sniff/hijack/private pre-rules are deliberately left to the caller.
    /// `vpnOutbound` = the outbound the listed apps use when the VPN is the route.
    public static List<JsonObject> Build(AppConfig cfg, string vpnOutbound, out string finalOut, out bool needsProcess)
    {
        var rules = new List<JsonObject>();

        // Domain / IP bypass (works for EVERY provider).
        var bypass = Bypass(cfg);
        // Bypass rules are added before the mode check, so they apply in "off" mode too.
        if (bypass.Domains.Count > 0)
            rules.Add(new JsonObject { ["domain_suffix"] = Arr(bypass.Domains), ["outbound"] = "direct" });
        if (bypass.Cidr.Count > 0)
            rules.Add(new JsonObject { ["ip_cidr"] = Arr(bypass.Cidr), ["outbound"] = "direct" });

        finalOut = vpnOutbound;
        needsProcess = false;
        var mode = Mode(cfg);
        if (mode == "off") return rules;

        var (names, dirs) = Apps(cfg);
        // In deny mode the listed apps go direct while finalOut stays the VPN; in allow mode they
        // go to the VPN and finalOut becomes direct below.
        var outbound = mode == "deny" ? "direct" : vpnOutbound;
        if (names.Count > 0)
            rules.Add(new JsonObject { ["process_name"] = Arr(names), ["outbound"] = outbound });
        if (dirs.Count > 0)
            rules.Add(new JsonObject
            {
                ["process_path_regex"] = Arr(dirs.Select(d =>
                    "(?i)^" + Regex.Escape(d) + "\\\\").ToList()),
                ["outbound"] = outbound,
            });
        if (mode == "allow") finalOut = "direct";
        // Process lookup is needed whenever app rules were added.
        needsProcess = true;
        return rules;
    }

    /// Parse the SplitBypassList into domain suffixes and IP/CIDR entries.
    /// Accepts bare domains, leading dots, wildcards (*.foo.com), URLs (scheme/
    /// port/path/query stripped), plain IPs and IP/prefix notation.
    public static (List<string> Domains, List<string> Cidr) Bypass(AppConfig cfg)
    {
        var doms = new List<string>();
        var cidrs = new List<string>();
        foreach (var raw in cfg.SplitBypassList ?? new List<string>())
        {
            var l = raw.Trim();
            if (l.Length == 0 || l.StartsWith('#')) continue;
            var cidr = Regex.Match(l, @"^([0-9a-fA-F.:]+)/(\d{1,3})$");
            if (cidr.Success && System.Net.IPAddress.TryParse(cidr.Groups[1].Value, out _))
            {
                if (!cidrs.Contains(l)) cidrs.Add(l);
                continue;
            }
            var s = Regex.Replace(l, "^[a-z]+://", "", RegexOptions.IgnoreCase);
            s = s.Split('/')[0].Split('?')[0].Trim().TrimStart('.').ToLowerInvariant();
            s = Regex.Replace(s, @"^([^:]+):\d+$", "$1"); // "host:8080" → "host"; IPv6 keeps its colons
            if (s.StartsWith("*.")) s = s[2..];
            if (System.Net.IPAddress.TryParse(s, out var ip))
            {
                var c = s + (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "/128" : "/32");
                if (!cidrs.Contains(c)) cidrs.Add(c);
            }
            else if (s.Contains('.') && !doms.Contains(s))
            {
                // Only names containing a dot get here, so a bare word such as "localhost" is
                // dropped.
                doms.Add(s);
            }
        }
        return (doms, cidrs);
    }

    private static JsonArray Arr(List<string> l) => new(l.Select(x => (JsonNode)x).ToArray());
}
