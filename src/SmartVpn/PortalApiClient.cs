/*
 * Client of the older portal API: a user name and password login that returns a token, then the
 * account's dashboard and server list with that token.
 */
using System.Net.Http;

namespace SmartVpn;

public sealed class PortalApiException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

public sealed class PortalApiClient(string baseUrl)
{
    private readonly JsonApi _api = new(baseUrl, (status, e) => new PortalApiException(status, e.Message));

    public async Task<PortalUser> LoginAsync(string username, string password, CancellationToken ct)
    {
        var res = await _api.SendAsync<LoginResult>(HttpMethod.Post, "api/portal/login", new { username, password }, ct);
        _api.Token = res.Token;
        return res.User;
    }

    public Task<PortalDashboard> GetDashboardAsync(CancellationToken ct)
        => _api.SendAsync<PortalDashboard>(HttpMethod.Get, "api/portal/dashboard", null, ct);

    /// <summary>The account's servers, for PortalSyncService.</summary>
    public Task<List<ConnectionEntry>> GetServersAsync(CancellationToken ct)
        => _api.SendAsync<List<ConnectionEntry>>(HttpMethod.Get, "api/portal/servers", null, ct);

    private sealed class LoginResult
    {
        public string? Token { get; set; }
        public PortalUser User { get; set; } = new();
    }
}
