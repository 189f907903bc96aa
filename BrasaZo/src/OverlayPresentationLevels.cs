namespace BrasaZo
{
    /// <summary>
    /// Presentation level n shows slices twice as wide as level n - 1, starting from the live
    /// heatmap's slice at level 0.
    /// </summary>
    internal static class OverlayPresentationLevels
    {
        internal static int SliceForLevel(int levelId) => LiveHeatmapGeometry.SliceMs << levelId;
    }
}
