/*
 * Describes one chart input as a plain value: its kind, pointer position and movement, wheel
 * delta, modifier keys, region and a reason text. Create fills every field in one call.
 */
namespace BrasaZo
{
    internal struct ChartInputCommand
    {
        internal ChartInputCommandKind Kind;
        internal double X;
        internal double Y;
        internal double Dx;
        internal double Dy;
        internal double TotalDx;
        internal double TotalDy;
        internal int WheelDelta;
        internal bool ControlDown;
        internal bool ShiftDown;
        internal bool AltDown;
        internal ChartInputRegion Region;
        internal string Reason;

        internal static ChartInputCommand Create(ChartInputCommandKind kind, double x, double y, double dx, double dy,
            double totalDx, double totalDy, int wheelDelta, bool controlDown, bool shiftDown, bool altDown,
            ChartInputRegion region, string reason)
        {
            // A null reason becomes an empty string, so commands built by Create never have a null
            // Reason; a default-constructed struct still does.
            return new ChartInputCommand { Kind = kind, X = x, Y = y, Dx = dx, Dy = dy, TotalDx = totalDx, TotalDy = totalDy,
                WheelDelta = wheelDelta, ControlDown = controlDown, ShiftDown = shiftDown, AltDown = altDown, Region = region, Reason = reason ?? "" };
        }
    }
}
