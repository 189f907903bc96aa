/*
 * A projected screen point with X, Y and a depth value.
 */
namespace BrasaZo
{
    internal struct ProjectedPoint
    {
        internal float X;
        internal float Y;
        internal float Depth;
    }
}
