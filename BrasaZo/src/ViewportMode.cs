/*
 * Tells whether the viewport follows live data or is moved manually.
 */
namespace BrasaZo
{
    internal enum ViewportMode
    {
        FollowLive = 0,
        Manual = 1
    }
}
