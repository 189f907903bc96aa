using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaZo;

/// <summary>
/// Builds the frame the chart draws from the live state: the projection over the time span and
/// the fitted price range, the heatmap of depth over time, the BBO, the trades, the DOM histogram
/// and the visible and session volume profiles, with a snapshot of the settings. Each docked
/// window that is shown and whose data is built (the Agg DOM also only while the licence allows
/// it) is a column beside the chart, which narrows by their width; a column not drawn has no data
/// in the frame.
/// </summary>
internal static class LiveFrameBuilder
{
    internal static NativeChartRenderFrame Build(
        OverlaySettings settings,
        bool aggregatedDomAllowed,
        OpenSegmentSnapshot segment,
        RawDepthBookLevel[] book,
        IReadOnlyList<(long UnixMs, RawDepthBookLevel[] Levels)> depthColumns,
        IReadOnlyList<RawEventRecord> bboEvents,
        IReadOnlyList<RawEventRecord> tradeEvents,
        IReadOnlyList<(long MinuteMs, Dictionary<int, VolumeAtPrice> Volume)> sessionMinutes,
        SortedDictionary<int, int> sessionTradeVolumeCounts,
        long spanMs,
        long rightUnixMs,
        float chartWidth,
        float chartHeight)
    {
        bool dom = settings.DockedDomWindowVisible && settings.HistogramOverlayEnabled;
        bool aggregatedDom = aggregatedDomAllowed && settings.DockedAggregatedDomWindowVisible && settings.HistogramAggregatedOverlayEnabled;
        bool visibleProfile = settings.DockedVisibleVpWindowVisible && settings.VisibleVolumeProfileEnabled;
        bool sessionProfile = settings.DockedSessionVpWindowVisible && settings.SessionVolumeProfileEnabled;
        int columns = (dom ? 1 : 0) + (aggregatedDom ? 1 : 0) + (visibleProfile ? 1 : 0) + (sessionProfile ? 1 : 0);
        float priceGutter = settings.ShowPriceScale ? settings.PriceAxisWidthDip : 0f, timeAxis = settings.ShowTimeScale ? NativeRendererSession.TimeAxisHeight(settings) : 0f;
        var projection = Projection(settings, segment, book, bboEvents, tradeEvents, spanMs, rightUnixMs, chartWidth - priceGutter - columns * NativeRendererSession.PanelWidthPx, chartHeight - timeAxis);
        var trades = tradeEvents.Where(t => t.UnixMs >= projection.LeftUnixMs && t.UnixMs <= projection.RightUnixMs).ToArray();
        int firstQuote = 0;
        while (firstQuote + 1 < bboEvents.Count && bboEvents[firstQuote + 1].UnixMs <= projection.LeftUnixMs)
            firstQuote++;
        int aggregatedTicks = ViewportProjection.TicksPerRow(settings.AggregatedDomPriceScaleModeIndex);
        var evaluation = new FrameEvaluation
        {
            ProjectedSceneEnabled = settings.ProjectedSceneEnabled,
            TradeMarker = new TradeMarkerResolvedSettings { Shape = settings.TradeMarkerModeIndex },
        };
        return new NativeChartRenderFrame
        {
            Projection = projection,
            Settings = settings.CapturePresentationSnapshot(),
            Evaluation = evaluation,
            TradeMarkerSettings = evaluation.TradeMarker,
            TradeMarkerInspectionRecords = new TradeMarkerInspectionRecordSet(),
            TradeMarkerHitIndex = new TradeMarkerHitIndex(),
            HeatmapBlockHitIndex = new ProjectedHeatmapHitIndex(),
            Heatmaps = projection.IsValid ? new[] { Heatmap(depthColumns, projection) } : Array.Empty<HeatmapFrame>(),
            Bbo = new BboFrame { Quotes = bboEvents.Skip(firstQuote).Where(q => q.UnixMs <= projection.RightUnixMs).ToArray() },
            Trades = new TradeBubbleFrame
            {
                Markers = Markers(segment.Instrument, trades, settings.TradeBubbleFilterModeIndex, settings.TradeBubbleInclusionThreshold, settings.TradeBubbleMaxVisibleCount),
                SessionMaxVolume = sessionTradeVolumeCounts.Count > 0 ? sessionTradeVolumeCounts.Keys.Last() : 0,
                SessionPercentileVolume = Percentile(sessionTradeVolumeCounts, TradeMarkerNormalizationPercentile(settings)),
            },
            Histogram = dom ? new DomHistogramFrame { Levels = book } : null,
            AggregatedHistogram = aggregatedDom && projection.MarketPrice.IsValid
                ? new DomHistogramFrame { Levels = AggregatedLevels(book, projection.MarketPrice.PriceTicks, aggregatedTicks), TicksPerRow = aggregatedTicks }
                : null,
            VisibleVolumeProfile = visibleProfile ? VolumeProfile(trades.Select(Volume), 1, settings.VisibleVolumeProfileValueAreaPercent) : null,
            SessionVolumeProfile = sessionProfile
                ? VolumeProfile(SessionVolume(sessionMinutes, settings.SessionVolumeProfileLookbackMinutes, rightUnixMs), ViewportProjection.TicksPerRow(settings.SessionVolumeProfilePriceScaleModeIndex), settings.SessionVolumeProfileValueAreaPercent)
                : null,
            CurrentTimeMs = projection.RightUnixMs,
        };
    }

    /// <summary>
    /// The span ends at rightUnixMs. The market price is the BBO midpoint, or the last trade when
    /// there is no quote. With price auto-fit the rows cover every book level, quote and trade in
    /// view, a bucket of ticks per row; without it they are PriceScaleModeIndex's ticks each around
    /// the market price. Nothing known to show gives an invalid projection.
    /// </summary>
    internal static ViewportProjection Projection(
        OverlaySettings settings,
        OpenSegmentSnapshot segment,
        RawDepthBookLevel[] book,
        IReadOnlyList<RawEventRecord> bboEvents,
        IReadOnlyList<RawEventRecord> tradeEvents,
        long spanMs,
        long rightUnixMs,
        float chartWidth,
        float chartHeight)
    {
        var market = new LivePriceAuthority { HasLastTrade = segment.TradeEvents > 0, LastTradeTicks = segment.LastTradeTicks };
        if (segment.BboEvents > 0)
            market = market with { IsValid = true, PriceTicks = (segment.LastBidTicks + segment.LastAskTicks) / 2, Source = LivePriceSource.Midpoint };
        else if (market.HasLastTrade)
            market = market with { IsValid = true, PriceTicks = segment.LastTradeTicks, Source = LivePriceSource.LastTrade };

        var projection = new ViewportProjection
        {
            SpanMs = spanMs,
            LeftUnixMs = rightUnixMs - spanMs,
            RightUnixMs = rightUnixMs,
            MarketPrice = market,
            CenterPriceTicks = market.PriceTicks,
            PriceBucketTicks = ViewportProjection.TicksPerRow(settings.PriceScaleModeIndex),
            TickSize = segment.TickSize,
            ChartWidth = chartWidth,
            ChartHeight = chartHeight,
        };
        projection.IsValid = market.IsValid && spanMs > 0 && chartWidth > 0 && chartHeight > 0;
        if (!projection.IsValid || !settings.PriceAutoFitEnabled)
            return projection;

        var prices = book.Select(l => l.PriceTicks)
            .Concat(bboEvents.Where(q => q.UnixMs >= projection.LeftUnixMs).SelectMany(q => new[] { q.BidTicks, q.AskTicks }))
            .Concat(tradeEvents.Where(t => t.UnixMs >= projection.LeftUnixMs).Select(t => t.PriceTicks))
            .Append(market.PriceTicks)
            .ToArray();
        int low = prices.Min(), high = prices.Max();
        projection.PriceBucketTicks = Math.Max(1, (high - low + projection.VisibleRows) / projection.VisibleRows);
        projection.CenterPriceTicks = low + (high - low) / 2;
        return projection;
    }

    /// <summary>
    /// One column per LiveHeatmapGeometry slice of the span and one row per visible price row,
    /// row 0 the lowest. A cell holds the depth summed over its row's ticks in the book as it
    /// stood at the end of its slice, capped at ushort.MaxValue; columns before the first book
    /// are empty.
    /// </summary>
    internal static HeatmapFrame Heatmap(IReadOnlyList<(long UnixMs, RawDepthBookLevel[] Levels)> depthColumns, ViewportProjection projection)
    {
        int sliceMs = LiveHeatmapGeometry.SliceMs;
        int width = (int)Math.Max(1, projection.SpanMs / sliceMs), height = projection.VisibleRows, bucket = Math.Max(1, projection.PriceBucketTicks);
        var heatmap = new HeatmapFrame
        {
            Width = width,
            Height = height,
            FirstTick = projection.FirstVisibleTick,
            LastTickEx = projection.FirstVisibleTick + height * bucket,
            PriceBucketTicks = bucket,
            RowHeightDip = ViewportProjection.RowHeightPx,
            SliceMs = sliceMs,
            TileKey = 1,
            StartMs = projection.LeftUnixMs,
            EndMs = projection.LeftUnixMs + (long)width * sliceMs,
            IsOpenSegment = true,
            Values = new ushort[width * height],
        };

        int next = 0;
        RawDepthBookLevel[]? levels = null;
        for (int column = 0; column < width; column++)
        {
            long columnEnd = heatmap.StartMs + (long)(column + 1) * sliceMs;
            while (next < depthColumns.Count && depthColumns[next].UnixMs < columnEnd)
                levels = depthColumns[next++].Levels;
            if (levels == null)
                continue;
            foreach (var level in levels)
            {
                if (level.PriceTicks < heatmap.FirstTick || level.PriceTicks >= heatmap.LastTickEx)
                    continue;
                int index = (level.PriceTicks - heatmap.FirstTick) / bucket * width + column;
                heatmap.Values[index] = (ushort)Math.Min(ushort.MaxValue, heatmap.Values[index] + level.Size);
                heatmap.RawMax = Math.Max(heatmap.RawMax, heatmap.Values[index]);
            }
        }

        heatmap.HasData = heatmap.RawMax > 0;
        ulong signature = 1469598103934665603UL;
        foreach (ushort value in heatmap.Values)
            signature = (signature ^ value) * 1099511628211UL;
        heatmap.Signature = signature ^ (ulong)heatmap.FirstTick << 32 ^ (uint)bucket;
        return heatmap;
    }

    /// <summary>
    /// One marker per trade that passes the filter (0 all, 1 buys, 2 sells, 3 neutral) and holds at
    /// least the lower threshold's percent of the largest of them, the newest maxVisible when there
    /// are more. Aggressor side 1 is a buy, 2 a sell, anything else neutral; the trade's book depth
    /// gives the imbalance weights.
    /// </summary>
    internal static TradeMarkerMeta[] Markers(string instrument, RawEventRecord[] trades, int filterMode, float thresholdPercent, int maxVisible)
    {
        trades = trades.Where(t => filterMode switch { 1 => t.TradeSide == 1, 2 => t.TradeSide == 2, 3 => t.TradeSide is not (1 or 2), _ => true }).ToArray();
        int largest = trades.Length > 0 ? trades.Max(t => t.TradeVolume) : 0;
        trades = trades.Where(t => t.TradeVolume * 100f >= largest * thresholdPercent).ToArray();
        return trades.Skip(Math.Max(0, trades.Length - Math.Max(0, maxVisible))).Select((t, i) => new TradeMarkerMeta
        {
            Instrument = instrument,
            MarkerId = (ulong)t.Sequence,
            Key = i,
            TimeMs = t.UnixMs,
            PriceTicks = t.PriceTicks,
            Volume = t.TradeVolume,
            BuyVolume = t.TradeSide == 1 ? t.TradeVolume : 0,
            SellVolume = t.TradeSide == 2 ? t.TradeVolume : 0,
            NeutralVolume = t.TradeSide is 1 or 2 ? 0 : t.TradeVolume,
            Kind = t.TradeSide is 1 or 2 ? t.TradeSide : 0,
            PrintCount = 1,
            StartTimeMs = t.UnixMs,
            EndTimeMs = t.UnixMs,
            LargestTradeVolume = t.TradeVolume,
            LargestTradeSide = t.TradeSide,
            LargestTradeTimeMs = t.UnixMs,
            LargestTradePriceTicks = t.PriceTicks,
            NativePriceLevelCount = 1,
            TimeSliceCount = 1,
            ConsolidatedGroupCount = 1,
            BookImbalance = new TradeBookImbalanceWeights
            {
                Bid1 = t.BookBidDepth1, Ask1 = t.BookAskDepth1, Bid3 = t.BookBidDepth3, Ask3 = t.BookAskDepth3,
                Bid5 = t.BookBidDepth5, Ask5 = t.BookAskDepth5, Bid10 = t.BookBidDepth10, Ask10 = t.BookAskDepth10,
            },
        }).ToArray();
    }

    private static VolumeAtPrice Volume(RawEventRecord trade) => new()
    {
        PriceTicks = trade.PriceTicks,
        Total = trade.TradeVolume,
        Buy = trade.TradeSide == 1 ? trade.TradeVolume : 0,
        Sell = trade.TradeSide == 2 ? trade.TradeVolume : 0,
    };

    /// <summary>
    /// Sums each side's depth into rows of ticksPerRow ticks centred on the market price: row k
    /// covers the ticksPerRow ticks around marketTicks + k * ticksPerRow, which is the price its
    /// level carries.
    /// </summary>
    internal static RawDepthBookLevel[] AggregatedLevels(RawDepthBookLevel[] book, int marketTicks, int ticksPerRow) =>
        book.GroupBy(l => (Row: FloorDiv(l.PriceTicks - marketTicks + ticksPerRow / 2, ticksPerRow), l.Side))
            .Select(g => new RawDepthBookLevel { PriceTicks = marketTicks + g.Key.Row * ticksPerRow, Side = g.Key.Side, Size = g.Sum(l => l.Size) })
            .OrderBy(l => l.PriceTicks)
            .ThenBy(l => l.Side)
            .ToArray();

    /// <summary>
    /// The session's volume in the minutes that reach into the last lookbackMinutes before
    /// rightUnixMs; 0 takes the whole session.
    /// </summary>
    internal static IEnumerable<VolumeAtPrice> SessionVolume(IReadOnlyList<(long MinuteMs, Dictionary<int, VolumeAtPrice> Volume)> sessionMinutes, int lookbackMinutes, long rightUnixMs)
    {
        long from = lookbackMinutes > 0 ? rightUnixMs - lookbackMinutes * 60_000L : long.MinValue;
        return sessionMinutes.Where(m => m.MinuteMs + 60_000L > from).SelectMany(m => m.Volume.Values);
    }

    /// <summary>
    /// Sums the volumes into rows of ticksPerRow ticks, each at its lowest price. A sell aggressor
    /// trades at the bid and a buy aggressor at the ask. The POC is the row with the most volume
    /// (the lowest of equals); the value area grows from it a row at a time towards the side whose
    /// next row holds more (upwards on a tie) until it holds valueAreaPercent of the volume.
    /// </summary>
    internal static VolumeProfileFrame VolumeProfile(IEnumerable<VolumeAtPrice> volumes, int ticksPerRow, float valueAreaPercent)
    {
        var entries = volumes.GroupBy(v => FloorDiv(v.PriceTicks, ticksPerRow) * ticksPerRow)
            .Select(g => new VolumeAtPrice { PriceTicks = g.Key, Total = g.Sum(v => v.Total), Buy = g.Sum(v => v.Buy), Sell = g.Sum(v => v.Sell), Bid = g.Sum(v => v.Sell), Ask = g.Sum(v => v.Buy) })
            .OrderBy(v => v.PriceTicks)
            .ToArray();
        var profile = new VolumeProfileFrame { Entries = entries, TicksPerRow = ticksPerRow };
        if (entries.Length == 0)
            return profile;

        int poc = 0;
        long total = 0;
        for (int i = 0; i < entries.Length; i++)
        {
            total += entries[i].Total;
            if (entries[i].Total > entries[poc].Total)
                poc = i;
        }
        int low = poc, high = poc;
        long inside = entries[poc].Total;
        while (inside * 100.0 < total * (double)valueAreaPercent && (low > 0 || high < entries.Length - 1))
        {
            long below = low > 0 ? entries[low - 1].Total : -1, above = high < entries.Length - 1 ? entries[high + 1].Total : -1;
            inside += above >= below ? entries[++high].Total : entries[--low].Total;
        }
        profile.PocPriceTicks = entries[poc].PriceTicks;
        profile.ValueAreaLowTicks = entries[low].PriceTicks;
        profile.ValueAreaHighTicks = entries[high].PriceTicks;
        return profile;
    }

    /// <summary>
    /// The percent the 3D markers' session normalization takes: P95, P99 or P99.5.
    /// </summary>
    internal static double TradeMarkerNormalizationPercentile(OverlaySettings settings) => settings.TradeMarkerNormalizationPercentileIndex switch { 1 => 99.0, 2 => 99.5, _ => 95.0 };

    /// <summary>
    /// The nearest-rank percentile of volumes counted per volume, ascending; 0 when there are none.
    /// </summary>
    internal static int Percentile(SortedDictionary<int, int> volumeCounts, double percent)
    {
        long total = volumeCounts.Values.Sum(c => (long)c), rank = Math.Max(1, (long)Math.Ceiling(total * percent / 100)), seen = 0;
        foreach (var (volume, count) in volumeCounts)
        {
            seen += count;
            if (seen >= rank)
                return volume;
        }
        return 0;
    }

    private static int FloorDiv(int value, int divisor) => (int)Math.Floor(value / (double)divisor);
}
