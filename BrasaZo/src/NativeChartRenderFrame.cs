/*
 * A mutable bundle of everything one chart frame is drawn from. It is filled field by field and
 * handed to NativeRenderHost.Draw. The NativePresentationFrame constructor reads these fields when
 * it runs, so any field it regroups must already be set by then.
 */
namespace BrasaZo
{
    internal sealed class NativeChartRenderFrame
    {
        internal ViewportProjection Projection;
        internal OverlaySettings Settings;
        internal FrameEvaluation Evaluation;
        /// <summary>
        /// The hit indexes, the inspection records, Evaluation, the raw CVD pair and
        /// ForceHeatmapUploadDrain are not carried into NativePresentationFrame, so only code that
        /// reads this object directly sees them.
        /// </summary>
        internal TradeMarkerHitIndex TradeMarkerHitIndex;
        internal ProjectedHeatmapHitIndex HeatmapBlockHitIndex;
        internal TradeMarkerInspectionRecordSet TradeMarkerInspectionRecords;
        internal TradeMarkerResolvedSettings TradeMarkerSettings;
        internal int HoveredTradeKey;
        internal HeatmapFrame[] Heatmaps;
        internal BboViewportCompositor SealedBbo;
        internal TradeViewportCompositor SealedTrades;
        internal BboFrame Bbo;
        internal TradeBubbleFrame Trades;
        internal DomHistogramFrame Histogram;
        internal DomHistogramFrame AggregatedHistogram;
        internal VolumeProfileFrame VisibleVolumeProfile;
        internal VolumeProfileFrame SessionVolumeProfile;
        internal bool CursorVisible;
        internal HeatmapBlockSelection SelectedHeatmapBlock;
        internal HeatmapBlockSelection CursorHeatmapBlock;
        internal double CursorX;
        internal double CursorY;
        internal long CurrentTimeMs;
        internal bool HasRawCvdRatePerSecond;
        internal long RawCvdRatePerSecond;
        internal bool ForceHeatmapUploadDrain;
    }
}
