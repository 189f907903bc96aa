namespace BrasaZo;

/// <summary>
/// Whether one gated feature may run, and why.
/// </summary>
internal sealed class LicenseDecision
{
    internal LicenseFeature Feature;
    internal bool Allowed;
    internal string Reason = string.Empty;
}
