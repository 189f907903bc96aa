/*
 * One trade tile bucket at a column and price: buy, sell and neutral volume, print count, largest
 * print, time span, largest trade and book imbalance.
 */
namespace BrasaZo
{
    internal struct TradeTileBucket
    {
        internal int Column;
        internal int PriceTicks;
        internal int BuyVolume;
        internal int SellVolume;
        internal int NeutralVolume;
        internal int Count;
        internal int MaxPrint;
        internal long StartTimeMs;
        internal long EndTimeMs;
        internal int LargestTradeVolume;
        internal int LargestTradeSide;
        internal long LargestTradeTimeMs;
        internal TradeBookImbalanceWeights BookImbalance;
    }
}
