/*
 * Fixes the live heatmap geometry: 50 ms slices over a five-minute window give 300,000 / 50 =
 * 6,000 columns.
 */
namespace BrasaZo
{
    internal static class LiveHeatmapGeometry
    {
        internal const int SliceMs = 50;
        internal const int BandHeightTicks = 128;
        internal const long WindowMs = 5L * 60L * 1000L;
        internal const int Width = (int)(WindowMs / SliceMs);
    }
}
