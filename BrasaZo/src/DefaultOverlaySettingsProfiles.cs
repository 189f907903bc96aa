/*
 * Builds two starting OverlaySettings objects. The projected profile differs from a fresh instance
 * only in turning the projected scene on. The flat profile overwrites heatmap, Bbo, trade marker,
 * bubble, cone, robot, rocket, price axis and cursor values with fixed numbers. Each factory call
 * returns a new instance, so callers can change the result without affecting profiles created
 * later.
 */
namespace BrasaZo;

internal static class DefaultOverlaySettingsProfiles
{
    internal static OverlaySettings CreateProjectedProfile()
    {
        // Every other property keeps its OverlaySettings initializer value, because the flat
        // defaults are not applied on this path.
        return new OverlaySettings { ProjectedSceneEnabled = true };
    }

    internal static OverlaySettings CreateFlatProfile()
    {
        var s = new OverlaySettings();
        // Fills the new instance in place, so the null guard inside never triggers from this
        // caller.
        ApplyFlatProfileDefaults(s);
        return s;
    }

    private static void ApplyFlatProfileDefaults(OverlaySettings s)
    {
        // A null argument is ignored silently instead of throwing, so callers get no signal that
        // nothing was set.
        if (s == null)
        {
            return;
        }

        s.HeatmapDepthHeightDipPerUnit = 0.052f;
        s.HeatmapDomDepthNormalizationCeilingUnits = 101;
        s.HeatmapExtrusionThresholdBucket = 7;
        s.HeatmapDeltaVfxEnabled = false;
        s.HeatmapDeltaVfxArrowsEnabled = false;
        // Runs before the Bbo and trade assignments below, so those later values win for any
        // property the preset also writes.
        HeatmapPalettePreset.Apply(s, HeatmapPalettePreset.Default);
        s.BboBidThicknessDip = 1.4504566f;
        s.BboAskThicknessDip = 1.4504566f;
        s.BboBidColorRgba = 4278255426u;
        s.BboAskColorRgba = 4293591295u;
        s.BboVerticalStepConnectorOpacity = 1f;
        s.BboVerticalStepConnectorThicknessDip = 2.5216894f;
        s.TradeMarkerModeIndex = 1;
        s.TradeMarkerMinHeightDip = 8f;
        s.TradeMarkerHeightDipPerContract = 0.15f;
        s.TradeRobotProportionZ = 1f;
        s.TradeRocketProportionZ = 1f;
        s.TradeRocketThrustScale = 1.15f;
        s.TradeRocketMaxSonicRings = 5;
        s.TradeNumberBadgeFrameThickness = 1f;
        s.TradeNumberBadgeBadgeOpacity = 0.72f;
        s.TradeNumberBadgeContourColorRgba = 4291876314u;
        s.TradeNumberBadgeNeutralColorRgba = 4288325041u;
        s.TradeMarkerNormalizationCurveIndex = 1;
        s.TradeMarkerCollisionModeIndex = 1;
        s.TradeConeSilhouetteWidthDip = 1.6f;
        s.TradeExtrusionCameraYawDeg = -12f;
        s.TradeExtrusionCameraPitchDeg = 48f;
        s.TradeExtrusionCameraScale = 1f;
        // Set to false explicitly, so the flat profile stays flat whatever the OverlaySettings
        // default is.
        s.ProjectedSceneEnabled = false;
        s.TradeBubbleMaxVisibleCount = 247;
        s.TradeBubbleInclusionThreshold = 10;
        s.TradeBubbleMaxSizeDip = 40.920246f;
        s.TradeBubbleOutlineThicknessDip = 0.9815951f;
        s.TradeBubbleBuyColorRgba = 2298521613u;
        s.TradeBubbleSellColorRgba = 2123759866u;
        s.TradeConeBuyColorRgba = 4278233208u;
        s.TradeConeSellColorRgba = 4292225064u;
        s.TradeConeOutlineColorRgba = 4279242768u;
        // Uses the same value as the plain cone outline color.
        s.TradeConeContrastOutlineColorRgba = 4279242768u;
        s.TradeConeContrastOutlineStrength = 0.7f;
        s.TradeConeSilhouetteOutlineStrength = 0.75f;
        s.TradeRobotContrastOutlineStrength = 0.7f;
        s.TradeRobotSilhouetteOutlineStrength = 0.75f;
        s.TradeConeHeightExtensionDip = 0f;
        s.TradeRobotHeightExtensionDip = 0.32f;
        s.TradeNumberBadgeHeightExtensionDip = 0.32f;
        s.TradeRocketContrastOutlineStrength = 0.7f;
        s.TradeRocketSilhouetteOutlineStrength = 0.75f;
        s.TradeRocketBuyThrustColorRgba = 4278248916u;
        s.TradeRocketSellThrustColorRgba = 4294921003u;
        s.PriceScaleModeIndex = 3;
        s.TickRowGapDip = 1.25f;
        // The axis width is a whole number of dips, unlike the fractional row gap above it.
        s.PriceAxisWidthDip = 88;
        s.CursorModeIndex = 0;
    }
}
