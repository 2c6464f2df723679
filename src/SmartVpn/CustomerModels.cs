/*
 * The data the customer app API and the portal API send, as the account panel reads it. The
 * property names are the JSON names (camelCase on the wire).
 */
namespace SmartVpn;

/// <summary>Fair-use cap: past LimitBytes the service is slowed to Speed, not cut.</summary>
public sealed class CustomerFairUse
{
    public long LimitBytes { get; set; }
    public long UsedBytes { get; set; }
    public bool Throttled { get; set; }
    /// <summary>e.g. "2M/2M".</summary>
    public string? Speed { get; set; }
}

public sealed class CustomerExtraVolume
{
    public string? Message { get; set; }
}

/// <summary>One subscription of the signed-in account.</summary>
public sealed class CustomerService
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? PackageName { get; set; }
    public string? Username { get; set; }
    public string Status { get; set; } = "";
    public DateTime? ExpireAt { get; set; }
    public DateTime? FirstLoginAt { get; set; }
    public long? TotalTrafficBytes { get; set; }
    public long? UsedTrafficBytes { get; set; }
    public bool CanConnect { get; set; }
    public CustomerFairUse? FairUse { get; set; }
    public CustomerExtraVolume? ExtraVolume { get; set; }
}

public sealed class EmergencyPreview
{
    public bool CanClaim { get; set; }
    /// <summary>Why it can't be claimed: already_claimed, suspended, …</summary>
    public string? Reason { get; set; }
    public int TrafficMb { get; set; }
    public int Days { get; set; }
}

public sealed class CustomerDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public DateTime? LastSeenAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class CustomerAccount
{
    public string Id { get; set; } = "";
    /// <summary>customer or radius: the way this account signed in.</summary>
    public string Kind { get; set; } = "";
    public string? Username { get; set; }
}

public sealed class PortalUser
{
    public string Username { get; set; } = "";
    public bool CanConnect { get; set; }
}

/// <summary>The portal's account page, the one shape the panel renders.</summary>
public sealed class PortalDashboard
{
    public PortalAccount Account { get; set; } = new();
    public PortalPackage? Package { get; set; }
    public PortalTraffic? Traffic { get; set; }
    public CustomerFairUse? FairUse { get; set; }
    public CustomerExtraVolume? ExtraVolume { get; set; }
}

public sealed class PortalAccount
{
    public string? Username { get; set; }
    public string? Status { get; set; }
    public DateTime? ExpireAt { get; set; }
    public DateTime? FirstLoginAt { get; set; }
    public int? RemainingDays { get; set; }
}

public sealed class PortalPackage
{
    public string Name { get; set; } = "";
}

public sealed class PortalTraffic
{
    public double TotalMb { get; set; }
    public double UsedMb { get; set; }
    public double RemainingMb { get; set; }
}
