/*
 * Client of the customer app API (token based). A login sends this device's id and name and keeps
 * the tokens, the registered device and the account; the other calls send the access token. A new
 * client starts from the session saved in AppConfig, so a fresh client can end that session.
 */
using System.Net.Http;

namespace SmartVpn;

public class CustomerAppException(int statusCode, string errorCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string ErrorCode { get; } = errorCode;
}

/// <summary>The account has as many devices as it may; Devices lists them.</summary>
public sealed class CustomerDeviceLimitException(int statusCode, string errorCode, string message, List<CustomerDevice> devices)
    : CustomerAppException(statusCode, errorCode, message)
{
    public List<CustomerDevice> Devices { get; } = devices;
}

public sealed class CustomerAppApiClient
{
    private readonly JsonApi _api;
    private readonly string _deviceId;

    public string? AccessToken { get => _api.Token; private set => _api.Token = value; }
    public string? RefreshToken { get; private set; }
    public DateTime? TokenExpiresAt { get; private set; }
    public CustomerDevice? CurrentDevice { get; private set; }
    public CustomerAccount? CurrentAccount { get; private set; }

    public CustomerAppApiClient(string baseUrl)
    {
        _api = new JsonApi(baseUrl, (status, e) => e.Code == "DEVICE_LIMIT"
            ? new CustomerDeviceLimitException(status, e.Code, e.Message, e.Devices ?? [])
            : new CustomerAppException(status, e.Code, e.Message));
        var cfg = AppConfig.Load();
        AccessToken = cfg.CustomerAccessToken;
        RefreshToken = cfg.CustomerRefreshToken;
        TokenExpiresAt = cfg.CustomerTokenExpiresAt;
        _deviceId = cfg.CustomerDeviceId ?? Guid.NewGuid().ToString("N");
    }

    public Task LoginCustomerAsync(string login, string password, string? replaceDeviceId, CancellationToken ct)
        => LoginAsync("api/app/auth/customer/login", login, password, replaceDeviceId, ct);

    public Task LoginRadiusAsync(string username, string password, string? replaceDeviceId, CancellationToken ct)
        => LoginAsync("api/app/auth/radius/login", username, password, replaceDeviceId, ct);

    private async Task LoginAsync(string path, string username, string password, string? replaceDeviceId, CancellationToken ct)
    {
        var res = await _api.SendAsync<LoginResult>(HttpMethod.Post, path, new
        {
            username, password, replaceDeviceId,
            deviceId = _deviceId, deviceName = Environment.MachineName, platform = "windows",
        }, ct);
        AccessToken = res.AccessToken;
        RefreshToken = res.RefreshToken;
        TokenExpiresAt = res.ExpiresAt;
        CurrentDevice = res.Device;
        CurrentAccount = res.Account;
    }

    public Task<List<CustomerService>> GetServicesAsync(CancellationToken ct = default)
        => _api.SendAsync<List<CustomerService>>(HttpMethod.Get, "api/app/services", null, ct);

    public Task<EmergencyPreview> GetEmergencyPreviewAsync(string serviceId, CancellationToken ct = default)
        => _api.SendAsync<EmergencyPreview>(HttpMethod.Get, $"api/app/services/{Uri.EscapeDataString(serviceId)}/emergency", null, ct);

    public Task<CustomerService> ClaimEmergencyAsync(string serviceId, CancellationToken ct)
        => _api.SendAsync<CustomerService>(HttpMethod.Post, $"api/app/services/{Uri.EscapeDataString(serviceId)}/emergency", null, ct);

    /// <summary>The account's servers, for PortalSyncService.</summary>
    public Task<List<ConnectionEntry>> GetServersAsync(CancellationToken ct)
        => _api.SendAsync<List<ConnectionEntry>>(HttpMethod.Get, "api/app/servers", null, ct);

    /// <summary>Ends the session on the server; without a session there is nothing to end.</summary>
    public async Task LogoutAsync(CancellationToken ct)
    {
        if (AccessToken == null) return;
        await _api.SendAsync<object>(HttpMethod.Post, "api/app/auth/logout", null, ct);
        AccessToken = RefreshToken = null;
        TokenExpiresAt = null;
    }

    /// <summary>A service in the portal dashboard's shape, so the panel renders both alike.</summary>
    public static PortalDashboard ConvertToPortalDashboard(CustomerService s)
    {
        const double Mb = 1024 * 1024;
        double total = (s.TotalTrafficBytes ?? 0) / Mb, used = (s.UsedTrafficBytes ?? 0) / Mb;
        return new PortalDashboard
        {
            Account = new PortalAccount
            {
                Username = s.Username,
                Status = s.Status,
                ExpireAt = s.ExpireAt,
                FirstLoginAt = s.FirstLoginAt,
                RemainingDays = s.ExpireAt is { } exp
                    ? Math.Max(0, (int)Math.Ceiling((exp.ToUniversalTime() - DateTime.UtcNow).TotalDays))
                    : null,
            },
            Package = new PortalPackage { Name = s.PackageName ?? s.Name },
            Traffic = new PortalTraffic { TotalMb = total, UsedMb = used, RemainingMb = Math.Max(0, total - used) },
            FairUse = s.FairUse,
            ExtraVolume = s.ExtraVolume,
        };
    }

    private sealed class LoginResult
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public CustomerDevice? Device { get; set; }
        public CustomerAccount? Account { get; set; }
    }
}
