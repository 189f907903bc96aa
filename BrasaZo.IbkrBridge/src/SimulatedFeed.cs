/*
 * Produces a synthetic order book and trade stream through the publisher in place of the IBKR
 * gateway. Every 100 ms it publishes one BBO and a bid and an ask depth update for each row, up to
 * 20 rows, plus a trade on every fourth step. All records in a step share one timestamp and draw
 * from one increasing sequence. Prices sway along a sine wave around 100.00, and the book is reset
 * when a client connects.
 */
using System;
using System.Threading;

namespace BrasaZo;

internal sealed class SimulatedFeed
{
    private readonly IbkrBridgeOptions options;
    private readonly BrasaZoPipePublisher publisher;
    private readonly PriceTickConverter ticks;
    /// <summary>
    /// Incremented atomically, so the first record carries 1 and every record gets a unique,
    /// increasing number.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Set to 1 by ClientConnected on the publisher's worker thread and swapped back to 0 by the
    /// feed loop, so a reset goes out at the next step.
    /// </summary>
    private int resetRequested;

    internal SimulatedFeed(
        IbkrBridgeOptions options,
        BrasaZoPipePublisher publisher,
        PriceTickConverter ticks)
    {
        this.options = options;
        this.publisher = publisher;
        this.ticks = ticks;
    }

    internal int Run(CancellationToken token)
    {
        publisher.PublishInstrument(options.InstrumentName, options.TickSize);
        // The book is cleared before the first updates, and again at the next step after a
        // display connects, so a reconnecting display does not mix stale levels with simulated
        // ones.
        publisher.ClientConnected += () => Interlocked.Exchange(ref resetRequested, 1);
        // PublishRaw drops events while no client is connected, so this first reset reaches only a
        // display that is already attached; later resets come through the flag.
        PublishReset();
        Console.WriteLine("Simulated BrasaZo feed is running for " + options.InstrumentName + ". Press Ctrl+C to stop.");

        // With tick 0.25 this is 400; a size that leaves 100.00 off-grid, such as 0.3, gives 0 and
        // falls back to 400.
        var basePriceTicks = ticks.ToTicks(100.00d);
        if (basePriceTicks <= 0)
            basePriceTicks = 400;

        var phase = 0;
        while (!token.IsCancellationRequested)
        {
            if (Interlocked.Exchange(ref resetRequested, 0) == 1)
                PublishReset();
            var now = IbkrCallbackRouter.NowMs();
            // Drift swings between -4 and +4 ticks over about 126 steps while the spread stays at
            // two ticks; base 400 with drift 0 gives bid 399 and ask 401.
            var drift = (int)Math.Round(Math.Sin(phase / 20.0) * 4d);
            var bidTicks = basePriceTicks + drift - 1;
            var askTicks = basePriceTicks + drift + 1;

            publisher.PublishRaw(new RawEventRecord
            {
                UnixMs = now,
                Sequence = Next(),
                Kind = RawEventKind.Bbo,
                BidTicks = bidTicks,
                AskTicks = askTicks,
                BidSize = 10 + phase % 8,
                AskSize = 12 + (phase / 2) % 8,
            });

            for (var row = 0; row < options.DepthRows && row < 20; row++)
            {
                var bidPrice = bidTicks - row;
                var askPrice = askTicks + row;
                // Bid sizes cycle from 10 to 79 and ask sizes mirror them from 70 down to 1, so
                // both sides of a row total 80; at phase 0, row 1 has bid 17 and ask 63.
                var bidSize = 10 + ((phase + row * 7) % 70);
                var askSize = 80 - bidSize;

                publisher.PublishRaw(new RawEventRecord
                {
                    UnixMs = now,
                    Sequence = Next(),
                    Kind = RawEventKind.Depth,
                    Side = (byte)DepthSide.Bid,
                    Operation = (byte)DepthOperation.Update,
                    PriceTicks = bidPrice,
                    Size = bidSize,
                    Position = row,
                });

                publisher.PublishRaw(new RawEventRecord
                {
                    UnixMs = now,
                    Sequence = Next(),
                    Kind = RawEventKind.Depth,
                    Side = (byte)DepthSide.Ask,
                    Operation = (byte)DepthOperation.Update,
                    PriceTicks = askPrice,
                    Size = askSize,
                    Position = row,
                });
            }

            if (phase % 4 == 0)
            {
                // Trades alternate each time: phase 0 buys at the ask with TradeSide 1, phase 4
                // sells at the bid with TradeSide 2, and phase 8 buys again.
                var buyerInitiated = (phase / 4) % 2 == 0;
                var tradePrice = buyerInitiated ? askTicks : bidTicks;
                publisher.PublishRaw(new RawEventRecord
                {
                    UnixMs = now,
                    Sequence = Next(),
                    Kind = RawEventKind.Trade,
                    PriceTicks = tradePrice,
                    LastTicks = tradePrice,
                    Size = 1 + phase % 6,
                    TradeVolume = 1 + phase % 6,
                    TradeSide = buyerInitiated ? (byte)1 : (byte)2,
                });
            }

            phase++;
            Thread.Sleep(100);
        }

        return 0;
    }

    private void PublishReset()
    {
        var now = IbkrCallbackRouter.NowMs();
        publisher.PublishRaw(new RawEventRecord
        {
            UnixMs = now,
            Sequence = Next(),
            Kind = RawEventKind.Depth,
            Side = (byte)DepthSide.Bid,
            Operation = (byte)DepthOperation.Reset,
        });
        publisher.PublishRaw(new RawEventRecord
        {
            UnixMs = now,
            Sequence = Next(),
            Kind = RawEventKind.Depth,
            Side = (byte)DepthSide.Ask,
            Operation = (byte)DepthOperation.Reset,
        });
    }

    private long Next()
    {
        return Interlocked.Increment(ref sequence);
    }
}
