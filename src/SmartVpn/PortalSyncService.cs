/*
 * Server sync: the account's server list replaces the connections whose Source is "portal";
 * connections the user added stay. The caller saves the config.
 */
namespace SmartVpn;

public static class PortalSyncService
{
    /// <summary>Servers of the portal account; entries without their own sign-in get the account's.</summary>
    public static async Task SyncFromPortalAsync(PortalApiClient client, AppConfig cfg, string user, string pass, CancellationToken ct)
    {
        var servers = await client.GetServersAsync(ct);
        foreach (var s in servers)
        {
            s.Username ??= user;
            s.Password ??= pass;
        }
        Replace(cfg, servers);
    }

    public static async Task SyncFromCustomerAppAsync(CustomerAppApiClient client, AppConfig cfg, CancellationToken ct)
        => Replace(cfg, await client.GetServersAsync(ct));

    private static void Replace(AppConfig cfg, List<ConnectionEntry> servers)
    {
        cfg.Connections.RemoveAll(c => string.Equals(c.Source, "portal", StringComparison.OrdinalIgnoreCase));
        foreach (var s in servers) s.Source = "portal";
        cfg.Connections.AddRange(servers);
    }
}
