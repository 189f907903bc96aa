/*
 * A market price plus a tick range for viewport navigation.
 */
namespace BrasaZo
{
    internal struct ViewportNavigationPriceInput
    {
        internal LivePriceAuthority MarketPrice;
        internal int MinPriceTicks;
        internal int MaxPriceTicks;
    }
}
