namespace BrasaZo
{
    /// <summary>
    /// The time span and price range a frame shows, and the chart size in pixels they are drawn
    /// into.
    /// </summary>
    internal sealed class ViewportProjection
    {
        internal bool IsValid;
        internal long SpanMs;
        internal long LeftUnixMs;
        internal long RightUnixMs;
        internal int CenterPriceTicks;
        internal int PriceBucketTicks;
        internal LivePriceAuthority MarketPrice;
        internal float ChartWidth;
        internal float ChartHeight;
    }
}
