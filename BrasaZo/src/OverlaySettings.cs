/*
 * Holds every setting's default as a field initialiser, so new OverlaySettings() is the state that
 * a missing ini file or missing key leaves in place. OverlaySettingsIniStore finds these fields by
 * reflection, using each field's name as its key and its type to parse the value. Renaming a field
 * therefore orphans its saved value. A field of any type other than bool, int, uint or float would
 * be written but never read back. Every field is a value type, so the memberwise clone taken by
 * CapturePresentationSnapshot shares nothing with the live object.
 */
namespace BrasaZo;

/// <summary>
/// Every chart, panel and diagnostics setting, as plain fields so the settings pages, the ini
/// store and Restore defaults can reach them by name. Colours are packed 0xAARRGGBB.
/// </summary>
internal sealed class OverlaySettings
{
    // Surface, price scale and chart
    internal bool ProjectedSceneEnabled = false;
    /// <summary>
    /// Booleans are read with bool.TryParse, which ignores case, so True, true and TRUE all load;
    /// any other text leaves the default in place.
    /// </summary>
    internal bool PriceAutoFitEnabled = true;
    internal float TickRowGapDip = 1.25f;
    internal int PriceScaleModeIndex = 3;
    /// <summary>
    /// The store checks no ranges when it reads, so 0 or a negative number in the file reaches this
    /// interval unchanged.
    /// </summary>
    internal int LiveFrameAvailableMinIntervalMs = 100;
    internal float PriceAxisWidthDip = 88f;
    internal bool ShowPriceScale = true;
    internal bool ShowTimeScale = true;
    internal bool ShowGrid = true;
    /// <summary>
    /// Floats are written with the invariant culture, for example ChartGridOpacity=0.35, and read
    /// back only when finite; a comma decimal such as 0,35, or NaN or Infinity, is skipped and 0.35
    /// stays.
    /// </summary>
    internal float ChartGridOpacity = 0.35f;
    internal float ChartAxisLabelFontSizeDip = 11f;
    internal float ChartPanelTitleFontSizeDip = 13f;
    internal float ChartGridThicknessDip = 1f;
    internal float ChartFrameThicknessDip = 1f;
    internal bool ChartHoverTooltipEnabled = true;
    internal float ChartTooltipFontSizeDip = 12f;
    internal float ChartTooltipOpacity = 0.92f;
    /// <summary>
    /// Packed as 0xAARRGGBB, this value has alpha 0xF0 (240 of 255), red 0x18, green 0x1C and blue
    /// 0x22, so the tooltip background is nearly but not fully opaque.
    /// </summary>
    internal uint ChartTooltipBackgroundColorRgba = 0xF0181C22u;
    internal uint ChartTooltipBorderColorRgba = 0xFF3A424Du;
    internal uint ChartTooltipTextColorRgba = 0xFFE6E9EEu;
    internal int AntiAliasingModeIndex = 0;
    internal bool TickRowGapsEnabled = false;
    internal bool TickRowGapsPanelsEnabled = false;
    /// <summary>
    /// Index fields hold a plain int, and the ini stores that number; which option each number
    /// selects is not defined in this class.
    /// </summary>
    internal int ProjectionLensModeIndex = 0;

    // Heatmap
    internal bool HeatmapDeltaVfxEnabled = false;
    internal bool HeatmapDeltaVfxArrowsEnabled = false;
    internal bool HeatmapOverlayEnabled = true;
    internal float HeatmapDepthHeightDipPerUnit = 0.052f;
    internal int HeatmapExtrusionThresholdBucket = 7;
    /// <summary>
    /// This ceiling is an int, while the current and aggregated DOM ceilings are floats. A file
    /// line HeatmapDomDepthNormalizationCeilingUnits=100.5 fails int.TryParse and leaves 101, but
    /// the same text for CurrentDomDepthNormalizationCeilingUnits loads as 100.5.
    /// </summary>
    internal int HeatmapDomDepthNormalizationCeilingUnits = 101;
    internal bool HeatmapDomDepthNormalizationEnabled = true;
    internal bool HeatmapShaderDistanceFadeEnabled = true;

    // BBO
    internal bool BboOverlayEnabled = true;
    /// <summary>
    /// In the ini a colour appears as its decimal value, because Convert.ToString writes a uint in
    /// base 10 and Read parses it with NumberStyles.Integer. So 0xFF00FF42 is saved as 4278255426,
    /// and a hand-typed 0xFF00FF42 fails to parse and is skipped.
    /// </summary>
    internal uint BboBidColorRgba = 0xFF00FF42u;
    internal uint BboAskColorRgba = 0xFFEB00FFu;
    internal float BboBidThicknessDip = 1.45f;
    internal float BboAskThicknessDip = 1.45f;
    internal float BboVerticalStepConnectorOpacity = 1f;
    internal float BboVerticalStepConnectorThicknessDip = 2.5f;
    internal bool BboLinesVisible = true;
    internal bool BboMarkersVisible = true;

    // Trade bubbles and 3D markers
    internal bool TradeBubbleOverlayEnabled = true;
    internal uint TradeNumberBadgeContourColorRgba = 0xFFD0D5DAu;
    internal uint TradeNumberBadgeNeutralColorRgba = 0xFF9BA3B1u;
    /// <summary>
    /// An alpha of 0x89 (137 of 255, about 54%) makes the buy bubble translucent, and the sell
    /// colour's alpha of 0x7E is 126, while the cone colours beside them use 0xFF.
    /// </summary>
    internal uint TradeBubbleBuyColorRgba = 0x8900A80Du;
    internal uint TradeBubbleSellColorRgba = 0x7E95D2FAu;
    internal uint TradeConeBuyColorRgba = 0xFF00A878u;
    internal uint TradeConeSellColorRgba = 0xFFD63A28u;
    internal uint TradeConeOutlineColorRgba = 0xFF101410u;
    internal uint TradeConeContrastOutlineColorRgba = 0xFF101410u;
    internal uint TradeRocketBuyThrustColorRgba = 0xFF00DCD4u;
    internal uint TradeRocketSellThrustColorRgba = 0xFFFF7A2Bu;
    internal float TradeMarkerMinHeightDip = 8f;
    internal float TradeMarkerHeightDipPerContract = 0.15f;
    internal float TradeRobotProportionZ = 1f;
    internal float TradeRocketProportionZ = 1f;
    internal float TradeRocketThrustScale = 1.15f;
    internal float TradeNumberBadgeFrameThickness = 1f;
    internal float TradeNumberBadgeBadgeOpacity = 0.72f;
    internal float TradeConeSilhouetteWidthDip = 1.6f;
    internal float TradeExtrusionCameraYawDeg = -12f;
    internal float TradeExtrusionCameraPitchDeg = 48f;
    internal float TradeExtrusionCameraScale = 1f;
    internal float TradeBubbleMaxSizeDip = 40.92f;
    internal float TradeBubbleOutlineThicknessDip = 0.98f;
    internal float TradeConeContrastOutlineStrength = 0.7f;
    internal float TradeConeSilhouetteOutlineStrength = 0.7f;
    internal float TradeRobotContrastOutlineStrength = 0.7f;
    internal float TradeRobotSilhouetteOutlineStrength = 0.7f;
    internal float TradeConeHeightExtensionDip = 0f;
    internal float TradeRobotHeightExtensionDip = 0.32f;
    internal float TradeNumberBadgeHeightExtensionDip = 0.32f;
    internal float TradeRocketContrastOutlineStrength = 0.7f;
    internal float TradeRocketSilhouetteOutlineStrength = 0.7f;
    internal int TradeMarkerModeIndex = 1;
    internal int TradeMarkerNormalizationCurveIndex = 1;
    internal int TradeMarkerCollisionModeIndex = 1;
    internal int TradeRocketMaxSonicRings = 5;
    /// <summary>
    /// Counts such as TradeBubbleMaxVisibleCount and TradeRocketMaxSonicRings are ints like the
    /// indexes, so the same parse rule applies: digits with an optional sign and surrounding
    /// spaces, and nothing else.
    /// </summary>
    internal int TradeBubbleMaxVisibleCount = 247;
    internal int TradeBubbleInclusionThreshold = 10;
    internal int TradeBubbleFilterModeIndex = 0;
    internal int TradeBubbleNormalizationModeIndex = 0;
    internal float TradeBubbleFixedMaxMetric = 500f;
    internal int TradeMarkerNormalizationModeIndex = 1;
    internal int TradeMarkerNormalizationPercentileIndex = 0;
    internal float TradeMarkerFixedMaxContracts = 500f;
    internal float TradeBubbleMinSizeDip = 4f;
    internal float TradeBubbleScalePercent = 100f;
    internal float TradeMarkerMaxHeightDip = 120f;
    internal float TradeConeProportionX = 1f;
    internal float TradeConeProportionY = 1f;
    internal float TradeConeProportionZ = 1f;
    internal float TradeRobotProportionX = 1f;
    internal float TradeRobotProportionY = 1f;
    internal float TradeRocketProportionX = 1f;
    internal float TradeRocketProportionY = 1f;
    internal float TradeNumberBadgeProportionX = 1f;
    internal float TradeNumberBadgeProportionY = 1f;
    internal float TradeNumberBadgeProportionZ = 1f;
    internal float TradeMarkerCollisionRadiusPx = 12f;
    internal int TradeConeSegments = 24;
    internal bool TradeConeTopDiskEnabled = true;
    internal bool TradeConeSilhouetteEnabled = true;
    internal bool TradeRobotSelectedOnly = false;
    internal bool TradeRocketSelectedOnly = false;
    internal bool TradeRocketThrustEnabled = true;
    internal bool TradeRocketSonicRingsEnabled = true;
    internal int TradeNumberBadgeDisplayModeIndex = 0;
    internal int TradeNumberBadgeValueFormatIndex = 0;
    internal int TradeNumberBadgeLodModeIndex = 0;
    internal float TradeNumberBadgeTextScale = 1f;
    internal float TradeNumberBadgeCornerThreshold = 0.6f;
    internal uint TradeBubbleOutlineColorRgba = 0xFF101418u;
    internal uint TradeConeSilhouetteOutlineColorRgba = 0xFF000000u;
    internal uint TradeRobotBuyColorRgba = 0xFF00A878u;
    internal uint TradeRobotSellColorRgba = 0xFFD63A28u;
    internal uint TradeRobotOutlineColorRgba = 0xFF101410u;
    internal uint TradeRobotContrastOutlineColorRgba = 0xFF101410u;
    internal uint TradeRobotSilhouetteOutlineColorRgba = 0xFF000000u;
    internal uint TradeRocketBuyColorRgba = 0xFF00A878u;
    internal uint TradeRocketSellColorRgba = 0xFFD63A28u;
    internal uint TradeRocketOutlineColorRgba = 0xFF101410u;
    internal uint TradeRocketContrastOutlineColorRgba = 0xFF101410u;
    internal uint TradeRocketSilhouetteOutlineColorRgba = 0xFF000000u;
    internal uint TradeNumberBadgeBuyColorRgba = 0xFF3DDC84u;
    internal uint TradeNumberBadgeSellColorRgba = 0xFFFF5A4Eu;
    internal float TradeExtrusionCameraDistanceDip = 1800f;
    internal float TradeExtrusionCameraFocalOffsetXDip = 0f;
    internal float TradeExtrusionCameraFocalOffsetYDip = 0f;

    // Cursor
    internal int CursorModeIndex = 0;
    internal bool CursorBlockFlashEnabled = true;
    internal int CursorBlockFlashRenderIntervalMs = 100;
    internal float CursorBlockFlashHz = 2f;
    internal float CursorBlockHighlightStrength = 0.9f;
    internal float CursorBlockFlashMinStrength = 0.35f;
    internal float CursorOpacity = 0.8f;
    internal float CursorLabelFontSizeDip = 11f;
    internal uint CursorColorRgba = 0xFFE6E9EEu;

    // DOM and aggregated DOM histograms
    internal bool HistogramOverlayEnabled = true;
    internal bool CurrentDomDepthNormalizationEnabled = true;
    internal float CurrentDomDepthNormalizationCeilingUnits = 100f;
    internal bool HistogramShowDomLabel = true;
    internal bool HistogramShowValueLabels = true;
    internal int HistogramColorModeIndex = 0;
    internal float HistogramOpacity = 0.85f;
    internal uint HistogramBidColorRgba = 0xFF2E9E5Bu;
    internal uint HistogramAskColorRgba = 0xFFD9534Fu;
    internal bool HistogramAggregatedOverlayEnabled = false;
    internal int AggregatedDomPriceScaleModeIndex = 0;
    internal bool AggregatedDomDepthNormalizationEnabled = true;
    internal float AggregatedDomDepthNormalizationCeilingUnits = 100f;
    internal bool AggregatedHistogramShowValueLabels = true;
    internal int AggregatedHistogramColorModeIndex = 0;
    internal float AggregatedHistogramOpacity = 0.85f;
    internal uint AggregatedHistogramBidColorRgba = 0xFF2E9E5Bu;
    internal uint AggregatedHistogramAskColorRgba = 0xFFD9534Fu;

    // Volume profiles
    internal bool VisibleVolumeProfileEnabled = true;
    internal int VisibleVolumeProfileModeIndex = 0;
    internal float VisibleVolumeProfileOpacity = 0.75f;
    /// <summary>
    /// Like every float here, this loads any finite value without clamping, so 150 in the file
    /// arrives as 150.
    /// </summary>
    internal float VisibleVolumeProfileValueAreaPercent = 70f;
    internal bool VisibleVolumeProfileShowPoc = true;
    internal bool VisibleVolumeProfileShowValueArea = true;
    internal bool SessionVolumeProfileEnabled = true;
    internal int SessionVolumeProfileLookbackMinutes = 0;
    internal int SessionVolumeProfilePriceScaleModeIndex = 0;
    internal int SessionVolumeProfileModeIndex = 0;
    internal float SessionVolumeProfileOpacity = 0.75f;
    internal float SessionVolumeProfileValueAreaPercent = 70f;
    internal bool SessionVolumeProfileShowPoc = true;
    internal bool SessionVolumeProfileShowValueArea = true;

    // 3D scene light
    internal bool SceneLightingEnabled = true;
    internal float SceneLightYawDeg = -35f;
    internal float SceneLightPitchDeg = 45f;
    internal float SceneLightAmbientStrength = 0.35f;
    internal float SceneLightDirectionalStrength = 0.85f;
    internal float SceneLightRimStrength = 0.25f;

    // Docked windows (layout; kept by Restore defaults)
    internal bool DockedDomWindowVisible = true;
    internal bool DockedAggregatedDomWindowVisible = false;
    internal bool DockedVisibleVpWindowVisible = false;
    internal bool DockedSessionVpWindowVisible = false;

    // Diagnostics
    internal bool DiagnosticsLoggingEnabled = false;
    internal bool PreviewSoakDiagnosticsEnabled = false;

    /// <summary>
    /// A copy for one rendered frame, so a setting changed while the frame is drawn cannot tear
    /// it.
    /// </summary>
    internal OverlaySettings CapturePresentationSnapshot() => (OverlaySettings)MemberwiseClone();
}
