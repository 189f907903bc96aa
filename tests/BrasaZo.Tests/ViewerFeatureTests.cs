/*
 * Tests the viewer's non-UI features against a private data folder. ViewerTestHome points
 * XDG_DATA_HOME at a new temp directory for each test, clears the licence server setting, and
 * deletes the directory afterwards. Live tests run the bridge executable under mono with
 * --simulate through SimulatedBridge, start a BridgeConnectionWorker, and poll it with Wait.Until.
 * DrawLiveFrames builds frames from the worker and draws them through a renderer whose DllImport
 * is resolved to the library under stubs/renderer; that library's frame log is parsed back into
 * counts by RendererStandIn. Environment variables and BrasaZoBridgeProtocol.PipeName are shared
 * by the whole process, so tests run one at a time.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using BrasaZo;
using Xunit;

// The tests point the viewer's folders (LocalApplicationData) and its licence setting at their own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaZo.Tests;

/// <summary>
/// What the viewer does without WPF: settings, diagnostics, licence, archive tiles and the
/// depth book.
/// </summary>
public sealed class ViewerFeatureTests : ViewerTestHome
{
    [Fact]
    public void SettingsAreSavedAndLoadedWithSurfaceProfilesAndLayoutApart()
    {
        // The store and the profiles share one directory but write separate files, as the file
        // asserts below show.
        var store = new OverlaySettingsIniStore(StandaloneAppPaths.SettingsDirectory);
        var profiles = new ChartModeSettingsProfiles(StandaloneAppPaths.SettingsDirectory);
        var settings = store.Load();
        settings.TradeBubbleMaxSizeDip = 55.5f;
        settings.DockedSessionVpWindowVisible = true;
        // The 3D surface gets its own value; switching back brings the 2D one again.
        profiles.Switch(settings, true);
        Assert.True(settings.ProjectedSceneEnabled);
        // The 3D profile starts from OverlaySettings' defaults, not from the 2D value 55.5.
        Assert.Equal(new OverlaySettings().TradeBubbleMaxSizeDip, settings.TradeBubbleMaxSizeDip);
        settings.TradeBubbleMaxSizeDip = 99f;
        profiles.Switch(settings, false);
        Assert.Equal(55.5f, settings.TradeBubbleMaxSizeDip);
        // The store writes the active 2D values and keeps docked flags out of OverlaySettings.ini,
        // while the profiles write the 3D values to OverlaySettings.3D.ini.
        store.Save(settings);
        profiles.Save(settings);

        var loaded = new OverlaySettingsIniStore(StandaloneAppPaths.SettingsDirectory).Load();
        // Loading gives the 2D surface, because it was the active surface when the settings were
        // saved.
        Assert.Equal((55.5f, true, false), (loaded.TradeBubbleMaxSizeDip, loaded.DockedSessionVpWindowVisible, loaded.ProjectedSceneEnabled));
        Assert.Contains("DockedSessionVpWindowVisible=True", File.ReadAllText(StandaloneAppPaths.SettingsPath("DockWindowLayout.ini")));
        Assert.DoesNotContain("Docked", File.ReadAllText(StandaloneAppPaths.SettingsPath("OverlaySettings.ini")));
        Assert.Contains("TradeBubbleMaxSizeDip=99", File.ReadAllText(StandaloneAppPaths.SettingsPath("OverlaySettings.3D.ini")));

        // Restore defaults: both profiles back to their defaults, the surface and layout kept.
        profiles.ResetAll(loaded);
        // Only the size is reset; the docked flag stays true and the 2D surface stays active.
        Assert.Equal((40.920246f, true, false), (loaded.TradeBubbleMaxSizeDip, loaded.DockedSessionVpWindowVisible, loaded.ProjectedSceneEnabled));
        profiles.Switch(loaded, true);
        Assert.Equal(new OverlaySettings().TradeBubbleMaxSizeDip, loaded.TradeBubbleMaxSizeDip);
    }

    [Fact]
    public void DiagnosticsPackageHoldsRedactedEntries()
    {
        // The folders must exist before the ini file is written into them.
        StandaloneAppPaths.EnsureDirectories();
        // The licence key line is there so the export can be checked for its redaction.
        File.WriteAllText(StandaloneAppPaths.SettingsPath("OverlaySettings.ini"), "ShowGrid=True\nLicenseKey=ABCD-1234\n");
        var status = new BrasaZoConnectionStatus { State = BrasaZoConnectionState.ConnectedLive, Message = "Live", Instrument = "ES", BridgeFound = true, Connected = true };
        var request = new DiagnosticsExportRequest
        {
            SystemSummary = ProductSupport.BuildReport("Unavailable", status, "Default"),
            SupportSummary = ProductSupport.BuildSupportSummary("Unavailable", status, "Default") + "Contact: trader@example.com\n",
            RendererSummary = "status=Unavailable",
            ConnectionSummary = status.BuildDiagnosticsReport(),
        };

        string path = ProductDiagnostics.ExportPackage(request);

        using var zip = ZipFile.OpenRead(path);
        // GetEntry returns null for a missing entry, so the Open call throws and fails the test.
        string Entry(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        Assert.Contains("state=ConnectedLive", Entry("connection.log"));
        Assert.Contains("[REDACTED_EMAIL]", Entry("support_summary.txt"));
        Assert.Contains("%LOCALAPPDATA%", Entry("system_summary.txt"));
        // The ini keys come out as JSON string pairs: the licence key's value is replaced and
        // other values are kept as they are.
        Assert.Contains("\"LicenseKey\": \"[REDACTED]\"", Entry("settings.json"));
        Assert.Contains("\"ShowGrid\": \"True\"", Entry("settings.json"));
    }

    [Fact]
    public async Task ActivationIsRefusedByTheLicenceServerAndLiveFeaturesStayDenied()
    {
        using var server = LicenceServerStandIn.Start();
        // Set after the base constructor has cleared the setting, so only this test reaches this
        // server.
        Environment.SetEnvironmentVariable(LicenseService.ServerSetting, server.Address);
        var licence = new LicenseService(() => true);
        // Before activation, the live bridge feature is denied.
        Assert.False(licence.CanUse(LicenseFeature.LiveBridge));

        // The refusal comes back as the returned message, not as an exception.
        string message = await licence.ActivateAsync("ANY-KEY");

        Assert.Contains("refused", message);
        var decision = licence.CheckFeature(LicenseFeature.LiveBridge);
        Assert.False(decision.Allowed);
        Assert.Contains("refuses every request", decision.Reason);
        Assert.Equal(LicenseState.Invalid, licence.Snapshot.State);
        // The decision is also written to the licence log in the test's folder.
        Assert.Contains("allowed=false", File.ReadAllText(StandaloneAppPaths.LogPath("BrasaZoLicense.log")));
    }

    [Fact]
    public void TilesWrittenByTheWritersAreReadBackThroughTheirCaches()
    {
        // Both tiles use the same segment start and end, so the caches can look them up by
        // instrument and segment.
        long segment = SegmentClock.SegmentStart(1_765_000_123_456);
        var bbo = new BboTileSample { Column = 3, BidTicks = 401, AskTicks = 402, LastTicks = 402, BidSize = 8, AskSize = 9, Flags = 1 };
        // Level 1 holds the sample with Column 1, which is what the read-back of level 1 must
        // return.
        new BboTileFileWriter().Write(new SealedBboTile
        {
            Instrument = "ES 202703", SegmentStartMs = segment, SegmentEndMs = SegmentClock.SegmentEnd(segment), LevelCount = 2, SampleCount = 2,
            Levels = new[]
            {
                new SealedBboTileLevel { LevelId = 0, SliceMs = 50, Width = 6000, Samples = new[] { bbo } },
                new SealedBboTileLevel { LevelId = 1, SliceMs = 100, Width = 3000, Samples = new[] { bbo with { Column = 1 } } },
            },
        });
        var bucket = new TradeTileBucket { Column = 2, PriceTicks = 402, BuyVolume = 5, SellVolume = 1, Count = 3, MaxPrint = 4, StartTimeMs = segment + 10, EndTimeMs = segment + 90, LargestTradeVolume = 4, LargestTradeSide = 1, LargestTradeTimeMs = segment + 50, BookImbalance = new TradeBookImbalanceWeights { Bid1 = 7, Ask10 = 11 } };
        new TradeTileFileWriter().Write(new SealedTradeTile
        {
            Instrument = "ES 202703", SegmentStartMs = segment, SegmentEndMs = SegmentClock.SegmentEnd(segment), LevelCount = 1, BucketCount = 1, MaxBucketVolume = 6,
            Levels = new[] { new SealedTradeTileLevel { LevelId = 1, SliceMs = 100, Width = 3000, MaxBucketVolume = 6, Buckets = new[] { bucket } } },
        });

        // New cache instances, separate from the writers, so the values must come back through
        // what the writers stored.
        var bboLevel = new BboTileCache().TryGetLevel("ES 202703", segment, 1);
        var tradeLevel = new TradeTileCache().TryGetLevel("ES 202703", segment, 1);

        // The with-expression value has equality on every field, so any field changed on the way
        // back fails the assert.
        Assert.Equal(bbo with { Column = 1 }, Assert.Single(bboLevel.Samples));
        Assert.Equal((1, 100, 3000), (bboLevel.LevelId, bboLevel.SliceMs, bboLevel.Width));
        Assert.Equal(bucket, Assert.Single(tradeLevel.Buckets));
        Assert.Equal(6, tradeLevel.MaxBucketVolume);
        // The trade tile was written with level 1 only, so asking for level 0 gives null.
        Assert.Null(new TradeTileCache().TryGetLevel("ES 202703", segment, 0));
    }

    [Fact]
    public void DepthEventsKeepTheBookPerPrice()
    {
        var book = new RawDepthBookState();
        // Prices above 401 go to the ask (side 1) and the rest to the bid, with an optional
        // removal mode.
        RawEventRecord Depth(byte operation, int price, int size, DepthRemovalSemantics removal = DepthRemovalSemantics.None) =>
            new() { Kind = RawEventKind.Depth, Operation = operation, PriceTicks = price, Size = size, Side = (byte)(price > 401 ? 1 : 0), RemovalSemantics = (byte)removal };

        // The book starts with 399:4, 400:6, 401:8, 402:9 and 403:2.
        foreach (var record in new[] { Depth(1, 399, 4), Depth(1, 400, 6), Depth(1, 401, 8), Depth(1, 402, 9), Depth(1, 403, 2) })
            book.Apply(record);
        // A trade at 401 leaves that level's size at 8.
        book.Apply(new RawEventRecord { Kind = RawEventKind.Trade, PriceTicks = 401, TradeVolume = 1 });
        // Then 399 is removed by an explicit zero, 400 by the out-of-range mode, and 403 by size
        // 0, while 402 becomes 12. That leaves exactly (401, 8) and (402, 12).
        book.Apply(Depth(2, 399, 0, DepthRemovalSemantics.ExplicitZero));
        book.Apply(Depth(1, 400, 5, DepthRemovalSemantics.UnknownOutOfRange));
        book.Apply(Depth(1, 403, 0));
        book.Apply(Depth(1, 402, 12));

        Assert.Equal(new[] { (401, 8), (402, 12) }, book.Snapshot().Select(l => (l.PriceTicks, l.Size)));
        // Operation 3 empties the whole book, whatever its price.
        book.Apply(Depth(3, 0, 0));
        Assert.Equal(0, book.Count);
    }

    [Fact]
    public void WorkerReadsTheSimulatedBridgeIntoTheLiveState()
    {
        using var bridge = SimulatedBridge.Start();
        var worker = new BridgeConnectionWorker();
        var states = new List<BrasaZoConnectionState>();
        // The handler and the assert below both lock the list, so the handler can add to it while
        // the test reads it.
        worker.StatusChanged += () => { lock (states) states.Add(worker.BuildStatus().State); };

        worker.Start();
        try
        {
            Wait.Until(() => worker.Snapshot().TradeEvents >= 2);
            var snapshot = worker.Snapshot();
            // The second argument is the licence flag that the docked-window test passes as true.
            var frame = worker.BuildFrame(new OverlaySettings(), false, 1600, 900);
            var quote = frame.Bbo.Quotes[^1];
            var book = frame.Histogram.Levels;
            lock (states)
                Assert.Equal(new[] { BrasaZoConnectionState.Connecting, BrasaZoConnectionState.ConnectedNoData, BrasaZoConnectionState.ConnectedLive }, states.Where((s, i) => i == 0 || s != states[i - 1]).Take(3));
            Assert.Equal(("SIM", 0.25, true), (snapshot.Instrument, snapshot.TickSize, snapshot.Attached));
            // The simulated quote is two ticks wide, bid to ask.
            Assert.Equal(2, quote.AskTicks - quote.BidTicks);
            // One tick behind the touch is on its side even while the step after the quote is applied.
            Assert.Contains(book, l => l.PriceTicks == quote.BidTicks - 1 && l.Side == (byte)DepthSide.Bid && l.Size is >= 10 and < 80);
            Assert.Contains(book, l => l.PriceTicks == quote.AskTicks + 1 && l.Side == (byte)DepthSide.Ask && l.Size is > 0 and <= 70);
            Assert.True(book.Count(l => l.Side == (byte)DepthSide.Bid) >= 20 && book.Count(l => l.Side == (byte)DepthSide.Ask) >= 20);
            // The frame holds at least one quote for each BBO event counted.
            Assert.True(frame.Bbo.Quotes.Length >= snapshot.BboEvents && frame.Trades.Markers.Length >= 2);
            Assert.All(frame.Trades.Markers, t => Assert.True(t.Kind is 1 or 2 && t.Volume is >= 1 and <= 6));
            Assert.Equal(BrasaZoConnectionState.ConnectedLive, worker.BuildStatus().State);
        }
        finally
        {
            worker.Stop();
        }
    }

    [Fact]
    public void WorkerReconnectsAfterTheBridgeRestartsAndRetryFindsNoBridge()
    {
        // The bridge variable is not declared with using, because it is replaced mid-test; the
        // finally disposes whichever bridge was started last.
        var bridge = SimulatedBridge.Start();
        var worker = new BridgeConnectionWorker();
        worker.Start();
        try
        {
            Wait.Until(() => worker.BuildStatus().State == BrasaZoConnectionState.ConnectedLive);
            bridge.Dispose();
            var status = worker.BuildStatus();
            // The lambda assigns status, so after the wait it holds the Disconnected status that
            // ended the loop.
            Wait.Until(() => (status = worker.BuildStatus()).State == BrasaZoConnectionState.Disconnected);
            // After the disconnect, the status still reports that a bridge was found and keeps the
            // instrument.
            Assert.Equal((false, true, "SIM"), (status.Connected, status.BridgeFound, status.Instrument));
            // Detaching also empties the book.
            Assert.Equal((false, 0), (worker.Snapshot().Attached, Book(worker).Length));

            bridge = SimulatedBridge.Start();
            // A book of 40 levels again shows that the worker reattached by itself.
            Wait.Until(() => Book(worker).Length >= 40);
            Assert.Equal(BrasaZoConnectionState.ConnectedLive, worker.BuildStatus().State);
            bridge.Dispose();

            // Retry with no bridge running, as the Data page's button does.
            worker.Stop();
            // Without a bridge, a restart settles on BridgeNotFound rather than Disconnected.
            worker.Start();
            Wait.Until(() => worker.BuildStatus().State == BrasaZoConnectionState.BridgeNotFound);
            Assert.False(worker.BuildStatus().BridgeFound);
        }
        finally
        {
            worker.Stop();
            bridge.Dispose();
        }
    }

    [Fact]
    public void AStoppedWorkerStaysStoppedWhenItsStatusHandlerResolvesTheStatus()
    {
        // As the window joins them: each status change resolves the status under the licence.
        var worker = new BridgeConnectionWorker();
        // The handler calls back into the worker on every status change.
        worker.StatusChanged += () => worker.ResolveStatus(new LicenseDecision { Allowed = true });
        worker.Start();
        Wait.Until(() => worker.BuildStatus().State == BrasaZoConnectionState.BridgeNotFound);

        worker.Stop();
        // Gives any status change still pending after Stop time to run its handler.
        Thread.Sleep(1500);

        // Stopping ends in NotConfigured, and the handler's ResolveStatus does not start the
        // worker again.
        Assert.Equal(BrasaZoConnectionState.NotConfigured, worker.BuildStatus().State);
        worker.Stop();
    }

    [Fact]
    public async Task RefusedLicenceBlocksTheWorkerBeforeAnyConnection()
    {
        var licence = new LicenseService(() => true);
        // The test owns the bridge's pipe name as a server, so any connection attempt by the
        // worker would complete WaitForConnectionAsync.
        using var pipe = new NamedPipeServerStream(BrasaZoBridgeProtocol.PipeName, PipeDirection.Out);
        var worker = new BridgeConnectionWorker();

        // No activation was done, so the decision is a refusal.
        var status = worker.ResolveStatus(licence.CheckFeature(LicenseFeature.LiveBridge));

        Assert.Equal(BrasaZoConnectionState.LicenseBlocked, status.State);
        Assert.Contains("not activated", status.Message);
        var connected = pipe.WaitForConnectionAsync();
        // No client connected within 1.5 seconds.
        Assert.NotSame(connected, await Task.WhenAny(connected, Task.Delay(1500)));
        // Resolving a blocked status does not start the worker.
        Assert.Equal(BrasaZoConnectionState.NotConfigured, worker.BuildStatus().State);
    }

    [Fact]
    public void LiveFramesReachTheRendererAndOverlaySettingsRemoveTheirDraws()
    {
        var frames = DrawLiveFrames((worker, renderer) =>
        {
            var settings = new OverlaySettings();
            var frame = worker.BuildFrame(settings, false, 1600, 900);
            renderer.Draw(frame);
            // All three overlays are turned off for the second frame.
            settings.HeatmapOverlayEnabled = settings.BboOverlayEnabled = settings.TradeBubbleOverlayEnabled = false;
            worker.InvalidateFrameCache();
            renderer.Draw(worker.BuildFrame(settings, false, 1600, 900));
            return frame;
        }, out var drawn);

        Assert.True(drawn.Bbo.Quotes.Length >= 9 && drawn.Trades.Markers.Length >= 3);
        // Two BBO lines and the chart's frame.
        Assert.Equal((1, 1, 3, 4 * drawn.Bbo.Quotes.Length + 5, drawn.Trades.Markers.Length), (frames[0]["tileUploads"], frames[0]["tiles"], frames[0]["polylines"], frames[0]["lineVertices"], frames[0]["bubbles"]));
        Assert.True(frames[0]["rects"] >= 40 && frames[0]["text"] > 40);
        // With the overlays off, no tiles or bubbles are drawn and only the chart frame's 5
        // vertices remain.
        Assert.Equal((0, 5, 0, 0), (frames[1]["tiles"], frames[1]["lineVertices"], frames[1]["bubbles"], frames[1]["projectedTrades"]));
        Assert.True(frames[1]["rects"] >= 40);
    }

    [Fact]
    public void TheThreeDimensionalSurfaceDrawsTheFrameThroughTheProjectedCalls()
    {
        var frames = DrawLiveFrames((worker, renderer) =>
        {
            var frame = worker.BuildFrame(new OverlaySettings { ProjectedSceneEnabled = true }, false, 1600, 900);
            renderer.Draw(frame);
            return frame;
        }, out var drawn);

        var counts = Assert.Single(frames);
        // The projected surface draws each quote twice and each trade marker once.
        Assert.Equal((2 * drawn.Bbo.Quotes.Length, drawn.Trades.Markers.Length), (counts["projectedBbo"], counts["projectedTrades"]));
        Assert.True(counts["extrusions"] > 0 && counts["panelBars"] >= 40);
        // None of the flat calls are used on the projected surface.
        Assert.Equal((0, 0, 0, 0, 0), (counts["tiles"], counts["lineVertices"], counts["bubbles"], counts["rects"], counts["tileUploads"]));
    }

    [Fact]
    public void DockedWindowsAreColumnsBesideTheChartInBothSurfacesAndTheLicenceKeepsTheAggDomAway()
    {
        var settings = new OverlaySettings { DockedAggregatedDomWindowVisible = true, HistogramAggregatedOverlayEnabled = true, DockedVisibleVpWindowVisible = true, DockedSessionVpWindowVisible = true };
        var visibleRows = new int[2];
        var frames = DrawLiveFrames((worker, renderer) =>
        {
            // The licence is passed as allowed here: the columns are drawn behind its check.
            var frame = worker.BuildFrame(settings, true, 1600, 900);
            renderer.Draw(frame);
            visibleRows[0] = frame.VisibleVolumeProfile.Entries.Length;
            settings.ProjectedSceneEnabled = true;
            worker.InvalidateFrameCache();
            renderer.Draw(worker.BuildFrame(settings, true, 1600, 900));
            settings.ProjectedSceneEnabled = settings.VisibleVolumeProfileShowValueArea = settings.SessionVolumeProfileEnabled = false;
            settings.VisibleVolumeProfileModeIndex = 1;
            worker.InvalidateFrameCache();
            // An unlicensed service denies the Agg DOM, so that column and the aggregated
            // histogram go away.
            frame = worker.BuildFrame(settings, new LicenseService(() => false).CanUse(LicenseFeature.AggDom), 1600, 900);
            renderer.Draw(frame);
            visibleRows[1] = frame.VisibleVolumeProfile.Entries.Length;
            return frame;
        }, out var drawn);

        // Four columns of 120 px right of the chart and its price gutter: DOM, Agg DOM, visible VP
        // (its rows and the value area's two edges), session VP.
        var runs = RendererStandIn.RectRuns(RendererStandIn.Log).Select((frame, i) => frame.Where(r => r.X >= (i == 2 ? 1360 : 1120)).ToArray()).ToArray();
        Assert.Equal(new[] { 1120, 1240, 1360, 1480 }, runs[0].Select(r => r.X));
        // The visible profile column draws one rect per row plus the two value-area edges.
        Assert.Equal(visibleRows[0] + 2, runs[0][2].Count);
        // Log frame 1, the projected one, draws bars for every panel id from 1 to 4.
        Assert.All(RendererStandIn.PanelBarsById(RendererStandIn.Log)[1], count => Assert.True(count > 0));
        // The projected panels draw as many bars as the flat columns draw rects.
        Assert.Equal(runs[0].Sum(r => r.Count), frames[1]["panelBars"]);
        // Unlicensed, without the session profile's data, and with the visible profile in Buy/Sell
        // without its value area: the DOM at 1360 and two bars a row of the visible profile.
        Assert.Equal(new[] { 1360, 1480 }, runs[2].Select(r => r.X));
        // In Buy/Sell mode, each visible-profile row draws two bars: 12 rows give 24.
        Assert.Equal(2 * visibleRows[1], runs[2][1].Count);
        Assert.Null(drawn.AggregatedHistogram);
    }

    [Fact]
    public void ChartBboRowGapAndQualitySettingsChangeWhatTheFlatChartDraws()
    {
        var settings = new OverlaySettings();
        var changes = new Action[]
        {
            () => settings.ShowGrid = false,
            () => settings.BboLinesVisible = false,
            () => settings.BboMarkersVisible = false,
            () => settings.TickRowGapsEnabled = true,
            () => settings.ShowPriceScale = false,
            () => settings.ShowTimeScale = false,
            () => settings.AntiAliasingModeIndex = 3,
            () => settings.PriceAutoFitEnabled = false,
        };
        var frames = DrawLiveFrames((worker, renderer) =>
        {
            var frame = worker.BuildFrame(settings, false, 1600, 900);
            renderer.Draw(frame);
            foreach (var change in changes)
            {
                change();
                worker.InvalidateFrameCache();
                renderer.Draw(worker.BuildFrame(settings, false, 1600, 900));
            }
            return frame;
        }, out var drawn);

        // Frame k is drawn after changes[k - 1], so each difference isolates one change.
        int Change(int frame, string field) => frames[frame][field] - frames[frame - 1][field];
        Assert.True(Change(1, "rects") < 0, "the grid");
        // Hiding the BBO lines removes both polylines and their 4 vertices per quote.
        Assert.Equal((-2, -4 * drawn.Bbo.Quotes.Length), (Change(2, "polylines"), Change(2, "lineVertices")));
        Assert.True(Change(2, "rects") < 0 && Change(3, "rects") < 0, "the step connectors, then the quote markers");
        // Row gaps add one rect per visible row plus one: 30 rows give 31.
        Assert.Equal(drawn.Projection.VisibleRows + 1, Change(4, "rects"));
        Assert.True(Change(5, "text") < 0 && Change(6, "text") < 0, "the price, then the time labels");
        // Anti-aliasing is set on the first frame and again only on frame 7, the one that follows
        // the mode change.
        Assert.Equal(new[] { 1, 0, 0, 0, 0, 0, 0, 1, 0 }, frames.Select(f => f["antiAliasingCalls"]));
        Assert.Equal(3, frames[^1]["antiAliasingMode"]);
    }

    [Fact]
    public void ProjectedMarkersCarryTheirShapeSettingsAndTheFilterAndNormalizationChooseAndSizeThem()
    {
        var settings = new OverlaySettings { ProjectedSceneEnabled = true, TradeMarkerCollisionModeIndex = 0, TradeConeSegments = 12, TradeNumberBadgeDisplayModeIndex = 1 };
        var frames = DrawLiveFrames((worker, renderer) =>
        {
            NativeChartRenderFrame? frame = null;
            foreach (var change in new Action[]
            {
                () => settings.TradeMarkerModeIndex = 1,
                () => settings.TradeMarkerModeIndex = 2,
                () => settings.TradeMarkerModeIndex = 3,
                () => settings.TradeMarkerModeIndex = 4,
                () => settings.TradeConeProportionZ = 3f,
                () => settings.TradeMarkerModeIndex = 1,
                () => settings.TradeRocketSelectedOnly = true,
                () => settings.TradeMarkerModeIndex = 3,
                () => (settings.TradeMarkerModeIndex, settings.TradeMarkerNormalizationModeIndex, settings.TradeMarkerFixedMaxContracts) = (1, 3, 100_000f),
                () => settings.TradeBubbleFilterModeIndex = 1,
            })
            {
                change();
                worker.InvalidateFrameCache();
                frame = worker.BuildFrame(settings, false, 1600, 900);
                renderer.Draw(frame);
            }
            return frame!;
        }, out var buys);

        // Frames 0 to 3 carry modes 1 to 4 as the drawn shape.
        Assert.Equal(new[] { 1, 2, 3, 4 }, frames.Take(4).Select(f => f["tradeShape"]));
        // Cones: top disk and silhouette; rockets: thrust and sonic rings; badges: their text.
        Assert.Equal((3, 0, 12, 12), (frames[0]["tradeFlags"] & 15, frames[1]["tradeFlags"] & 15, frames[2]["tradeFlags"] & 15, frames[0]["tradeSegments"]));
        Assert.Equal(frames[3]["projectedTrades"], frames[3]["tradeBadges"]);
        Assert.True(frames[5]["tradeSize"] > frames[0]["tradeSize"], "the cone's Z proportion");
        // Selected-only removes every mode-3 marker (frame 7), while mode 1 (frame 6) keeps the
        // count mode 3 had in frame 2.
        Assert.Equal((0, frames[2]["projectedTrades"]), (frames[7]["projectedTrades"], frames[6]["projectedTrades"]));
        // Normalising against 100000 contracts shrinks the markers below frame 5.
        Assert.True(frames[8]["tradeSize"] < frames[5]["tradeSize"], "a fixed maximum far above the trades");
        // Filter mode 1 keeps only Kind 1 markers, and all of them are drawn.
        Assert.Equal(buys.Trades.Markers.Length, frames[9]["projectedTrades"]);
        Assert.All(buys.Trades.Markers, m => Assert.Equal(1, m.Kind));
    }

    internal static RawDepthBookLevel[] Book(BridgeConnectionWorker worker) => worker.BuildFrame(new OverlaySettings(), false, 1600, 900).Histogram.Levels;

    /// <summary>
    /// Runs the simulated bridge into a worker until three trades have come, lets draw build and
    /// draw frames through the renderer stand-in, and returns the stand-in's frame counts.
    /// </summary>
    private Dictionary<string, int>[] DrawLiveFrames(Func<BridgeConnectionWorker, INativeChartRenderer, NativeChartRenderFrame> draw, out NativeChartRenderFrame drawn)
    {
        // Touching RendererStandIn runs its static constructor, which installs the import resolver
        // before CreateAttached loads the library; the log path is also set before the renderer
        // starts.
        string log = RendererStandIn.LogTo(Path.Combine(Home, "renderer.log"));
        using var bridge = SimulatedBridge.Start();
        var worker = new BridgeConnectionWorker();
        worker.Start();
        // The using declarations are disposed after the finally: the worker stops first, then the
        // renderer is disposed, then the bridge.
        using var renderer = NativeRendererFactory.CreateAttached(0, 1600, 900, 1.0, out _)!;
        try
        {
            // Waits for three trades so every caller has trades to draw.
            Wait.Until(() => worker.Snapshot().TradeEvents >= 3);
            drawn = draw(worker, renderer);
            // Read after draw returns; each line of the log becomes one dictionary.
            return RendererStandIn.Frames(log);
        }
        finally
        {
            worker.Stop();
        }
    }

    [Fact]
    public void WithoutTheRendererLibraryAttachFailsAndIsRecorded()
    {
        // A fresh copy of the viewer's assembly has none of the tests' library resolution, as in a
        // viewer installed without BrasaZoRenderer.dll.
        var context = new AssemblyLoadContext("without-renderer", isCollectible: true);
        var viewer = context.LoadFromAssemblyPath(typeof(NativeRendererFactory).Assembly.Location);
        // CreateAttached is not public, so it is found with NonPublic reflection on the loaded
        // copy.
        var createAttached = viewer.GetType("BrasaZo.NativeRendererFactory")!.GetMethod("CreateAttached", BindingFlags.Static | BindingFlags.NonPublic)!;
        object?[] arguments = { IntPtr.Zero, 800, 600, 1.0, null };

        // Invoke writes the out parameter back into arguments[4], and that slot carries the error
        // text.
        Assert.Null(createAttached.Invoke(null, arguments));

        Assert.Contains("BrasaZoRenderer.dll", (string)arguments[4]!);
        string errors = File.ReadAllText(StandaloneAppPaths.LogPath("StandaloneErrors.log"));
        Assert.Contains("context=Native renderer initialization", errors);
        Assert.Contains("DllNotFoundException", errors);
        // Unloaded only after its log has been checked.
        context.Unload();
    }
}

/// <summary>
/// Each test gets its own local application data folder and no licence server.
/// </summary>
public abstract class ViewerTestHome : IDisposable
{
    protected readonly string Home = Directory.CreateTempSubdirectory("brasazo-").FullName;

    protected ViewerTestHome()
    {
        // On Unix, .NET's LocalApplicationData folder comes from XDG_DATA_HOME, so the viewer's
        // files land under Home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        // Null removes the variable, so no test reaches a licence server unless it sets one.
        Environment.SetEnvironmentVariable(LicenseService.ServerSetting, null);
    }

    public void Dispose() => Directory.Delete(Home, true);
}

/// <summary>
/// Runs stubs/license-server/license_server.py on a free loopback port.
/// </summary>
internal sealed class LicenceServerStandIn : IDisposable
{
    private readonly Process process;
    internal readonly string Address;

    private LicenceServerStandIn(Process process, string address)
    {
        this.process = process;
        Address = address;
    }

    internal static LicenceServerStandIn Start()
    {
        // The path is relative to the test output folder, five levels up to the repository.
        string script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/license-server/license_server.py"));
        var process = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, "0" }, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;
        // ReadLine blocks until the script prints its first line, which is taken as the address.
        return new LicenceServerStandIn(process, process.StandardOutput.ReadLine()!);
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}

/// <summary>
/// The bridge, built by test.sh, run under Mono with a simulated feed as a user starts it.
/// </summary>
internal sealed class SimulatedBridge : IDisposable
{
    private readonly Process process;

    private SimulatedBridge(Process process) => this.process = process;

    internal static SimulatedBridge Start()
    {
        string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../BrasaZo.IbkrBridge/bin/Release/net48/BrasaZo.IbkrBridge.exe"));
        var start = new ProcessStartInfo("mono") { ArgumentList = { exe, "--simulate", "--tick-size", "0.25", "--symbol", "SIM" }, RedirectStandardOutput = true, UseShellExecute = false };
        // Set only in the child's environment, not in the test process.
        start.Environment["BRASAZO_HEADLESS"] = "1";
        var process = Process.Start(start)!;
        // Reads until the ready line. The loop also ends when stdout closes, so a bridge that
        // exits early is returned without it.
        while (process.StandardOutput.ReadLine() is string line && !line.StartsWith("Simulated BrasaZo feed is running"))
        {
        }
        return new SimulatedBridge(process);
    }

    public void Dispose()
    {
        // The HasExited check lets Dispose run again on a bridge already stopped, as the reconnect
        // test does; the Process itself is never disposed.
        if (!process.HasExited)
            process.Kill();
        process.WaitForExit();
    }
}

internal static class Wait
{
    /// <summary>
    /// Polls every 20 ms and fails after 15 seconds. The condition is checked before the clock, so
    /// a condition that holds at the deadline still passes.
    /// </summary>
    internal static void Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < 15_000, "Timed out waiting for the live state.");
            Thread.Sleep(20);
        }
    }
}

/// <summary>
/// The renderer stand-in built from stubs/renderer by test.sh, bound to the viewer's renderer
/// imports, and its frame log.
/// </summary>
internal static class RendererStandIn
{
    static RendererStandIn()
    {
        string library = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/renderer/BrasaZoRenderer.dll"));
        // SetDllImportResolver can be set only once per assembly, which the static constructor
        // ensures. Other library names return IntPtr.Zero and use the default search.
        NativeLibrary.SetDllImportResolver(typeof(NativeInterop).Assembly, (name, _, _) => name == "BrasaZoRenderer.dll" ? NativeLibrary.Load(library) : IntPtr.Zero);
    }

    /// <summary>
    /// Points BRASAZO_RENDERER_LOG at path in the native environment, which the stand-in reads.
    /// </summary>
    internal static string LogTo(string path)
    {
        // Goes through libc because Environment.SetEnvironmentVariable on Unix does not change the
        // native environment that the library reads.
        setenv("BRASAZO_RENDERER_LOG", path, 1);
        // Kept so that RectRuns and PanelBarsById can be called without passing a path.
        return Log = path;
    }

    internal static string Log { get; private set; } = string.Empty;

    internal static Dictionary<string, int>[] Frames(string log) =>
        File.ReadAllLines(log).Select(line => line.Split(' ').Select(pair => pair.Split('=')).Where(pair => int.TryParse(pair[1], out _)).ToDictionary(pair => pair[0], pair => int.Parse(pair[1]))).ToArray();

    /// <summary>
    /// Each frame's rect batches, as the smallest x each reached and its count.
    /// </summary>
    internal static (int X, int Count)[][] RectRuns(string log) =>
        Field(log, "rectRuns").Select(runs => runs == "-" ? Array.Empty<(int, int)>() : runs.Split(',').Select(run => (int.Parse(run.Split(':')[0]), int.Parse(run.Split(':')[1]))).ToArray()).ToArray();

    /// <summary>
    /// Each frame's projected panel bars for panel ids 1 to 4.
    /// </summary>
    internal static int[][] PanelBarsById(string log) => Field(log, "panelBarsById").Select(counts => counts.Split(',').Select(int.Parse).ToArray()).ToArray();

    private static IEnumerable<string> Field(string log, string name) =>
        File.ReadAllLines(log).Select(line => line.Split(' ').Single(pair => pair.StartsWith(name + "=")).Substring(name.Length + 1));

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
