namespace BrasaZo
{
    /// <summary>
    /// The sealed BBO tiles composed for the viewport.
    /// </summary>
    internal sealed class BboViewportCompositor
    {
    }
}
