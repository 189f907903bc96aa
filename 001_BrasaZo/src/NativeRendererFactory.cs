namespace BrasaZo;

internal static class NativeRendererFactory
{
    /// <summary>
    /// Returns a new session on each call; nothing is shared between the sessions it creates.
    /// </summary>
    internal static INativeChartRenderer Create() => new NativeRendererSession();
}
