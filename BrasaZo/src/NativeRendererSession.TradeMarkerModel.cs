/*
 * Holds one trade marker's data as plain fields, with no methods, defaults or checks, nested
 * privately in NativeRendererSession. Because it is a value type, changing a copy taken from a
 * collection leaves the stored element unchanged.
 */
using System;

namespace BrasaZo;

internal sealed partial class NativeRendererSession : IDisposable, INativeChartRenderer
{
    /// <summary>
    /// Being private and nested, the struct can be used only by code inside NativeRendererSession,
    /// so changing its fields affects only that class.
    /// </summary>
    private struct TradeMarkerModel
    {
        /// <summary>
        /// In a default-initialized marker, Instrument and SourceKind are null, every number is
        /// zero and every bool is false. Code reading these fields must handle those values.
        /// </summary>
        internal string Instrument;
        internal ulong MarkerId;
        internal int Key;
        internal long TimeMs;
        internal int PriceTicks;
        internal int Volume;
        internal int BuyVolume;
        internal int SellVolume;
        internal int NeutralVolume;
        internal int PrintCount;
        internal int Kind;
        internal long StartTimeMs;
        internal long EndTimeMs;
        internal int LargestTradeVolume;
        internal int LargestTradeSide;
        internal long LargestTradeTimeMs;
        internal int LargestTradePriceTicks;
        internal int NativePriceLevelCount;
        internal int TimeSliceCount;
        internal int ConsolidatedGroupCount;
        internal int AggregationWindowMs;
        internal string SourceKind;
        internal TradeBookImbalanceWeights BookImbalance;
        internal float BidPercent;
        internal float AskPercent;
        internal bool BookDepthAvailable;
        internal float X;
        internal float Y;
        internal float OriginZ;
        internal float BaseZ;
        internal bool HasHeatmapAnchor;
        internal ulong AnchorTileKey;
        internal int AnchorRowIndex;
        internal int AnchorSourceColumn0;
        internal int AnchorSourceColumn1Exclusive;
        internal float AnchorBlockWidth;
        internal float AnchorBlockHeight;
        internal float RadiusX;
        internal float RadiusY;
        internal float Height;
        internal float VelocityPerSecond;
        internal int VelocityActivityBucket;
        internal uint Fill;
        internal uint Side;
        internal uint Top;
        internal uint Outline;
        internal uint BuyFill;
        internal uint SellFill;
        internal uint Flags;
    }
}
