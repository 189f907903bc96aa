namespace BrasaZo
{
    /// <summary>
    /// One presentation level of a sealed BBO tile: a sample per column at the level's slice
    /// width.
    /// </summary>
    internal sealed class SealedBboTileLevel
    {
        internal int LevelId;
        internal int SliceMs;
        internal int Width;
        internal BboTileSample[] Samples;
    }
}
