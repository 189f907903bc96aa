namespace BrasaZo
{
    /// <summary>
    /// The BBO series one frame draws.
    /// </summary>
    internal sealed class BboFrame
    {
    }
}
