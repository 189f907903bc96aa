namespace BrasaZo
{
    /// <summary>
    /// Screen geometry of what the renderer draws, for hit-testing.
    /// </summary>
    internal static class SceneHitTest
    {
        /// <summary>
        /// A marker stands on (x, y) and rises by height towards the top of the screen. Its body
        /// radius is the larger of its radii. A marker without a finite, positive size has no
        /// geometry.
        /// </summary>
        internal static bool TryTradeMarkerBodyHitGeometry(FrameEvaluation evaluation, float x, float y, float bottomZ, float radiusX, float radiusY, float height, out ProjectedTradeHitGeometry geometry)
        {
            geometry = default;
            float radius = System.Math.Max(radiusX, radiusY);
            if (evaluation == null || !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(height) || !(radius > 0f))
                return false;
            geometry = new ProjectedTradeHitGeometry
            {
                BaseX = x,
                BaseY = y,
                TopX = x,
                TopY = y - height,
                CenterX = x,
                CenterY = y - height * 0.5f,
                BodyRadiusPx = radius,
                Depth = bottomZ,
            };
            return true;
        }
    }
}
