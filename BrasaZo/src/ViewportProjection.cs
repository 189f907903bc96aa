namespace BrasaZo
{
    /// <summary>
    /// The time span and price range a frame shows, and the chart size in pixels they are drawn
    /// into. Time runs left to right over SpanMs; prices run upwards from the centre in rows of
    /// RowHeightPx, each row PriceBucketTicks ticks.
    /// </summary>
    internal sealed class ViewportProjection
    {
        internal const float RowHeightPx = 12f;
        private static readonly int[] TicksPerRowChoices = { 1, 2, 4, 8, 12, 16, 24, 32, 48, 64 };

        internal bool IsValid;
        internal long SpanMs;
        internal long LeftUnixMs;
        internal long RightUnixMs;
        internal int CenterPriceTicks;
        internal int PriceBucketTicks;
        internal double TickSize;
        internal LivePriceAuthority MarketPrice;
        internal float ChartWidth;
        internal float ChartHeight;

        /// <summary>
        /// The ticks per row of a price scale choice (1, 2, 4, ... 64 ticks), as the settings pages
        /// list them.
        /// </summary>
        internal static int TicksPerRow(int priceScaleModeIndex) => TicksPerRowChoices[System.Math.Clamp(priceScaleModeIndex, 0, TicksPerRowChoices.Length - 1)];

        internal float TimeToX(long unixMs) => SpanMs <= 0 ? 0f : (float)((unixMs - LeftUnixMs) * (double)ChartWidth / SpanMs);

        /// <summary>
        /// The y of a price's centre; a whole tick is RowHeightPx / PriceBucketTicks high.
        /// </summary>
        internal float PriceToY(double priceTicks) => (float)(ChartHeight * 0.5 - (priceTicks - CenterPriceTicks) * RowHeightPx / System.Math.Max(1, PriceBucketTicks));

        /// <summary>
        /// The whole rows that fit the chart; the lowest starts at FirstVisibleTick.
        /// </summary>
        internal int VisibleRows => System.Math.Max(1, (int)(ChartHeight / RowHeightPx));

        internal int FirstVisibleTick => CenterPriceTicks - VisibleRows / 2 * System.Math.Max(1, PriceBucketTicks);
    }
}
