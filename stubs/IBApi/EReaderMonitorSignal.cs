// Stand-in for the IBKR C# API (see EClientSocket.cs): wakes the bridge's reader thread when
// EReader has messages for processMsgs.
using System.Threading;

namespace IBApi;

public class EReaderMonitorSignal
{
    private readonly object sync = new();
    private bool open;

    public void issueSignal()
    {
        lock (sync)
        {
            open = true;
            Monitor.PulseAll(sync);
        }
    }

    /// <summary>
    /// Blocks until issueSignal is called, then takes the signal, so each issue wakes one wait.
    /// </summary>
    public void waitForSignal()
    {
        lock (sync)
        {
            while (!open)
                Monitor.Wait(sync);
            open = false;
        }
    }
}
