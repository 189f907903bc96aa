/*
 * Describes one extruded heatmap block: its tile and row, source column range, price, time span,
 * raw and normalized depth, screen rectangle and height. The sink delegate receives one block per
 * call.
 */
namespace BrasaZo
{
    internal struct HeatmapExtrusionBlock
    {
        internal int TileKey;
        internal int RowIndex;
        internal int SourceColumn0;
        internal int SourceColumn1Exclusive;
        internal int PriceTicks;
        internal long TimeStartMs;
        internal long TimeEndMs;
        internal int RawDepth;
        internal float NormalizedValue;
        internal float X0, Y0, X1, Y1, HeightDip;
    }

    internal delegate bool HeatmapExtrusionBlockSink(HeatmapExtrusionBlock block);
}
