/*
 * Profile kinds, visible or session, and the volume totals at one price split by bid, ask, buy and
 * sell.
 */
namespace BrasaZo
{
    internal enum VolumeProfileKind
    {
        Visible = 0,
        Session = 1
    }

    internal struct VolumeAtPrice
    {
        internal int PriceTicks;
        internal long Total;
        internal long Bid;
        internal long Ask;
        internal long Buy;
        internal long Sell;
    }
}
