/*
 * Option enums for trade number badges: level of detail, frame style, when corners show, raw or
 * compact values, and whether bid/ask, total or delta is displayed, each starting at 0.
 */
namespace BrasaZo
{
    internal enum TradeNumberBadgeLodMode
    {
        Off = 0,
        Auto = 1,
    }

    internal enum TradeNumberBadgeFrameMode
    {
        FullRectangle = 0,
        CornerBrackets = 1,
        FullRectangleAndCorners = 2,
    }

    internal enum TradeNumberBadgeCornerMode
    {
        Off = 0,
        Always = 1,
        ImbalanceThresholdOnly = 2,
    }

    internal enum TradeNumberBadgeValueFormat
    {
        Raw = 0,
        Compact = 1,
    }

    internal enum TradeNumberBadgeDisplayMode
    {
        BidAsk = 0,
        Total = 1,
        Delta = 2,
    }
}
