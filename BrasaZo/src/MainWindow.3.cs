using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;

namespace BrasaZo
{
    /// <summary>
    /// Append-only store made of fixed 8192-record blocks, so growth never copies existing records
    /// the way a single growing array would.
    /// </summary>
    internal sealed class RawEventRecordBuffer
    {
        internal const int BlockSizeValue = 8192;
        private readonly List<RawEventRecord[]> blocks = new List<RawEventRecord[]>(16);

        private int count;

        internal RawEventRecordBuffer() { AddBlock(); }

        internal int Count => count;

        internal RawEventRecord this[int index]
        {
            get
            {
                if (index < 0 || index >= count) throw new ArgumentOutOfRangeException("index");
                var b = index / BlockSizeValue;
                var o = index - b * BlockSizeValue;
                return blocks[b][o];
            }
        }

        internal void Add(RawEventRecord record)
        {
            // For example, count 8192 gives block 1, offset 0. A new block is allocated only when
            // the write lands exactly on a block boundary.
            var b = count / BlockSizeValue; var o = count - b * BlockSizeValue;
            if (b >= blocks.Count) AddBlock();
            blocks[b][o] = record; count++;
        }

        internal void Clear()
        {
            // Clear drops every block and then allocates a fresh first one, keeping the rule that
            // at least one block exists for Add.
            blocks.Clear(); count = 0; AddBlock();
        }

        private void AddBlock() { blocks.Add(new RawEventRecord[BlockSizeValue]); }
    }

    internal static class RawEventRecordCodec
    {
        internal static void Write(BinaryWriter w, RawEventRecord r)
        {
            w.Write(r.UnixMs); w.Write(r.Sequence); w.Write(r.Kind); w.Write(r.Side); w.Write(r.Operation);
            w.Write(r.RemovalSemantics); w.Write(r.PriceTicks); w.Write(r.Size); w.Write(r.Position);
            w.Write(r.BidTicks); w.Write(r.AskTicks); w.Write(r.LastTicks); w.Write(r.BidSize); w.Write(r.AskSize);
            w.Write(r.TradeVolume); w.Write(r.TradeSide); w.Write(r.BookBidDepth1); w.Write(r.BookAskDepth1);
            w.Write(r.BookBidDepth3); w.Write(r.BookAskDepth3); w.Write(r.BookBidDepth5); w.Write(r.BookAskDepth5);
            w.Write(r.BookBidDepth10); w.Write(r.BookAskDepth10);
        }

        /// <summary>
        /// Version 1 data stops after TradeSide. The eight book-depth fields exist only from
        /// version 2 on and otherwise stay zero. Write always emits the version 2 layout.
        /// </summary>
        internal static RawEventRecord Read(BinaryReader r, int version)
        {
            var rec = new RawEventRecord { UnixMs = r.ReadInt64(), Sequence = r.ReadInt64(), Kind = r.ReadByte(), Side = r.ReadByte(),
                Operation = r.ReadByte(), RemovalSemantics = r.ReadByte(), PriceTicks = r.ReadInt32(), Size = r.ReadInt32(), Position = r.ReadInt32(),
                BidTicks = r.ReadInt32(), AskTicks = r.ReadInt32(), LastTicks = r.ReadInt32(), BidSize = r.ReadInt32(), AskSize = r.ReadInt32(),
                TradeVolume = r.ReadInt32(), TradeSide = r.ReadByte() };
            if (version >= 2)
            {
                rec.BookBidDepth1 = r.ReadInt32(); rec.BookAskDepth1 = r.ReadInt32(); rec.BookBidDepth3 = r.ReadInt32();
                rec.BookAskDepth3 = r.ReadInt32(); rec.BookBidDepth5 = r.ReadInt32(); rec.BookAskDepth5 = r.ReadInt32();
                rec.BookBidDepth10 = r.ReadInt32(); rec.BookAskDepth10 = r.ReadInt32();
            }
            return rec;
        }
    }

    // One closed presentation tile derived from a sealed five-minute raw
    // segment. Only the trailing closeout tile of a segment is shared and
    // preroll-bounded; every other tile owns one complete market segment.
    internal sealed class SealedPresentationTile
    {
        internal string Instrument;
        internal long SegmentStartMs;
        internal long SegmentEndMs;
        internal int SourceRecordCount;
        internal int DepthRecordCount;
        internal SealedPresentationHeatmapLevel[] HeatmapLevels;
        internal SealedPresentationTerminalLevel[] TerminalLevels;
    }

    internal sealed class SealedPresentationHeatmapLevel
    {
        internal int SliceMs;
        internal int Width;
        internal int BandHeightTicks;
        internal int NonZeroCount;
        internal int RawMax;
        internal SealedPresentationTileBand[] Bands;

        internal int BandCount { get { return Bands != null ? Bands.Length : 0; } }
    }

    internal sealed class SealedPresentationTileBand
    {
        internal int BandId;
        internal int FirstTick;
        internal int NonZeroCount;
        internal int RawMax;
        internal ushort[] Values;
    }

    internal sealed class SealedPresentationTerminalLevel
    {
        internal byte Side;
        internal int PriceTicks;
        internal int Size;
        internal DepthCarryState State;
    }

    internal sealed class SealedRawSegment
    {
        internal string Instrument;
        internal long SegmentStartMs;
        internal long SegmentEndMs;
        internal long FirstUnixMs;
        internal long LastUnixMs;
        internal long DepthRevision;
        internal long BboRevision;
        internal long TradeRevision;
        internal RawEventRecordBuffer Records;

        internal int Count { get { return Records != null ? Records.Count : 0; } }
    }

    // Spatial partition only. Segments must never imply cache deletion,
    // private coordinates, or an independent rendering path.
    internal static class SegmentClock
    {
        internal const long SegmentSpanMs = 5L * 60L * 1000L;

        /// <summary>
        /// Floors toward negative infinity, unlike C# %, which keeps the sign of the dividend. For
        /// example, -1 gives remainder -1, so the start is -1 + 1 - 300000 = -300000 rather than 0.
        /// </summary>
        internal static long SegmentStart(long unixMs)
        {
            var remainder = unixMs % SegmentSpanMs;
            // A value already on a boundary, such as 600000, returns itself, so a segment covers
            // the range [start, start + 300000).
            return remainder >= 0 ? unixMs - remainder : unixMs - remainder - SegmentSpanMs;
        }

        internal static long SegmentEnd(long segmentStartMs)
        {
            return segmentStartMs + SegmentSpanMs;
        }
    }

    internal sealed class NativeChartRenderFrame
    {
        internal ViewportProjection Projection;
        internal OverlaySettings Settings;
        internal FrameEvaluation Evaluation;
        internal TradeMarkerHitIndex TradeMarkerHitIndex;
        internal ProjectedHeatmapHitIndex HeatmapBlockHitIndex;
        internal TradeMarkerInspectionRecordSet TradeMarkerInspectionRecords;
        internal TradeMarkerResolvedSettings TradeMarkerSettings;
        internal int HoveredTradeKey;
        internal HeatmapFrame[] Heatmaps;
        internal BboViewportCompositor SealedBbo;
        internal TradeViewportCompositor SealedTrades;
        internal BboFrame Bbo;
        internal TradeBubbleFrame Trades;
        internal DomHistogramFrame Histogram;
        internal DomHistogramFrame AggregatedHistogram;
        internal VolumeProfileFrame VisibleVolumeProfile;
        internal VolumeProfileFrame SessionVolumeProfile;
        internal bool CursorVisible;
        internal HeatmapBlockSelection SelectedHeatmapBlock;
        internal HeatmapBlockSelection CursorHeatmapBlock;
        internal double CursorX;
        internal double CursorY;
        internal long CurrentTimeMs;
        internal bool HasRawCvdRatePerSecond;
        internal long RawCvdRatePerSecond;
        internal bool ForceHeatmapUploadDrain;
    }

    // Independently framed copies produced by the render coordinator before
    // the UI thread submits a Direct3D command list.
    internal readonly struct ProjectionPresentationFrame
    {
        internal readonly ViewportProjection Projection;
        internal readonly ulong Version;

        internal ProjectionPresentationFrame(
            ViewportProjection projection)
        {
            Projection = projection;
            Version = PresentationFrameSignature.Projection(projection);
        }
    }

    internal readonly struct HeatmapPresentationFrame
    {
        internal readonly HeatmapFrame[] Heatmaps;

        internal HeatmapPresentationFrame(
            HeatmapFrame[] heatmaps)
        {
            // A null heatmap array becomes an empty array, so consumers can iterate without a null
            // check.
            Heatmaps = heatmaps ?? Array.Empty<HeatmapFrame>();
        }
    }

    internal readonly struct TradePresentationFrame
    {
        internal readonly TradeViewportCompositor Sealed;
        internal readonly TradeBubbleFrame Live;

        internal TradePresentationFrame(
            TradeViewportCompositor sealedTrades,
            TradeBubbleFrame live)
        {
            Sealed = sealedTrades;
            Live = live;
        }
    }

    internal readonly struct BboPresentationFrame
    {
        internal readonly BboViewportCompositor Sealed;
        internal readonly BboFrame Live;

        internal BboPresentationFrame(
            BboViewportCompositor sealedBbo,
            BboFrame live)
        {
            Sealed = sealedBbo;
            Live = live;
        }
    }

    internal readonly struct DomPresentationFrame
    {
        internal readonly DomHistogramFrame Current;
        internal readonly DomHistogramFrame Aggregated;

        internal DomPresentationFrame(
            DomHistogramFrame current,
            DomHistogramFrame aggregated)
        {
            Current = current;
            Aggregated = aggregated;
        }
    }

    internal readonly struct VolumeProfilePresentationFrame
    {
        internal readonly VolumeProfileFrame Visible;
        internal readonly VolumeProfileFrame Session;

        internal VolumeProfilePresentationFrame(
            VolumeProfileFrame visible,
            VolumeProfileFrame session)
        {
            Visible = visible;
            Session = session;
        }
    }

    internal readonly struct SelectionPresentationFrame
    {
        internal readonly HeatmapBlockSelection HeatmapBlock;
        internal readonly HeatmapBlockSelection CursorHeatmapBlock;
        internal readonly ulong Version;

        internal SelectionPresentationFrame(
            HeatmapBlockSelection selection,
            HeatmapBlockSelection cursorSelection)
        {
            HeatmapBlock = selection;
            CursorHeatmapBlock = cursorSelection;
            Version = PresentationFrameSignature.Selection(
                selection,
                cursorSelection);
        }
    }

    // Native overlays consume only this immutable presentation shape. Settings
    // are copy-on-write; stream frames are owned collections.
    internal readonly struct NativePresentationFrame
    {
        internal readonly long FrameId;
        internal readonly ProjectionPresentationFrame Projection;
        internal readonly OverlaySettings Settings;
        internal readonly TradeMarkerResolvedSettings TradeMarkerSettings;
        internal readonly int HoveredTradeKey;
        internal readonly HeatmapPresentationFrame Heatmap;
        internal readonly TradePresentationFrame Trades;
        internal readonly BboPresentationFrame Bbo;
        internal readonly DomPresentationFrame Dom;
        internal readonly VolumeProfilePresentationFrame VolumeProfile;
        internal readonly SelectionPresentationFrame Selection;
        internal readonly bool CursorVisible;
        internal readonly double CursorX;
        internal readonly double CursorY;
        internal readonly long CurrentTimeMs;

        internal NativePresentationFrame(
            NativeChartRenderFrame source,
            long frameId)
        {
            FrameId = frameId;
            Projection = new ProjectionPresentationFrame(
                source.Projection);
            // A null Settings source stays null here and is not replaced with defaults.
            Settings = source.Settings == null
                ? null
                : source.Settings.CapturePresentationSnapshot();
            TradeMarkerSettings = source.TradeMarkerSettings;
            HoveredTradeKey = source.HoveredTradeKey;
            Heatmap = new HeatmapPresentationFrame(source.Heatmaps);
            Trades = new TradePresentationFrame(
                source.SealedTrades,
                source.Trades);
            Bbo = new BboPresentationFrame(
                source.SealedBbo,
                source.Bbo);
            Dom = new DomPresentationFrame(
                source.Histogram,
                source.AggregatedHistogram);
            VolumeProfile = new VolumeProfilePresentationFrame(
                source.VisibleVolumeProfile,
                source.SessionVolumeProfile);
            Selection = new SelectionPresentationFrame(
                source.SelectedHeatmapBlock,
                source.CursorHeatmapBlock);
            CursorVisible = source.CursorVisible;
            CursorX = source.CursorX;
            CursorY = source.CursorY;
            CurrentTimeMs = source.CurrentTimeMs;
        }
    }

    internal static class PresentationFrameSignature
    {
        internal static ulong Projection(ViewportProjection p)
        {
            // A null projection hashes to 0, which the real FNV offset basis never gives for a
            // non-null input.
            if (p == null) return 0UL;
            // FNV-1a style mix over integer identity. Floating-point time fields
            // remain source metadata; displayed geometry fields drive overlay redraw.
            var h = 1469598103934665603UL;
            // 64-bit times are folded in as their low and high 32-bit halves, so a change in
            // either half changes the version.
            Mix(ref h, (ulong)p.LeftUnixMs);
            Mix(ref h, (ulong)p.RightUnixMs);
            Mix(ref h, (uint)p.CenterPriceTicks);
            Mix(ref h, (uint)p.PriceBucketTicks);
            // Market-price facts are price knowledge, not projection geometry;
            // any change must reach every overlay that consumes the authority.
            Mix(ref h, p.MarketPrice.IsValid ? 1U : 0U);
            Mix(ref h, (uint)p.MarketPrice.PriceTicks);
            Mix(ref h, (uint)p.MarketPrice.Source);
            Mix(ref h, p.MarketPrice.HasLastTrade ? 1U : 0U);
            Mix(ref h, (uint)p.MarketPrice.LastTradeTicks);
            // Chart size is hashed by its float bit pattern, so any size change, even one that
            // compares equal such as -0 and +0, triggers a redraw.
            Mix(ref h, (uint)System.BitConverter.SingleToInt32Bits(p.ChartWidth));
            Mix(ref h, (uint)System.BitConverter.SingleToInt32Bits(p.ChartHeight));
            return h;
        }

        internal static ulong Selection(HeatmapBlockSelection s)
        {
            var h = 1469598103934665603UL;
            MixSelection(ref h, s);
            return h;
        }

        /// <summary>
        /// Selected then cursor, in that order. Swapping the arguments gives a different hash.
        /// </summary>
        internal static ulong Selection(
            HeatmapBlockSelection selected,
            HeatmapBlockSelection cursor)
        {
            var h = 1469598103934665603UL;
            MixSelection(ref h, selected);
            MixSelection(ref h, cursor);
            return h;
        }

        private static void MixSelection(ref ulong h, HeatmapBlockSelection s)
        {
            Mix(ref h, s.IsSelected ? 1U : 0U);
            Mix(ref h, (uint)s.TileKey);
            Mix(ref h, (uint)s.RowIndex);
            Mix(ref h, (uint)s.SourceColumn0);
            Mix(ref h, (uint)s.SourceColumn1Exclusive);
        }

        /// <summary>
        /// FNV-1a step: XOR first, then multiply by the 64-bit FNV prime. Swapping the two steps
        /// would change every signature already compared against.
        /// </summary>
        private static void Mix(ref ulong h, uint v)
        {
            h ^= v;
            h *= 1099511628211UL;
        }

        private static void Mix(ref ulong h, ulong v)
        {
            Mix(ref h, (uint)v);
            Mix(ref h, (uint)(v >> 32));
        }
    }

    // Presentation-owned display surface. Raw upper bounds are retained
    // alongside logarithmically mapped texels.
    internal sealed class HeatmapFrame
    {
        internal int Width, Height, FirstTick, LastTickEx, SmoothTicks, PriceBucketTicks;
        internal float RowHeightDip;
        internal int SliceMs, TileKey;
        internal int DirtyBandCount;
        internal int DirtyFirstColumn, DirtyLastColumn;
        internal bool DirtyRegionValid;
        internal int AnchorTick;
        internal int RawMax, MaxBucketSum, UploadValueScale;
        internal int RawMaxPerTick, NormalizeMaxPerTick, EffectiveBucketTickCount, NormalizationBucketTicks;
        internal int VerticalAggregationMode, NormalizeLoRaw, NormalizeHiRaw;
        internal int NormalizationMode;
        internal long StartMs, EndMs;
        internal bool IsOpenSegment;
        // Intrinsically closed segment extents. This is deliberately separate
        // from StartMs/EndMs, which describe the ordered read-plan coverage and
        // may extend through the adjacent closeout preroll.
        internal long ClipStartMs, ClipEndMs;
        internal ushort[] Values;
        internal ulong Signature;
        internal int SourceNonZeroCount, AggregatedNonZeroColumns;
        internal bool HasData;
    }

    internal struct ChartInputCommand
    {
        internal ChartInputCommandKind Kind;
        internal double X;
        internal double Y;
        internal double Dx;
        internal double Dy;
        internal double TotalDx;
        internal double TotalDy;
        internal int WheelDelta;
        internal bool ControlDown;
        internal bool ShiftDown;
        internal bool AltDown;
        internal ChartInputRegion Region;
        internal string Reason;

        internal static ChartInputCommand Create(ChartInputCommandKind kind, double x, double y, double dx, double dy,
            double totalDx, double totalDy, int wheelDelta, bool controlDown, bool shiftDown, bool altDown,
            ChartInputRegion region, string reason)
        {
            return new ChartInputCommand { Kind = kind, X = x, Y = y, Dx = dx, Dy = dy, TotalDx = totalDx, TotalDy = totalDy,
                WheelDelta = wheelDelta, ControlDown = controlDown, ShiftDown = shiftDown, AltDown = altDown, Region = region, Reason = reason ?? "" };
        }
    }
}
