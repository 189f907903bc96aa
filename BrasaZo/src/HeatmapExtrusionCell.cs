/*
 * Describes one heatmap cell by tile, row, source column range, price and raw depth, with its
 * screen corners; cells go to the sink one at a time.
 */
namespace BrasaZo
{
    internal struct HeatmapExtrusionCell
    {
        internal int TileKey;
        internal int RowIndex;
        internal int SourceColumn0;
        internal int SourceColumn1Exclusive;
        internal int PriceTicks;
        internal int RawDepth;
        internal float X0, Y0, X1, Y1;
    }

    internal delegate bool HeatmapExtrusionCellSink(HeatmapExtrusionCell cell);
}
