namespace BrasaZo
{
    // One closed presentation tile derived from a sealed five-minute raw
    // segment. Only the trailing closeout tile of a segment is shared and
    // preroll-bounded; every other tile owns one complete market segment.
    internal sealed class SealedPresentationTile
    {
        internal string Instrument;
        internal long SegmentStartMs;
        internal long SegmentEndMs;
        internal int SourceRecordCount;
        internal int DepthRecordCount;
        internal SealedPresentationHeatmapLevel[] HeatmapLevels;
        internal SealedPresentationTerminalLevel[] TerminalLevels;
    }

    internal sealed class SealedPresentationHeatmapLevel
    {
        internal int SliceMs;
        internal int Width;
        internal int BandHeightTicks;
        internal int NonZeroCount;
        internal int RawMax;
        internal SealedPresentationTileBand[] Bands;

        internal int BandCount { get { return Bands != null ? Bands.Length : 0; } }
    }

    internal sealed class SealedPresentationTileBand
    {
        internal int BandId;
        internal int FirstTick;
        internal int NonZeroCount;
        internal int RawMax;
        internal ushort[] Values;
    }

    internal sealed class SealedPresentationTerminalLevel
    {
        internal byte Side;
        internal int PriceTicks;
        internal int Size;
        internal DepthCarryState State;
    }
}
