/*
 * One text label of a Dom histogram, with position, size, packed colour and anchor.
 */
namespace BrasaZo
{
    internal struct DomHistogramLabel
    {
        internal string Text;
        internal float X;
        internal float Y;
        internal float Size;
        internal uint Rgba;
        internal ProjectedPanelLabelAnchor Anchor;
    }
}
