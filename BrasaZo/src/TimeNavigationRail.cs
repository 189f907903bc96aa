using System.Windows.Controls;

namespace BrasaZo;

/// <summary>
/// The time rail under the chart: the span shown and whether the view follows the latest data.
/// </summary>
internal sealed class TimeNavigationRail : TextBlock
{
    internal void SetState(long spanMs, bool followLatest)
    {
        Text = (spanMs >= 60_000 ? (spanMs / 60_000.0).ToString("0.#") + " min" : (spanMs / 1000.0).ToString("0.#") + " s")
            + (followLatest ? " · following live" : " · manual");
    }
}
