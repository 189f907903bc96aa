namespace BrasaZo
{
    /// <summary>
    /// The heatmap blocks drawn in a frame, for hover and click; a frame and the renderer session
    /// each hold one.
    /// </summary>
    internal sealed class ProjectedHeatmapHitIndex
    {
    }
}
