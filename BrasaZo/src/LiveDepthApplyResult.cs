/*
 * Reports whether a live depth update was accepted and what it changed.
 */
namespace BrasaZo
{
    internal struct LiveDepthApplyResult
    {
        internal bool Accepted;
        internal bool CanonicalChanged;
        internal bool PresentationChanged;
        internal bool SegmentAdvanced;
    }
}
