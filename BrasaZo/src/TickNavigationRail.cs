using System.Windows.Controls;

namespace BrasaZo;

/// <summary>
/// The price rail beside the chart: the price scale choice and whether the price range fits itself
/// to the data.
/// </summary>
internal sealed class TickNavigationRail : TextBlock
{
    internal void SetState(int priceScaleModeIndex, bool priceAutoFit)
    {
        int ticks = ViewportProjection.TicksPerRow(priceScaleModeIndex);
        Text = ticks + (ticks == 1 ? " tick" : " ticks") + " per row" + (priceAutoFit ? " · auto-fit" : string.Empty);
    }
}
