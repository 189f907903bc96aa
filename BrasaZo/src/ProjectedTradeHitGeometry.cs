namespace BrasaZo
{
    /// <summary>
    /// A trade marker's body on screen: centre, base and top in pixels, radius and depth.
    /// </summary>
    internal struct ProjectedTradeHitGeometry
    {
        internal float CenterX;
        internal float CenterY;
        internal float BaseX;
        internal float BaseY;
        internal float TopX;
        internal float TopY;
        internal float BodyRadiusPx;
        internal float Depth;
    }
}
