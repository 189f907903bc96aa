/*
 * Types for the history of one heatmap row. A query names the instrument, price bucket, anchor
 * time and time window, plus two generation numbers. The results are events of the listed kinds,
 * Bbo presence intervals, depth state segments and a per-price native detail summary. A
 * completeness status tells whether that history is whole, and if not, which reason applies.
 */
namespace BrasaZo
{
    internal enum HeatmapRowHistoryEventKind
    {
        Add = 0,
        Remove = 1,
        Execution = 2,
        Refill = 3,
        DepthUpdate = 4,
        Reset = 5,
    }

    internal struct HeatmapRowHistoryQuery
    {
        internal string Instrument;
        internal int ResolvedPriceTicks;
        internal int DisplayPriceTicks;
        internal double TickSize;
        internal int BucketStartTicks;
        /// <summary>
        /// The bucket is half-open: a start of 100 and an end of 104 cover ticks 100 to 103.
        /// </summary>
        internal int BucketEndTicksExclusive;
        internal long AnchorTimeMs;
        internal long WindowStartMs;
        internal long WindowEndMs;
        internal long SelectionGeneration;
        internal long ChartGeneration;
    }

    internal struct HeatmapRowHistoryEvent
    {
        internal long UnixMs;
        internal long Sequence;
        internal HeatmapRowHistoryEventKind Kind;
        internal int PriceTicks;
        internal byte Side;
        internal int OldSize;
        internal int NewSize;
        internal int Quantity;
        internal byte Operation;
        /// <summary>
        /// Removal semantics use the shared DepthRemovalSemantics enum, while Operation stays a
        /// plain byte.
        /// </summary>
        internal DepthRemovalSemantics RemovalSemantics;
    }

    internal struct HeatmapRowBboInterval
    {
        internal long StartMs;
        internal long EndMs;
        internal bool BidPresent;
        internal bool AskPresent;
    }

    internal struct HeatmapRowDepthStateSegment
    {
        internal long StartMs;
        internal long EndMs;
        internal int AggregateSize;
    }

    internal struct HeatmapRowNativeDetail
    {
        internal int PriceTicks;
        internal byte Side;
        internal int InitialSize;
        internal int FinalSize;
        /// <summary>
        /// Peak and minimum sizes sit beside the initial and final sizes, so a summary keeps both
        /// the extremes and the endpoints.
        /// </summary>
        internal int PeakSize;
        internal int MinSize;
        internal int EventCount;
        internal long LastDepthUpdateMs;
        internal int LastDepthUpdateSize;
        internal DepthRemovalSemantics LastRemovalSemantics;
    }

    /// <summary>
    /// Complete is 0, so a default value of this enum reads as complete.
    /// </summary>
    internal enum HeatmapRowHistoryCompleteness
    {
        Complete = 0,
        Unavailable = 1,
        OutsideRetention = 2,
        ArchiveGap = 3,
        SourceDiscontinuity = 4,
        SelectionStale = 5,
        InstrumentMismatch = 6,
    }
}
