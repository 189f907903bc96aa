/*
 * Unit tests of the bridge's rules: IbkrBridgeOptions parsing and its error texts,
 * PriceTickConverter's price and size conversion, IbkrBookBuilder's per-price changes, removal
 * semantics and venue breakdowns, and which frames BrasaZoPipePublisher drops. Apply takes the
 * side (true for bid), the row position, the operation (0 insert, 1 update, 2 delete), the price
 * in ticks, the size and an optional venue.
 */
using System;
using System.Linq;
using System.Threading;
using BrasaZo;
using Xunit;

namespace BrasaZo.IbkrBridge.Tests;

public sealed class BridgeRuleTests
{
    private static string ParseError(params string[] args)
    {
        Assert.False(IbkrBridgeOptions.TryParse(args, out _, out var error));
        return error;
    }

    [Fact]
    public void OptionsAcceptEitherFormAndCheckAfterTheLoop()
    {
        // Both --name value and --name=value are accepted, and client_id with an underscore too.
        // Symbol and expiry make the instrument name, and a blank --exchange falls back to SMART.
        Assert.True(IbkrBridgeOptions.TryParse(new[] { "--symbol", "ES", "--sec-type=FUT", "--expiry", "202609", "--client_id=5", "--tick-size", "0.25", "--exchange", " " }, out var options, out _));
        Assert.Equal(5, options.ClientId);
        Assert.Equal("ES 202609", options.InstrumentName);
        Assert.True(options.TickSizeExplicit);
        Assert.Equal("SMART", options.Exchange);

        // With --help first, a later unknown argument does not fail the parse.
        Assert.True(IbkrBridgeOptions.TryParse(new[] { "--help", "--bogus" }, out options, out _));
        Assert.True(options.Help);
        // Options given before --simulate still count, and with no --symbol the simulated symbol
        // defaults to SIM.
        Assert.True(IbkrBridgeOptions.TryParse(new[] { "--tick-size", "0.25", "--simulate" }, out options, out _));
        Assert.Equal("SIM", options.Symbol);
    }

    [Fact]
    public void OptionsRejectBadValues()
    {
        Assert.Equal("Unknown argument: --bogus", ParseError("--bogus", "x"));
        Assert.Equal("Missing value for --symbol.", ParseError("--tick-size", "0.25", "--symbol"));
        Assert.Equal("--port must be between 1 and 65535.", ParseError("--symbol", "X", "--tick-size", "0.25", "--port", "0"));
        // Non-finite numbers are refused: NaN for --tick-size and Infinity for --price-multiplier.
        Assert.Equal("Invalid --tick-size.", ParseError("--symbol", "X", "--tick-size", "NaN"));
        Assert.Equal("Invalid --price-multiplier.", ParseError("--symbol", "X", "--tick-size", "0.25", "--price-multiplier", "Infinity"));
        Assert.Contains("Smart Depth only", ParseError("--symbol", "X", "--tick-size", "0.25", "--smart-depth", "false"));
        Assert.Contains("Provide --tick-size", ParseError("--symbol", "X", "--contract-details", "off"));
        Assert.Equal("Missing --symbol. Use --help for examples.", ParseError("--tick-size", "0.25"));
        Assert.Equal("--trade-tick-type must be Last or AllLast.", ParseError("--symbol", "X", "--tick-size", "0.25", "--trade-tick-type", "Bid"));
    }

    [Fact]
    public void TickConverterKeepsOnlyPricesOnTheGrid()
    {
        var ticks = new PriceTickConverter(0.25);
        // 4512.25 / 0.25 = 18049; 4512.30 lies off the grid and -1.0 is negative, so both give 0.
        Assert.Equal(18049, ticks.ToTicks(4512.25));
        Assert.Equal(0, ticks.ToTicks(4512.30));
        Assert.Equal(0, ticks.ToTicks(-1.0));
        // A boxed string is converted like the number it holds.
        Assert.Equal(18049, ticks.ToTicks((object)"4512.25"));
        Assert.Equal(0, new PriceTickConverter(0).ToTicks(100.0));
        // The second argument scales the price first: 10000 × 0.01 = 100, and 100 / 0.25 = 400
        // ticks. A tick size of 0 gives 0.
        Assert.Equal(400, new PriceTickConverter(0.25, 0.01).ToTicks(10000.0));
        // 1e12 / 0.25 = 4e12 does not fit an int, so it gives 0.
        Assert.Equal(0, ticks.ToTicks(1e12));
    }

    [Fact]
    public void TickConverterSizesRoundClampAndNeverVanish()
    {
        // A positive size below 1 becomes 1, 2.5 rounds up to 3, negative and null give 0, and
        // 1e12 is clamped to int.MaxValue.
        Assert.Equal(1, PriceTickConverter.ToSize(0.3));
        Assert.Equal(3, PriceTickConverter.ToSize(2.5m));
        Assert.Equal(0, PriceTickConverter.ToSize(-4));
        Assert.Equal(0, PriceTickConverter.ToSize(null));
        Assert.Equal(int.MaxValue, PriceTickConverter.ToSize(1e12));
        Assert.Equal(12, PriceTickConverter.ToSize("12"));
    }

    [Fact]
    public void BookInsertUpdateDeleteReportPerPriceChanges()
    {
        var book = new IbkrBookBuilder();
        var added = book.Apply(true, 0, 0, 100, 5).Single();
        Assert.Equal((100, 5, false), (added.PriceTicks, added.Size, added.Removed));

        // An insert at the top shifts the old row down without changing its level.
        Assert.Equal(101, book.Apply(true, 0, 0, 101, 3).Single().PriceTicks);
        var updated = book.Apply(true, 1, 1, 100, 7).Single();
        Assert.Equal((100, 7), (updated.PriceTicks, updated.Size));

        // A second row at the same price adds to the level.
        Assert.Equal(10, book.Apply(true, 2, 0, 101, 7).Single().Size);
        // A position past the end of the board, and an operation code other than 0, 1 or 2, change
        // nothing.
        Assert.Empty(book.Apply(true, 9, 0, 99, 1));
        Assert.Empty(book.Apply(true, 0, 3, 99, 1));

        var snapshot = book.Snapshot();
        Assert.Equal(new[] { (101, 10), (100, 7) }, snapshot.Select(c => (c.PriceTicks, c.Size)).OrderByDescending(p => p.Item1));
        Assert.True(book.Apply(false, 0, 0, 102, 4).Single().IsBid == false);
        // An ask insert leaves the two bid levels as they were.
        Assert.Equal(2, book.Snapshot().Count(c => c.IsBid));
    }

    [Fact]
    public void BookRemovalSemanticsFollowPositionAndBestPrice()
    {
        var book = new IbkrBookBuilder();
        for (var position = 0; position < 5; position++)
            book.Apply(true, position, 0, 100 - position, 10);

        // Inside the known board and behind the best price: an explicit removal.
        var inside = book.Apply(true, 1, 2, 99, 0).Single();
        Assert.True(inside.Removed);
        Assert.Equal(DepthRemovalSemantics.ExplicitZero, inside.RemovalSemantics);
        Assert.Equal(string.Empty, inside.VenueDepth);

        // The board's tail, and a price through the best bid, are unknown.
        Assert.Equal(DepthRemovalSemantics.UnknownOutOfRange, book.Apply(true, 3, 2, 96, 0).Single().RemovalSemantics);
        // After the delete the board is 100, 98, 97, 96, so position 3 is its last row; 105 ticks
        // is above the best bid of 100.
        Assert.Equal(DepthRemovalSemantics.UnknownOutOfRange, book.Apply(true, 1, 2, 105, 0).Single().RemovalSemantics);

        // An update to zero size empties the level; an update that replaces a price pushes it out.
        Assert.Equal(DepthRemovalSemantics.ExplicitZero, book.Apply(true, 0, 1, 100, 0).Single().RemovalSemantics);
        // Moving position 0 from 100 to 90 reports both the new level and the removal of 100,
        // which counts as unknown rather than explicit.
        var replaced = book.Apply(true, 0, 1, 90, 10);
        Assert.Equal(DepthRemovalSemantics.UnknownOutOfRange, replaced.Single(c => c.Removed).RemovalSemantics);
    }

    [Fact]
    public void BookReportsVenueBreakdownsAndVenueMixChanges()
    {
        var book = new IbkrBookBuilder();
        book.Apply(true, 0, 0, 100, 100, "ARCA");
        book.Apply(true, 1, 0, 100, 50, "ARCA");
        var level = book.Apply(true, 2, 0, 100, 20, "").Single();
        // Two ARCA rows add up to 150, and a row with an empty venue counts as UNSPECIFIED. Each
        // venue is written as name,size,0, with the venues split by ';'.
        Assert.Equal("ARCA,150,0;UNSPECIFIED,20,0", level.VenueDepth);

        // The same total from another venue is still a change.
        var moved = book.Apply(true, 2, 1, 100, 20, "IEX").Single();
        Assert.Equal((170, "ARCA,150,0;IEX,20,0"), (moved.Size, moved.VenueDepth));
        // A ';' inside a venue name is written as %3B so it cannot split the list.
        Assert.Equal("A%3BB,1,0", book.Apply(false, 0, 0, 101, 1, "A;B").Single().VenueDepth);
    }

    [Fact]
    public void PublisherQueuesOnlyWithClientAndInstrument()
    {
        var pipeName = "BrasaZo.Tests." + Guid.NewGuid().ToString("N");
        using var publisher = new BrasaZoPipePublisher(pipeName);
        publisher.Start();
        // Dropped: no client yet.
        publisher.PublishRaw(new RawEventRecord { UnixMs = 1, Sequence = 1, Kind = RawEventKind.Bbo });

        using var reader = PipeFrames.Connect(pipeName);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!publisher.IsConnected && DateTime.UtcNow < deadline)
            Thread.Sleep(10);
        Assert.True(publisher.IsConnected);
        // Dropped: no instrument yet, a non-positive time, and an instrument with no tick.
        publisher.PublishRaw(new RawEventRecord { UnixMs = 2, Sequence = 2, Kind = RawEventKind.Bbo });
        // An instrument with a blank name and tick 0.5 is sent under the name IBKR, as the read
        // below shows.
        publisher.PublishInstrument("NQ", 0);
        publisher.PublishInstrument(" ", 0.5);
        publisher.PublishRaw(new RawEventRecord { UnixMs = 0, Sequence = 3, Kind = RawEventKind.Bbo });
        publisher.PublishRaw(new RawEventRecord { UnixMs = 4, Sequence = 4, Kind = RawEventKind.Depth, VenueDepth = "ARCA,5,0" });

        // Sequences 2 and 3 never arrive: after the instrument, the next frame is sequence 4, with
        // its venue text kept.
        var instrument = PipeFrames.Read(reader);
        Assert.Equal(("IBKR", 0.5), (instrument.Instrument, instrument.TickSize));
        var depth = PipeFrames.Read(reader).Record;
        Assert.Equal((4L, "ARCA,5,0"), (depth.Sequence, depth.VenueDepth));
    }
}
