/*
 * Any value outside the six named cases, Custom included, is shown as Custom. Apply writes all
 * four docked-window flags at once, so a preset replaces the visible set rather than adding to it.
 */
namespace BrasaZo;

/// <summary>
/// The layout presets' names and the docked windows each one shows.
/// </summary>
internal static class StandaloneLayoutPresets
{
    internal static string DisplayName(StandaloneLayoutPreset preset)
    {
        switch (preset)
        {
            case StandaloneLayoutPreset.Default: return "Default";
            case StandaloneLayoutPreset.ChartDom: return "Chart + DOM";
            case StandaloneLayoutPreset.ChartDomAggDom: return "Chart + DOM + Agg DOM";
            case StandaloneLayoutPreset.ChartVolumeProfile: return "Chart + Volume Profile";
            case StandaloneLayoutPreset.ReplayReview: return "Replay review";
            case StandaloneLayoutPreset.MinimalChart: return "Minimal chart";
            default: return "Custom";
        }
    }

    /// <summary>
    /// Sets the docked windows a preset shows; Custom keeps the windows as they are.
    /// </summary>
    internal static void Apply(StandaloneLayoutPreset preset, OverlaySettings settings)
    {
        if (preset == StandaloneLayoutPreset.Custom)
            return;
        // The DOM window shows for Default, Chart + DOM and Chart + DOM + Agg DOM. Minimal chart
        // turns all four windows off, and Default shows the DOM alone.
        settings.DockedDomWindowVisible = preset == StandaloneLayoutPreset.Default || preset == StandaloneLayoutPreset.ChartDom || preset == StandaloneLayoutPreset.ChartDomAggDom;
        settings.DockedAggregatedDomWindowVisible = preset == StandaloneLayoutPreset.ChartDomAggDom;
        // The visible-range and session volume profiles always show together, only for Chart +
        // Volume Profile and Replay review.
        settings.DockedVisibleVpWindowVisible = preset == StandaloneLayoutPreset.ChartVolumeProfile || preset == StandaloneLayoutPreset.ReplayReview;
        settings.DockedSessionVpWindowVisible = preset == StandaloneLayoutPreset.ChartVolumeProfile || preset == StandaloneLayoutPreset.ReplayReview;
    }
}
