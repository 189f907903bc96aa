using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrasaZo;

/// <summary>
/// Check for Updates: reads a version manifest, {"version": "1.2.0", "notes": "..."}, from the
/// address that BRASAZO_UPDATE_URL gives, and compares it with this version. No address is built
/// in.
/// </summary>
internal static class UpdateCheck
{
    internal const string AddressSetting = "BRASAZO_UPDATE_URL";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    internal static async Task<string> CheckAsync(string? address, string currentVersion)
    {
        if (string.IsNullOrWhiteSpace(address))
            return "No update address is set. Set " + AddressSetting + " to the address of the version manifest.";
        try
        {
            using var manifest = JsonDocument.Parse(await Http.GetStringAsync(address).ConfigureAwait(false));
            string latest = manifest.RootElement.TryGetProperty("version", out var version) ? version.GetString() ?? string.Empty : string.Empty;
            if (!Version.TryParse(latest, out var latestVersion))
                return "The version manifest at " + address + " names no version.";
            if (Whole(latestVersion) <= Whole(Version.Parse(currentVersion)))
                return "BrasaZo " + currentVersion + " is up to date.";
            string notes = manifest.RootElement.TryGetProperty("notes", out var text) ? text.GetString() ?? string.Empty : string.Empty;
            return "BrasaZo " + latest + " is available (this is " + currentVersion + ")." + (notes.Length > 0 ? Environment.NewLine + Environment.NewLine + notes : string.Empty);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException || ex is InvalidOperationException || ex is UriFormatException || ex is NotSupportedException)
        {
            return "The update check failed: " + ex.Message;
        }
    }

    /// <summary>
    /// The version with its missing parts as 0, so 1.0.0.0 and 1.0.0 are the same.
    /// </summary>
    private static Version Whole(Version version) => new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
}
