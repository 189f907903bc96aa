namespace BrasaZo
{
    /// <summary>
    /// The trade bubbles one frame draws, one marker per trade, oldest first.
    /// </summary>
    internal sealed class TradeBubbleFrame
    {
        internal TradeMarkerMeta[] Markers = System.Array.Empty<TradeMarkerMeta>();
    }
}
