/*
 * Holds the fields that ResolveStatus and BuildStatus fill, and renders them as key=value text
 * lines for diagnostics.
 */
using System.Text;

namespace BrasaZo;

/// <summary>
/// The bridge connection as the Data and Diagnostics pages and the connection log show it.
/// </summary>
internal sealed class BrasaZoConnectionStatus
{
    /// <summary>
    /// These defaults stay until a worker fills the status; BuildStatus keeps them for the Stopped
    /// state.
    /// </summary>
    internal BrasaZoConnectionState State = BrasaZoConnectionState.NotConfigured;
    internal string Message = "Disconnected";
    internal string Instrument = string.Empty;
    internal bool BridgeFound;
    internal bool Connected;
    internal string Error = string.Empty;

    internal string BuildDiagnosticsReport()
    {
        var text = new StringBuilder(256);
        text.AppendLine("state=" + State);
        text.AppendLine("message=" + Message);
        text.AppendLine("instrument=" + Instrument);
        // Booleans are lowercased, so the line reads true or false rather than True or False.
        text.AppendLine("bridgeFound=" + BridgeFound.ToString().ToLowerInvariant());
        text.AppendLine("connected=" + Connected.ToString().ToLowerInvariant());
        // The error line appears only when Error has visible text.
        if (!string.IsNullOrWhiteSpace(Error))
            text.AppendLine("error=" + Error);
        return text.ToString();
    }
}
