using System;

namespace BrasaZo;

/// <summary>
/// The licence as last known, with the labels the Account page shows.
/// </summary>
internal sealed class LicenseSnapshot
{
    internal LicenseState State = LicenseState.NotActivated;
    internal string Plan = string.Empty;
    internal DateTimeOffset? ExpiresUtc;
    internal DateTimeOffset? OfflineGraceUntilUtc;
    internal string DeviceStatus = "Not registered";
    internal string EmailLabel = "Not signed in";
    internal string PlanLabel = "Not activated";
    internal string StatusLabel = "Not activated";
    internal string RenewalLabel = "Unavailable";
    internal string DevicesLabel = "Unavailable";
}
