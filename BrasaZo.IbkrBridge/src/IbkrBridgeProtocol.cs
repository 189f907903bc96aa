/*
 * Holds the shared value types for the bridge's book and event data: side, depth operation and
 * removal kind as small integer codes, one book change, and a flat raw event record.
 */
namespace BrasaZo;

internal enum DepthSide : int
{
    Bid = 0,
    Ask = 1
}

internal enum DepthOperation : int
{
    Insert = 0,
    Update = 1,
    Remove = 2,
    Reset = 3
}

internal enum DepthRemovalSemantics : byte
{
    None = 0,
    ExplicitZero = 1,
    UnknownOutOfRange = 2,
}

internal struct IbkrBookChange
{
    internal bool IsBid;
    internal int PriceTicks;
    internal int Size;
    internal int Position;
    internal string VenueDepth;
    internal bool Removed;
    internal DepthRemovalSemantics RemovalSemantics;
}

internal static class RawEventKind
{
    internal const byte Depth = 1;
    internal const byte Bbo = 2;
    internal const byte Trade = 3;
}

/// <summary>
/// Kind selects the fields in use. Depth uses Side, Operation, PriceTicks, Size and Position; BBO
/// uses the bid and ask fields; trades use LastTicks, TradeVolume and TradeSide. Side and Operation
/// hold the enum values cast to bytes.
/// </summary>
internal struct RawEventRecord
{
    internal long UnixMs;
    internal long SourceUnixMs;
    internal long Sequence;
    internal string VenueDepth;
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
}
