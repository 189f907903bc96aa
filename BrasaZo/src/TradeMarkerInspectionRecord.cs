/*
 * Builds the hover inspector's record for one trade marker from its TradeMarkerMeta, plus the
 * shape, scene kind and book imbalance of the frame. FromMeta copies most fields straight across.
 * It derives the delta volume, the time bounds with their availability flag, and the bid and ask
 * book percentages.
 */
namespace BrasaZo
{
    /// <summary>
    /// What the hover inspector shows about one drawn trade marker.
    /// </summary>
    internal sealed class TradeMarkerInspectionRecord
    {
        internal string Instrument;
        internal ulong MarkerId;
        /// <summary>
        /// Filled from meta.Key.
        /// </summary>
        internal int LegacyKey;
        internal long TimeMs;
        internal int PriceTicks;
        /// <summary>
        /// DeltaVolume is buy minus sell, with neutral volume left out: buy 30 and sell 12 give 18.
        /// </summary>
        internal int Volume, BuyVolume, SellVolume, NeutralVolume, DeltaVolume, PrintCount, Kind;
        internal long StartTimeMs, EndTimeMs;
        /// <summary>
        /// This is true only when the meta carries both a positive start and a positive end.
        /// Otherwise the missing bound is replaced by the marker time.
        /// </summary>
        internal bool ExactConstituentTimesAvailable;
        internal int LargestTradeVolume, LargestTradeSide;
        internal long LargestTradeTimeMs;
        internal int LargestTradePriceTicks, NativePriceLevelCount, TimeSliceCount, ConsolidatedGroupCount, VelocityPerSecond, AggregationWindowMs;
        internal int MarkerShape;
        internal bool ProjectedScene, BookDepthAvailable;
        /// <summary>
        /// These are the percent of book size on each side. They sum to 100 when depth is available
        /// and are both 0 when it is not. A signed imbalance of 0.5 gives 75 bid and 25 ask.
        /// </summary>
        internal float BookBidPercent, BookAskPercent;
        internal string SourceKind;

        /// <summary>
        /// Book percentages come from the signed imbalance: +1 is all bid, -1 all ask, 0 even.
        /// </summary>
        internal static TradeMarkerInspectionRecord FromMeta(TradeMarkerMeta meta, string sourceKind, int shape, bool projectedScene, float imbalance, float signedImbalance, bool bookDepthAvailable)
        {
            // A null instrument becomes an empty string. A start or end time of 0 or less counts
            // as missing and falls back to TimeMs, so a lone trade at TimeMs spans just that
            // instant.
            return new TradeMarkerInspectionRecord
            {
                Instrument = meta.Instrument ?? string.Empty,
                MarkerId = meta.MarkerId,
                LegacyKey = meta.Key,
                TimeMs = meta.TimeMs,
                PriceTicks = meta.PriceTicks,
                Volume = meta.Volume,
                BuyVolume = meta.BuyVolume,
                SellVolume = meta.SellVolume,
                NeutralVolume = meta.NeutralVolume,
                DeltaVolume = meta.BuyVolume - meta.SellVolume,
                PrintCount = meta.PrintCount,
                Kind = meta.Kind,
                StartTimeMs = meta.StartTimeMs > 0 ? meta.StartTimeMs : meta.TimeMs,
                EndTimeMs = meta.EndTimeMs > 0 ? meta.EndTimeMs : meta.TimeMs,
                ExactConstituentTimesAvailable = meta.StartTimeMs > 0 && meta.EndTimeMs > 0,
                LargestTradeVolume = meta.LargestTradeVolume,
                LargestTradeSide = meta.LargestTradeSide,
                LargestTradeTimeMs = meta.LargestTradeTimeMs,
                LargestTradePriceTicks = meta.LargestTradePriceTicks,
                NativePriceLevelCount = meta.NativePriceLevelCount,
                TimeSliceCount = meta.TimeSliceCount,
                ConsolidatedGroupCount = meta.ConsolidatedGroupCount,
                AggregationWindowMs = meta.AggregationWindowMs,
                MarkerShape = shape,
                ProjectedScene = projectedScene,
                BookDepthAvailable = bookDepthAvailable,
                BookBidPercent = bookDepthAvailable ? (1f + signedImbalance) * 50f : 0f,
                BookAskPercent = bookDepthAvailable ? (1f - signedImbalance) * 50f : 0f,
                SourceKind = sourceKind,
            };
        }
    }
}
