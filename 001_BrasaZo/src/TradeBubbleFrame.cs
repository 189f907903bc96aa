namespace BrasaZo
{
    /// <summary>
    /// The trade bubbles one frame draws.
    /// </summary>
    internal sealed class TradeBubbleFrame
    {
    }
}
