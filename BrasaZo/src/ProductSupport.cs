/*
 * Builds two plain-text diagnostics. BuildReport writes key=value lines about version, runtime,
 * machine, renderer, layout and folders, followed by a [connection] section. BuildSupportSummary
 * writes a few short lines. Both accept a null status and print Unknown in its place.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrasaZo;

/// <summary>
/// The texts that Copy System Report, Copy Support Summary and the diagnostics package carry.
/// </summary>
internal static class ProductSupport
{
    internal static string BuildReport(string renderer, BrasaZoConnectionStatus status, string preset)
    {
        var text = new StringBuilder(1024);
        text.AppendLine("BrasaZo system report");
        // The "O" round-trip format yields an ISO 8601 UTC time with a trailing Z, the same under
        // any current culture.
        text.AppendLine("generatedUtc=" + DateTime.UtcNow.ToString("O"));
        text.AppendLine("version=" + ProductIdentity.Version);
        text.AppendLine("os=" + RuntimeInformation.OSDescription);
        text.AppendLine("architecture=" + RuntimeInformation.ProcessArchitecture);
        text.AppendLine("runtime=" + RuntimeInformation.FrameworkDescription);
        text.AppendLine("processors=" + Environment.ProcessorCount);
        text.AppendLine("workingSetBytes=" + Environment.WorkingSet);
        text.AppendLine("renderer=" + renderer);
        text.AppendLine("layoutPreset=" + preset);
        text.AppendLine("settingsDirectory=" + StandaloneAppPaths.SettingsDirectory);
        text.AppendLine("logsDirectory=" + StandaloneAppPaths.LogsDirectory);
        text.AppendLine("archiveRoot=" + RawArchivePaths.Root);
        text.AppendLine();
        text.AppendLine("[connection]");
        // This uses Append rather than AppendLine, so BuildDiagnosticsReport's text goes in
        // exactly as returned, and the null fallback supplies its own line ending.
        text.Append(status == null ? "state=Unknown" + Environment.NewLine : status.BuildDiagnosticsReport());
        return text.ToString();
    }

    /// <summary>
    /// A few lines to paste into a support request.
    /// </summary>
    internal static string BuildSupportSummary(string renderer, BrasaZoConnectionStatus status, string preset)
    {
        var text = new StringBuilder(256);
        text.AppendLine("BrasaZo " + ProductIdentity.Version + " on " + RuntimeInformation.OSDescription);
        text.AppendLine("Renderer: " + renderer);
        text.AppendLine("Connection: " + (status == null ? "Unknown" : status.State + " - " + status.Message));
        // The Instrument and Error lines appear only when status is present and the value has
        // visible text; a null, empty or whitespace-only value drops the line.
        if (status != null && !string.IsNullOrWhiteSpace(status.Instrument))
            text.AppendLine("Instrument: " + status.Instrument);
        if (status != null && !string.IsNullOrWhiteSpace(status.Error))
            text.AppendLine("Error: " + status.Error);
        text.AppendLine("Layout: " + preset);
        return text.ToString();
    }
}
