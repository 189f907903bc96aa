/*
 * A volume profile: its entries with a count, the session start, last trade time and a revision.
 */
namespace BrasaZo
{
    internal struct VolumeProfileSnapshot
    {
        internal long SessionStartMs;
        internal long LastTradeMs;
        internal int Revision;
        internal VolumeAtPrice[] Entries;
        internal int Count;
    }
}
