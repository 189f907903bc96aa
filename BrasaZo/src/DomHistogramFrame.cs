namespace BrasaZo
{
    /// <summary>
    /// The DOM histogram one frame draws: the book's levels, price ascending, each standing for a
    /// row of TicksPerRow ticks around its price.
    /// </summary>
    internal sealed class DomHistogramFrame
    {
        internal RawDepthBookLevel[] Levels = System.Array.Empty<RawDepthBookLevel>();
        internal int TicksPerRow = 1;
    }
}
