using System;
using System.Globalization;
using System.IO;

namespace BrasaZo;

/// <summary>
/// The soak diagnostics log that a long preview run is judged by. Each change of the switch is
/// written to the log with its time and the process's memory, so a soak run shows when it was on.
/// </summary>
internal static class PreviewSoakDiagnostics
{
    private static readonly object Gate = new();
    private static bool enabled;

    internal static string LogPath => StandaloneAppPaths.LogPath("BrasaZoPreviewSoakDiagnostics.log");

    internal static void Configure(bool enable)
    {
        lock (Gate)
        {
            if (enabled == enable)
                return;
            enabled = enable;
            try
            {
                StandaloneAppPaths.EnsureDirectories();
                File.AppendAllText(LogPath, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + "\tsoak=" + (enable ? "on" : "off")
                    + "\tworkingSetBytes=" + Environment.WorkingSet.ToString(CultureInfo.InvariantCulture)
                    + Environment.NewLine);
            }
            catch (IOException)
            {
                // Diagnostics must never stop the viewer; a log that cannot be written is skipped.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
