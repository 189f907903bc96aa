/*
 * Drives IbkrCallbackRouter directly by handing Handle the EWrapper MethodInfo looked up by name
 * in the assembly at LiveBridgeTests.StubPath, then reads what it publishes back through
 * PipeFrames. Each test instance gets a new pipe name, publisher, pipe reader and router. The
 * constructor consumes the instrument frame, so a test's first Next returns its own first event,
 * and only then redirects Console.Error, so the text in error comes from the test's own calls.
 * Tests also read and change the options object that the router was built with.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BrasaZo;
using Xunit;

namespace BrasaZo.IbkrBridge.Tests;

/// <summary>
/// IbkrCallbackRouter's rules, called with the EWrapper methods of the IBApi stand-in loaded as
/// the bridge loads it, and read back through a pipe client.
/// </summary>
public sealed class RouterRuleTests : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps each test's pipe apart from every other test's pipe.
    /// </summary>
    private readonly string pipeName = "BrasaZo.Tests." + Guid.NewGuid().ToString("N");
    /// <summary>
    /// throwOnError true makes construction fail at once if the type is absent.
    /// </summary>
    private readonly Type wrapper = ReflectionUtil.LoadAssembly(LiveBridgeTests.StubPath).GetType("IBApi.EWrapper", true)!;
    private readonly IbkrBridgeOptions options;
    private readonly BrasaZoPipePublisher publisher;
    private readonly BinaryReader reader;
    private readonly IbkrCallbackRouter router;
    private readonly StringWriter error = new();
    /// <summary>
    /// Captured before SetError so Dispose can put the real stream back.
    /// </summary>
    private readonly TextWriter originalError = Console.Error;

    public RouterRuleTests()
    {
        Assert.True(IbkrBridgeOptions.TryParse(new[] { "--symbol", "ES", "--tick-size", "0.25" }, out options, out _));
        publisher = new BrasaZoPipePublisher(pipeName);
        publisher.Start();
        reader = PipeFrames.Connect(pipeName);
        // Polls for up to 10 seconds without failing; if the client never attached, the instrument
        // read below is what fails.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!publisher.IsConnected && DateTime.UtcNow < deadline)
            Thread.Sleep(10);
        router = new IbkrCallbackRouter(options, publisher, new PriceTickConverter(options.TickSize));
        // Published only after the router exists, and read back at once, so no test sees this
        // frame.
        publisher.PublishInstrument("ES", options.TickSize);
        Assert.Equal("ES", PipeFrames.Read(reader).Instrument);
        Console.SetError(error);
    }

    public void Dispose()
    {
        Console.SetError(originalError);
        router.Dispose();
        reader.Dispose();
        publisher.Dispose();
    }

    /// <summary>
    /// Picks the overload by name and argument count; Single throws on zero or several matches.
    /// This is what tells apart the two error overloads, which take 4 and 5 arguments.
    /// </summary>
    private void Call(string name, params object[] args) =>
        router.Handle(wrapper.GetMethods().Single(m => m.Name == name && m.GetParameters().Length == args.Length), args);

    private RawEventRecord Next() => PipeFrames.Read(reader).Record;

    [Fact]
    public void DepthCallbacksMapPositionOperationAndSideToTheBook()
    {
        // updateMktDepthL2(id, position, marketMaker, operation, side, price, size, isSmartDepth),
        // side 1 being the bid.
        Call("updateMktDepthL2", 9003, 0, "ARCA", 0, 1, 100.25, 5m, true);
        // With tick size 0.25, the price 100.25 becomes 100.25 / 0.25 = 401 ticks, and side 1 maps
        // to the bid.
        var bid = Next();
        Assert.Equal(((byte)DepthSide.Bid, 401, 5, 0, "ARCA,5,0"), (bid.Side, bid.PriceTicks, bid.Size, bid.Position, bid.VenueDepth));
        // updateMktDepth(id, position, operation, side, price, size): an ask inserted.
        Call("updateMktDepth", 9003, 0, 0, 0, 101.00, 7m);
        // 101.00 / 0.25 = 404 ticks; side 0 maps to the ask.
        Assert.Equal(((byte)DepthSide.Ask, 404, 7), (Next() is var ask ? (ask.Side, ask.PriceTicks, ask.Size) : default));
        // A side other than 0 or 1, an operation past delete and an off-grid price are dropped,
        // so the next frame is the reset published after them.
        Call("updateMktDepthL2", 9003, 1, "ARCA", 0, 2, 100.00, 1m, true);
        Call("updateMktDepthL2", 9003, 1, "ARCA", 3, 1, 100.00, 1m, true);
        // 100.10 / 0.25 = 400.4, which is not a whole tick. If any of these three had been
        // published, Next would return it instead of the reset.
        Call("updateMktDepthL2", 9003, 1, "ARCA", 0, 1, 100.10, 1m, true);
        router.PublishDepthReset();
        Assert.Equal((byte)DepthOperation.Reset, Next().Operation);
    }

    [Fact]
    public void TradesTakeTheirAggressorFromTheLastQuote()
    {
        Call("tickByTickAllLast", 9004, 1, 0L, 100.50, 1m);
        // A trade that comes before any quote gets TradeSide 0.
        Assert.Equal(0, Next().TradeSide);

        // This sets bid 401 and ask 404 ticks for classifying the trades that follow.
        Call("tickByTickBidAsk", 9005, 0L, 100.25, 101.00, 4m, 6m);
        Assert.Equal(RawEventKind.Bbo, Next().Kind);
        Call("tickByTickAllLast", 9004, 1, 0L, 101.25, 2m);
        Call("tickByTickAllLast", 9004, 1, 0L, 100.25, 3m);
        Call("tickByTickAllLast", 9004, 1, 0L, 100.50, 4m);
        // 101.25 is above the ask and gives 1, 100.25 is at the bid and gives 2, and 100.50 is
        // inside the spread and gives 0.
        Assert.Equal(new byte[] { 1, 2, 0 }, new[] { Next(), Next(), Next() }.Select(r => r.TradeSide));
    }

    [Fact]
    public void MarketRulesGiveTheIncrementThatDividesEveryBandAndEdge()
    {
        // The router writes the rule-derived increment only while the tick size is not explicit;
        // it writes it into this same options object.
        options.TickSizeExplicit = false;
        // The event stays unset until both 26 and 32 have arrived, as the assert after rule 26
        // shows.
        router.ExpectMarketRules(new[] { 26, 32 });
        Call("marketRule", 26, Rule(0, 0.25));
        Assert.False(router.MarketRulesReceived.IsSet);
        // A rule that was not asked for changes nothing.
        Call("marketRule", 99, Rule(0, 0.01));
        // The increments 0.25 and 0.5 and the edge 1000.1 must all be whole multiples of the
        // result. 0.25 fails because 1000.1 / 0.25 = 4000.4, while 0.05 divides all three (1000.1
        // / 0.05 = 20002).
        Call("marketRule", 32, Rule(0, 0.25, 1000.1, 0.5));
        // A zero timeout returns at once, so true means the event was already set.
        Assert.True(router.WaitForMarketRules(TimeSpan.Zero));
        Assert.Equal(0.05, options.TickSize, 10);
    }

    /// <summary>
    /// Takes (low edge, increment) pairs; a trailing odd value is dropped by the integer division.
    /// </summary>
    private Array Rule(params double[] edgesAndIncrements)
    {
        var type = wrapper.Assembly.GetType("IBApi.PriceIncrement", true)!;
        var bands = Array.CreateInstance(type, edgesAndIncrements.Length / 2);
        for (var i = 0; i < bands.Length; i++)
        {
            var band = Activator.CreateInstance(type);
            ReflectionUtil.SetProperty(band, "LowEdge", edgesAndIncrements[2 * i]);
            ReflectionUtil.SetProperty(band, "Increment", edgesAndIncrements[2 * i + 1]);
            bands.SetValue(band, i);
        }
        return bands;
    }

    [Fact]
    public void ErrorCodesFailStartupResetTheBookOrStaySilent()
    {
        // Marks 9003 as the depth request, the id whose 317 resets the book below.
        router.SetDepthRequestId(9003);
        Call("updateMktDepthL2", 9003, 0, "ARCA", 0, 1, 100.25, 5m, true);
        Next();

        Call("error", -1, 2104, "Market data farm connection is OK", "");
        Call("error", -1, 1765000000L, 2158, "Sec-def data farm connection is OK", "");
        // Codes 2104 and 2158, on either overload, write nothing to the error stream.
        Assert.Equal("", error.ToString());

        // 317 on another request is only logged; on the depth request it clears the book.
        Call("error", 9004, 317, "Market depth data has been RESET.", "");
        Call("error", 9003, 317, "Market depth data has been RESET.", "");
        Assert.Equal(new byte[] { 3, 3 }, new[] { Next(), Next() }.Select(r => r.Operation));
        // After the reset, a side-0 update is accepted again and lands on the ask.
        Call("updateMktDepthL2", 9003, 0, "ARCA", 0, 0, 100.50, 1m, true);
        Assert.Equal((byte)DepthSide.Ask, Next().Side);
        Assert.Contains("IBKR message id=9004 code=317", error.ToString());
        Assert.False(router.NextValidIdReceived.IsSet);

        Call("error", -1, 1765000000L, 504, "Not connected", "");
        Assert.True(router.NextValidIdReceived.IsSet);
        // Code 504 sets NextValidIdReceived, so a startup wait ends, and keeps the formatted
        // message as the failure.
        Assert.Equal("IBKR message id=-1 code=504: Not connected", router.StartupFailure);
    }
}
