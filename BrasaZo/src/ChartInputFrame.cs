namespace BrasaZo
{
    /// <summary>
    /// Raw input events fed into gesture handling.
    /// </summary>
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

    /// <summary>
    /// Screen area under the pointer, which decides how an input event is routed.
    /// </summary>
    internal enum ChartInputRegion
    {
        Unknown = 0,
        ChartBody = 1,
        PriceScale = 2,
        DomPanel = 3,
        AggregatedDomPanel = 4,
        VisibleVpPanel = 5,
        SessionVpPanel = 6,
        TimeAxis = 7,
        TopChrome = 8,
        BottomChrome = 9,
        Outside = 10
    }

    internal enum ChartPointerButton
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 3
    }
}
