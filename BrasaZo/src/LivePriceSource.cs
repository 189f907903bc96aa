/*
 * Names a source for a live price: last trade, midpoint, bid or ask.
 */
namespace BrasaZo
{
    internal enum LivePriceSource
    {
        None = 0,
        LastTrade = 1,
        Midpoint = 2,
        Bid = 3,
        Ask = 4
    }
}
