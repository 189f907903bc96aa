/*
 * Bid and ask weights at 1, 3, 5 and 10 levels, each stored as a long.
 */
namespace BrasaZo
{
    internal struct TradeBookImbalanceWeights
    {
        internal long Bid1;
        internal long Ask1;
        internal long Bid3;
        internal long Ask3;
        internal long Bid5;
        internal long Ask5;
        internal long Bid10;
        internal long Ask10;
    }
}
