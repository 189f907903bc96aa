namespace BrasaZo;

internal static class NativeRendererFactory
{
    /// <summary>
    /// Returns a new session on each call; nothing is shared between the sessions it creates.
    /// </summary>
    internal static INativeChartRenderer Create() => new NativeRendererSession();

    /// <summary>
    /// A new session attached to the window, or null with the reason when the renderer cannot
    /// start (no library, a missing export, a wrong build or a refused creation); the failure is
    /// recorded through ProductDiagnostics.WriteException.
    /// </summary>
    internal static INativeChartRenderer? CreateAttached(System.IntPtr windowHandle, int width, int height, double dpiScale, out string error)
    {
        var created = Create();
        try
        {
            created.Attach(windowHandle, width, height, dpiScale);
            error = string.Empty;
            return created;
        }
        catch (System.Exception ex) when (ex is System.DllNotFoundException || ex is System.EntryPointNotFoundException || ex is System.BadImageFormatException || ex is System.InvalidOperationException)
        {
            created.Dispose();
            error = ex.Message;
            ProductDiagnostics.WriteException("Native renderer initialization", ex);
            return null;
        }
    }
}
