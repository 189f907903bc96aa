namespace BrasaZo
{
    /// <summary>
    /// One presentation level of a sealed trade tile, with the largest bucket volume in it.
    /// </summary>
    internal sealed class SealedTradeTileLevel
    {
        internal int LevelId;
        internal int SliceMs;
        internal int Width;
        internal int MaxBucketVolume;
        internal TradeTileBucket[] Buckets;
    }
}
