/*
 * Holds inspection data for a trade marker. Each component has a kind, volume, side, price and
 * time span. The marker itself has totals split by side, a print count, its largest trade, counts
 * of price levels, slices and groups, an aggregation window and book imbalance weights.
 */
namespace BrasaZo
{
    internal struct TradeMarkerInspectionComponent
    {
        internal string ComponentKind;
        internal int Volume;
        internal int Side;
        internal int PriceTicks;
        internal long StartTimeMs;
        internal long EndTimeMs;
        /// <summary>
        /// TradeCountAvailable flags whether TradeCount was filled in.
        /// </summary>
        internal bool TradeCountAvailable;
        internal int TradeCount;
    }

    internal struct TradeMarkerMeta
    {
        internal string Instrument;
        /// <summary>
        /// MarkerId is an unsigned 64-bit value, separate from the int Key.
        /// </summary>
        internal ulong MarkerId;
        internal long TimeMs;
        internal int PriceTicks;
        internal int Volume;
        internal int BuyVolume;
        internal int SellVolume;
        internal int NeutralVolume;
        internal int Kind;
        internal int PrintCount;
        internal int Key;
        internal long StartTimeMs;
        internal long EndTimeMs;
        internal int LargestTradeVolume;
        internal int LargestTradeSide;
        internal long LargestTradeTimeMs;
        internal int LargestTradePriceTicks;
        internal int NativePriceLevelCount;
        internal int TimeSliceCount;
        internal int ConsolidatedGroupCount;
        internal int AggregationWindowMs;
        internal TradeBookImbalanceWeights BookImbalance;
    }
}
