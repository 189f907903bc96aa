/*
 * One flat record type serves depth, Bbo and trade events, and its Kind byte holds a RawEventKind
 * constant. The same file defines the book level type used in seed books.
 */
namespace BrasaZo
{
    internal struct RawDepthBookLevel
    {
        internal int PriceTicks;
        internal byte Side;
        internal int Size;
    }

    internal static class RawEventKind
    {
        /// <summary>
        /// Kinds start at 1, so a zero-filled record matches none of them.
        /// </summary>
        internal const byte Depth = 1;
        internal const byte Bbo = 2;
        internal const byte Trade = 3;
    }

    internal struct RawEventRecord
    {
        internal long UnixMs;
        internal long Sequence;
        internal byte Kind;
        internal byte Side;
        internal byte Operation;
        internal byte RemovalSemantics;
        internal int PriceTicks;
        internal int Size;
        internal int Position;
        internal int BidTicks;
        internal int AskTicks;
        internal int LastTicks;
        internal int BidSize;
        internal int AskSize;
        internal int TradeVolume;
        internal byte TradeSide;
        /// <summary>
        /// Book depth values at 1, 3, 5 and 10 levels per side match the pairs held in
        /// TradeBookImbalanceWeights.
        /// </summary>
        internal int BookBidDepth1;
        internal int BookAskDepth1;
        internal int BookBidDepth3;
        internal int BookAskDepth3;
        internal int BookBidDepth5;
        internal int BookAskDepth5;
        internal int BookBidDepth10;
        internal int BookAskDepth10;
    }
}
