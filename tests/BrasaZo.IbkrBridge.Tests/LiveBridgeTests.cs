using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BrasaZo;
using Xunit;

namespace BrasaZo.IbkrBridge.Tests;

/// <summary>
/// The bridge's live mode against the IBApi stand-in in stubs/IBApi, which plays the gateway from
/// the feed file that IBAPI_STUB_FEED names.
/// </summary>
public sealed class LiveBridgeTests
{
    internal static readonly string StubPath = typeof(LiveBridgeTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "IBApiStub").Value;

    private sealed class LiveRun : IDisposable
    {
        internal readonly string PipeName = "BrasaZo.Tests." + Guid.NewGuid().ToString("N");
        internal readonly IbkrBridgeOptions Options;
        internal readonly BrasaZoPipePublisher Publisher;
        internal readonly CancellationTokenSource Cancel = new();
        internal readonly StringWriter Error = new();
        private readonly TextWriter originalError = Console.Error;
        private Task<int>? run;

        internal LiveRun(string feed, params string[] args)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, feed);
            Environment.SetEnvironmentVariable("IBAPI_STUB_FEED", path);
            Assert.True(IbkrBridgeOptions.TryParse(new[] { "--ibapi", StubPath, "--symbol", "ES" }.Concat(args).ToArray(), out Options, out _));
            Publisher = new BrasaZoPipePublisher(PipeName);
            Publisher.Start();
            // Console.Error is swapped for a synchronized writer because other threads write to it
            // while the test reads Error back.
            Console.SetError(TextWriter.Synchronized(Error));
        }

        internal Task<int> Start() => run = Task.Run(() =>
        {
            using var gateway = new IbkrReflectionGateway(Options, Publisher, new PriceTickConverter(Options.TickSize, Options.PriceMultiplier));
            return gateway.Run(Cancel.Token);
        });

        internal int Finish()
        {
            // Waits up to 30 seconds. A Run that threw surfaces here as an AggregateException,
            // which the id-on-connect test relies on.
            Assert.True(run!.Wait(30000));
            return run.Result;
        }

        public void Dispose()
        {
            // Cancelling ends a run still going, and a failure it throws here is ignored.
            // Console.Error is then restored before the publisher closes.
            Cancel.Cancel();
            // A run that failed has thrown from Finish already.
            try
            {
                run?.Wait(10000);
            }
            catch (AggregateException)
            {
            }
            Console.SetError(originalError);
            Publisher.Dispose();
        }
    }

    [Fact]
    public void LiveFeedBecomesDepthQuotesAndTradesAndLateClientGetsTheBook()
    {
        using var live = new LiveRun(@"
eConnect                  nextValidId         1
reqMarketDepth            sleep               300
reqMarketDepth            updateMktDepthL2    $id 0 ARCA 0 1 100.25 5 true
reqMarketDepth            updateMktDepthL2    $id 0 NSDQ 0 1 100.25 3 true
reqMarketDepth            updateMktDepthL2    $id 0 ARCA 0 0 100.50 4 true
reqMarketDepth            updateMktDepthL2    $id 1 ARCA 0 0 100.75 6 true
reqMarketDepth            updateMktDepthL2    $id 1 ARCA 2 0 100.75 0 true
reqTickByTickData:BidAsk  sleep               600
reqTickByTickData:BidAsk  tickByTickBidAsk    $id 1765000000 100.25 100.5 8 4
reqTickByTickData:Last    sleep               900
reqTickByTickData:Last    tickByTickAllLast   $id 1 1765000001 100.5 2
reqMarketDepth            sleep               1500
reqMarketDepth            updateMktDepthL2    $id 0 ARCA 1 0 100.50 9 true
", "--tick-size", "0.25");
        // The client connects before the run starts, so it sees every frame from the instrument
        // on.
        using (var reader = PipeFrames.Connect(live.PipeName))
        {
            live.Start();
            var instrument = PipeFrames.Read(reader);
            Assert.Equal(("ES", 0.25), (instrument.Instrument, instrument.TickSize));
            // Two resets, five depth changes, the quote and the trade make nine records.
            var records = Enumerable.Range(0, 9).Select(_ => PipeFrames.Read(reader).Record).ToArray();
            Assert.All(records.Take(2), r => Assert.Equal((byte)DepthOperation.Reset, r.Operation));
            // 100.25 / 0.25 = 401, and the NSDQ row at the same price makes the level 8, split as
            // ARCA 5 and NSDQ 3.
            Assert.Equal((401, 5, "ARCA,5,0"), (records[2].PriceTicks, records[2].Size, records[2].VenueDepth));
            Assert.Equal((401, 8, "ARCA,5,0;NSDQ,3,0"), (records[3].PriceTicks, records[3].Size, records[3].VenueDepth));
            // records[4] is the ask at 402. The row at 100.75 is 403 at position 1, and its delete
            // arrives as a Remove with size 0.
            Assert.Equal(((byte)DepthSide.Ask, 403, 1), (records[5].Side, records[5].PriceTicks, records[5].Position));
            Assert.Equal(((byte)DepthOperation.Remove, 403, 0), (records[6].Operation, records[6].PriceTicks, records[6].Size));
            Assert.Equal((RawEventKind.Bbo, 401, 8, 402, 4), (records[7].Kind, records[7].BidTicks, records[7].BidSize, records[7].AskTicks, records[7].AskSize));
            // The trade at 100.5 is 402 ticks with volume 2, and its source time of 1765000001
            // seconds is multiplied by 1000 into milliseconds.
            Assert.Equal((RawEventKind.Trade, 402, 2, (byte)1, 1765000001000L), (records[8].Kind, records[8].LastTicks, records[8].TradeVolume, records[8].TradeSide, records[8].SourceUnixMs));
        }

        // The first client has gone; the last update finds it gone and the pipe takes a new one,
        // which gets the instrument, a reset, the book as it stands and the quote.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Waits up to ten seconds for the publisher to notice that the first client has gone,
        // before a new one connects.
        while (live.Publisher.IsConnected && DateTime.UtcNow < deadline)
            Thread.Sleep(10);
        using (var reader = PipeFrames.Connect(live.PipeName))
        {
            Assert.Equal("ES", PipeFrames.Read(reader).Instrument);
            var records = Enumerable.Range(0, 5).Select(_ => PipeFrames.Read(reader).Record).ToArray();
            Assert.All(records.Take(2), r => Assert.Equal((byte)DepthOperation.Reset, r.Operation));
            // The final update, position 0 on side 0 at 100.50 with size 9, set the ask level to
            // 9, so the book is bid 401 with 8 and ask 402 with 9.
            Assert.Equal(new[] { (401, 8), (402, 9) }, records.Skip(2).Take(2).Select(r => (r.PriceTicks, r.Size)));
            Assert.Equal((RawEventKind.Bbo, 401, 402), (records[4].Kind, records[4].BidTicks, records[4].AskTicks));
        }
    }

    [Fact]
    public void WithoutTickSizeTheGridComesFromContractDetailsAndMarketRules()
    {
        // There is no --tick-size here, so the grid comes from the contract: rule 26 gives 0.25,
        // and rule 32 gives 0.05 below 1000.
        using var live = new LiveRun(@"
eConnect            nextValidId         1
reqContractDetails  contractDetails     $id MinTick=0.25;MarketRuleIds=26,32
reqContractDetails  contractDetailsEnd  $id
reqMarketRule:26    marketRule          $id 0:0.25
reqMarketRule:32    marketRule          $id 0:0.05;1000:0.25
reqMarketDepth      updateMktDepth      $id 0 0 1 100.05 4
");
        using var reader = PipeFrames.Connect(live.PipeName);
        live.Start();

        // The finest increment, 0.05, becomes the tick size, compared to ten decimal places.
        Assert.Equal(0.05, PipeFrames.Read(reader).TickSize, 10);
        var records = Enumerable.Range(0, 3).Select(_ => PipeFrames.Read(reader).Record).ToArray();
        // 100.05 / 0.05 = 2001 ticks.
        Assert.Equal((2001, 4), (records[2].PriceTicks, records[2].Size));
    }

    [Fact]
    public void AmbiguousContractOrRuleWithoutIncrementExitsFour()
    {
        const string connect = "eConnect nextValidId 1\n";
        using (var live = new LiveRun(connect + @"
reqContractDetails  contractDetails     $id MinTick=0.25;MarketRuleIds=26
reqContractDetails  contractDetails     $id MinTick=0.01;MarketRuleIds=32
reqContractDetails  contractDetailsEnd  $id
"))
        {
            live.Start();
            Assert.Equal(4, live.Finish());
            Assert.Contains("IBKR contract did not resolve uniquely.", live.Error.ToString());
        }
        // The doubled quotes make one empty argument, so the rule has no bands and the increments
        // are incomplete, giving exit code 4.
        using (var live = new LiveRun(connect + @"
reqContractDetails  contractDetails     $id MinTick=0.25;MarketRuleIds=26
reqContractDetails  contractDetailsEnd  $id
reqMarketRule:26    marketRule          $id """"
"))
        {
            live.Start();
            Assert.Equal(4, live.Finish());
            Assert.Contains("IBKR market-rule increments were incomplete", live.Error.ToString());
        }
    }

    [Fact]
    public void RefusedOrSilentGatewayEndsStartupWithExitThree()
    {
        // Only the five-argument error overload arrives, with id -1 and code 502, so startup ends
        // with exit code 3 and that message.
        using (var live = new LiveRun(@"eConnect error -1 502 ""Couldn't connect to TWS."" """"", "--tick-size", "0.25"))
        {
            live.Start();
            Assert.Equal(3, live.Finish());
            Assert.Contains("IBKR message id=-1 code=502: Couldn't connect to TWS.", live.Error.ToString());
        }
        // A gateway that never sends nextValidId is given up after the 15-second wait.
        using (var live = new LiveRun("eConnect managedAccounts DU123", "--tick-size", "0.25"))
        {
            live.Start();
            Assert.Equal(3, live.Finish());
            Assert.Contains("IBKR connection did not become API-ready.", live.Error.ToString());
        }
    }

    [Fact]
    public void AClosedConnectionEndsTheRunAndAnIdOnConnectIsRefusedWithItsLine()
    {
        using (var live = new LiveRun("eConnect nextValidId 1\nreqMarketDepth sleep 300\nreqMarketDepth connectionClosed", "--tick-size", "0.25"))
        {
            live.Start();
            Assert.Equal(0, live.Finish());
            Assert.Contains("IBKR connection closed.", live.Error.ToString());
        }
        // eConnect's first argument is the host, which no request id takes.
        using (var live = new LiveRun("eConnect nextValidId $id", "--tick-size", "0.25"))
        {
            live.Start();
            // The feed fails to load on its first line, so the run's task throws and the message
            // carries the line number (1).
            var failure = Assert.ThrowsAny<Exception>(() => live.Finish());
            Assert.Contains("(1): ", failure.ToString());
        }
    }

    [Fact]
    public void NoApiDllNamesTheIbapiOptionAndFails()
    {
        // The test folder holds no CSharpAPI.dll; the stand-in stays in its own folder.
        var run = BridgeProgramTests.RunBridge("--symbol ES --tick-size 0.25");

        // Started as a child without --ibapi, the bridge finds no API DLL and exits nonzero,
        // naming the option.
        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains("IBKR C# API DLL was not found. Pass --ibapi", run.Error);
    }
}
