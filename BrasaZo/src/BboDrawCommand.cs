/*
 * Describes one draw of a Bbo tile level: source columns from SrcColumn0 up to but not including
 * SrcColumn1Exclusive are mapped onto DstX0 through DstX1, within the visible tick range.
 */
namespace BrasaZo
{
    internal struct BboDrawCommand
    {
        internal long TileKey;
        internal int LevelId;
        internal long SegmentStartMs;
        internal int SrcColumn0;
        internal int SrcColumn1Exclusive;
        internal float DstX0;
        internal float DstX1;
        internal int FirstVisibleTick;
        internal int LastVisibleTickExclusive;
    }
}
