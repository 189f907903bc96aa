/*
 * These are the worker's connection states; BuildStatus reports Stopped as the default
 * NotConfigured.
 */
namespace BrasaZo
{
    internal enum BridgeAdapterState
    {
        Stopped = 0,
        Connecting = 1,
        BridgeNotFound = 2,
        Connected = 3,
        Disconnected = 4,
        Error = 5
    }
}
