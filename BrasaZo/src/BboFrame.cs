namespace BrasaZo
{
    /// <summary>
    /// The BBO series one frame draws: the quotes in the time span, oldest first, the first being
    /// the quote in force at the left edge.
    /// </summary>
    internal sealed class BboFrame
    {
        internal RawEventRecord[] Quotes = System.Array.Empty<RawEventRecord>();
    }
}
