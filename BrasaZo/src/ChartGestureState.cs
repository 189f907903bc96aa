/*
 * Enumerates the phases a chart pointer gesture can be in, from hover through pending and active
 * states to cancelled.
 */
namespace BrasaZo
{
    internal enum ChartGestureState
    {
        None = 0,
        Hover = 1,
        PendingLeftGesture = 2,
        ChartPan = 3,
        PendingRightGesture = 4,
        CameraDrag = 5,
        PendingFocalPan = 6,
        FocalPan = 7,
        Wheel = 8,
        Click = 9,
        Cancelled = 10
    }
}
