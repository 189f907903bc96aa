namespace BrasaZo
{
    /// <summary>
    /// The DOM histogram one frame draws: the book's levels, price ascending.
    /// </summary>
    internal sealed class DomHistogramFrame
    {
        internal RawDepthBookLevel[] Levels = System.Array.Empty<RawDepthBookLevel>();
    }
}
