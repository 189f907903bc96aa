/*
 * Turns a mutable NativeChartRenderFrame into a read-only value for the overlays. The
 * NativePresentationFrame constructor copies the source's fields under a caller-given frame id and
 * regroups them into per-stream structs for projection, heatmap, trades, BBO, DOM, volume profile
 * and selection. Settings are cloned per frame. The projection and selection structs each carry a
 * ulong Version from PresentationFrameSignature, an FNV-1a style hash, so a change in any mixed
 * field very likely yields a different number.
 */
using System;

namespace BrasaZo
{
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
            // Version is computed once, from the projection's values at this moment, and
            // PresentationFrameSignature.Projection gives 0 for a null projection.
            Version = PresentationFrameSignature.Projection(projection);
        }
    }

    internal readonly struct HeatmapPresentationFrame
    {
        internal readonly HeatmapFrame[] Heatmaps;

        internal HeatmapPresentationFrame(
            HeatmapFrame[] heatmaps)
        {
            // A null array becomes the shared empty array, so consumers can loop over Heatmaps
            // without a null check; a non-null array is stored as given, not copied.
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
            // The selected block is mixed before the cursor block, so swapping the two generally
            // gives a different Version; the cursor coordinates play no part in it.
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
            // The snapshot is a memberwise clone, and every OverlaySettings field is a value type,
            // so later edits to the live settings cannot reach this frame; a null source keeps
            // Settings null.
            Settings = source.Settings == null
                ? null
                : source.Settings.CapturePresentationSnapshot();
            TradeMarkerSettings = source.TradeMarkerSettings;
            HoveredTradeKey = source.HoveredTradeKey;
            // Streams are regrouped one-to-one from source into per-stream pairs; nothing is
            // recomputed here except the two Versions.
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
            // A null projection signs as 0 without mixing anything.
            if (p == null) return 0UL;
            // FNV-1a style mix over integer identity. Floating-point time fields
            // remain source metadata; displayed geometry fields drive overlay redraw.
            var h = 1469598103934665603UL;
            // Each 64-bit value is mixed as two 32-bit words, low half first, so
            // 0x0000000100000002 mixes 2 and then 1; a negative time enters as its
            // two's-complement bits.
            Mix(ref h, (ulong)p.LeftUnixMs);
            Mix(ref h, (ulong)p.RightUnixMs);
            // The int fields are cast to uint, which keeps their bits, so a tick value of -1 mixes
            // as 0xFFFFFFFF.
            Mix(ref h, (uint)p.CenterPriceTicks);
            Mix(ref h, (uint)p.PriceBucketTicks);
            // Market-price facts are price knowledge, not projection geometry;
            // any change must reach every overlay that consumes the authority.
            Mix(ref h, p.MarketPrice.IsValid ? 1U : 0U);
            Mix(ref h, (uint)p.MarketPrice.PriceTicks);
            Mix(ref h, (uint)p.MarketPrice.Source);
            Mix(ref h, p.MarketPrice.HasLastTrade ? 1U : 0U);
            Mix(ref h, (uint)p.MarketPrice.LastTradeTicks);
            // Width and height enter as their IEEE-754 bit patterns, so only identical patterns
            // hash alike; 0.0 and -0.0 give different hashes.
            Mix(ref h, (uint)System.BitConverter.SingleToInt32Bits(p.ChartWidth));
            Mix(ref h, (uint)System.BitConverter.SingleToInt32Bits(p.ChartHeight));
            return h;
        }

        internal static ulong Selection(HeatmapBlockSelection s)
        {
            // Starts from the same 64-bit FNV offset basis as Projection, and MixSelection then
            // adds five words.
            var h = 1469598103934665603UL;
            MixSelection(ref h, s);
            return h;
        }

        internal static ulong Selection(
            HeatmapBlockSelection selected,
            HeatmapBlockSelection cursor)
        {
            var h = 1469598103934665603UL;
            MixSelection(ref h, selected);
            MixSelection(ref h, cursor);
            return h;
        }

        /// <summary>
        /// Mixes the IsSelected flag and then the four position fields in a fixed order. The
        /// position fields are mixed even when IsSelected is false, so an unselected block that
        /// still holds values signs differently from a cleared one.
        /// </summary>
        private static void MixSelection(ref ulong h, HeatmapBlockSelection s)
        {
            Mix(ref h, s.IsSelected ? 1U : 0U);
            Mix(ref h, s.TileKey);
            Mix(ref h, s.RowIndex);
            Mix(ref h, s.SourceColumn0);
            Mix(ref h, s.SourceColumn1Exclusive);
        }

        /// <summary>
        /// One FNV-1a style step over a whole 32-bit word rather than a single byte: XOR the value
        /// in, then multiply by the 64-bit FNV prime.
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
}
