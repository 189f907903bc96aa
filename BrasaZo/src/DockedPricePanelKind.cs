/*
 * Lists the docked price panel kinds from 0, while the ProjectedPanelKind constants start at 1.
 */
namespace BrasaZo
{
    internal enum DockedPricePanelKind
    {
        CurrentDom = 0,
        AggregatedDom = 1,
        VisibleVolumeProfile = 2,
        SessionVolumeProfile = 3
    }
}
