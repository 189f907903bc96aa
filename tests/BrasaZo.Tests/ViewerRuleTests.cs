/*
 * Tests for the viewer's settings, file, service and drawing code, each fed small hand-built
 * inputs and checked against exact values. Ini lines, tile files and bridge frames are written by
 * hand, sometimes with single bytes changed. The licence and update checks run against loopback
 * ports, some with nothing listening and one served once by an HttpListener. The live pipe worker
 * reads frames from a named pipe server. Projection, heatmap, profile, bubble and signature maths
 * are checked with traced numbers. Files go under the Home folder from ViewerTestHome, and Frames
 * builds the header-plus-payload byte frames used by the header and worker tests.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using BrasaZo;
using Xunit;

namespace BrasaZo.Tests;

public sealed class ViewerRuleTests : ViewerTestHome
{
    [Fact]
    public void IniSkipsOddLinesAndKeepsTheFieldsItCannotRead()
    {
        string path = Path.Combine(Home, "odd.ini");
        // Each line tests one read rule: a comment, an empty line, a missing key, no separator, an
        // unknown name, a padded value, a fraction for an integer field, NaN, a repeated key, a
        // negative unsigned value, a value above int range, and a layout field.
        File.WriteAllLines(path, new[]
        {
            "# comment", "", "=True", "no separator", "NoSuchSetting=1", "ShowGrid = False ", "PriceScaleModeIndex=2.5",
            "TickRowGapDip=NaN", "ChartGridOpacity=0.5", "ChartGridOpacity=0.25", "CursorColorRgba=-1", "BboBidColorRgba=4278190335",
            "DockedDomWindowVisible=False",
        });
        var settings = new OverlaySettings();

        // The predicate decides which names Read may apply; a rejected name, like an unreadable
        // value, leaves the field untouched.
        OverlaySettingsIniStore.Read(path, settings, name => !StandaloneDockLayoutStore.IsLayoutFieldName(name));

        var defaults = new OverlaySettings();
        Assert.False(settings.ShowGrid);
        // ChartGridOpacity appears twice, and the later 0.25 wins.
        Assert.Equal(0.25f, settings.ChartGridOpacity);
        Assert.Equal(4278190335u, settings.BboBidColorRgba);
        // Every field whose line was refused must still equal a fresh OverlaySettings. They are
        // compared as one tuple, so a failure shows all four.
        Assert.Equal((defaults.PriceScaleModeIndex, defaults.TickRowGapDip, defaults.CursorColorRgba, defaults.DockedDomWindowVisible),
            (settings.PriceScaleModeIndex, settings.TickRowGapDip, settings.CursorColorRgba, settings.DockedDomWindowVisible));
    }

    [Fact]
    public void TileReadersRefuseBadHeadersAndCachesRefuseMismatchedSlices()
    {
        long segment = 1_765_000_200_000;
        // One level, id 2, written with a 150 ms slice, so the file is readable but the slice is
        // wrong for that level.
        new BboTileFileWriter().Write(new SealedBboTile
        {
            Instrument = "NQ", SegmentStartMs = segment, LevelCount = 1,
            Levels = new[] { new SealedBboTileLevel { LevelId = 2, SliceMs = 150, Samples = new[] { new BboTileSample { Column = 1 } } } },
        });
        string path = RawArchivePaths.BboTilePath("NQ", segment);
        // The level is there, but its slice is not level 2's 200 ms.
        Assert.NotNull(new BboTileFileReader().ReadSelectedLevel(path, 2));
        // The reader returns the level, but the cache also checks the slice against the level id
        // and refuses it.
        Assert.Null(new BboTileCache().TryGetLevel("NQ", segment, 2));
        // A level id absent from the file reads as null rather than failing.
        Assert.Null(new BboTileFileReader().ReadSelectedLevel(path, 3));

        byte[] bytes = File.ReadAllBytes(path);
        // Byte 4 is set to 3 here and later put back to 2, so the writer stores 2 there; the
        // reader refuses any other value.
        bytes[4] = 3;
        File.WriteAllBytes(path, bytes);
        Assert.Null(new BboTileFileReader().ReadSelectedLevel(path, 2));
        bytes[4] = 2;
        // With byte 4 restored, flipping every bit of the first byte alone must also make the
        // reader refuse the file.
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Null(new BboTileFileReader().ReadSelectedLevel(path, 2));

        new TradeTileFileWriter().Write(new SealedTradeTile { Instrument = "NQ", SegmentStartMs = segment, Levels = new[] { new SealedTradeTileLevel { LevelId = 0, SliceMs = 50 } } });
        string tradePath = RawArchivePaths.TradeTilePath("NQ", segment);
        bytes = File.ReadAllBytes(tradePath);
        // The trade tile reader makes the same byte 4 check, here refused with the value 4.
        bytes[4] = 4;
        File.WriteAllBytes(tradePath, bytes);
        Assert.Null(new TradeTileFileReader().ReadSelectedLevel(tradePath, 0));
        // A file cut short is a failed load, which the cache remembers as missing.
        File.WriteAllBytes(tradePath, File.ReadAllBytes(tradePath)[..20]);
        // The 20-byte remnant cannot be read, so the cache answers null instead of throwing.
        Assert.Null(new TradeTileCache().TryGetLevel("NQ", segment, 0));
    }

    [Fact]
    public async Task LicenceDecisionsFollowTheState()
    {
        var licence = new LicenseService(() => false);
        // With no server address set, activation returns a message instead of throwing, and the
        // state stays NotActivated.
        Assert.StartsWith("No license server is set.", await licence.ActivateAsync("KEY"));
        Assert.Equal(LicenseState.NotActivated, licence.Snapshot.State);

        // A port nothing listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS pick a free port; stopping the listener leaves that port closed, so
        // connections are refused.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The environment variable is process-wide and is not cleared here, so later code in the
        // same process still sees it.
        Environment.SetEnvironmentVariable(LicenseService.ServerSetting, "http://127.0.0.1:" + port);
        Assert.StartsWith("The license server could not be reached", await licence.ActivateAsync("KEY"));
        // After a failed activation, feature checks are refused with the same reason the state
        // implies.
        var unreachable = licence.CheckFeature(LicenseFeature.LiveBridge);
        Assert.Equal((LicenseState.ServerUnavailable, false), (licence.Snapshot.State, unreachable.Allowed));
        Assert.Equal("The license server could not be reached.", unreachable.Reason);

        // A mistyped address, without its scheme, is answered the same way.
        Environment.SetEnvironmentVariable(LicenseService.ServerSetting, "127.0.0.1:" + port);
        Assert.StartsWith("The license server could not be reached", await licence.ActivateAsync("KEY"));
    }

    [Fact]
    public async Task UpdateCheckComparesWholeVersionsAndAnswersBadAddressesWithAMessage()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // The same free-port step as above; HttpListener prefixes must end with "/".
        string address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        using var server = new HttpListener { Prefixes = { address } };
        server.Start();
        // Serves exactly one request, whatever its path, with a manifest naming version 1.0.0.0.
        var served = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            context.Response.OutputStream.Write("{\"version\": \"1.0.0.0\"}"u8);
            context.Response.Close();
        });

        Assert.Equal("BrasaZo 1.0.0 is up to date.", await UpdateCheck.CheckAsync(address + "manifest.json", "1.0.0"));
        // Awaiting the server task confirms the request was answered and surfaces any error it
        // threw.
        await served;
        // An unparseable host and an address without a scheme both produce a message, not an
        // exception.
        foreach (string mistyped in new[] { "http://[bad", "localhost:8000/m.json" })
            Assert.StartsWith("The update check failed: ", await UpdateCheck.CheckAsync(mistyped, "1.0.0"));
    }

    [Fact]
    public void HeadersNeedAKnownMagicAndVersionAndLongerPayloadsAreReadPast()
    {
        // Builds a 12-byte header (int magic, ushort version, ushort type, int payload length) and
        // reports only whether ReadHeader accepts it.
        bool Read(int magic, ushort version, int payload) =>
            BrasaZoBridgeProtocol.ReadHeader(new BinaryReader(new MemoryStream(Frames.Header(magic, version, 2, payload))), out _, out _);

        // Version 1 and version 2 are accepted, with either magic.
        Assert.True(Read(BrasaZoBridgeProtocol.Magic, 1, 57));
        Assert.True(Read(BrasaZoBridgeProtocol.InstalledBridgeMagic, 2, 65));
        // Refused: version 3, an unknown magic, and a negative payload length.
        Assert.False(Read(BrasaZoBridgeProtocol.Magic, 3, 65));
        Assert.False(Read(0x12345678, 2, 65));
        Assert.False(Read(BrasaZoBridgeProtocol.Magic, 2, -1));

        // A depth frame, then a zero-length instrument header, so the second read shows where the
        // first left the stream.
        var reader = new BinaryReader(new MemoryStream(Frames.BridgeDepth(401, 8, "ARCA,5,0").Concat(Frames.Header(BrasaZoBridgeProtocol.Magic, 2, 1, 0)).ToArray()));
        Assert.True(BrasaZoBridgeProtocol.ReadHeader(reader, out ushort type, out int payloadBytes));
        // The header's length covers both the raw record and the trailing venue block that Frames
        // appends.
        Assert.Equal((BrasaZoBridgeProtocol.MessageRawEvent, 65 + 4 + 8), (type, payloadBytes));
        var record = BrasaZoBridgeProtocol.ReadRawEvent(reader, payloadBytes);
        Assert.Equal((401, 8), (record.PriceTicks, record.Size));
        // ReadRawEvent must consume the whole declared payload, venue block included; otherwise
        // this header would be read from the middle of it.
        Assert.True(BrasaZoBridgeProtocol.ReadHeader(reader, out type, out _));
        Assert.Equal(BrasaZoBridgeProtocol.MessageInstrument, type);
    }

    [Fact]
    public async Task WorkerSkipsUnknownMessagesFallsBackToTheDefaultTickAndDropsABadHeader()
    {
        // A write-only server under the protocol's pipe name; the worker, once started, is the
        // client that connects.
        using var pipe = new NamedPipeServerStream(BrasaZoBridgeProtocol.PipeName, PipeDirection.Out);
        var worker = new BridgeConnectionWorker();
        worker.Start();
        try
        {
            await pipe.WaitForConnectionAsync();
            var instrument = new MemoryStream();
            using (var writer = new BinaryWriter(instrument))
            {
                // The instrument payload is a length-prefixed name followed by a double tick size
                // of 0.0.
                writer.Write("TEST");
                writer.Write(0.0);
            }
            byte[] payload = instrument.ToArray();
            pipe.Write(Frames.Header(BrasaZoBridgeProtocol.Magic, 2, 1, payload.Length).Concat(payload).ToArray());
            // Message type 7 with five filler bytes is one the worker skips using the header's
            // length.
            pipe.Write(Frames.Header(BrasaZoBridgeProtocol.Magic, 2, 7, 5).Concat(new byte[5]).ToArray());
            pipe.Write(Frames.BridgeDepth(401, 8, "ARCA,5,0"));
            // One book level proves the unknown message was skipped without ending the stream.
            Wait.Until(() => ViewerFeatureTests.Book(worker).Length == 1);
            // A tick size of 0.0 is replaced by 0.25.
            Assert.Equal(("TEST", 0.25), (worker.Snapshot().Instrument, worker.Snapshot().TickSize));

            // A header with an unknown magic sends the worker into Error and clears its book.
            pipe.Write(Frames.Header(0x12345678, 2, 2, 65));
            var dropped = worker.BuildStatus();
            Wait.Until(() => (dropped = worker.BuildStatus()).State == BrasaZoConnectionState.Error);
            Assert.Contains("header", dropped.Error);
            Assert.Empty(ViewerFeatureTests.Book(worker));
        }
        finally
        {
            // Stopping in finally ends the worker's background reading even when an assertion
            // fails.
            worker.Stop();
        }
    }

    [Fact]
    public void ProjectionMapsTimeAndPriceToPixelsAndFitsThePricesInView()
    {
        // Bid 199 and ask 201 give a midpoint of 200; the book reaches down to 100 and up to 300.
        var segment = new OpenSegmentSnapshot { BboEvents = 1, LastBidTicks = 199, LastAskTicks = 201, TradeEvents = 1, LastTradeTicks = 201 };
        var book = new[] { new RawDepthBookLevel { PriceTicks = 100, Size = 1 }, new RawDepthBookLevel { PriceTicks = 300, Side = 1, Size = 1 } };
        var none = Array.Empty<RawEventRecord>();

        // The view spans 60,000 ms ending at 1,000,000, on a chart 1200 by 900 pixels.
        var fitted = LiveFrameBuilder.Projection(new OverlaySettings(), segment, book, none, none, 60_000, 1_000_000, 1200, 900);

        // Rows are 12 px (450 minus 438). With 2 ticks a row, 75 rows cover 125 to 275 and miss
        // the book; 3 ticks cover about 87 to 312. The left edge is 1,000,000 minus 60,000.
        Assert.Equal((true, 200, 3, LivePriceSource.Midpoint, 940_000L), (fitted.IsValid, fitted.CenterPriceTicks, fitted.PriceBucketTicks, fitted.MarketPrice.Source, fitted.LeftUnixMs));
        // x = (t − left) / span × width, so 970,000 gives 30,000 / 60,000 × 1200 = 600.
        Assert.Equal((0f, 600f, 1200f), (fitted.TimeToX(940_000), fitted.TimeToX(970_000), fitted.TimeToX(1_000_000)));
        // The centre price sits at half the height; one row up is 12 px less.
        Assert.Equal((450f, 438f, 462f), (fitted.PriceToY(200), fitted.PriceToY(203), fitted.PriceToY(197)));
        Assert.InRange(fitted.PriceToY(300), 0f, 900f);
        Assert.InRange(fitted.PriceToY(100), 0f, 900f);

        // Without auto-fit the rows are the price scale's: 4 ticks each.
        var scaled = LiveFrameBuilder.Projection(new OverlaySettings { PriceAutoFitEnabled = false, PriceScaleModeIndex = 2 }, segment with { BboEvents = 0 }, book, none, none, 60_000, 1_000_000, 1200, 900);
        // With no BBO events the centre falls back to the last trade, 201; price 205 is one row of
        // 4 ticks above it, so 450 − 12 = 438.
        Assert.Equal((201, 4, LivePriceSource.LastTrade, 438f), (scaled.CenterPriceTicks, scaled.PriceBucketTicks, scaled.MarketPrice.Source, scaled.PriceToY(205)));
        // An empty segment gives no price to centre on, so the projection is invalid.
        Assert.False(LiveFrameBuilder.Projection(new OverlaySettings(), new OpenSegmentSnapshot(), book, none, none, 60_000, 1_000_000, 1200, 900).IsValid);
    }

    [Fact]
    public void HeatmapColumnsHoldTheBookInForceAtEachSliceSummedPerRow()
    {
        // Prices above 100 are asks, the rest bids.
        RawDepthBookLevel Level(int price, int size) => new() { PriceTicks = price, Size = size, Side = (byte)(price > 100 ? 1 : 0) };
        var columns = new List<(long, RawDepthBookLevel[])>
        {
            (120, new[] { Level(98, 5), Level(99, 4), Level(101, 7), Level(200, 50) }),
            (530, new[] { Level(101, 9) }),
            (990, Array.Empty<RawDepthBookLevel>()),
        };
        // 20 columns of 50 ms; 10 rows of two ticks from 90.
        var projection = new ViewportProjection { IsValid = true, SpanMs = 1000, LeftUnixMs = 0, RightUnixMs = 1000, CenterPriceTicks = 100, PriceBucketTicks = 2, ChartWidth = 400, ChartHeight = 120 };

        var heatmap = LiveFrameBuilder.Heatmap(columns, projection);

        // 1000 ms / 50 = 20 columns; 10 rows of 2 ticks around 100 start at 90. Price 200 lies
        // outside, so RawMax is 9, not 50.
        Assert.Equal((20, 10, 90, 110, true, 9), (heatmap.Width, heatmap.Height, heatmap.FirstTick, heatmap.LastTickEx, heatmap.HasData, heatmap.RawMax));
        // Values are row by row from the lowest price: row (price − 90) / 2, so 98 and 99 share
        // row 4.
        int Cell(int column, int price) => heatmap.Values[(price - 90) / 2 * 20 + column];
        // Column 1 (50 to 100 ms) ends before the first book at 120, so it is empty. Column 2 sums
        // 98 and 99 to 5 + 4 = 9.
        Assert.Equal((0, 0, 9, 7), (Cell(1, 98), Cell(1, 101), Cell(2, 99), Cell(2, 101)));
        // Columns take the latest book at the slice's end, so column 10 (500 to 550 ms) already
        // shows the 530 book.
        Assert.Equal((9, 7, 0, 9), (Cell(9, 98), Cell(9, 101), Cell(10, 98), Cell(10, 101)));
        // Column 19 ends after the empty book at 990, so it is empty.
        Assert.Equal((9, 0), (Cell(18, 101), Cell(19, 101)));
        // Columns 2 to 9 hold two rows each, and columns 10 to 18 one each.
        Assert.Equal(8 * 2 + 9, heatmap.Values.Count(v => v > 0));

        var before = heatmap.Signature;
        columns[1] = (530, new[] { Level(101, 8) });
        // Changing one size from 9 to 8 must change the signature.
        Assert.NotEqual(before, LiveFrameBuilder.Heatmap(columns, projection).Signature);
    }

    [Fact]
    public void DockedColumnsSumTheAggDomAroundTheMarketAndTheProfilesOverTheirRowsAndLookback()
    {
        // Rows of four ticks centred on 100 cover 98-101, 102-105 and 94-97; the sides stay apart.
        RawDepthBookLevel Level(int price, int size, byte side) => new() { PriceTicks = price, Size = size, Side = side };
        var book = new[] { Level(95, 1, 0), Level(98, 2, 0), Level(99, 3, 0), Level(101, 4, 1), Level(102, 5, 1), Level(105, 6, 1) };
        // Bid 98 + 99 = 5 and ask 101 = 4 share the 100 row apart; asks 102 + 105 = 11 give the
        // 104 row.
        Assert.Equal(new[] { (96, 0, 1), (100, 0, 5), (100, 1, 4), (104, 1, 11) },
            LiveFrameBuilder.AggregatedLevels(book, 100, 4).Select(l => (l.PriceTicks, (int)l.Side, l.Size)));

        // The POC is 102; up to 70% of 100 the area takes the larger neighbour (the upper on a
        // tie) each step: 101, 103, 104.
        VolumeAtPrice Volume(int price, long total) => new() { PriceTicks = price, Total = total, Buy = total };
        var volumes = new[] { Volume(100, 5), Volume(101, 15), Volume(102, 30), Volume(103, 5), Volume(104, 20), Volume(105, 10), Volume(106, 15) };
        var profile = LiveFrameBuilder.VolumeProfile(volumes, 1, 70);
        Assert.Equal((102, 101, 104), (profile.PocPriceTicks, profile.ValueAreaLowTicks, profile.ValueAreaHighTicks));
        var rows = LiveFrameBuilder.VolumeProfile(volumes, 4, 70);
        // Here rows start at multiples of 4: 100 to 103 hold 5 + 15 + 30 + 5 = 55 and 104 to 107
        // hold 20 + 10 + 15 = 45. The Buy volume is reported as Ask.
        Assert.Equal(new[] { (100L, 55L, 55L), (104L, 45L, 45L) }, rows.Entries.Select(e => ((long)e.PriceTicks, e.Total, e.Ask)));
        // The 55 row is the POC; below 70 it adds the only neighbour, 104.
        Assert.Equal((100, 100, 104), (rows.PocPriceTicks, rows.ValueAreaLowTicks, rows.ValueAreaHighTicks));

        // Minutes from 0, 5 and 10 min: six minutes before 10:30 reach back to 4:30, one to 9:30.
        var minutes = new[] { 0, 5, 10 }.Select(m => (m * 60_000L, new Dictionary<int, VolumeAtPrice> { [m] = Volume(m, 1) })).ToList();
        // 630,000 − 6 × 60,000 = 270,000 keeps the minutes at 300,000 and 600,000; one minute
        // back, 570,000, keeps only 600,000.
        Assert.Equal(new[] { 5, 10 }, LiveFrameBuilder.SessionVolume(minutes, 6, 630_000).Select(v => v.PriceTicks));
        Assert.Equal(new[] { 10 }, LiveFrameBuilder.SessionVolume(minutes, 1, 630_000).Select(v => v.PriceTicks));
        // A lookback of zero keeps every minute.
        Assert.Equal(3, LiveFrameBuilder.SessionVolume(minutes, 0, 630_000).Count());
    }

    [Fact]
    public void BubblesAreFilteredAndSizedAgainstTheirNormalizationAndMarkersAgainstTheirPercentile()
    {
        // Each pair is (trade side, volume), and its index becomes the sequence.
        var trades = new[] { (1, 4), (2, 6), (0, 1), (1, 20) }.Select((t, i) => new RawEventRecord { Sequence = i, TradeSide = (byte)t.Item1, TradeVolume = t.Item2 }).ToArray();
        // Filters 1, 2 and 3 select trades by side; with filter 0, the last argument 2 leaves
        // volumes 1 and 20.
        Assert.Equal(new[] { 4, 20 }, LiveFrameBuilder.Markers("SIM", trades, 1, 0, 10).Select(m => m.Volume));
        Assert.Equal(new[] { 6 }, LiveFrameBuilder.Markers("SIM", trades, 2, 0, 10).Select(m => m.Volume));
        Assert.Equal(new[] { 1 }, LiveFrameBuilder.Markers("SIM", trades, 3, 0, 10).Select(m => m.Volume));
        Assert.Equal(new[] { 1, 20 }, LiveFrameBuilder.Markers("SIM", trades, 0, 0, 2).Select(m => m.Volume));
        // The lower threshold: at least 25% of the largest, 20.
        Assert.Equal(new[] { 6, 20 }, LiveFrameBuilder.Markers("SIM", trades, 0, 25, 10).Select(m => m.Volume));

        var frame = new TradeBubbleFrame { Markers = LiveFrameBuilder.Markers("SIM", trades, 0, 0, 10), SessionMaxVolume = 40, SessionPercentileVolume = 30 };
        var settings = new OverlaySettings { TradeBubbleMinSizeDip = 4, TradeBubbleMaxSizeDip = 24, TradeBubbleScalePercent = 100, TradeBubbleFixedMaxMetric = 5 };
        // Modes 0, 1 and 2 take the largest marker (20), the session maximum (40) and the fixed
        // value (5).
        Assert.Equal(new[] { 20f, 40f, 5f }, new[] { 0, 1, 2 }.Select(mode => { settings.TradeBubbleNormalizationModeIndex = mode; return NativeRendererSession.BubbleNormalizationVolume(settings, frame); }));
        // From half the smallest size up by the square root of the share, capped at the largest.
        Assert.Equal((2f, 7f, 12f), (NativeRendererSession.MarkerRadius(settings, 0, 20), NativeRendererSession.MarkerRadius(settings, 5, 20), NativeRendererSession.MarkerRadius(settings, 50, 20)));

        var visible = Enumerable.Range(1, 200).ToList();
        float Reference(int mode, int percentile) => NativeRendererSession.TradeMarkerNormalizationReference(
            new OverlaySettings { TradeMarkerNormalizationModeIndex = mode, TradeMarkerNormalizationPercentileIndex = percentile, TradeMarkerFixedMaxContracts = 77 }, visible, frame);
        // Over 1 to 200, mode 0 gives 0, mode 1's three percentile indexes give 190, 198 and 199,
        // mode 2 gives the session percentile 30, and mode 3 gives the fixed 77.
        Assert.Equal(new[] { 0f, 190f, 198f, 199f, 30f, 77f }, new[] { Reference(0, 0), Reference(1, 0), Reference(1, 1), Reference(1, 2), Reference(2, 0), Reference(3, 0) });
        var counts = new SortedDictionary<int, int> { [1] = 90, [5] = 9, [50] = 1 };
        // Of 100 counts, 90 are at 1 and 99 are at or below 5, so the 95th and 99th land on 5 and
        // the 99.5th on 50.
        Assert.Equal((5, 5, 50), (LiveFrameBuilder.Percentile(counts, 95), LiveFrameBuilder.Percentile(counts, 99), LiveFrameBuilder.Percentile(counts, 99.5)));
    }

    [Fact]
    public void ConsolidateMergesMarkersWithinTheRadiusDirectlyOrThroughOthers()
    {
        // One pixel a millisecond: markers at 0, 10 and 20 px chain within 12 px; 100 px stands apart.
        string log = RendererStandIn.LogTo(Path.Combine(Home, "renderer.log"));
        using var renderer = NativeRendererFactory.CreateAttached(0, 1000, 600, 1.0, out _)!;
        // LeftUnixMs defaults to 0, so 1000 ms across 1000 px gives one pixel per millisecond.
        var projection = new ViewportProjection { IsValid = true, SpanMs = 1000, RightUnixMs = 1000, CenterPriceTicks = 100, PriceBucketTicks = 1, ChartWidth = 1000, ChartHeight = 600 };
        var markers = new[] { 0, 10, 20, 100 }.Select(time => new TradeMarkerMeta { TimeMs = time, PriceTicks = 100, Volume = 5, BuyVolume = 5, Kind = 1, ConsolidatedGroupCount = 1 }).ToArray();
        // Mode 1 is drawn first, then mode 0; the log keeps that order.
        foreach (int mode in new[] { 1, 0 })
        {
            var settings = new OverlaySettings { ProjectedSceneEnabled = true, TradeMarkerCollisionModeIndex = mode, TradeMarkerCollisionRadiusPx = 12, DockedDomWindowVisible = false };
            renderer.Draw(new NativeChartRenderFrame { Projection = projection, Settings = settings, Evaluation = new FrameEvaluation(), Trades = new TradeBubbleFrame { Markers = markers } });
        }

        // Mode 1 merges 0, 10 and 20 into one marker, leaving 2; mode 0 draws all 4.
        Assert.Equal(new[] { 2, 4 }, RendererStandIn.Frames(log).Select(f => f["projectedTrades"]));
    }

    [Fact]
    public void ProjectionSignatureChangesWithWhatTheProjectionShows()
    {
        ViewportProjection Projection() => new() { IsValid = true, SpanMs = 60_000, LeftUnixMs = 940_000, RightUnixMs = 1_000_000, CenterPriceTicks = 200, PriceBucketTicks = 1, ChartWidth = 1200, ChartHeight = 900, MarketPrice = new LivePriceAuthority { IsValid = true, PriceTicks = 200 } };
        ulong signature = PresentationFrameSignature.Projection(Projection());

        // Equal projections must give equal signatures, and null gives 0.
        Assert.Equal(signature, PresentationFrameSignature.Projection(Projection()));
        Assert.Equal(0UL, PresentationFrameSignature.Projection(null!));
        foreach (var change in new Action<ViewportProjection>[]
        {
            p => p.RightUnixMs += 1L << 32, p => p.CenterPriceTicks++, p => p.PriceBucketTicks = 2, p => p.ChartWidth = 1201,
            p => p.MarketPrice.LastTradeTicks = 201, p => p.MarketPrice.Source = LivePriceSource.LastTrade,
        })
        {
            var changed = Projection();
            change(changed);
            Assert.NotEqual(signature, PresentationFrameSignature.Projection(changed));
        }
    }
}

/// <summary>
/// Frames as the bridge writes them: header version 2, a 65-byte raw payload and the venue block.
/// </summary>
internal static class Frames
{
    /// <summary>
    /// BinaryWriter writes little-endian, so the header is magic, version, type, then payload
    /// length: 12 bytes.
    /// </summary>
    internal static byte[] Header(int magic, ushort version, ushort type, int payloadBytes)
    {
        var bytes = new MemoryStream();
        using (var writer = new BinaryWriter(bytes))
        {
            writer.Write(magic);
            writer.Write(version);
            writer.Write(type);
            writer.Write(payloadBytes);
        }
        return bytes.ToArray();
    }

    internal static byte[] BridgeDepth(int priceTicks, int size, string venues)
    {
        var own = new MemoryStream();
        using (var writer = new BinaryWriter(own))
            BrasaZoBridgeProtocol.WriteRawEvent(writer, new RawEventRecord { UnixMs = 1_765_000_000_000, Kind = RawEventKind.Depth, Operation = 1, PriceTicks = priceTicks, Size = size });
        byte[] venue = System.Text.Encoding.UTF8.GetBytes(venues);
        var tail = new MemoryStream();
        using (var writer = new BinaryWriter(tail))
        {
            writer.Write(1_765_000_000_000L);
            writer.Write(venue.Length);
            writer.Write(venue);
        }
        // The first 12 bytes WriteRawEvent wrote, one header's length, are dropped. The payload
        // then gets a timestamp, an int byte count and the venue bytes.
        byte[] payload = own.ToArray()[12..].Concat(tail.ToArray()).ToArray();
        return Header(BrasaZoBridgeProtocol.Magic, 2, BrasaZoBridgeProtocol.MessageRawEvent, payload.Length).Concat(payload).ToArray();
    }
}
