namespace BrasaZo
{
    // Presentation-owned display surface. Raw upper bounds are retained
    // alongside logarithmically mapped texels.
    internal sealed class HeatmapFrame
    {
        internal int Width, Height, FirstTick, LastTickEx, SmoothTicks, PriceBucketTicks;
        internal float RowHeightDip;
        internal int SliceMs, TileKey;
        internal int DirtyBandCount;
        internal int DirtyFirstColumn, DirtyLastColumn;
        internal bool DirtyRegionValid;
        internal int AnchorTick;
        internal int RawMax, MaxBucketSum, UploadValueScale;
        internal int RawMaxPerTick, NormalizeMaxPerTick, EffectiveBucketTickCount, NormalizationBucketTicks;
        internal int VerticalAggregationMode, NormalizeLoRaw, NormalizeHiRaw;
        internal int NormalizationMode;
        internal long StartMs, EndMs;
        internal bool IsOpenSegment;
        // Intrinsically closed segment extents. This is deliberately separate
        // from StartMs/EndMs, which describe the ordered read-plan coverage and
        // may extend through the adjacent closeout preroll.
        internal long ClipStartMs, ClipEndMs;
        internal ushort[] Values;
        internal ulong Signature;
        internal int SourceNonZeroCount, AggregatedNonZeroColumns;
        internal bool HasData;
    }
}
