/*
 * Pairs an open segment snapshot with a book array, its Count, the segment start and end times and
 * a revision, and HasData marks whether it holds anything.
 */
namespace BrasaZo
{
    internal struct ArchiveTerminalBookSnapshot
    {
        internal bool HasData;
        internal OpenSegmentSnapshot Snapshot;
        internal BookLevel[] Book;
        internal int Count;
        internal long SegmentStartMs;
        internal long SegmentEndMs;
        internal int Revision;
    }
}
