/*
 * Loads the IB API assembly from a configured path and drives it only through reflection. A
 * DispatchProxy implements the EWrapper interface and forwards each callback to an
 * IbkrCallbackRouter, while the gateway owns the client socket, the reader signal and a background
 * reader thread. Run connects and waits for the router's next-valid-id event, optionally resolves
 * contract details and market-rule increments, then publishes the instrument and a depth reset,
 * starts subscriptions and polls the connection. It returns 0 on a normal stop, 3 when the
 * connection never becomes ready and 4 for contract, tick-size or subscription failures; Dispose
 * then disconnects, stops the reader thread and releases the router.
 */
using System;
using System.Reflection;
using System.Threading;

namespace BrasaZo;

/// <summary>
/// Receives every EWrapper call the API makes on the generated proxy, hands it to Router when one
/// is attached, and answers with a default for the method's return type.
/// </summary>
public class IbkrEWrapperProxy : DispatchProxy
{
    /// <summary>
    /// Assigned in Run right after the proxy is created and before the client exists, so calls
    /// arriving with no router are simply dropped.
    /// </summary>
    internal IbkrCallbackRouter? Router;

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (Router != null)
        {
            Router.Handle(targetMethod!, args);
        }

        // A missing method is treated like a void call.
        var returnType = targetMethod == null ? typeof(void) : targetMethod.ReturnType;
        if (returnType == typeof(void)) return null;
        // Value-type returns get a boxed default (0 for int, false for bool), because returning
        // null there would fail when the proxy unboxes the result.
        if (returnType.IsValueType) return Activator.CreateInstance(returnType);
        return null;
    }
}

internal sealed class IbkrReflectionGateway : IDisposable
{
    private readonly IbkrBridgeOptions options;
    private readonly BrasaZoPipePublisher publisher;
    private readonly PriceTickConverter ticks;
    private object? client;
    private IbkrCallbackRouter? router;
    private object? signal;
    private object? reader;
    private Thread? readerThread;
    /// <summary>
    /// Volatile because Dispose clears it on another thread while ReaderLoop reads it.
    /// </summary>
    private volatile bool running;
    /// <summary>
    /// Interlocked.Increment returns the new value, so the first request id handed out is 9001.
    /// </summary>
    private int nextReqId = 9000;

    internal IbkrReflectionGateway(IbkrBridgeOptions options, BrasaZoPipePublisher publisher, PriceTickConverter ticks)
    {
        this.options = options;
        this.publisher = publisher;
        this.ticks = ticks;
    }

    internal int Run(CancellationToken token)
    {
        var api = ReflectionUtil.LoadAssembly(options.IbApiPath);
        var wrapperType = api.GetType("IBApi.EWrapper", true)!;
        var clientType = api.GetType("IBApi.EClientSocket", true)!;
        var signalType = api.GetType("IBApi.EReaderMonitorSignal", true)!;
        var readerType = api.GetType("IBApi.EReader", true)!;
        var contractType = api.GetType("IBApi.Contract", true)!;

        // The router is attached to the proxy before the client is built, so callbacks raised
        // during eConnect already reach it.
        var wrapper = CreateWrapperProxy(wrapperType, out var proxyCore);
        var callbackRouter = new IbkrCallbackRouter(options, publisher, ticks);
        router = callbackRouter;
        proxyCore.Router = callbackRouter;

        signal = Activator.CreateInstance(signalType);
        client = Activator.CreateInstance(clientType, wrapper, signal);
        // The reader is created from the connected client and started before the reader thread
        // runs, and that thread pumps the messages that set the router's events below.
        ReflectionUtil.Invoke(client!, "eConnect", options.Host, options.Port, options.ClientId);
        reader = Activator.CreateInstance(readerType, client, signal);
        ReflectionUtil.Invoke(reader!, "Start");
        running = true;
        readerThread = new Thread(() => ReaderLoop(token)) { IsBackground = true, Name = "IBKR API Reader" };
        readerThread.Start();

        try
        {
            // Waits up to 15 seconds for the handshake; a cancelled token throws
            // OperationCanceledException, which the filtered catch turns into exit code 0.
            if (!callbackRouter.NextValidIdReceived.Wait(TimeSpan.FromSeconds(15), token))
            {
                Console.Error.WriteLine("IBKR connection did not become API-ready. Check TWS API settings, port, client id, and trusted IPs.");
                return 3;
            }
            if (callbackRouter.StartupFailure != null)
            {
                Console.Error.WriteLine(callbackRouter.StartupFailure);
                return 3;
            }

            token.ThrowIfCancellationRequested();
            var contract = CreateContract(contractType);
            // An explicit tick size skips contract lookup entirely.
            if (options.RequestContractDetails && !options.TickSizeExplicit)
            {
                if (!RequestContractDetails(contract, callbackRouter, token))
                {
                    return 4;
                }

                // Market rules are fetched only when the tick size is already positive after
                // contract details; when the contract reports no rule ids, that value stands.
                if (options.TickSize > 0)
                {
                    var rules = callbackRouter.GetContractMarketRuleIds();
                    if (rules.Length > 0)
                    {
                        // The expected rule ids are registered before any request goes out, so
                        // every reply can be counted toward WaitForMarketRules.
                        callbackRouter.ExpectMarketRules(rules);
                        for (var i = 0; i < rules.Length; i++)
                        {
                            if (!ReflectionUtil.TryInvoke(client!, "reqMarketRule", rules[i]))
                            {
                                Console.Error.WriteLine("Unable to retrieve IBKR market-rule increments; no guessed tick size will be used.");
                                return 4;
                            }
                        }

                        if (!callbackRouter.WaitForMarketRules(TimeSpan.FromSeconds(5), token))
                        {
                            Console.Error.WriteLine("IBKR market-rule increments were incomplete; bridge stopped without guessing the price resolution.");
                            return 4;
                        }
                    }
                }
            }

            // Final guard covering every path above: without a positive tick size nothing is
            // published.
            if (options.TickSize <= 0)
            {
                Console.Error.WriteLine("No authoritative tick size is available. Supply --tick-size or resolve the IBKR contract details before starting.");
                return 4;
            }

            // The instrument and its tick size are published, and the depth state is reset, before
            // any market-data subscription can produce data.
            publisher.PublishInstrument(options.InstrumentName, options.TickSize);
            callbackRouter.PublishDepthReset();
            if (!StartSubscriptions(api, contract))
            {
                return 4;
            }

            Console.WriteLine($"IBKR bridge is running for {options.InstrumentName}. Press Ctrl+C to stop.");
            // Polls every 250 ms; waiting on the token's WaitHandle returns at once when
            // cancellation is requested.
            while (!token.IsCancellationRequested && IsConnected())
            {
                token.WaitHandle.WaitOne(250);
            }
            if (!token.IsCancellationRequested)
            {
                Console.Error.WriteLine("IBKR connection closed.");
            }
            return 0;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only reached when the token itself was cancelled; other cancellation exceptions
            // propagate.
            return 0;
        }
    }

    /// <summary>
    /// The wrapper interface is known only at runtime, so the generic DispatchProxy.Create&lt;T,
    /// TProxy&gt; is located by reflection and closed over that interface and IbkrEWrapperProxy.
    /// </summary>
    private object CreateWrapperProxy(Type wrapperInterface, out IbkrEWrapperProxy proxyCore)
    {
        MethodInfo? create = null;
        var methods = typeof(DispatchProxy).GetMethods(BindingFlags.Public | BindingFlags.Static);
        for (var i = 0; i < methods.Length; i++)
        {
            if (!string.Equals(methods[i].Name, nameof(DispatchProxy.Create), StringComparison.Ordinal) ||
                !methods[i].IsGenericMethodDefinition)
            {
                continue;
            }
            create = methods[i];
            break;
        }
        if (create == null) throw new MissingMethodException(typeof(DispatchProxy).FullName, nameof(DispatchProxy.Create));
        var proxy = create
            .MakeGenericMethod(wrapperInterface, typeof(IbkrEWrapperProxy))
            .Invoke(null, null)!;
        // The cast holds because IbkrEWrapperProxy is the proxy base type passed to Create.
        proxyCore = (IbkrEWrapperProxy)proxy;
        return proxy;
    }

    private object CreateContract(Type contractType)
    {
        var contract = Activator.CreateInstance(contractType)!;
        ReflectionUtil.SetProperty(contract, "Symbol", options.Symbol);
        ReflectionUtil.SetProperty(contract, "SecType", options.SecType);
        ReflectionUtil.SetProperty(contract, "Exchange", options.Exchange);
        ReflectionUtil.SetProperty(contract, "Currency", options.Currency);
        // Optional contract fields are set only when non-blank, leaving the API object's defaults
        // otherwise.
        if (!string.IsNullOrWhiteSpace(options.PrimaryExchange)) ReflectionUtil.SetProperty(contract, "PrimaryExch", options.PrimaryExchange);
        if (!string.IsNullOrWhiteSpace(options.Expiry)) ReflectionUtil.SetProperty(contract, "LastTradeDateOrContractMonth", options.Expiry);
        if (!string.IsNullOrWhiteSpace(options.LocalSymbol)) ReflectionUtil.SetProperty(contract, "LocalSymbol", options.LocalSymbol);
        if (!string.IsNullOrWhiteSpace(options.TradingClass)) ReflectionUtil.SetProperty(contract, "TradingClass", options.TradingClass);
        return contract;
    }

    private bool RequestContractDetails(object contract, IbkrCallbackRouter router, CancellationToken token)
    {
        var reqId = NextReqId();
        ReflectionUtil.Invoke(client!, "reqContractDetails", reqId, contract);
        // Fails unless details finish within 5 seconds and exactly one contract matched; zero
        // matches or two or more both count as unresolved.
        if (!router.ContractDetailsFinished.Wait(TimeSpan.FromSeconds(5), token) || router.ContractDetailsCount != 1)
        {
            Console.Error.WriteLine("IBKR contract did not resolve uniquely. Check primary exchange, expiry, and local symbol.");
            return false;
        }
        return true;
    }

    private bool StartSubscriptions(Assembly api, object contract)
    {
        var ok = true;
        // This local shadows the options field, which is therefore read as this.options throughout
        // the method.
        var options = ReflectionUtil.EmptyTagValueList(api);
        ok &= ReflectionUtil.TryInvoke(client!, "reqMarketDataType", this.options.MarketDataType);

        // Top-of-book market data is skipped when bid/ask tick-by-tick is requested instead.
        if (this.options.RequestL1 && !this.options.RequestBidAskTickByTick)
        {
            var reqId = NextReqId();
            // Results are combined with &=, so a failed request does not stop the later ones from
            // being attempted.
            var requested = ReflectionUtil.TryInvoke(client!, "reqMktData", reqId, contract, "", false, false, options);
            ok &= requested;
        }

        if (this.options.RequestDepth)
        {
            var reqId = NextReqId();
            var depthArguments = new object?[] { reqId, contract, this.options.DepthRows, true, options };
            // The depth request id is given to the router before the request, so the first depth
            // replies can already be matched to it.
            router!.SetDepthRequestId(reqId);
            var requested = ReflectionUtil.TryInvoke(client!, "reqMarketDepth", depthArguments);
            ok &= requested;
        }

        if (this.options.RequestTrades)
        {
            var reqId = NextReqId();
            // A blank trade tick type falls back to "Last".
            var tickType = string.IsNullOrWhiteSpace(this.options.TradeTickType) ? "Last" : this.options.TradeTickType!;
            var requested = ReflectionUtil.TryInvoke(client!, "reqTickByTickData", reqId, contract, tickType, 0, false);
            ok &= requested;
        }

        if (this.options.RequestBidAskTickByTick)
        {
            var reqId = NextReqId();
            var requested = ReflectionUtil.TryInvoke(client!, "reqTickByTickData", reqId, contract, "BidAsk", 0, false);
            ok &= requested;
        }

        if (!ok)
        {
            Console.Error.WriteLine("One or more IBKR subscription requests failed. See the API error above.");
        }
        return ok;
    }

    private int NextReqId() => Interlocked.Increment(ref nextReqId);

    private void ReaderLoop(CancellationToken token)
    {
        while (running && !token.IsCancellationRequested)
        {
            try
            {
                // While disconnected the thread sleeps 100 ms instead of blocking on the signal.
                if (!IsConnected())
                {
                    Thread.Sleep(100);
                    continue;
                }
                // Blocks until the API signals incoming data; Dispose issues the signal to release
                // this wait during shutdown.
                ReflectionUtil.Invoke(signal!, "waitForSignal");
                ReflectionUtil.Invoke(reader!, "processMsgs");
            }
            catch (ThreadInterruptedException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Errors raised during shutdown are not reported; each failure is followed by a
                // 250 ms pause before retrying.
                if (running)
                {
                    Console.Error.WriteLine("IBKR reader loop failed: " + ReflectionUtil.RootMessage(ex));
                }
                Thread.Sleep(250);
            }
        }
    }

    private bool IsConnected()
    {
        try
        {
            var result = ReflectionUtil.Invoke(client!, "IsConnected");
            // Any non-bool result or any exception counts as disconnected.
            return result is bool connected && connected;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Cleared first so the reader loop exits on its next check and stops reporting errors.
        running = false;
        try { if (client != null) ReflectionUtil.Invoke(client, "eDisconnect"); } catch { }
        try { if (signal != null) ReflectionUtil.Invoke(signal, "issueSignal"); } catch { }
        var thread = readerThread;
        readerThread = null;
        if (thread != null)
        {
            try
            {
                // Gives the reader one second to finish, then interrupts it and waits up to one
                // more second.
                if (!thread.Join(1000))
                {
                    thread.Interrupt();
                    thread.Join(1000);
                }
            }
            catch { }
        }
        // The router is disposed only once the reader thread has stopped, so that thread never
        // calls into a disposed router; if the thread is still alive, the router is left in place.
        if (thread == null || !thread.IsAlive)
        {
            router?.Dispose();
            router = null;
        }
    }
}
