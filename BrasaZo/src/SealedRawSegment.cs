/*
 * Describes one sealed raw segment of an instrument's events and maps any time to the five-minute
 * segment that holds it. SegmentStart rounds down, for negative times too.
 */
namespace BrasaZo
{
    internal sealed class SealedRawSegment
    {
        internal string Instrument;
        internal long SegmentStartMs;
        internal long SegmentEndMs;
        internal long FirstUnixMs;
        internal long LastUnixMs;
        internal long DepthRevision;
        internal long BboRevision;
        internal long TradeRevision;
        internal RawEventRecordBuffer Records;

        /// <summary>
        /// A segment without a buffer counts 0 records.
        /// </summary>
        internal int Count { get { return Records != null ? Records.Count : 0; } }
    }

    // Spatial partition only. Segments must never imply cache deletion,
    // private coordinates, or an independent rendering path.
    internal static class SegmentClock
    {
        internal const long SegmentSpanMs = 5L * 60L * 1000L;

        internal static long SegmentStart(long unixMs)
        {
            // The C# remainder takes the sign of unixMs. For -1 it is -1, so the start is -1 + 1 -
            // 300000 = -300000, not 0.
            var remainder = unixMs % SegmentSpanMs;
            return remainder >= 0 ? unixMs - remainder : unixMs - remainder - SegmentSpanMs;
        }

        internal static long SegmentEnd(long segmentStartMs)
        {
            return segmentStartMs + SegmentSpanMs;
        }
    }
}
