using System.Globalization;
using System.IO;

namespace BrasaZo;

/// <summary>
/// The on-disk archive: one folder per instrument, one tile file per segment start.
/// </summary>
internal static class RawArchivePaths
{
    internal static string Root => Path.Combine(StandaloneAppPaths.Root, "Archive");

    internal static string BboTilePath(string instrument, long segmentStartMs) => TilePath(instrument, segmentStartMs, ".bbo.tile");

    internal static string TradeTilePath(string instrument, long segmentStartMs) => TilePath(instrument, segmentStartMs, ".trades.tile");

    /// <summary>
    /// Characters a file name cannot hold become '_', so "ES 03-27" and "EUR/USD" are both safe
    /// folder names.
    /// </summary>
    private static string TilePath(string instrument, long segmentStartMs, string extension)
    {
        string folder = string.IsNullOrWhiteSpace(instrument) ? "_" : instrument.Trim();
        foreach (char c in Path.GetInvalidFileNameChars())
            folder = folder.Replace(c, '_');
        return Path.Combine(Root, folder.Replace('/', '_').Replace('\\', '_'), segmentStartMs.ToString(CultureInfo.InvariantCulture) + extension);
    }
}
