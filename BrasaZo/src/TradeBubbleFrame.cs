namespace BrasaZo
{
    /// <summary>
    /// The trade bubbles one frame draws, one marker per trade, oldest first, with the session's
    /// largest trade and its trade volume at the 3D markers' normalization percentile.
    /// </summary>
    internal sealed class TradeBubbleFrame
    {
        internal TradeMarkerMeta[] Markers = System.Array.Empty<TradeMarkerMeta>();
        internal int SessionMaxVolume, SessionPercentileVolume;
    }
}
