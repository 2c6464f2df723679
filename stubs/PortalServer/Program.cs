/*
 * STAND-IN for the subscription server (the customer app API and the older portal API), which
 * can't be had on these machines. It answers the paths the client's CustomerAppApiClient and
 * PortalApiClient call, from the accounts in accounts.json beside it; all state (tokens, devices,
 * emergency claims) lives in memory and is gone when it stops.
 * Start: dotnet run --project stubs/PortalServer -- --urls http://127.0.0.1:5080
 */
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var accounts = JsonSerializer.Deserialize<List<Account>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), JsonSerializerOptions.Web)!;
foreach (var a in accounts)
{
    a.ExpireAt = a.ExpireInDays is { } d ? DateTime.UtcNow.AddDays(d) : null;
    a.FirstLoginAt = a.FirstLoginDaysAgo is { } f ? DateTime.UtcNow.AddDays(-f) : null;
}
var sessions = new Dictionary<string, Session>();
const long Mb = 1024 * 1024;

IResult Error(int status, string code, string message, List<Device>? devices = null) =>
    Results.Json(new { error = new { code, message, devices } }, statusCode: status);

// The account behind the request's bearer token, or null.
Session? Auth(HttpRequest req)
{
    var h = req.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ") && sessions.TryGetValue(h[7..], out var s) ? s : null;
}

IResult Unauthorized() => Error(401, "UNAUTHORIZED", "نشست معتبر نیست؛ دوباره وارد شوید.");

bool Ended(Account a) => a.Status is "expired" or "suspended" || a.ExpireAt <= DateTime.UtcNow
                         || (a.TrafficTotalMb > 0 && a.TrafficUsedMb >= a.TrafficTotalMb);

string StatusOf(Account a) => a.Status == "suspended" ? "suspended" : Ended(a) ? "expired" : a.Status;

object Service(Account a) => new
{
    id = "svc-" + a.RadiusUsername, name = a.Package, packageName = a.Package, username = a.RadiusUsername,
    status = StatusOf(a),
    expireAt = a.ExpireAt, firstLoginAt = a.FirstLoginAt,
    totalTrafficBytes = a.TrafficTotalMb * Mb, usedTrafficBytes = a.TrafficUsedMb * Mb,
    canConnect = !Ended(a), fairUse = a.FairUse, extraVolume = a.ExtraVolume,
};

// Why the emergency charge can't be claimed now, null when it can.
string? EmergencyRefusal(Account a) =>
    a.Status == "suspended" ? "suspended" : a.EmergencyClaimed ? "already_claimed" : !Ended(a) ? "not_ended" : null;

IResult Login(LoginRequest r, string kind, Func<Account, bool> match)
{
    var a = accounts.FirstOrDefault(x => !x.PortalOnly && match(x));
    if (a == null) return Error(404, "NOT_FOUND", "حسابی با این نام پیدا نشد.");
    if (a.Password != r.Password) return Error(401, "UNAUTHORIZED", "نام کاربری یا پسورد اشتباه است.");
    if (r.ReplaceDeviceId != null) FreeDevice(a, r.ReplaceDeviceId);
    var device = a.Devices.FirstOrDefault(d => d.Id == r.DeviceId);
    if (device == null)
    {
        if (a.Devices.Count >= a.DeviceLimit)
            return Error(409, "DEVICE_LIMIT", $"سقف {a.DeviceLimit} دستگاه برای این حساب پر است.", a.Devices);
        device = new Device(r.DeviceId ?? Guid.NewGuid().ToString("N"), r.DeviceName ?? "", r.Platform ?? "", DateTime.UtcNow);
        a.Devices.Add(device);
    }
    device.LastSeenAt = DateTime.UtcNow;
    var token = Guid.NewGuid().ToString("N");
    sessions[token] = new Session(a, device.Id);
    return Results.Json(new
    {
        accessToken = token, refreshToken = Guid.NewGuid().ToString("N"), expiresAt = DateTime.UtcNow.AddDays(1),
        device, account = new { id = a.RadiusUsername, kind, username = a.RadiusUsername },
    });
}

// Removes a device and ends its sessions.
void FreeDevice(Account a, string deviceId)
{
    a.Devices.RemoveAll(d => d.Id == deviceId);
    foreach (var t in sessions.Where(s => s.Value.Account == a && s.Value.DeviceId == deviceId).Select(s => s.Key).ToList())
        sessions.Remove(t);
}

// ---- customer app API ------------------------------------------------------
app.MapPost("/api/app/auth/customer/login", (LoginRequest r) =>
{
    lock (sessions) return Login(r, "customer", a => string.Equals(a.CustomerLogin, r.Username, StringComparison.OrdinalIgnoreCase));
});
app.MapPost("/api/app/auth/radius/login", (LoginRequest r) =>
{
    lock (sessions) return Login(r, "radius", a => a.RadiusUsername == r.Username);
});
app.MapPost("/api/app/auth/logout", (HttpRequest req) =>
{
    lock (sessions)
    {
        if (Auth(req) is not { } s) return Unauthorized();
        FreeDevice(s.Account, s.DeviceId!);
        return Results.Json(new { ok = true });
    }
});
app.MapGet("/api/app/services", (HttpRequest req) =>
{
    lock (sessions) return Auth(req) is { } s ? Results.Json(new[] { Service(s.Account) }) : Unauthorized();
});
app.MapGet("/api/app/services/{id}/emergency", (string id, HttpRequest req) =>
{
    lock (sessions)
    {
        if (Auth(req) is not { } s) return Unauthorized();
        if (id != "svc-" + s.Account.RadiusUsername) return Error(404, "NOT_FOUND", "سرویس پیدا نشد.");
        var reason = EmergencyRefusal(s.Account);
        return Results.Json(new { canClaim = reason == null, reason, s.Account.Emergency.TrafficMb, s.Account.Emergency.Days });
    }
});
app.MapPost("/api/app/services/{id}/emergency", (string id, HttpRequest req) =>
{
    lock (sessions)
    {
        if (Auth(req) is not { } s) return Unauthorized();
        var a = s.Account;
        if (id != "svc-" + a.RadiusUsername) return Error(404, "NOT_FOUND", "سرویس پیدا نشد.");
        if (EmergencyRefusal(a) is { } reason)
            return Error(409, "EMERGENCY_" + reason.ToUpperInvariant(), "شارژ اضطراری ممکن نیست.");
        if (a.TrafficTotalMb > 0) a.TrafficTotalMb = Math.Max(a.TrafficTotalMb, a.TrafficUsedMb) + a.Emergency.TrafficMb;
        a.ExpireAt = (a.ExpireAt > DateTime.UtcNow ? a.ExpireAt.Value : DateTime.UtcNow).AddDays(a.Emergency.Days);
        a.Status = "active";
        a.EmergencyClaimed = true;
        return Results.Json(Service(a));
    }
});
app.MapGet("/api/app/servers", (HttpRequest req) =>
{
    lock (sessions) return Auth(req) is { } s ? Results.Json(s.Account.Servers) : Unauthorized();
});

// ---- older portal API (RADIUS user names only) -----------------------------
app.MapPost("/api/portal/login", (LoginRequest r) =>
{
    lock (sessions)
    {
        var a = accounts.FirstOrDefault(x => x.RadiusUsername == r.Username);
        if (a == null) return Error(404, "NOT_FOUND", "کاربر پیدا نشد.");
        if (a.Password != r.Password) return Error(401, "UNAUTHORIZED", "نام کاربری یا پسورد اشتباه است.");
        var token = Guid.NewGuid().ToString("N");
        sessions[token] = new Session(a, null);
        return Results.Json(new { token, user = new { username = a.RadiusUsername, canConnect = !Ended(a) } });
    }
});
app.MapGet("/api/portal/dashboard", (HttpRequest req) =>
{
    lock (sessions)
    {
        if (Auth(req) is not { Account: var a }) return Unauthorized();
        return Results.Json(new
        {
            account = new
            {
                username = a.RadiusUsername, status = StatusOf(a),
                expireAt = a.ExpireAt, firstLoginAt = a.FirstLoginAt,
                remainingDays = a.ExpireAt is { } e ? Math.Max(0, (int)Math.Ceiling((e - DateTime.UtcNow).TotalDays)) : (int?)null,
            },
            package = new { name = a.Package },
            traffic = new { totalMb = a.TrafficTotalMb, usedMb = a.TrafficUsedMb, remainingMb = Math.Max(0, a.TrafficTotalMb - a.TrafficUsedMb) },
            fairUse = a.FairUse, extraVolume = a.ExtraVolume,
        });
    }
});
app.MapGet("/api/portal/servers", (HttpRequest req) =>
{
    lock (sessions) return Auth(req) is { } s ? Results.Json(s.Account.Servers) : Unauthorized();
});

app.Run();

record LoginRequest(string? Username, string? Password, string? DeviceId, string? DeviceName, string? Platform, string? ReplaceDeviceId);
record Session(Account Account, string? DeviceId);
record Offer(int TrafficMb, int Days);

class Device(string id, string name, string platform, DateTime createdAt)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Platform { get; } = platform;
    public DateTime? LastSeenAt { get; set; }
    public DateTime CreatedAt { get; } = createdAt;
}

class Account
{
    public string? CustomerLogin { get; set; }
    public string RadiusUsername { get; set; } = "";
    public string Password { get; set; } = "";
    public bool PortalOnly { get; set; }
    public string Package { get; set; } = "";
    public string Status { get; set; } = "active";
    public int? ExpireInDays { get; set; }
    public int? FirstLoginDaysAgo { get; set; }
    public long TrafficTotalMb { get; set; }
    public long TrafficUsedMb { get; set; }
    public JsonElement? FairUse { get; set; }
    public JsonElement? ExtraVolume { get; set; }
    public int DeviceLimit { get; set; }
    public Offer Emergency { get; set; } = new(0, 0);
    public List<JsonElement> Servers { get; set; } = [];
    public DateTime? ExpireAt { get; set; }
    public DateTime? FirstLoginAt { get; set; }
    public List<Device> Devices { get; } = [];
    public bool EmergencyClaimed { get; set; }
}
