namespace BrasaZo
{
    /// <summary>
    /// The colours a MeshQuadSink receives with each quad; packed 0xAARRGGBB.
    /// </summary>
    internal struct MeshQuadColors
    {
        internal uint Fill;
        internal uint Outline;
    }
}
