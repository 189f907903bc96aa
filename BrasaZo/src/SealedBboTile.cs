namespace BrasaZo
{
    /// <summary>
    /// A sealed BBO tile: every presentation level of one instrument's segment.
    /// </summary>
    internal sealed class SealedBboTile
    {
        internal string Instrument;
        internal long SegmentStartMs;
        internal long SegmentEndMs;
        internal int LevelCount;
        internal int SampleCount;
        internal SealedBboTileLevel[] Levels;
    }
}
