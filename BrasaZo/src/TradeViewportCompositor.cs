namespace BrasaZo
{
    /// <summary>
    /// The sealed trade tiles composed for the viewport.
    /// </summary>
    internal sealed class TradeViewportCompositor
    {
    }
}
