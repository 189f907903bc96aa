/*
 * Holds int codes for projected panel kinds, a record tying a panel value to a price and panel
 * kind, and a positioned volume profile label.
 */
namespace BrasaZo
{
    /// <summary>
    /// ProjectedPanelKind has no zero member, so an int of 0 matches no panel.
    /// </summary>
    internal static class ProjectedPanelKind
    {
        internal const int Dom = 1;
        internal const int AggregatedDom = 2;
        internal const int VisibleVolumeProfile = 3;
        internal const int SessionVolumeProfile = 4;
    }

    internal struct ProjectedPanelValueRect
    {
        /// <summary>
        /// IsValue flags whether Value carries a number for this rectangle.
        /// </summary>
        internal bool IsValue;
        internal long Value;
        internal int PriceTicks;
        internal int PanelKind;
    }

    internal struct VolumeProfileLabel
    {
        internal string Text;
        internal float X;
        internal float Y;
        internal float Size;
        internal uint Rgba;
        internal ProjectedPanelLabelAnchor Anchor;
    }
}
