/*
 * Runs the customer app and portal clients against the PortalServer process from ServerFixture,
 * one server per test class. The server's accounts give a working service, a device limit reached
 * after one login, an expired service, a suspended one and an account that only the portal knows.
 * The tests follow the account panel's order: log in, fetch services, convert or sync them into
 * AppConfig, then sign out. They check the status and error code that each failure carries. One
 * test keeps the session in the settings file, which ServerFixture deletes when it starts and when
 * it stops.
 */
namespace SmartVpn.Tests;

/// <summary>Sign-in, sync and sign-out through the customer app API, as the account panel joins them.</summary>
public sealed class CustomerAppTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task CustomerLoginFillsTheAccountAndSyncsItsServers()
    {
        var client = new CustomerAppApiClient(server.Url);
        await client.LoginCustomerAsync("09121234567", "ali-pass", null, default);
        var service = Assert.Single(await client.GetServicesAsync());
        // Maps the app service onto the portal dashboard model.
        var d = CustomerAppApiClient.ConvertToPortalDashboard(service);

        Assert.Equal("customer", client.CurrentAccount?.Kind);
        Assert.NotNull(client.CurrentDevice?.Id);
        Assert.True(service.CanConnect);
        Assert.Equal("ali", d.Account.Username);
        // The range allows 19 or 20 because the count depends on the current time.
        Assert.InRange(d.Account.RemainingDays ?? 0, 19, 20);
        // Remaining is total minus used: 51200 − 10240 = 40960 MB.
        Assert.Equal((51200.0, 10240.0, 40960.0), (d.Traffic!.TotalMb, d.Traffic.UsedMb, d.Traffic.RemainingMb));

        // The user entry must survive. The entry whose source is Portal, spelled with a capital
        // letter, must be replaced by the server's list.
        var cfg = new AppConfig { Connections = [new() { Name = "mine", Source = "user" }, new() { Name = "stale", Source = "Portal" }] };
        await PortalSyncService.SyncFromCustomerAppAsync(client, cfg, default);
        // User entries keep their place ahead of the synced servers, and the capitalised Portal
        // entry is gone, so the source match ignores case.
        Assert.Equal(["mine", "آلمان ۱", "هلند OpenConnect"], cfg.Connections.Select(c => c.Name));
        Assert.All(cfg.Connections.Skip(1), c => Assert.Equal("portal", c.Source));
    }

    [Fact]
    public async Task SavedSessionReopensAndSignOutEndsIt()
    {
        var client = new CustomerAppApiClient(server.Url);
        await client.LoginRadiusAsync("ali", "ali-pass", null, default);
        Assert.Equal("radius", client.CurrentAccount?.Kind);
        // The token and device id go into the shared settings file, which the new clients below
        // carry on from.
        var cfg = AppConfig.Load();
        cfg.CustomerAccessToken = client.AccessToken;
        cfg.CustomerDeviceId = client.CurrentDevice?.Id;
        cfg.Save();

        // Reopening: a new client carries on the saved session without a new login.
        Assert.Single(await new CustomerAppApiClient(server.Url).GetServicesAsync());
        // Sign-out as the panel does it, from a fresh client.
        await new CustomerAppApiClient(server.Url).LogoutAsync(default);
        // The logout from another client revoked this same token, so the first client now gets
        // 401.
        var ex = await Assert.ThrowsAsync<CustomerAppException>(() => client.GetServicesAsync());
        Assert.Equal((401, "UNAUTHORIZED"), (ex.StatusCode, ex.ErrorCode));
    }

    [Fact]
    public async Task WrongPasswordAndUnknownNameAreTold()
    {
        var client = new CustomerAppApiClient(server.Url);
        // A wrong password gives 401, while an unknown phone number gives 404.
        var wrong = await Assert.ThrowsAsync<CustomerAppException>(() => client.LoginRadiusAsync("ali", "nope", null, default));
        var unknown = await Assert.ThrowsAsync<CustomerAppException>(() => client.LoginCustomerAsync("09120000000", "x", null, default));
        Assert.Equal((401, "UNAUTHORIZED"), (wrong.StatusCode, wrong.ErrorCode));
        Assert.Equal((404, "NOT_FOUND"), (unknown.StatusCode, unknown.ErrorCode));
    }
}

/// <summary>A full device list refuses a new device until the oldest is replaced.</summary>
public sealed class DeviceLimitTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task DeviceLimitOffersTheDevicesAndReplacingOneSignsIn()
    {
        var first = new CustomerAppApiClient(server.Url);
        await first.LoginCustomerAsync("sara@example.com", "sara-pass", null, default);
        var second = new CustomerAppApiClient(server.Url);
        // The account is full after one device, so the second login fails and lists the devices it
        // may replace.
        var ex = await Assert.ThrowsAsync<CustomerDeviceLimitException>(
            () => second.LoginCustomerAsync("sara@example.com", "sara-pass", null, default));
        var old = Assert.Single(ex.Devices);
        Assert.Equal(first.CurrentDevice!.Id, old.Id);

        // Passing the old device id replaces that device and completes the login.
        await second.LoginCustomerAsync("sara@example.com", "sara-pass", old.Id, default);
        Assert.Single(await second.GetServicesAsync());
        // The replaced device's session is gone.
        await Assert.ThrowsAsync<CustomerAppException>(() => first.GetServicesAsync());
    }
}

/// <summary>The emergency charge: offered once an ended service has not used it this period.</summary>
public sealed class EmergencyTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task EndedServiceClaimsTheOfferOnce()
    {
        var client = new CustomerAppApiClient(server.Url);
        await client.LoginRadiusAsync("sara", "sara-pass", null, default);
        var service = Assert.Single(await client.GetServicesAsync());
        // This account's only service has ended, which is the case where the offer applies.
        Assert.Equal("expired", service.Status);

        var preview = await client.GetEmergencyPreviewAsync(service.Id);
        // The offer gives 2048 MB for 3 days.
        Assert.Equal((true, 2048, 3), (preview.CanClaim, preview.TrafficMb, preview.Days));
        var claimed = await client.ClaimEmergencyAsync(service.Id, default);
        Assert.True(claimed.CanConnect);
        // The check is for more than two days ahead, which leaves slack under the three days
        // offered.
        Assert.True(claimed.ExpireAt > DateTime.UtcNow.AddDays(2));

        // After one claim, the preview reports already_claimed and a second claim fails.
        Assert.Equal("already_claimed", (await client.GetEmergencyPreviewAsync(service.Id)).Reason);
        var again = await Assert.ThrowsAsync<CustomerAppException>(() => client.ClaimEmergencyAsync(service.Id, default));
        Assert.Equal("EMERGENCY_ALREADY_CLAIMED", again.ErrorCode);
    }

    [Fact]
    public async Task SuspendedServiceIsRefusedWithItsReason()
    {
        var client = new CustomerAppApiClient(server.Url);
        await client.LoginRadiusAsync("reza", "reza-pass", null, default);
        var service = Assert.Single(await client.GetServicesAsync());
        var preview = await client.GetEmergencyPreviewAsync(service.Id);
        // A suspended service is refused before any claim: the preview gives the reason and the
        // claim gives the error code.
        Assert.Equal((false, "suspended"), (preview.CanClaim, preview.Reason));
        var ex = await Assert.ThrowsAsync<CustomerAppException>(() => client.ClaimEmergencyAsync(service.Id, default));
        Assert.Equal("EMERGENCY_SUSPENDED", ex.ErrorCode);
    }
}

/// <summary>The older portal API, the panel's fallback when the app API doesn't know the account.</summary>
public sealed class PortalTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task UnknownToTheAppApiSignsInThroughThePortal()
    {
        var app = await Assert.ThrowsAsync<CustomerAppException>(
            () => new CustomerAppApiClient(server.Url).LoginRadiusAsync("omid", "omid-pass", null, default));
        // The app API answers 404 for this account, the case where the panel falls back to the
        // portal.
        Assert.Equal(404, app.StatusCode);

        var client = new PortalApiClient(server.Url);
        Assert.True((await client.LoginAsync("omid", "omid-pass", default)).CanConnect);
        var d = await client.GetDashboardAsync(default);
        Assert.Equal(("omid", "قدیمی نامحدود", 7000.0), (d.Account.Username, d.Package?.Name, d.Traffic?.UsedMb));
        // This package has no expiry, so the dashboard leaves it null.
        Assert.Null(d.Account.ExpireAt);

        var cfg = new AppConfig();
        // Builds the connection from the portal's server and stores the given credentials on it.
        await PortalSyncService.SyncFromPortalAsync(client, cfg, "omid", "omid-pass", default);
        var wg = Assert.Single(cfg.Connections);
        Assert.Equal(("portal", "omid", "omid-pass", "tr1.vpn.example.net"), (wg.Source, wg.Username, wg.Password, wg.Host));
    }

    [Fact]
    public async Task PortalErrorsCarryTheirStatus()
    {
        var client = new PortalApiClient(server.Url);
        Assert.Equal(401, (await Assert.ThrowsAsync<PortalApiException>(() => client.LoginAsync("omid", "bad", default))).StatusCode);
        Assert.Equal(404, (await Assert.ThrowsAsync<PortalApiException>(() => client.LoginAsync("nobody", "x", default))).StatusCode);
        // Asking for the dashboard on a client that never logged in is refused with 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<PortalApiException>(() => client.GetDashboardAsync(default))).StatusCode);
    }
}
