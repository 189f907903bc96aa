/*
 * Int codes for the source of a linked price hover, with None at 0.
 */
namespace BrasaZo
{
    internal static class LinkedPriceHoverSourceKind
    {
        internal const int None = 0;
        internal const int Chart = 1;
        internal const int DockedPanel = 2;
    }
}
