/*
 * Holds the device's licence state as a snapshot and turns it into per-feature decisions; every
 * change replaces the snapshot whole. Activation and deactivation both go through SendAsync. It
 * posts JSON to the server address plus the action name, and it runs the caller's callback that
 * installs the new snapshot only when the reply has a success status and state Active. A refusal
 * or an unreachable server instead sets the state to Invalid or ServerUnavailable, so a failed
 * deactivation also leaves the device no longer Active.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrasaZo;

/// <summary>
/// The licence on this device. It starts not activated; activation and deactivation go to the
/// licence server whose address BRASAZO_LICENSE_SERVER gives, and only that server's answer can
/// change the state. Every decision is logged through ProductDiagnostics.
/// </summary>
internal sealed class LicenseService
{
    internal const string ServerSetting = "BRASAZO_LICENSE_SERVER";
    /// <summary>
    /// This client is shared by every instance. With the 15-second timeout a hung server surfaces
    /// as TaskCanceledException, which SendAsync treats as unreachable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly Func<bool> diagnosticsEnabled;
    private LicenseSnapshot snapshot = new();
    /// <summary>
    /// The server's last refusal text is kept apart from the snapshot, so CheckFeature can quote it
    /// while the state is Invalid.
    /// </summary>
    private string refusal = string.Empty;

    internal LicenseService(Func<bool> diagnosticsEnabled)
    {
        this.diagnosticsEnabled = diagnosticsEnabled;
    }

    internal LicenseSnapshot Snapshot => snapshot;

    internal static string? ServerAddress => Environment.GetEnvironmentVariable(ServerSetting);

    internal bool CanUse(LicenseFeature feature) => CheckFeature(feature).Allowed;

    /// <summary>
    /// The snapshot field is read once into a local, so one decision never mixes two states. An
    /// empty reason means allowed, and any other text both denies and becomes the reason.
    /// </summary>
    internal LicenseDecision CheckFeature(LicenseFeature feature)
    {
        var current = snapshot;
        var now = DateTimeOffset.UtcNow;
        string reason;
        switch (current.State)
        {
            case LicenseState.Active:
            case LicenseState.Trial:
                // A licence with no expiry never expires here. An expiry equal to now already
                // denies, because the test is <=.
                reason = current.ExpiresUtc.HasValue && current.ExpiresUtc.Value <= now ? "The license has expired." : string.Empty;
                break;
            case LicenseState.OfflineGrace:
                // Grace holds only while its end lies strictly after now. A missing end denies.
                reason = current.OfflineGraceUntilUtc.HasValue && current.OfflineGraceUntilUtc.Value > now ? string.Empty : "The offline grace period has ended. Connect to the license server.";
                break;
            case LicenseState.Expired:
                reason = "The license has expired.";
                break;
            case LicenseState.DeviceLimitReached:
                reason = "The license is already active on its maximum number of devices.";
                break;
            case LicenseState.ServerUnavailable:
                reason = "The license server could not be reached.";
                break;
            case LicenseState.Invalid:
                reason = "The license was refused: " + refusal;
                break;
            // NotActivated and any state not listed above fall here.
            default:
                reason = "BrasaZo is not activated on this device. Activate a license on the Account page.";
                break;
        }
        // The diagnostics flag is read on each decision, so toggling it takes effect on the next
        // check.
        var decision = new LicenseDecision { Feature = feature, Allowed = reason.Length == 0, Reason = reason.Length == 0 ? "Licensed." : reason };
        ProductDiagnostics.RecordLicenseDecision(diagnosticsEnabled(), current, decision);
        return decision;
    }

    /// <summary>
    /// Sends the key to the licence server. The answer is a message for the user; the state only
    /// becomes Active when the server answers with an active licence.
    /// </summary>
    internal Task<string> ActivateAsync(string key) =>
        SendAsync("activate", new { key, device = DeviceId() }, body =>
        {
            // The expiry and the renewal label both parse expiresUtc. If it doesn't parse,
            // ExpiresUtc stays null, which CheckFeature treats as never expiring, and
            // OfflineGraceUntilUtc is always left null.
            snapshot = new LicenseSnapshot
            {
                State = LicenseState.Active,
                Plan = Text(body, "plan"),
                ExpiresUtc = DateTimeOffset.TryParse(Text(body, "expiresUtc"), out var expires) ? expires : null,
                DeviceStatus = "Registered",
                EmailLabel = Text(body, "email"),
                PlanLabel = Text(body, "plan"),
                StatusLabel = "Active",
                RenewalLabel = DateTimeOffset.TryParse(Text(body, "expiresUtc"), out var renews) ? renews.ToString("yyyy-MM-dd") : "Unavailable",
                DevicesLabel = Text(body, "devices"),
            };
            return "The license is active.";
        });

    internal Task<string> DeactivateAsync() =>
        SendAsync("deactivate", new { device = DeviceId() }, _ =>
        {
            // A fresh snapshot is NotActivated with the default labels.
            snapshot = new LicenseSnapshot();
            return "This device is deactivated.";
        });

    private async Task<string> SendAsync(string action, object request, Func<JsonElement, string> accepted)
    {
        var server = ServerAddress;
        // With no address set, nothing is sent and the state stays as it was.
        if (string.IsNullOrWhiteSpace(server))
            return "No license server is set. Set " + ServerSetting + " to its address.";
        try
        {
            // The trailing slash is trimmed so that an address ending in '/' doesn't give a double
            // slash before the action name.
            using var response = await Http.PostAsJsonAsync(server.TrimEnd('/') + "/" + action, request).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Only a body starting with '{' is parsed. Otherwise body stays default, Text returns
            // empty for every field, and the request counts as refused. Malformed JSON throws
            // JsonException, which is handled as unreachable.
            JsonElement body = text.Length > 0 && text.TrimStart().StartsWith('{') ? JsonDocument.Parse(text).RootElement : default;
            // A 2xx reply whose state isn't exactly Active is still a refusal.
            if (response.IsSuccessStatusCode && Text(body, "state") == "Active")
                return accepted(body);
            // The server's error field is preferred. A JSON object without one gives an empty
            // refusal, and a reply that isn't a JSON object falls back to the HTTP reason phrase.
            refusal = body.ValueKind == JsonValueKind.Object ? Text(body, "error") : response.ReasonPhrase ?? string.Empty;
            SetState(LicenseState.Invalid, "Refused");
            return "The license server refused the request: " + refusal;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException || ex is UriFormatException || ex is NotSupportedException || ex is InvalidOperationException)
        {
            // Only the listed exception types are caught, and any others propagate to the awaiting
            // caller.
            SetState(LicenseState.ServerUnavailable, "Server unavailable");
            return "The license server could not be reached: " + ex.Message;
        }
    }

    private void SetState(LicenseState state, string label)
    {
        snapshot = new LicenseSnapshot { State = state, StatusLabel = label };
    }

    private static string Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) ? value.ToString() : string.Empty;

    /// <summary>
    /// The device id is the first 16 hex characters of SHA-256 over the machine and user names
    /// joined by '|'. It is stable across runs and differs per user account on one machine.
    /// </summary>
    private static string DeviceId() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName)))[..16];
}
