namespace BrasaZo;

/// <summary>
/// Everything the diagnostics package needs from the window, filled in on the dispatcher before
/// the export runs in the background.
/// </summary>
internal sealed class DiagnosticsExportRequest
{
    internal string SystemSummary = string.Empty;
    internal string SupportSummary = string.Empty;
    internal string RendererSummary = string.Empty;
    internal string ConnectionSummary = string.Empty;
    internal bool IncludeOptionalDiagnostics;
}
