/*
 * Identifies which region of the chart window a pointer input falls in, with Unknown as the zero
 * default.
 */
namespace BrasaZo
{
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
}
