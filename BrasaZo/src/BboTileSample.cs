/*
 * Holds one column's bid, ask and last prices in ticks, bid and ask sizes and a flags byte.
 */
using System;

namespace BrasaZo
{
    internal struct BboTileSample
    {
        internal int Column;
        internal int BidTicks;
        internal int AskTicks;
        internal int LastTicks;
        internal int BidSize;
        internal int AskSize;
        internal byte Flags;
    }
}
