// Stand-in for the IBKR C# API (see EClientSocket.cs): while the client is connected its thread
// takes the gateway's answers off the client's wire and signals; processMsgs then delivers them to
// the EWrapper on the caller's thread.
using System.Collections.Concurrent;
using System.Threading;

namespace IBApi;

public class EReader
{
    private readonly EClientSocket client;
    private readonly EReaderMonitorSignal signal;
    private readonly ConcurrentQueue<FeedMessage> messages = new();

    public EReader(EClientSocket client, EReaderMonitorSignal signal)
    {
        this.client = client;
        this.signal = signal;
    }

    public void Start()
    {
        var thread = new Thread(() =>
        {
            while (client.IsConnected())
            {
                if (!client.Wire.TryTake(out var message, 100))
                    continue;
                messages.Enqueue(message);
                signal.issueSignal();
            }
        }) { IsBackground = true, Name = "IBApi stand-in reader" };
        thread.Start();
    }

    /// <summary>
    /// After a connectionClosed callback the client is disconnected, as the gateway has gone.
    /// </summary>
    public void processMsgs()
    {
        while (messages.TryDequeue(out var message))
        {
            message.Callback.Invoke(client.Wrapper, message.Arguments);
            if (message.Callback.Name == nameof(EWrapper.connectionClosed))
                client.eDisconnect();
        }
    }
}
