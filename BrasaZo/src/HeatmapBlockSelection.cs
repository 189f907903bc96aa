namespace BrasaZo
{
    /// <summary>
    /// A heatmap block picked by the cursor or a click: its tile, row and source columns.
    /// </summary>
    internal struct HeatmapBlockSelection
    {
        internal bool IsSelected;
        internal uint TileKey;
        internal uint RowIndex;
        internal uint SourceColumn0;
        internal uint SourceColumn1Exclusive;
    }
}
