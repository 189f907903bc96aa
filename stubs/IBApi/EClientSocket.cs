// Stand-in for the IBKR C# API DLL (CSharpAPI.dll) and for the TWS / IB Gateway it talks to; neither
// can be had here. It holds only what the bridge reaches by name and plays the gateway from a feed
// file that the user writes, named by the IBAPI_STUB_FEED environment variable (see GatewayFeed).
// Each request the bridge makes queues the feed lines written for it, and EReader delivers them
// through the signal and processMsgs on the bridge's reader thread. Each request plays its lines
// on its own, so a sleep line holds back only the later lines of the same request.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace IBApi;

public class EClientSocket
{
    private readonly EReaderMonitorSignal signal;
    private GatewayFeed feed;
    private volatile bool connected;

    internal readonly EWrapper Wrapper;

    /// <summary>
    /// The answers on their way from the gateway; EReader's thread takes them off.
    /// </summary>
    internal readonly BlockingCollection<FeedMessage> Wire = new();

    public EClientSocket(EWrapper wrapper, EReaderMonitorSignal signal)
    {
        Wrapper = wrapper;
        this.signal = signal;
    }

    /// <summary>
    /// Loads the feed file and answers with its eConnect lines, which is where nextValidId belongs.
    /// The host, port and client id are not dialled: the feed file is the gateway.
    /// </summary>
    public void eConnect(string host, int port, int clientId)
    {
        feed = GatewayFeed.Load(Environment.GetEnvironmentVariable(GatewayFeed.PathSetting));
        connected = true;
        Answer(nameof(eConnect), host, port, clientId);
    }

    public void eDisconnect()
    {
        connected = false;
        signal.issueSignal();
    }

    public bool IsConnected() => connected;

    public void reqContractDetails(int reqId, Contract contract) => Answer(nameof(reqContractDetails), reqId, contract);

    public void reqMarketRule(int marketRuleId) => Answer(nameof(reqMarketRule), marketRuleId);

    public void reqMarketDataType(int marketDataType) => Answer(nameof(reqMarketDataType), marketDataType);

    public void reqMktData(int tickerId, Contract contract, string genericTickList, bool snapshot, bool regulatorySnapshot, List<TagValue> mktDataOptions)
        => Answer(nameof(reqMktData), tickerId, contract, genericTickList, snapshot, regulatorySnapshot);

    public void reqMarketDepth(int tickerId, Contract contract, int numRows, bool isSmartDepth, List<TagValue> mktDepthOptions)
        => Answer(nameof(reqMarketDepth), tickerId, contract, numRows, isSmartDepth);

    public void reqTickByTickData(int reqId, Contract contract, string tickType, int numberOfTicks, bool ignoreSize)
        => Answer(nameof(reqTickByTickData), reqId, contract, tickType, numberOfTicks, ignoreSize);

    private void Answer(string request, params object[] arguments)
    {
        if (!connected)
            throw new InvalidOperationException(request + " was called while not connected.");

        var answers = feed.Answers(request, arguments);
        new Thread(() =>
        {
            foreach (var message in answers)
            {
                if (message.Callback == null)
                    Thread.Sleep(message.PauseMs);
                else if (connected)
                    Wire.Add(message);
            }
        }) { IsBackground = true, Name = "IBApi stand-in " + request }.Start();
    }
}
