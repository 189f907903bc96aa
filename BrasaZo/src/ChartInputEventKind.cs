/*
 * Seven chart input event kinds with fixed numeric values, pointer kinds first.
 */
namespace BrasaZo
{
    internal enum ChartInputEventKind
    {
        PointerDown = 0,
        PointerMove = 1,
        PointerUp = 2,
        PointerLeave = 3,
        MouseWheel = 4,
        LostCapture = 5,
        KeyModifierChanged = 6
    }
}
