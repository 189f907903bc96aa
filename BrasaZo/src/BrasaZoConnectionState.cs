/*
 * Lists the connection states and the connection actions, each member with a fixed number.
 */
using System.Collections.Concurrent;

namespace BrasaZo
{
    /// <summary>
    /// Values are set explicitly, so reordering members does not change any stored or compared
    /// number.
    /// </summary>
    internal enum BrasaZoConnectionState
    {
        NotConfigured = 0,
        BridgeNotFound = 1,
        Connecting = 2,
        ConnectedNoData = 3,
        ConnectedLive = 4,
        Disconnected = 5,
        Replay = 6,
        Error = 7,
        LicenseBlocked = 8,
    }

    internal enum BrasaZoConnectionAction
    {
        None = 0,
        RetryConnection = 1,
        OpenDiagnosticsFolder = 2,
        CopyErrorReport = 3,
        OpenDataSettings = 4,
        ActivateLicense = 5,
    }
}
