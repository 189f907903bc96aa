/*
 * Counters and sizes from the viewport tile compositor: the segment range, tiles loaded, missing
 * or invalid, frames built or empty, load counts with their slowest times, cache contents as
 * counts and bytes, trims, and a reject reason.
 */
namespace BrasaZo
{
    internal struct ViewportTileCompositorDiagnostics
    {
        internal string Instrument;
        internal long FirstSegmentMs;
        internal long LastSegmentMs;
        internal int SegmentsConsidered;
        internal int TilesLoaded;
        internal int TilesMissing;
        internal int TilesInvalid;
        internal int FramesBuilt;
        internal int FramesEmpty;
        internal int DiskLoadCount;
        internal int AsyncLoadCompletedCount;
        internal double AsyncLoadMaxMs;
        internal int DirectHandoffCompletedCount;
        internal double DirectHandoffMaxMs;
        internal int RequestedSliceMs;
        internal int CachedTileCount;
        internal long CachedTileBytes;
        internal int CachedFrameCount;
        internal long CachedFrameBytes;
        internal int TrimmedTileCount;
        internal int TrimmedFrameCount;
        internal string RejectReason;
    }
}
