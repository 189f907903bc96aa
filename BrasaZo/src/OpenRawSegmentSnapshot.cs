/*
 * Two point-in-time views of an open segment. The raw one carries the event count, per-kind
 * revisions, time range and a seed book with best bid and ask. The other carries the tick size,
 * render and visual revisions, per-kind event counts, level counts, and the latest bid, ask and
 * trade values.
 */
namespace BrasaZo
{
    internal struct OpenRawSegmentSnapshot
    {
        internal string Instrument;
        internal long SegmentStartMs;
        internal long SegmentEndMs;
        internal int Count;
        /// <summary>
        /// Depth, Bbo and trade revisions are separate fields, so a change of one kind can be told
        /// apart from the others.
        /// </summary>
        internal long DepthRevision;
        internal long BboRevision;
        internal long TradeRevision;
        internal long FirstUnixMs;
        internal long LastUnixMs;
        /// <summary>
        /// SeedComplete flags whether the seed book and the seed bid and ask fields were fully
        /// filled.
        /// </summary>
        internal bool SeedComplete;
        internal RawDepthBookLevel[] SeedLevels;
        internal int SeedBidTicks;
        internal int SeedAskTicks;
        internal int SeedBidSize;
        internal int SeedAskSize;
    }

    internal struct OpenSegmentSnapshot
    {
        internal bool Attached;
        internal string Instrument;
        internal double TickSize;
        internal long Sequence;
        internal long RenderVersion;
        internal long HeatmapVisualRevision;
        internal long BboVisualRevision;
        internal long TradeVisualRevision;
        internal long FirstUnixMs;
        internal long LastUnixMs;
        internal int DepthEvents;
        internal int BboEvents;
        internal int TradeEvents;
        internal int BidLevels;
        internal int AskLevels;
        internal int LastBidTicks;
        internal int LastBidSize;
        internal int LastAskTicks;
        internal int LastAskSize;
        internal int LastTradeTicks;
        internal int LastTradeVolume;
    }
}
