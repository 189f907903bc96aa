/*
 * Names the commands chart input can produce. Pan, camera drag and focal pan each come as begin
 * and end commands, with an update or pan command between them. Every value is fixed explicitly,
 * from None at 0 to SelectInspectionRow at 21.
 */
namespace BrasaZo
{
    internal enum ChartInputCommandKind
    {
        None = 0,
        MoveCursor = 1,
        BeginPan = 2,
        PanViewport = 3,
        EndPan = 4,
        ZoomTime = 5,
        ZoomPrice = 6,
        SelectTradeMarker = 7,
        BeginCameraDrag = 8,
        UpdateCameraDrag = 9,
        EndCameraDrag = 10,
        RequestRender = 11,
        SetManualMode = 12,
        ReturnToFollowLive = 13,
        CancelGesture = 14,
        ZoomCamera = 15,
        PanTime = 16,
        PanPrice = 17,
        BeginFocalPan = 18,
        UpdateFocalPan = 19,
        EndFocalPan = 20,
        SelectInspectionRow = 21
    }
}
