namespace BrasaZo
{
    /// <summary>
    /// A sealed trade tile: every presentation level of one instrument's segment, with the largest
    /// bucket volume in the whole tile.
    /// </summary>
    internal sealed class SealedTradeTile
    {
        internal string Instrument;
        internal long SegmentStartMs;
        internal long SegmentEndMs;
        internal int LevelCount;
        internal int BucketCount;
        internal int MaxBucketVolume;
        internal SealedTradeTileLevel[] Levels;
    }
}
