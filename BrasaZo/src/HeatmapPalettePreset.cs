/*
 * An immutable, named bid and ask colour set with one shared Default instance. Apply copies its
 * six colours into an OverlaySettings, and each histogram colour goes to both the plain and the
 * aggregated histogram fields.
 */
namespace BrasaZo;

/// <summary>
/// A colour set for the bid and ask side, applied to the BBO lines, the trade bubbles and the DOM
/// histograms together. Colours are packed 0xAARRGGBB.
/// </summary>
internal sealed class HeatmapPalettePreset
{
    /// <summary>
    /// Default is the one instance declared here, and the constructor is private, so no code
    /// outside this class can create a preset.
    /// </summary>
    internal static readonly HeatmapPalettePreset Default = new("Default", 0xFF00FF42u, 0xFFEB00FFu, 0x8900A80Du, 0x7E95D2FAu, 0xFF2E9E5Bu, 0xFFD9534Fu);

    internal readonly string Name;
    internal readonly uint BidColorRgba;
    internal readonly uint AskColorRgba;
    internal readonly uint BuyBubbleColorRgba;
    internal readonly uint SellBubbleColorRgba;
    internal readonly uint HistogramBidColorRgba;
    internal readonly uint HistogramAskColorRgba;

    private HeatmapPalettePreset(string name, uint bid, uint ask, uint buyBubble, uint sellBubble, uint histogramBid, uint histogramAsk)
    {
        Name = name;
        BidColorRgba = bid;
        AskColorRgba = ask;
        BuyBubbleColorRgba = buyBubble;
        SellBubbleColorRgba = sellBubble;
        HistogramBidColorRgba = histogramBid;
        HistogramAskColorRgba = histogramAsk;
    }

    /// <summary>
    /// Overwrites the settings in place. Neither argument is checked for null.
    /// </summary>
    internal static void Apply(OverlaySettings settings, HeatmapPalettePreset preset)
    {
        settings.BboBidColorRgba = preset.BidColorRgba;
        settings.BboAskColorRgba = preset.AskColorRgba;
        settings.TradeBubbleBuyColorRgba = preset.BuyBubbleColorRgba;
        settings.TradeBubbleSellColorRgba = preset.SellBubbleColorRgba;
        // The chained assignment gives the aggregated DOM histogram the same colour as the plain
        // one, so the two match right after Apply.
        settings.HistogramBidColorRgba = settings.AggregatedHistogramBidColorRgba = preset.HistogramBidColorRgba;
        settings.HistogramAskColorRgba = settings.AggregatedHistogramAskColorRgba = preset.HistogramAskColorRgba;
    }
}
