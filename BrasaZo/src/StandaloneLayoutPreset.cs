/*
 * Named standalone layout presets, numbered explicitly with Custom at 0.
 */
namespace BrasaZo
{
    internal enum StandaloneLayoutPreset
    {
        Custom = 0,
        Default = 1,
        ChartDom = 2,
        ChartDomAggDom = 3,
        ChartVolumeProfile = 4,
        ReplayReview = 5,
        MinimalChart = 6,
    }
}
