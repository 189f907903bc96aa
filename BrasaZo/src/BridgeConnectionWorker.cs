using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace BrasaZo;

/// <summary>
/// The single connection worker: one background thread connects to the first bridge pipe that
/// answers, reads its frames into the live state (instrument and tick, depth book, BBO and trades)
/// and reconnects by itself after the pipe closes. It also holds the view over that data: the time
/// span shown and whether it follows the latest data. ResolveStatus runs it only while the licence
/// allows the live bridge.
/// </summary>
internal sealed class BridgeConnectionWorker
{
    private const int ConnectTimeoutMs = 500;
    private const int ReconnectDelayMs = 1000;

    internal long SpanMs = 60_000;
    internal bool FollowLatest = true;

    private readonly object sync = new();
    private readonly RawDepthBookState book = new();
    private readonly List<RawEventRecord> bboEvents = new();
    private readonly List<RawEventRecord> tradeEvents = new();
    private readonly List<(long UnixMs, RawDepthBookLevel[] Levels)> depthColumns = new();
    private readonly List<(long MinuteMs, Dictionary<int, VolumeAtPrice> Volume)> sessionMinutes = new();
    private readonly SortedDictionary<int, int> sessionTradeVolumeCounts = new();
    private Thread? thread;
    private CancellationTokenSource? stop;
    private Stream? pipe;
    private BridgeAdapterState state = BridgeAdapterState.Stopped;
    private string error = string.Empty;
    private OpenSegmentSnapshot segment = new() { Instrument = string.Empty };
    private long heldRightUnixMs;
    private (long RenderVersion, int FrameCacheVersion, bool AggregatedDomAllowed, float Width, float Height, bool Follow) cachedFrameKey;
    private NativeChartRenderFrame? cachedFrame;

    /// <summary>
    /// Raised while the worker runs, on its thread, when the state shown to the user changes,
    /// including the first data on a connection.
    /// </summary>
    internal event Action? StatusChanged;

    /// <summary>
    /// Counts the settings changes that make a built frame stale; the next frame is built afresh.
    /// </summary>
    internal int FrameCacheVersion { get; private set; }

    internal void InvalidateFrameCache() => FrameCacheVersion++;

    /// <summary>
    /// A refused decision stops the worker and reports why; an allowed one starts it if it is not
    /// running and reports its state.
    /// </summary>
    internal BrasaZoConnectionStatus ResolveStatus(LicenseDecision decision)
    {
        if (!decision.Allowed)
        {
            Stop();
            return new BrasaZoConnectionStatus { State = BrasaZoConnectionState.LicenseBlocked, Message = decision.Reason, Instrument = Snapshot().Instrument };
        }

        Start();
        return BuildStatus();
    }

    internal void Start()
    {
        lock (sync)
        {
            if (thread != null)
                return;
            stop = new CancellationTokenSource();
            var token = stop.Token;
            thread = new Thread(() => Run(token)) { IsBackground = true, Name = "BrasaZo bridge connection" };
            thread.Start();
        }
    }

    /// <summary>
    /// Closes the pipe and waits for the worker's thread; the state is Stopped afterwards.
    /// </summary>
    internal void Stop()
    {
        Thread? running;
        lock (sync)
        {
            running = thread;
            if (running == null)
                return;
            thread = null;
            stop!.Cancel();
            pipe?.Dispose();
        }

        running.Join();
        SetState(BridgeAdapterState.Stopped, string.Empty);
    }

    internal BrasaZoConnectionStatus BuildStatus()
    {
        lock (sync)
        {
            bool live = segment.DepthEvents + segment.BboEvents + segment.TradeEvents > 0;
            var status = new BrasaZoConnectionStatus
            {
                Instrument = segment.Instrument,
                BridgeFound = state == BridgeAdapterState.Connected || state == BridgeAdapterState.Disconnected || state == BridgeAdapterState.Error,
                Connected = state == BridgeAdapterState.Connected,
                Error = error,
            };
            switch (state)
            {
                case BridgeAdapterState.Connecting:
                    status.State = BrasaZoConnectionState.Connecting;
                    status.Message = "Connecting to the bridge";
                    break;
                case BridgeAdapterState.BridgeNotFound:
                    status.State = BrasaZoConnectionState.BridgeNotFound;
                    status.Message = "Bridge not found. Start BrasaZo.IbkrBridge; the viewer retries by itself.";
                    break;
                case BridgeAdapterState.Connected:
                    status.State = live ? BrasaZoConnectionState.ConnectedLive : BrasaZoConnectionState.ConnectedNoData;
                    status.Message = live ? "Live: " + segment.Instrument : "Connected, waiting for data";
                    break;
                case BridgeAdapterState.Disconnected:
                    status.State = BrasaZoConnectionState.Disconnected;
                    status.Message = "Bridge disconnected; reconnecting";
                    break;
                case BridgeAdapterState.Error:
                    status.State = BrasaZoConnectionState.Error;
                    status.Message = "Bridge connection dropped: " + error;
                    break;
            }
            return status;
        }
    }

    /// <summary>
    /// Attached is true only while a connection has named its instrument.
    /// </summary>
    internal OpenSegmentSnapshot Snapshot()
    {
        lock (sync)
            return segment;
    }

    /// <summary>
    /// The frame for the chart size from the live state, with the Agg DOM column only while the
    /// licence allows it. Following, the span ends at the latest event; not following, it stays
    /// where it was. The same frame comes back until an event, a settings change
    /// (InvalidateFrameCache), the licence, the size or the follow state changes it.
    /// </summary>
    internal NativeChartRenderFrame BuildFrame(OverlaySettings settings, bool aggregatedDomAllowed, float chartWidth, float chartHeight)
    {
        lock (sync)
        {
            var key = (segment.RenderVersion, FrameCacheVersion, aggregatedDomAllowed, chartWidth, chartHeight, FollowLatest);
            if (cachedFrame != null && key == cachedFrameKey)
                return cachedFrame;
            if (FollowLatest || heldRightUnixMs == 0)
                heldRightUnixMs = segment.LastUnixMs;
            cachedFrameKey = key;
            cachedFrame = LiveFrameBuilder.Build(settings, aggregatedDomAllowed, segment, book.Snapshot(), depthColumns, bboEvents, tradeEvents, sessionMinutes, sessionTradeVolumeCounts, SpanMs, heldRightUnixMs, chartWidth, chartHeight);
            return cachedFrame;
        }
    }

    private void Run(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            SetState(BridgeAdapterState.Connecting, string.Empty);
            var client = Connect(token);
            if (client == null)
            {
                SetState(BridgeAdapterState.BridgeNotFound, string.Empty);
            }
            else
            {
                string failure = ReadFrames(client, token);
                if (!token.IsCancellationRequested)
                    SetState(failure.Length == 0 ? BridgeAdapterState.Disconnected : BridgeAdapterState.Error, failure);
            }

            token.WaitHandle.WaitOne(ReconnectDelayMs);
        }
    }

    /// <summary>
    /// Tries each pipe name in PipeNames order and returns the first that answers, or null.
    /// </summary>
    private static NamedPipeClientStream? Connect(CancellationToken token)
    {
        foreach (string name in BrasaZoBridgeProtocol.PipeNames)
        {
            var client = new NamedPipeClientStream(".", name, PipeDirection.In);
            try
            {
                client.ConnectAsync(ConnectTimeoutMs, token).GetAwaiter().GetResult();
                return client;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is OperationCanceledException)
            {
                client.Dispose();
            }
        }
        return null;
    }

    /// <summary>
    /// Reads frames until the pipe closes, Stop disposes it or a header fails its check. Returns
    /// the reason the connection dropped, empty for a plain close.
    /// </summary>
    private string ReadFrames(Stream client, CancellationToken token)
    {
        lock (sync)
        {
            if (token.IsCancellationRequested)
            {
                client.Dispose();
                return string.Empty;
            }
            pipe = client;
            segment = new OpenSegmentSnapshot { Instrument = segment.Instrument, TickSize = segment.TickSize };
            book.Clear();
        }
        SetState(BridgeAdapterState.Connected, string.Empty);

        try
        {
            using var reader = new BinaryReader(client, Encoding.UTF8);
            while (true)
            {
                if (!BrasaZoBridgeProtocol.ReadHeader(reader, out ushort type, out int payloadBytes))
                    return "the bridge sent a frame header this viewer does not read.";

                if (type == BrasaZoBridgeProtocol.MessageInstrument)
                {
                    BrasaZoBridgeProtocol.ReadInstrument(reader, payloadBytes, out string instrument, out double tickSize);
                    ApplyInstrument(instrument, tickSize);
                }
                else if (type == BrasaZoBridgeProtocol.MessageRawEvent)
                    Apply(BrasaZoBridgeProtocol.ReadRawEvent(reader, payloadBytes));
                else
                    BrasaZoBridgeProtocol.Skip(reader, payloadBytes);
            }
        }
        catch (EndOfStreamException)
        {
            return string.Empty;
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
        {
            return token.IsCancellationRequested ? string.Empty : ex.Message;
        }
        finally
        {
            lock (sync)
            {
                pipe = null;
                segment.Attached = false;
                book.Clear();
                KeepDepthColumn(segment.LastUnixMs);
                segment.RenderVersion++;
            }
            client.Dispose();
        }
    }

    /// <summary>
    /// A different instrument drops the BBO and trades kept for the one before.
    /// </summary>
    private void ApplyInstrument(string instrument, double tickSize)
    {
        lock (sync)
        {
            if (!string.Equals(instrument, segment.Instrument, StringComparison.Ordinal))
            {
                bboEvents.Clear();
                tradeEvents.Clear();
                depthColumns.Clear();
                sessionMinutes.Clear();
                sessionTradeVolumeCounts.Clear();
            }
            segment.Instrument = instrument;
            segment.TickSize = tickSize;
            segment.Attached = true;
        }
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Depth goes to the book, and the book after it is kept as the depth column of its
    /// LiveHeatmapGeometry slice; a reset clears it and does not count as data. BBO and trade
    /// events and the columns are kept for LiveHeatmapGeometry.WindowMs behind the latest; the
    /// session's volume per price is kept minute by minute for the instrument, and its trades
    /// counted per volume. Other kinds are ignored.
    /// </summary>
    private void Apply(RawEventRecord record)
    {
        bool becameLive;
        lock (sync)
        {
            bool wasLive = segment.DepthEvents + segment.BboEvents + segment.TradeEvents > 0;
            if (record.Kind == RawEventKind.Depth)
            {
                book.Apply(record);
                KeepDepthColumn(record.UnixMs);
                if (record.Operation != (byte)DepthOperation.Reset)
                    segment.DepthEvents++;
            }
            else if (record.Kind == RawEventKind.Bbo)
            {
                segment.BboEvents++;
                segment.LastBidTicks = record.BidTicks;
                segment.LastBidSize = record.BidSize;
                segment.LastAskTicks = record.AskTicks;
                segment.LastAskSize = record.AskSize;
                Keep(bboEvents, record);
            }
            else if (record.Kind == RawEventKind.Trade)
            {
                segment.TradeEvents++;
                segment.LastTradeTicks = record.PriceTicks;
                segment.LastTradeVolume = record.TradeVolume;
                Keep(tradeEvents, record);
                sessionTradeVolumeCounts.TryGetValue(record.TradeVolume, out int trades);
                sessionTradeVolumeCounts[record.TradeVolume] = trades + 1;
                long minuteMs = record.UnixMs - record.UnixMs % 60_000L;
                if (sessionMinutes.Count == 0 || sessionMinutes[^1].MinuteMs < minuteMs)
                    sessionMinutes.Add((minuteMs, new Dictionary<int, VolumeAtPrice>()));
                var sessionVolume = sessionMinutes[^1].Volume;
                sessionVolume.TryGetValue(record.PriceTicks, out var volume);
                volume.PriceTicks = record.PriceTicks;
                volume.Total += record.TradeVolume;
                if (record.TradeSide == 1)
                    volume.Buy += record.TradeVolume;
                else if (record.TradeSide == 2)
                    volume.Sell += record.TradeVolume;
                sessionVolume[record.PriceTicks] = volume;
            }
            else
            {
                return;
            }

            if (segment.FirstUnixMs == 0)
                segment.FirstUnixMs = record.UnixMs;
            segment.LastUnixMs = Math.Max(segment.LastUnixMs, record.UnixMs);
            segment.Sequence = record.Sequence;
            segment.RenderVersion++;
            becameLive = !wasLive && segment.DepthEvents + segment.BboEvents + segment.TradeEvents > 0;
        }

        if (becameLive)
            StatusChanged?.Invoke();
    }

    private static void Keep(List<RawEventRecord> events, RawEventRecord record)
    {
        events.Add(record);
        int stale = 0;
        while (stale < events.Count && events[stale].UnixMs < record.UnixMs - LiveHeatmapGeometry.WindowMs)
            stale++;
        if (stale > 0)
            events.RemoveRange(0, stale);
    }

    private void KeepDepthColumn(long unixMs)
    {
        long slice = unixMs / LiveHeatmapGeometry.SliceMs;
        if (depthColumns.Count > 0 && depthColumns[^1].UnixMs / LiveHeatmapGeometry.SliceMs == slice)
            depthColumns.RemoveAt(depthColumns.Count - 1);
        depthColumns.Add((unixMs, book.Snapshot()));
        int stale = 0;
        while (stale < depthColumns.Count - 1 && depthColumns[stale + 1].UnixMs < unixMs - LiveHeatmapGeometry.WindowMs)
            stale++;
        if (stale > 0)
            depthColumns.RemoveRange(0, stale);
    }

    private void SetState(BridgeAdapterState next, string failure)
    {
        lock (sync)
        {
            if (state == next && error == failure)
                return;
            state = next;
            error = failure;
            // A stopped worker raises nothing, as the handler's ResolveStatus would start it again.
            if (thread == null)
                return;
        }
        StatusChanged?.Invoke();
    }
}
