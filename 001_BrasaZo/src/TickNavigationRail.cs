using System.Windows.Controls;

namespace BrasaZo;

/// <summary>
/// The price rail beside the chart: the price scale choice and whether the price range fits itself
/// to the data.
/// </summary>
internal sealed class TickNavigationRail : TextBlock
{
    private static readonly int[] TicksPerRow = { 1, 2, 4, 8, 12, 16, 24, 32, 48, 64 };

    internal void SetState(int priceScaleModeIndex, bool priceAutoFit)
    {
        int ticks = TicksPerRow[System.Math.Clamp(priceScaleModeIndex, 0, TicksPerRow.Length - 1)];
        Text = ticks + (ticks == 1 ? " tick" : " ticks") + " per row" + (priceAutoFit ? " · auto-fit" : string.Empty);
    }
}
