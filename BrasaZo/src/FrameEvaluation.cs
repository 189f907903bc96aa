namespace BrasaZo
{
    /// <summary>
    /// What one frame was resolved with: the trade-marker settings and whether it is drawn as the
    /// projected 3D scene.
    /// </summary>
    internal sealed class FrameEvaluation
    {
        internal TradeMarkerResolvedSettings TradeMarker = new TradeMarkerResolvedSettings();
        internal bool ProjectedSceneEnabled;
    }
}
