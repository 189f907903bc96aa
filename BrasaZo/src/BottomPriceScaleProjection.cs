/*
 * Holds two projected axis endpoints and an outward X/Y pair.
 */
namespace BrasaZo
{
    internal struct BottomPriceScaleProjection
    {
        internal ProjectedPoint AxisTop;
        internal ProjectedPoint AxisBottom;
        internal float OutwardX;
        internal float OutwardY;
    }
}
