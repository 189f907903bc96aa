namespace BrasaZo
{
    /// <summary>
    /// The DOM histogram one frame draws.
    /// </summary>
    internal sealed class DomHistogramFrame
    {
    }
}
