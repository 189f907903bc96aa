/*
 * One book price level: its side, price in ticks and size, with Bid 0 and Ask 1.
 */
namespace BrasaZo
{
    internal struct BookLevel
    {
        internal DepthSide Side;
        internal int PriceTicks;
        internal int Size;
    }

    internal enum DepthSide { Bid = 0, Ask = 1 }
}
