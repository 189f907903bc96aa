/*
 * Drives a native chart renderer through a handle: Attach creates it on a window, Draw renders one
 * frame, and Dispose destroys it. Each Draw runs a fixed sequence: begin the frame, apply a
 * changed anti-aliasing mode, clear, build the docked-column bars and axis ticks, then draw either
 * the flat chart or the projected 3D scene, then the axis and panel labels, then end the frame.
 * Scratch arrays are held as fields and reused across frames; most grow by doubling, while the
 * fixed 4096-entry rect buffer caps each batch instead. In 3D mode, trade markers become models,
 * may be merged by a union-find over grid cells, are sized against a normalization reference, and
 * are recorded as hit targets and inspection records for the frame being drawn. Every native call
 * goes through Check, which turns a nonzero result into an exception naming the step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrasaZo;

internal sealed partial class NativeRendererSession : IDisposable, INativeChartRenderer
{
    /// <summary>
    /// One lock shared by every session, so ABI validation and renderer creation never run on two
    /// sessions at the same time.
    /// </summary>
    private static readonly object LoadSync = new object();
    /// <summary>
    /// Comparers hold no state, so one shared instance of each serves every sort.
    /// </summary>
    private static readonly IComparer<SealedTradeCandidate> SealedTradeTopOrder = new SealedTradeTopComparer();
    private static readonly IComparer<SealedTradeCandidate> SealedTradeTimeOrder = new SealedTradeTimeComparer();
    private static readonly IComparer<HeatmapSurfaceAuthorityEntry> HeatmapSurfaceAuthorityOrder = new HeatmapSurfaceAuthorityEntryComparer();
    private static readonly IComparer<HeatmapExtrusionSortEntry> HeatmapExtrusionSortOrder = new HeatmapExtrusionSortEntryComparer();

    /// <summary>
    /// Fixed at 4096: the grid, row gaps and BBO steps stop adding once it is full, and panel bars
    /// are sent in several batches when a column has more bars than this.
    /// </summary>
    private readonly NativeInterop.T3dxRect[] rects = new NativeInterop.T3dxRect[4096];
    /// <summary>
    /// Five vertices so the frame's polyline ends back on its first corner and closes.
    /// </summary>
    private readonly NativeInterop.T3dxLineVertex[] box = new NativeInterop.T3dxLineVertex[5], lead = new NativeInterop.T3dxLineVertex[2];
    /// <summary>
    /// Grown by doubling in DrawFlatChart whenever the heatmap count reaches its length.
    /// </summary>
    private NativeInterop.T3dxHeatmapTileRegionCommand[] heatCommands = new NativeInterop.T3dxHeatmapTileRegionCommand[16];
    private NativeInterop.T3dxHeatmapTileQuadCommand[] heatQuadCommands = new NativeInterop.T3dxHeatmapTileQuadCommand[16];
    private int[] heatmapDrawOrder = new int[16];
    private NativeInterop.T3dxSolidQuad[] solidQuads = new NativeInterop.T3dxSolidQuad[4096];
    private NativeInterop.T3dxBboSeriesDrawDesc[] bboSeriesDescs = new NativeInterop.T3dxBboSeriesDrawDesc[64];
    private NativeInterop.T3dxBboSeriesRun[] bboRunScratch = new NativeInterop.T3dxBboSeriesRun[2048];
    private long[] tradeVolumeBucketTotalScratch = new long[512], tradeVolumeBucketBuyScratch = new long[512], tradeVolumeBucketSellScratch = new long[512];
    /// <summary>
    /// Resized in DrawFlatChart to at least the frame's marker count before it is filled, so one
    /// draw call takes every bubble.
    /// </summary>
    private NativeInterop.T3dxTradeBubbleInstance[] sealedTradeBubbles = new NativeInterop.T3dxTradeBubbleInstance[4096];
    private TradeMarkerMeta[] sealedTradeMeta = new TradeMarkerMeta[4096];
    /// <summary>
    /// Cleared at the start of each Draw and filled by AddTradeMarkerHitTarget, so it holds only
    /// the targets of the frame last drawn.
    /// </summary>
    private readonly TradeMarkerHitIndex tradeMarkerHitIndex = new();
    private readonly ProjectedHeatmapHitIndex heatmapBlockHitIndex = new();
    /// <summary>
    /// Holds one unsized model per marker; after consolidation, only its first entries, up to the
    /// returned group count, are current.
    /// </summary>
    private NativeRendererSession.TradeMarkerModel[] tradeMarkerModels = new NativeRendererSession.TradeMarkerModel[4096];
    /// <summary>
    /// Adds an inspection record and a hit target for a sized model only when a frame evaluation is
    /// active and SceneHitTest yields body geometry; when the try fails, the marker gets neither,
    /// so records and hit targets stay paired.
    /// </summary>
    private void AddTradeMarkerHitTarget(NativeRendererSession.TradeMarkerModel model, float markerBottomZ)
    {
        if (activeFrameEvaluation == null)
        {
            return;
        }
        // Takes the model's place, bottom Z, radii and height, and returns the centre, base, top,
        // body radius and depth that the hit index stores next to the marker's data.
        if (!SceneHitTest.TryTradeMarkerBodyHitGeometry(activeFrameEvaluation, model.X, model.Y, markerBottomZ, model.RadiusX, model.RadiusY, model.Height,
            out ProjectedTradeHitGeometry geometry))
        {
            return;
        }
        AddTradeMarkerInspectionRecord(model);
        tradeMarkerHitIndex.AddProjected(
            model.Instrument,
            model.MarkerId,
            model.Key,
            model.TimeMs,
            model.PriceTicks,
            geometry.CenterX,
            geometry.CenterY,
            geometry.BaseX,
            geometry.BaseY,
            geometry.TopX,
            geometry.TopY,
            geometry.BodyRadiusPx,
            geometry.Depth,
            model.X,
            model.Y,
            model.Volume,
            model.BuyVolume,
            model.SellVolume,
            model.NeutralVolume,
            model.PrintCount,
            model.Kind,
            activeFrameEvaluation.TradeMarker.Shape,
            model.BidPercent,
            model.AskPercent,
            0f,
            3,
            model.BookDepthAvailable);
    }

    /// <summary>
    /// Used by the flat chart, where markers come straight from metas: the frame's settings turn
    /// the meta's book weights into an imbalance, a signed imbalance and an availability flag,
    /// which are stored with the shape and the projected-scene switch.
    /// </summary>
    private void AddTradeMarkerInspectionRecord(TradeMarkerMeta meta, string sourceKind)
    {
        if (activeTradeMarkerInspectionRecords == null || activeFrameEvaluation == null)
        {
            return;
        }
        TradeMarkerResolvedSettings settings = activeFrameEvaluation.TradeMarker;
        settings.ResolveBookImbalance(meta.BookImbalance, out float imbalance, out float signedImbalance, out bool bookDepthAvailable);
        activeTradeMarkerInspectionRecords.Add(TradeMarkerInspectionRecord.FromMeta(
            meta,
            sourceKind,
            settings.Shape,
            activeFrameEvaluation.ProjectedSceneEnabled,
            imbalance,
            signedImbalance,
            bookDepthAvailable));
    }

    /// <summary>
    /// Used for 3D models, which may stand for several merged markers; missing times and
    /// largest-trade fields fall back to the marker's own values.
    /// </summary>
    private void AddTradeMarkerInspectionRecord(NativeRendererSession.TradeMarkerModel model)
    {
        if (activeTradeMarkerInspectionRecords == null || activeFrameEvaluation == null)
        {
            return;
        }
        // A model merged from more than one group is always recorded as consolidated, whatever its
        // own source kind says.
        string sourceKind = model.ConsolidatedGroupCount > 1 ? "consolidated" : model.SourceKind;
        // A start of zero or less counts as unknown and falls back to the marker time; the end
        // falls back to the start. For example, StartTimeMs 0, EndTimeMs 0 and TimeMs 1000 give a
        // span of 1000 to 1000 with ExactConstituentTimesAvailable false.
        long startMs = model.StartTimeMs > 0 ? model.StartTimeMs : model.TimeMs;
        long endMs = model.EndTimeMs > 0 ? model.EndTimeMs : startMs;
        // Keeps the span from running backwards when a known end lies before the start.
        if (endMs < startMs)
        {
            endMs = startMs;
        }
        // Largest-trade fields of zero or less fall back to the whole marker's volume, time or
        // price, and the three counts are floored at 1, so a record never shows zero levels,
        // slices or groups.
        activeTradeMarkerInspectionRecords.Add(new TradeMarkerInspectionRecord
        {
            Instrument = model.Instrument ?? string.Empty,
            MarkerId = model.MarkerId,
            LegacyKey = model.Key,
            TimeMs = model.TimeMs,
            PriceTicks = model.PriceTicks,
            Volume = model.Volume,
            BuyVolume = model.BuyVolume,
            SellVolume = model.SellVolume,
            NeutralVolume = model.NeutralVolume,
            DeltaVolume = model.BuyVolume - model.SellVolume,
            PrintCount = model.PrintCount,
            Kind = model.Kind,
            StartTimeMs = startMs,
            EndTimeMs = endMs,
            ExactConstituentTimesAvailable = model.StartTimeMs > 0 && model.EndTimeMs > 0,
            LargestTradeVolume = model.LargestTradeVolume > 0 ? model.LargestTradeVolume : model.Volume,
            LargestTradeSide = model.LargestTradeSide,
            LargestTradeTimeMs = model.LargestTradeTimeMs > 0 ? model.LargestTradeTimeMs : model.TimeMs,
            LargestTradePriceTicks = model.LargestTradePriceTicks > 0 ? model.LargestTradePriceTicks : model.PriceTicks,
            NativePriceLevelCount = Math.Max(1, model.NativePriceLevelCount),
            TimeSliceCount = Math.Max(1, model.TimeSliceCount),
            ConsolidatedGroupCount = Math.Max(1, model.ConsolidatedGroupCount),
            VelocityPerSecond = (int)Math.Round(model.VelocityPerSecond),
            AggregationWindowMs = model.AggregationWindowMs,
            MarkerShape = activeFrameEvaluation.TradeMarker.Shape,
            ProjectedScene = activeFrameEvaluation.ProjectedSceneEnabled,
            BookDepthAvailable = model.BookDepthAvailable,
            BookBidPercent = model.BidPercent,
            BookAskPercent = model.AskPercent,
            SourceKind = sourceKind ?? string.Empty,
        });
    }

    /// <summary>
    /// The side from volumes: 1 when buy exceeds sell, 2 when sell exceeds buy, 0 on a tie; buy 5
    /// and sell 3 give 1.
    /// </summary>
    private static int TradeKind(int buyVolume, int sellVolume) => buyVolume > sellVolume ? 1 : sellVolume > buyVolume ? 2 : 0;

    /// <summary>
    /// Sums the bid and ask weights at each of the four depths field by field; consolidation uses
    /// it to give a merged marker the book weights of all its members.
    /// </summary>
    private static void AddBookImbalance(ref TradeBookImbalanceWeights target, TradeBookImbalanceWeights source)
    {
        target.Bid1 += source.Bid1;
        target.Ask1 += source.Ask1;
        target.Bid3 += source.Bid3;
        target.Ask3 += source.Ask3;
        target.Bid5 += source.Bid5;
        target.Ask5 += source.Ask5;
        target.Bid10 += source.Bid10;
        target.Ask10 += source.Ask10;
    }

    /// <summary>
    /// Averages each 8-bit channel on its own, truncating odd halves, so no channel carries into
    /// its neighbour; 0xFF00FF00 and 0xFF0000FF give 0xFF007F7F.
    /// </summary>
    private static uint BlendRgba(uint a, uint b) { uint r = ((a >> 24 & 255) + (b >> 24 & 255)) / 2, g = ((a >> 16 & 255) + (b >> 16 & 255)) / 2, c = ((a >> 8 & 255) + (b >> 8 & 255)) / 2, al = ((a & 255) + (b & 255)) / 2; return r << 24 | g << 16 | c << 8 | al; }

    /// <summary>
    /// Where a trade marker sits on a heatmap block: the tile, row, column range, place, base
    /// height and block size.
    /// </summary>
    private readonly struct TradeMarkerHeatmapAnchor
    {
        internal readonly bool IsAnchored;
        internal readonly ulong TileKey;
        internal readonly int RowIndex;
        internal readonly int SourceColumn0;
        internal readonly int SourceColumn1Exclusive;
        internal readonly float X;
        internal readonly float Y;
        internal readonly float BaseZ;
        internal readonly int PriceTicks;
        internal readonly float BlockWidth;
        internal readonly float BlockHeight;

        internal TradeMarkerHeatmapAnchor(
            bool isAnchored,
            ulong tileKey,
            int rowIndex,
            int sourceColumn0,
            int sourceColumn1Exclusive,
            float x,
            float y,
            float baseZ,
            int priceTicks,
            float blockWidth,
            float blockHeight)
        {
            IsAnchored = isAnchored;
            TileKey = tileKey;
            RowIndex = rowIndex;
            SourceColumn0 = sourceColumn0;
            SourceColumn1Exclusive = sourceColumn1Exclusive;
            X = x;
            Y = y;
            BaseZ = baseZ;
            PriceTicks = priceTicks;
            BlockWidth = blockWidth;
            BlockHeight = blockHeight;
        }

        /// <summary>
        /// Keeps the row and price, with IsAnchored false and every other field zero.
        /// </summary>
        internal static NativeRendererSession.TradeMarkerHeatmapAnchor Unanchored(int rowIndex, int priceTicks)
        {
            return new NativeRendererSession.TradeMarkerHeatmapAnchor(false, 0UL, rowIndex, 0, 0, 0f, 0f, 0f, priceTicks, 0f, 0f);
        }
    }

    private NativeRendererSession.HeatmapSurfaceAuthorityEntry[] heatmapSurfaceAuthorityEntries = new NativeRendererSession.HeatmapSurfaceAuthorityEntry[4096];
    private NativeRendererSession.HeatmapExtrusionSortEntry[] heatmapExtrusionSortEntries = new NativeRendererSession.HeatmapExtrusionSortEntry[4096];
    private int[] heatmapSurfaceAuthorityRowStart = Array.Empty<int>(), heatmapSurfaceAuthorityRowEnd = Array.Empty<int>();
    private NativeRendererSession.HeatmapExtrusionRegion[] heatmapExtrusionRegions = new NativeRendererSession.HeatmapExtrusionRegion[64];
    private long[] archiveRolloverIntervalStarts = new long[16];
    private long[] archiveRolloverIntervalEnds = new long[16];
    private readonly TradeMarkerMeta[] archiveRolloverFrozenOpenTradePredecessorMeta = new TradeMarkerMeta[4096];
    private readonly TradeBubbleFrame archiveRolloverTradePredecessorFrame = new();
    /// <summary>
    /// Start at -1 so the first Draw always sends the anti-aliasing mode, unless the setting itself
    /// is -1.
    /// </summary>
    private int lastSampler = -1;
    private int lastSmooth = -1;
    private int lastAntiAliasingMode = -1;
    private readonly Dictionary<HeatmapDeltaVfxKey, HeatmapDeltaVfxTracked> heatmapDeltaVfxTracked = new Dictionary<HeatmapDeltaVfxKey, HeatmapDeltaVfxTracked>(4096);
    private readonly List<HeatmapDeltaVfxKey> heatmapDeltaVfxPruneKeys = new List<HeatmapDeltaVfxKey>(1024);
    private HeatmapDeltaVfxLabel[] heatmapDeltaVfxLabels = new HeatmapDeltaVfxLabel[512];
    private NativeInterop.T3dxProjectedBboInstance[] heatmapDeltaArrowInstances = new NativeInterop.T3dxProjectedBboInstance[512];

    private int[] bboRetainScratch = new int[128];

    /// <summary>
    /// Largest volume first; equal volumes go by earlier time, then by lower price. Volumes 50 and
    /// 30 sort as 50 then 30.
    /// </summary>
    private sealed class SealedTradeTopComparer : IComparer<SealedTradeCandidate>
    {
        public int Compare(SealedTradeCandidate a, SealedTradeCandidate b)
        {
            int c = b.Volume.CompareTo(a.Volume);
            if (c != 0) return c;
            c = a.TimeMs.CompareTo(b.TimeMs);
            if (c != 0) return c;
            return a.PriceTicks.CompareTo(b.PriceTicks);
        }
    }

    /// <summary>
    /// Earliest time first, with lower price breaking ties.
    /// </summary>
    private sealed class SealedTradeTimeComparer : IComparer<SealedTradeCandidate>
    {
        public int Compare(SealedTradeCandidate a, SealedTradeCandidate b)
        {
            int c = a.TimeMs.CompareTo(b.TimeMs);
            return c != 0 ? c : a.PriceTicks.CompareTo(b.PriceTicks);
        }
    }

    /// <summary>
    /// Orders by row, then left edge, right edge, tile key and depth, all ascending, so entries of
    /// one row lie together from left to right.
    /// </summary>
    private sealed class HeatmapSurfaceAuthorityEntryComparer : IComparer<NativeRendererSession.HeatmapSurfaceAuthorityEntry>
    {
        public int Compare(NativeRendererSession.HeatmapSurfaceAuthorityEntry a, NativeRendererSession.HeatmapSurfaceAuthorityEntry b)
        {
            int c = a.RowIndex.CompareTo(b.RowIndex); if (c != 0) return c;
            c = a.X0.CompareTo(b.X0); if (c != 0) return c;
            c = a.X1.CompareTo(b.X1); if (c != 0) return c;
            c = a.TileKey.CompareTo(b.TileKey); if (c != 0) return c;
            return a.RawDepth.CompareTo(b.RawDepth);
        }
    }

    /// <summary>
    /// Smaller depth key first; the block's identity settles ties so the order is the same from
    /// frame to frame.
    /// </summary>
    private sealed class HeatmapExtrusionSortEntryComparer : IComparer<NativeRendererSession.HeatmapExtrusionSortEntry>
    {
        public int Compare(NativeRendererSession.HeatmapExtrusionSortEntry a, NativeRendererSession.HeatmapExtrusionSortEntry b)
        {
            int c = a.DepthKey.CompareTo(b.DepthKey); if (c != 0) return c;
            NativeInterop.T3dxHeatmapExtrusionInstance ia = a.Instance, ib = b.Instance;
            c = ia.tileKey.CompareTo(ib.tileKey); if (c != 0) return c;
            c = ia.rowIndex.CompareTo(ib.rowIndex); if (c != 0) return c;
            c = ia.sourceColumn0.CompareTo(ib.sourceColumn0); if (c != 0) return c;
            // The flag bits in the end column's top four bits are masked off, so two blocks
            // differing only in flags compare by column alone.
            uint ca = ia.sourceColumn1Exclusive & 0x0FFFFFFFu;
            uint cb = ib.sourceColumn1Exclusive & 0x0FFFFFFFu;
            return ca.CompareTo(cb);
        }
    }
    /// <summary>
    /// Each merged group's dominant model is copied here while groups are accumulated; the copies
    /// are read back when the merged models are written.
    /// </summary>
    private NativeRendererSession.TradeMarkerModel[] tradeMarkerConsolidatedModels = new NativeRendererSession.TradeMarkerModel[4096];
    /// <summary>
    /// Union-find parent links: a marker whose parent is itself is a group root.
    /// </summary>
    private int[] tradeMarkerCollisionParent = new int[4096];
    /// <summary>
    /// Union-by-rank heights: only roots' ranks are read, and a rank rises only when two roots of
    /// equal rank are joined.
    /// </summary>
    private int[] tradeMarkerCollisionRank = new int[4096];
    /// <summary>
    /// Maps a root marker to its merge-group slot, with -1 until the root's group is first met.
    /// </summary>
    private int[] tradeMarkerCollisionGroupIndex = new int[4096];
    private float[] tradeMarkerCollisionHalfExtent = new float[4096];
    /// <summary>
    /// Grid cell key to the indexes of the markers in that cell, rebuilt for each consolidation.
    /// </summary>
    private readonly Dictionary<long, List<int>> tradeMarkerCollisionCells = new Dictionary<long, List<int>>(1024);
    private NativeRendererSession.TradeMarkerMergeGroup[] tradeMarkerMergeGroups = new NativeRendererSession.TradeMarkerMergeGroup[4096];
    private NativeInterop.T3dxHeatmapBlockMeshVertex[] projectedBlockMeshVertices = new NativeInterop.T3dxHeatmapBlockMeshVertex[65536];
    private NativeInterop.T3dxProjectedBboInstance[] projectedBboInstances = new NativeInterop.T3dxProjectedBboInstance[4096];
    private NativeInterop.T3dxHeatmapExtrusionInstance[] heatmapExtrusionInstances = new NativeInterop.T3dxHeatmapExtrusionInstance[4096];
    private NativeInterop.T3dxHeatmapExtrusionInstance[] heatmapExtrusionCachedInstances = new NativeInterop.T3dxHeatmapExtrusionInstance[4096];
    private HeatmapExtrusionSurfaceRole[] heatmapExtrusionSurfaceRoles = new HeatmapExtrusionSurfaceRole[4096];
    private HeatmapExtrusionSurfaceRole[] heatmapExtrusionCachedSurfaceRoles = new HeatmapExtrusionSurfaceRole[4096];
    private NativeInterop.T3dxPanelBarInstance[] panelBarInstances = new NativeInterop.T3dxPanelBarInstance[4096];
    private NativeInterop.T3dxProjectedTradeInstance[] projectedTradeInstances = new NativeInterop.T3dxProjectedTradeInstance[4096];
    private HeatmapBlockSelection[] activeBboBidHeatmapHistory = new HeatmapBlockSelection[MaxUploadedHeatTiles * 16];
    private HeatmapBlockSelection[] activeBboAskHeatmapHistory = new HeatmapBlockSelection[MaxUploadedHeatTiles * 16];
    private HeatmapBlockSelection[] activeBboLastHeatmapHistory = new HeatmapBlockSelection[MaxUploadedHeatTiles * 16];
    private SealedTradeCandidate[] sealedTradeCandidates = new SealedTradeCandidate[4096];
    private SealedTradeCandidate[] sealedTradeSelected = new SealedTradeCandidate[4096];
    private int sealedTradeSelectionCount = -1;
    /// <summary>
    /// Refilled by DrawProjectedTradeMarkers on every call and sorted in place when the reference
    /// uses the visible percentile.
    /// </summary>
    private readonly List<int> frameTradeMarkerNormalizationVolumes = new List<int>(4096);
    private readonly uint[] pal10 = new uint[10];
    /// <summary>
    /// Tile key to the signature of the contents last uploaded under it; UploadHeatmap skips a tile
    /// whose signature is unchanged.
    /// </summary>
    private readonly Dictionary<int, ulong> uploadedHeat = new Dictionary<int, ulong>();
    private readonly Dictionary<int, ulong> uploadedHeatDesc = new Dictionary<int, ulong>();
    private readonly Dictionary<int, ulong> uploadedBboSeries = new Dictionary<int, ulong>();
    private readonly Queue<int> uploadedOrder = new Queue<int>();
    private readonly Queue<int> uploadedBboOrder = new Queue<int>();
    private readonly HashSet<int> currentFrameHeatKeys = new HashSet<int>();
    private readonly HashSet<int> currentFrameBboSeriesKeys = new HashSet<int>();

    /// <summary>
    /// Grows all the parallel collision arrays to hold at least n markers: the models by doubling,
    /// the rest to exactly n. Existing contents are kept by Array.Resize.
    /// </summary>
    private void EnsureTradeMarkerCollisionCapacity(int n)
    {
        EnsureTradeMarkerModels(n);
        if (tradeMarkerConsolidatedModels.Length < n) Array.Resize(ref tradeMarkerConsolidatedModels, n);
        if (tradeMarkerCollisionParent.Length < n) Array.Resize(ref tradeMarkerCollisionParent, n);
        if (tradeMarkerCollisionRank.Length < n) Array.Resize(ref tradeMarkerCollisionRank, n);
        if (tradeMarkerCollisionGroupIndex.Length < n) Array.Resize(ref tradeMarkerCollisionGroupIndex, n);
        if (tradeMarkerCollisionHalfExtent.Length < n) Array.Resize(ref tradeMarkerCollisionHalfExtent, n);
        if (tradeMarkerMergeGroups.Length < n) Array.Resize(ref tradeMarkerMergeGroups, n);
    }
    /// <summary>
    /// Finds a marker's group root and compresses the path, so every node visited then points
    /// straight at the root. With parents 3→2, 2→1, 1→1, finding 3 returns 1 and leaves 3 and 2
    /// both pointing at 1.
    /// </summary>
    private int FindTradeMarkerGroup(int x)
    {
        int p = tradeMarkerCollisionParent[x];
        if (p == x) return x;
        int r = FindTradeMarkerGroup(p);
        tradeMarkerCollisionParent[x] = r;
        return r;
    }
    /// <summary>
    /// Union by rank: the root with the lower rank goes under the other; on equal ranks, b's root
    /// goes under a's and a's rank grows by one. Returns false when both markers already share a
    /// root.
    /// </summary>
    private bool UnionTradeMarkerGroups(int a, int b)
    {
        int ra = FindTradeMarkerGroup(a), rb = FindTradeMarkerGroup(b);
        if (ra == rb) return false;
        int rankA = tradeMarkerCollisionRank[ra], rankB = tradeMarkerCollisionRank[rb];
        if (rankA < rankB) tradeMarkerCollisionParent[ra] = rb;
        else if (rankA > rankB) tradeMarkerCollisionParent[rb] = ra;
        else { tradeMarkerCollisionParent[rb] = ra; tradeMarkerCollisionRank[ra] = rankA + 1; }
        return true;
    }
    /// <summary>
    /// Floors v over the cell size, which is at least 1 so a zero or negative radius cannot divide
    /// by zero. Flooring keeps negative coordinates in their own cells: -0.5 with size 10 gives
    /// cell -1, not 0.
    /// </summary>
    private static int CollisionCell(float v, float cellSize) => (int)Math.Floor(v / Math.Max(1f, cellSize));
    /// <summary>
    /// Puts x in the high 32 bits and y, as unsigned, in the low 32; the uint cast stops a negative
    /// y sign-extending over x. (1, -1) gives 0x1FFFFFFFF.
    /// </summary>
    private static long CollisionKey(int x, int y) => ((long)x << 32) ^ (uint)y;

    /// <summary>
    /// Under the limit, each list is emptied rather than dropped, so its storage serves the next
    /// frame.
    /// </summary>
    private void ClearTradeMarkerCollisionCells()
    {
        // Cell sizes adapt to zoom, so pruning old keys alone does not bound distinct lists.
        if (tradeMarkerCollisionCells.Count > 4096) tradeMarkerCollisionCells.Clear();
        else foreach (List<int> cell in tradeMarkerCollisionCells.Values) cell.Clear();
    }

    /// <summary>
    /// Doubles the length until it reaches n, so 4096 slots needing 5000 become 8192. Models
    /// already present are kept.
    /// </summary>
    private void EnsureTradeMarkerModels(int n)
    {
        if (tradeMarkerModels.Length >= n) return;
        int newLen = tradeMarkerModels.Length;
        while (newLen < n) newLen *= 2;
        Array.Resize(ref tradeMarkerModels, newLen);
    }

    /// <summary>
    /// Value identity of an extruded block and its surface role; two identities are equal when all
    /// five fields match.
    /// </summary>
    private readonly struct HeatmapExtrusionDiagnosticIdentity : IEquatable<HeatmapExtrusionDiagnosticIdentity>
    {
        internal readonly uint TileKey;
        internal readonly uint RowIndex;
        internal readonly uint Column0;
        internal readonly uint Column1;
        internal readonly HeatmapExtrusionSurfaceRole SurfaceRole;

        internal HeatmapExtrusionDiagnosticIdentity(uint tileKey, uint rowIndex, uint column0, uint column1, HeatmapExtrusionSurfaceRole surfaceRole)
        {
            TileKey = tileKey;
            RowIndex = rowIndex;
            Column0 = column0;
            Column1 = column1;
            SurfaceRole = surfaceRole;
        }

        public bool Equals(HeatmapExtrusionDiagnosticIdentity other) =>
            TileKey == other.TileKey && RowIndex == other.RowIndex && Column0 == other.Column0 &&
            Column1 == other.Column1 && SurfaceRole == other.SurfaceRole;

        public override bool Equals(object? value) => value is HeatmapExtrusionDiagnosticIdentity other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // Folds the fields with the multiplier 397; unchecked lets the products wrap
                // instead of throwing.
                int hash = (int)TileKey;
                hash = hash * 397 ^ (int)RowIndex;
                hash = hash * 397 ^ (int)Column0;
                hash = hash * 397 ^ (int)Column1;
                return hash * 397 ^ (byte)SurfaceRole;
            }
        }
    }

    /// <summary>
    /// Identifies a heatmap block by tile, price bucket and source columns.
    /// </summary>
    private struct HeatmapDeltaVfxKey : IEquatable<HeatmapDeltaVfxKey>
    {
        internal int TileKey;
        internal int RowIndex;
        internal int PriceBucketStartTicks;
        internal int PriceBucketTicks;
        internal uint SourceColumn0;
        internal uint SourceColumn1Exclusive;

        internal HeatmapDeltaVfxKey(uint tileKey, uint rowIndex, int priceBucketStartTicks, int priceBucketTicks, uint sourceColumn0, uint sourceColumn1Exclusive)
        {
            // A uint above int.MaxValue is clamped rather than wrapped negative: 0x80000000
            // becomes int.MaxValue.
            TileKey = (int)Math.Min(int.MaxValue, tileKey);
            RowIndex = (int)Math.Min(int.MaxValue, rowIndex);
            PriceBucketStartTicks = priceBucketStartTicks;
            PriceBucketTicks = priceBucketTicks;
            SourceColumn0 = sourceColumn0;
            // Stored without the flag bits, so the same block carrying different flags gets the
            // same key.
            SourceColumn1Exclusive = BboHeatmapBlockDecodedColumn1(sourceColumn1Exclusive);
        }

        public bool Equals(HeatmapDeltaVfxKey other) =>
            TileKey == other.TileKey && PriceBucketStartTicks == other.PriceBucketStartTicks &&
            PriceBucketTicks == other.PriceBucketTicks && SourceColumn0 == other.SourceColumn0 &&
            SourceColumn1Exclusive == other.SourceColumn1Exclusive;

        public override bool Equals(object? obj) => obj is HeatmapDeltaVfxKey other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // Folds the key fields with multiplier 31 from a seed of 17; unchecked lets
                // overflow wrap.
                int hash = 17 * 31 + TileKey;
                hash = hash * 31 + PriceBucketStartTicks;
                hash = hash * 31 + PriceBucketTicks;
                hash = hash * 31 + (int)SourceColumn0;
                return hash * 31 + (int)SourceColumn1Exclusive;
            }
        }
    }

    private struct ArchiveRolloverCommitDecision
    {
        internal ArchiveRolloverDiagnosticSnapshot Candidate, Presented;
        internal bool TopologyChanged, ArchiveSwitchCandidate, OpenSegmentChanged, SealedCompositionChanged, VisibleCompositionChanged;
        internal bool CandidateCoverageDegraded, UsedCommittedFrame, CommitAccepted, BlankPrevented;
        internal bool AtomicCompositionAttempted, AtomicCompositionAccepted, AtomicProvisionalSealedUsed;
        internal int AtomicProvisionalSealedTileKey;
        internal long AtomicProvisionalSealedStartMs, AtomicProvisionalSealedEndMs;
        internal string Action, Reason;
    }

    private struct ArchiveRolloverDiagnosticSnapshot
    {
        internal int FrameCount, HasDataCount, VisibleFrameCount, OpenCount, SealedCount, VisibleOpenCount, VisibleSealedCount, EmptyDataCount;
        internal int FirstVisibleTileKey, LastVisibleTileKey, LatestOpenTileKey, LatestSealedTileKey;
        internal long LatestOpenStartMs, LatestOpenEndMs, LatestSealedEndMs, CoverageStartMs, CoverageEndMs, CoveredMs, GapMs;
        internal ulong TopologySignature;
    }

    private struct BboHeatmapHistoryBuildState
    {
        internal int SampleMs, Capped;
    }

    private struct HeatmapDeltaVfxLabel
    {
        internal HeatmapDeltaVfxKey Key;
        internal int Delta;
        internal long StartMs, LastUpdateMs;
        internal float ChartX, ChartY, HeightDip;
        internal int Side, LifetimeMs;
    }

    private struct HeatmapDeltaVfxTracked
    {
        internal int RawDepth;
        internal long LastSeenFrame;
        internal float ChartX, ChartY, HeightDip;
        internal float X0, X1, Y0, Y1;
    }

    private struct HeatmapExtrusionRegion
    {
        internal HeatmapFrame Heatmap;
        internal float U0, V0, U1, V1;
        internal float X, Y, W, H;
        internal HeatmapExtrusionSurfaceRole SurfaceRole;
    }

    private struct HeatmapExtrusionSortEntry
    {
        internal NativeInterop.T3dxHeatmapExtrusionInstance Instance;
        internal float DepthKey;
    }

    /// <summary>
    /// Byte-based, so the diagnostic hash mixes the role in as a byte.
    /// </summary>
    private enum HeatmapExtrusionSurfaceRole : byte
    {
        None = 0,
        CanonicalBlock = 1,
        LiveRightBufferPreview = 2,
    }

    private struct HeatmapSurfaceAuthorityEntry
    {
        internal int TileKey, RowIndex;
        internal uint SourceColumn0, SourceColumn1Exclusive;
        internal int RawDepth;
        internal float X0, Y0, X1, Y1, BaseZ;
    }

    private struct HoverMetrics
    {
        internal int BidDepth, AskDepth;
        internal int TradeVolume, BuyVolume, SellVolume, NeutralVolume, PrintCount, Kind;
        internal int BidTicks, AskTicks, LastTicks;
        internal bool HasBbo, HasTradeMarker;
        internal int MarkerShape;
        internal float BidPercent, AskPercent, RingTiltRadians;
        internal int ImbalanceDepthTicks;
        internal bool BookDepthAvailable;
    }

    private struct SealedTradeCandidate
    {
        internal long TimeMs;
        internal int PriceTicks, Volume, BuyVolume, SellVolume, NeutralVolume, Count, Kind;
        internal long StartTimeMs, EndTimeMs;
        internal int LargestTradeVolume, LargestTradeSide;
        internal long LargestTradeTimeMs;
        internal int AggregationWindowMs;
        internal TradeBookImbalanceWeights BookImbalance;
    }

    /// <summary>
    /// Per-group totals built while markers are merged in ConsolidateTradeMarkers.
    /// </summary>
    private struct TradeMarkerMergeGroup
    {
        internal int Count, TotalVolume, BuyVolume, SellVolume, NeutralVolume, PrintCount, Key;
        internal string Instrument;
        internal ulong MarkerId;
        internal long TimeMs;
        internal int PriceTicks, KeyVolume, MaxActivityVolume;
        internal long StartTimeMs, EndTimeMs;
        internal int LargestTradeVolume, LargestTradeSide;
        internal long LargestTradeTimeMs;
        internal int LargestTradePriceTicks, NativePriceLevelCount, TimeSliceCount, ConsolidatedGroupCount, AggregationWindowMs;
        internal string SourceKind;
        internal bool HasSelected;
        internal float WeightedOriginZ;
        internal bool HasHeatmapAnchor;
        internal ulong AnchorTileKey;
        internal int AnchorRowIndex, AnchorSourceColumn0, AnchorSourceColumn1Exclusive;
        internal float MaxActivityRadiusX, MaxActivityRadiusY, MaxActivityHeight;
        internal float MinX, MaxX, MinY, MaxY;
        internal float DominantX, DominantY, DominantBaseZ;
        internal int DominantRow, DominantVolume;
        internal float MaxAnchorBlockWidth, MaxAnchorBlockHeight;
        internal uint BuyFill, SellFill, Outline;
        internal TradeBookImbalanceWeights BookImbalance;
    }

    /// <summary>
    /// Sizes the three BBO heatmap history arrays at 16 entries per uploaded tile.
    /// </summary>
    private const int MaxUploadedHeatTiles = 64;
    private const uint BackgroundRgba = 0xFF0B0E13u;
    /// <summary>
    /// Width of each docked column; AddDockedColumns moves the next column's left edge by this
    /// much, and bars are scaled to it.
    /// </summary>
    internal const float PanelWidthPx = 120f;
    private const uint PanelTextRgba = 0xFFD0D5DAu;
    private const uint GridRgba = 0xFFFFFFFFu;
    private const uint FrameRgba = 0xFF3A4150u;
    /// <summary>
    /// Under Auto LOD, a number badge narrower than this (twice its RadiusX) is drawn without text.
    /// </summary>
    private const float BadgeLodMinWidthPx = 16f;
    /// <summary>
    /// Single bits, so they combine with OR in an instance's flags; bits 8 to 11 are kept for the
    /// rocket's ring count.
    /// </summary>
    private const uint TradeMarkerFlagTopDisk = 1u, TradeMarkerFlagSilhouette = 2u, TradeMarkerFlagThrust = 4u, TradeMarkerFlagSonicRings = 8u, TradeMarkerFlagCorners = 16u, TradeMarkerFlagSelected = 32u;
    /// <summary>
    /// Ascending time-grid steps; FindAxisTicks takes the first that is wide enough on screen and
    /// falls back to the last.
    /// </summary>
    private static readonly long[] TimeTickStepsMs = { 1000, 2000, 5000, 10_000, 15_000, 30_000, 60_000, 120_000, 300_000, 600_000, 900_000, 1_800_000, 3_600_000 };
    /// <summary>
    /// Zero means no renderer: every public entry that draws checks it first, and Dispose resets
    /// it.
    /// </summary>
    private nint handle;
    /// <summary>
    /// Set by Draw for the frame being drawn and read by the helpers that record markers and
    /// resolve book weights, which take no frame parameter.
    /// </summary>
    private FrameEvaluation? activeFrameEvaluation;
    private TradeMarkerInspectionRecordSet? activeTradeMarkerInspectionRecords;
    private readonly Queue<HeatmapFrame> deferredHeatmapUploads = new Queue<HeatmapFrame>();
    private NativeInterop.T3dxLineVertex[] bboLineVertices = new NativeInterop.T3dxLineVertex[1024];
    private PanelBar[] panelBars = new PanelBar[1024];
    private int panelBarCount;
    /// <summary>
    /// Left edge of each docked column, indexed by panel kind; NaN while that column is absent.
    /// </summary>
    private readonly float[] panelColumnLeft = new float[5];
    private int[] priceTicks = new int[256];
    private long[] timeTicks = new long[256];
    private int priceTickCount, timeTickCount;

    /// <summary>
    /// True only between a successful Attach and Dispose.
    /// </summary>
    public bool IsReady => handle != 0;

    public bool HasDeferredHeatmapUploads => deferredHeatmapUploads.Count > 0;

    public int DeferredHeatmapUploadCount => deferredHeatmapUploads.Count;

    /// <summary>
    /// The upper four bits of an encoded end column carry flags; the column is the rest.
    /// </summary>
    private static uint BboHeatmapBlockDecodedColumn1(uint encoded) => encoded & 0x0FFFFFFFu;

    /// <summary>
    /// Checks the native structs against the managed layouts, then creates the renderer on the
    /// window. A failure throws with the renderer's own message.
    /// </summary>
    public void Attach(IntPtr windowHandle, int width, int height, double dpiScale)
    {
        // Creation is serialized with every other session through the shared lock.
        lock (LoadSync)
        {
            NativeInterop.ValidateAbi();
            // Turns the scale factor into dots per inch: a scale of 1.25 gives 120.
            int dpi = (int)Math.Round(96.0 * dpiScale);
            var options = new NativeInterop.T3dxInitOptions
            {
                width = width,
                height = height,
                dpiX = dpi,
                dpiY = dpi,
                enableD2D = 1,
            };
            // Either a nonzero result or a zero handle counts as failure; the error text is read
            // for whatever handle came back.
            if (NativeInterop.T3dxCreateRenderer(windowHandle, ref options, out nint created) != 0 || created == 0)
            {
                throw new InvalidOperationException("The native renderer could not be created: " + NativeInterop.LastError(created));
            }
            // Set only after success, so a failed Attach leaves the session not ready and Draw
            // does nothing.
            handle = created;
        }
    }

    /// <summary>
    /// Passes the new size to the renderer, doing nothing before Attach has succeeded.
    /// </summary>
    public void Resize(int width, int height, double dpiScale)
    {
        if (handle != 0)
        {
            Check(NativeInterop.T3dxResize(handle, width, height), "resize");
        }
    }

    /// <summary>
    /// Clears outside a frame's own clear, only while a renderer exists.
    /// </summary>
    public void Clear(uint rgba)
    {
        if (handle != 0)
        {
            Check(NativeInterop.T3dxClear(handle, rgba), "clear");
        }
    }

    /// <summary>
    /// Draws one frame between BeginFrame and EndFrame, after applying a changed anti-aliasing
    /// mode: the flat chart, or with ProjectedSceneEnabled the projected scene, then the axis and
    /// panel labels. Each overlay is drawn only while its setting is on. The frame's evaluation
    /// and inspection records are what the marker hit targets are recorded against.
    /// </summary>
    public void Draw(NativeChartRenderFrame frame)
    {
        // Returning before BeginFrame means a skipped frame never leaves a frame open.
        if (handle == 0 || frame == null)
        {
            return;
        }
        // Stored for the marker helpers; the hit index is cleared so targets from the last frame
        // do not answer hits on this one.
        activeFrameEvaluation = frame.Evaluation;
        activeTradeMarkerInspectionRecords = frame.TradeMarkerInspectionRecords;
        tradeMarkerHitIndex.Clear();
        // A frame without settings is drawn with default settings.
        var settings = frame.Settings ?? new OverlaySettings();
        var projection = frame.Projection;
        Check(NativeInterop.T3dxBeginFrame(handle), "begin frame");
        // Sent only when the mode changed since the last frame.
        if (settings.AntiAliasingModeIndex != lastAntiAliasingMode)
        {
            Check(NativeInterop.T3dxSetAntiAliasingMode(handle, settings.AntiAliasingModeIndex), "anti-aliasing");
            lastAntiAliasingMode = settings.AntiAliasingModeIndex;
        }
        // The background is cleared even without a valid projection, so such a frame shows only
        // the background.
        Check(NativeInterop.T3dxClear(handle, BackgroundRgba), "clear");
        if (projection != null && projection.IsValid)
        {
            // Panel bars and axis ticks are built first, because both chart modes and the labels
            // read them.
            AddDockedColumns(frame, settings, projection);
            FindAxisTicks(projection);
            if (settings.ProjectedSceneEnabled)
            {
                DrawProjectedScene(frame, settings, projection);
            }
            else
            {
                DrawFlatChart(frame, settings, projection);
            }
            // Labels come after the chart so they are drawn on top of it.
            DrawAxisLabels(settings, projection);
            DrawPanelLabels(frame, settings, projection);
        }
        Check(NativeInterop.T3dxEndFrame(handle, 1), "end frame");
    }

    /// <summary>
    /// Draws the chart in 2D layers from back to front: heatmap tiles and row gaps, grid, BBO lines
    /// and steps, trade bubbles, frame, then panel bars.
    /// </summary>
    private void DrawFlatChart(NativeChartRenderFrame frame, OverlaySettings settings, ViewportProjection projection)
    {
        if (settings.HeatmapOverlayEnabled && frame.Heatmaps != null)
        {
            int count = 0;
            foreach (var heatmap in frame.Heatmaps)
            {
                if (heatmap == null || !heatmap.HasData)
                {
                    continue;
                }
                // Uploaded first, so the tile exists in the renderer before its command is drawn.
                UploadHeatmap(heatmap, projection);
                if (count == heatCommands.Length)
                {
                    Array.Resize(ref heatCommands, count * 2);
                }
                // Edges sit half a tick outside the outer ticks, so each tick row is centred on
                // its price; FirstTick 100 and LastTickEx 110 span prices 99.5 to 109.5.
                float top = projection.PriceToY(heatmap.LastTickEx - 0.5), bottom = projection.PriceToY(heatmap.FirstTick - 0.5);
                float left = projection.TimeToX(heatmap.StartMs), right = projection.TimeToX(heatmap.EndMs);
                // The whole tile is drawn at full opacity into its time and price box.
                heatCommands[count++] = new NativeInterop.T3dxHeatmapTileRegionCommand
                {
                    minuteKey = heatmap.TileKey,
                    sourceRightU = 1f,
                    sourceBottomV = 1f,
                    x = left,
                    y = top,
                    width = right - left,
                    height = bottom - top,
                    opacity = 1f,
                };
            }
            if (count > 0)
            {
                Check(NativeInterop.T3dxDrawHeatmapTileRegionsBatch(handle, heatCommands, count), "heatmap draw");
                // Row gaps follow the heatmap at once, so they cut through it while grid, BBO and
                // bubbles stay drawn over them.
                DrawRowGaps(settings, projection);
            }
        }
        // The grid is drawn whether or not the heatmap is on.
        DrawChartGrid(settings, projection);

        if (settings.BboOverlayEnabled && frame.Bbo != null)
        {
            if (settings.BboLinesVisible)
            {
                DrawBboLine(frame.Bbo.Quotes, projection, true, settings.BboBidThicknessDip, settings.BboBidColorRgba);
                DrawBboLine(frame.Bbo.Quotes, projection, false, settings.BboAskThicknessDip, settings.BboAskColorRgba);
            }
            // Steps are drawn even with lines hidden, because the square markers can still be
            // shown.
            DrawBboSteps(frame.Bbo.Quotes, settings, projection);
        }

        if (settings.TradeBubbleOverlayEnabled && frame.Trades != null && frame.Trades.Markers.Length > 0)
        {
            var markers = frame.Trades.Markers;
            if (sealedTradeBubbles.Length < markers.Length)
            {
                Array.Resize(ref sealedTradeBubbles, markers.Length);
            }
            // One reference for the whole frame, so bubble sizes can be compared with each other.
            float reference = BubbleNormalizationVolume(settings, frame.Trades);
            uint buy = settings.TradeBubbleBuyColorRgba, sell = settings.TradeBubbleSellColorRgba;
            for (int i = 0; i < markers.Length; i++)
            {
                var marker = markers[i];
                // Kind 1 takes the buy colour, 2 the sell colour, and any other kind their blend;
                // the pie's primary fraction is the buy share, 30 of 40 giving 0.75, and 0 when
                // the volume is zero.
                sealedTradeBubbles[i] = new NativeInterop.T3dxTradeBubbleInstance
                {
                    x = projection.TimeToX(marker.TimeMs),
                    y = projection.PriceToY(marker.PriceTicks),
                    radius = MarkerRadius(settings, marker.Volume, reference),
                    fillRgba = marker.Kind == 1 ? buy : marker.Kind == 2 ? sell : BlendRgba(buy, sell),
                    buyFillRgba = buy,
                    sellFillRgba = sell,
                    outlineRgba = settings.TradeBubbleOutlineColorRgba,
                    outlineThicknessDip = settings.TradeBubbleOutlineThicknessDip,
                    piePrimaryFraction = marker.Volume > 0 ? (float)marker.BuyVolume / marker.Volume : 0f,
                };
                // Every drawn bubble gets an inspection record, but the flat chart adds no hit
                // targets.
                AddTradeMarkerInspectionRecord(marker, "live");
            }
            Check(NativeInterop.T3dxDrawTradeBubbles(handle, sealedTradeBubbles, markers.Length), "trade bubbles");
        }
        // The frame is drawn after the bubbles, so it sits over any bubble crossing the chart
        // edge.
        DrawChartFrame(settings, projection);

        // One batch of rects a column.
        int start = 0;
        // Bars of one column are consecutive because AddDockedColumns adds them column by column;
        // a column with more bars than rects holds is sent in several batches.
        while (start < panelBarCount)
        {
            int count = 0;
            int panelKind = panelBars[start].PanelKind;
            while (start + count < panelBarCount && panelBars[start + count].PanelKind == panelKind && count < rects.Length)
            {
                PanelBar bar = panelBars[start + count];
                rects[count++] = new NativeInterop.T3dxRect
                {
                    x = bar.X0,
                    y = bar.Y - bar.Thickness * 0.5f,
                    width = bar.X1 - bar.X0,
                    height = bar.Thickness,
                    rgba = bar.Rgba,
                };
            }
            Check(NativeInterop.T3dxDrawRects(handle, rects, count), "panel bars");
            start += count;
        }
    }

    /// <summary>
    /// The projected scene: heatmap cells extruded by depth (equal neighbouring cells of a row as
    /// one block), BBO segments, trade markers in the TradeMarkerModeIndex shape with their hit
    /// targets, and the panel bars, all seen through the camera settings.
    /// </summary>
    private void DrawProjectedScene(NativeChartRenderFrame frame, OverlaySettings settings, ViewportProjection projection)
    {
        // Built once and passed by reference to every projected draw of the frame.
        var scene = SceneDescription(settings, projection);
        if (settings.HeatmapOverlayEnabled && frame.Heatmaps != null)
        {
            int count = 0;
            // Each row loses half the gap at the top and half at the bottom, so neighbouring
            // blocks stand a full gap apart.
            float gap = settings.TickRowGapsEnabled ? settings.TickRowGapDip : 0f;
            foreach (var heatmap in frame.Heatmaps)
            {
                if (heatmap == null || !heatmap.HasData)
                {
                    continue;
                }
                for (int row = 0; row < heatmap.Height; row++)
                {
                    // Row 0 starts at FirstTick. With FirstTick 100 and two ticks a bucket, row 1
                    // starts at 102, its top edge sits at 103.5 and its bottom edge at 101.5.
                    int rowStartTick = heatmap.FirstTick + row * heatmap.PriceBucketTicks;
                    float y0 = projection.PriceToY(rowStartTick + heatmap.PriceBucketTicks - 0.5) + gap * 0.5f, y1 = projection.PriceToY(rowStartTick - 0.5) - gap * 0.5f;
                    for (int column = 0; column < heatmap.Width;)
                    {
                        // Run-length pass: end moves right while the value repeats, so each run of
                        // equal cells becomes one block. Values 0, 5, 5, 3 give a depth-5 block
                        // over columns 1 to 3 and a depth-3 block over column 3 to 4.
                        ushort value = heatmap.Values[row * heatmap.Width + column];
                        int end = column + 1;
                        while (end < heatmap.Width && heatmap.Values[row * heatmap.Width + end] == value)
                            end++;
                        // Zero-depth runs add no block, but column still jumps to end below.
                        if (value > 0)
                        {
                            if (count == heatmapExtrusionInstances.Length)
                            {
                                Array.Resize(ref heatmapExtrusionInstances, count * 2);
                            }
                            heatmapExtrusionInstances[count++] = new NativeInterop.T3dxHeatmapExtrusionInstance
                            {
                                x0 = projection.TimeToX(heatmap.StartMs + (long)column * heatmap.SliceMs),
                                x1 = projection.TimeToX(heatmap.StartMs + (long)end * heatmap.SliceMs),
                                y0 = y0,
                                y1 = y1,
                                rawDepth = value,
                                tileKey = (uint)heatmap.TileKey,
                                rowIndex = (uint)row,
                                sourceColumn0 = (uint)column,
                                sourceColumn1Exclusive = (uint)end,
                            };
                        }
                        column = end;
                    }
                }
            }
            if (count > 0)
            {
                // The style is built only when there is at least one block to draw.
                var style = ExtrusionStyle(settings, projection);
                Check(NativeInterop.T3dxDrawHeatmapExtrusionInstances(handle, ref scene, ref style, heatmapExtrusionInstances, count), "heatmap extrusion");
            }
        }

        // The projected scene draws BBO only as level segments; it has no step connectors or step
        // markers.
        if (settings.BboOverlayEnabled && settings.BboLinesVisible && frame.Bbo != null && frame.Bbo.Quotes.Length > 0)
        {
            // Bid segments come first and the count runs on, so ask segments follow them in the
            // same array and one draw covers both.
            int count = AddBboSegments(frame.Bbo.Quotes, projection, true, settings.BboBidThicknessDip, settings.BboBidColorRgba, 0);
            count = AddBboSegments(frame.Bbo.Quotes, projection, false, settings.BboAskThicknessDip, settings.BboAskColorRgba, count);
            Check(NativeInterop.T3dxDrawProjectedBboInstances(handle, ref scene, projectedBboInstances, count), "projected BBO");
        }

        // Mode index 0 draws no projected markers at all.
        if (settings.TradeBubbleOverlayEnabled && settings.TradeMarkerModeIndex != 0 && frame.Trades != null && frame.Trades.Markers.Length > 0)
        {
            DrawProjectedTradeMarkers(frame.Trades, settings, projection, ref scene);
        }

        if (panelBarCount > 0)
        {
            // Grown to exactly the bar count when short.
            if (panelBarInstances.Length < panelBarCount)
            {
                Array.Resize(ref panelBarInstances, panelBarCount);
            }
            for (int i = 0; i < panelBarCount; i++)
            {
                PanelBar bar = panelBars[i];
                // Each bar spans its thickness centred on its row, and that thickness is also the
                // bar's height in the scene.
                panelBarInstances[i] = new NativeInterop.T3dxPanelBarInstance
                {
                    x0 = bar.X0,
                    x1 = bar.X1,
                    y0 = bar.Y - bar.Thickness * 0.5f,
                    y1 = bar.Y + bar.Thickness * 0.5f,
                    heightDip = bar.Thickness,
                    rgba = bar.Rgba,
                    panelId = (uint)bar.PanelKind,
                    priceTicks = bar.PriceTicks,
                };
            }
            Check(NativeInterop.T3dxDrawPanelBarInstances(handle, ref scene, panelBarInstances, panelBarCount), "projected panel bars");
        }
    }

    /// <summary>
    /// The 3D trade markers: one model per marker, merged under the Consolidate collision mode,
    /// sized against the normalization reference, then drawn as instances of the
    /// TradeMarkerModeIndex shape with their hit targets. Selected-only robots and rockets draw
    /// only selected markers.
    /// </summary>
    private void DrawProjectedTradeMarkers(TradeBubbleFrame trades, OverlaySettings settings, ViewportProjection projection, ref NativeInterop.T3dxProjectedSceneDesc scene)
    {
        // Markers are modelled, optionally merged, then sized and drawn; the models' sizes are
        // known only after the merge, because merging changes volumes.
        TradeMarkerMeta[] markers = trades.Markers;
        int shape = settings.TradeMarkerModeIndex;
        EnsureTradeMarkerModels(markers.Length);
        for (int i = 0; i < markers.Length; i++)
        {
            // Models carry place and colours but no size yet.
            tradeMarkerModels[i] = TradeMarkerModelFor(markers[i], settings, projection);
        }
        int count = markers.Length;
        // Collision mode 1 merges nearby markers, and count shrinks to the number of groups;
        // models past it are stale.
        if (settings.TradeMarkerCollisionModeIndex == 1)
        {
            count = ConsolidateTradeMarkers(count, settings.TradeMarkerCollisionRadiusPx, settings);
        }

        // Volumes are taken after merging, so the visible percentile reflects merged markers.
        frameTradeMarkerNormalizationVolumes.Clear();
        int maxVolume = 0;
        for (int i = 0; i < count; i++)
        {
            frameTradeMarkerNormalizationVolumes.Add(tradeMarkerModels[i].Volume);
            maxVolume = Math.Max(maxVolume, tradeMarkerModels[i].Volume);
        }
        float reference = TradeMarkerNormalizationReference(settings, frameTradeMarkerNormalizationVolumes, trades);
        TradeMarkerProportions(settings, shape, out float proportionX, out float proportionY, out float proportionZ);
        bool selectedOnly = shape == 2 && settings.TradeRobotSelectedOnly || shape == 3 && settings.TradeRocketSelectedOnly;
        if (projectedTradeInstances.Length < count)
        {
            Array.Resize(ref projectedTradeInstances, count);
        }
        int drawn = 0;
        for (int i = 0; i < count; i++)
        {
            ref TradeMarkerModel model = ref tradeMarkerModels[i];
            // With no reference, as in Raw mode or an empty list, the radius is measured against
            // the frame's largest merged volume. Reference 0, largest 200 and volume 50 give a
            // square-root share of 0.5.
            float radius = MarkerRadius(settings, model.Volume, reference > 0f ? reference : maxVolume);
            model.RadiusX = radius * proportionX;
            model.RadiusY = radius * proportionY;
            // Height uses the reference as it is, so Raw mode grows height per contract while the
            // radius still scales to the frame.
            model.Height = TradeMarkerHeight(settings, model.Volume, reference) * proportionZ;
            // Unselected markers are sized but get neither an instance nor a hit target when only
            // selected robots or rockets are drawn.
            if (selectedOnly && (model.Flags & TradeMarkerFlagSelected) == 0)
            {
                continue;
            }
            // drawn only counts kept markers, so the instance array stays packed.
            projectedTradeInstances[drawn++] = TradeInstance(model, settings, shape);
            // The hit geometry starts at the model's base Z.
            AddTradeMarkerHitTarget(model, model.BaseZ);
        }
        // The draw is sent even when no marker was kept.
        Check(NativeInterop.T3dxDrawProjectedTradeInstances(handle, ref scene, projectedTradeInstances, drawn), "projected trades");
    }

    /// <summary>
    /// Consolidate: markers whose centres lie within radius of each other, directly or through
    /// others, become one marker in the place of their largest, holding all their volumes, prints,
    /// time span, largest trade and book weights. Returns how many markers tradeMarkerModels holds
    /// after it.
    /// </summary>
    private int ConsolidateTradeMarkers(int count, float radius, OverlaySettings settings)
    {
        // Every marker starts as its own root, with rank 0 and no group slot.
        EnsureTradeMarkerCollisionCapacity(count);
        ClearTradeMarkerCollisionCells();
        // Each marker checks the 3 by 3 cells around its own against markers already placed, then
        // joins its own cell. Cells are at least radius wide, so any pair within radius lies in
        // neighbouring cells and is tested exactly once.
        for (int i = 0; i < count; i++)
        {
            tradeMarkerCollisionParent[i] = i;
            tradeMarkerCollisionRank[i] = 0;
            tradeMarkerCollisionGroupIndex[i] = -1;
            int cellX = CollisionCell(tradeMarkerModels[i].X, radius), cellY = CollisionCell(tradeMarkerModels[i].Y, radius);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (!tradeMarkerCollisionCells.TryGetValue(CollisionKey(cellX + dx, cellY + dy), out List<int>? cell))
                    {
                        continue;
                    }
                    foreach (int other in cell)
                    {
                        float x = tradeMarkerModels[i].X - tradeMarkerModels[other].X, y = tradeMarkerModels[i].Y - tradeMarkerModels[other].Y;
                        // Compares squared distances, so no square root is taken; a pair exactly
                        // radius apart merges.
                        if (x * x + y * y <= radius * radius)
                        {
                            // Merging is transitive: A near B and B near C put A and C in one
                            // group even when they are far apart. Markers A (volume 10) at 0,0, B
                            // (30) at 5,0 and C (7) at 100,0 with radius 8 give the groups A with
                            // B, and C alone.
                            UnionTradeMarkerGroups(i, other);
                        }
                    }
                }
            }
            long key = CollisionKey(cellX, cellY);
            if (!tradeMarkerCollisionCells.TryGetValue(key, out List<int>? own))
            {
                own = new List<int>(4);
                tradeMarkerCollisionCells[key] = own;
            }
            own.Add(i);
        }

        // Groups are numbered by their first member's index, so group g's first member has index g
        // or higher.
        int groups = 0;
        for (int i = 0; i < count; i++)
        {
            int root = FindTradeMarkerGroup(i);
            if (tradeMarkerCollisionGroupIndex[root] < 0)
            {
                tradeMarkerCollisionGroupIndex[root] = groups;
                // StartTimeMs starts at the largest value so the first member's start replaces it;
                // DominantVolume -1 makes the first member dominant even at volume 0.
                tradeMarkerMergeGroups[groups++] = new TradeMarkerMergeGroup { StartTimeMs = long.MaxValue, DominantVolume = -1 };
            }
            int g = tradeMarkerCollisionGroupIndex[root];
            ref TradeMarkerModel model = ref tradeMarkerModels[i];
            ref TradeMarkerMergeGroup group = ref tradeMarkerMergeGroups[g];
            group.Count++;
            group.TotalVolume += model.Volume;
            group.BuyVolume += model.BuyVolume;
            group.SellVolume += model.SellVolume;
            group.NeutralVolume += model.NeutralVolume;
            group.PrintCount += model.PrintCount;
            // Members already merged count their own groups; others count as one.
            group.ConsolidatedGroupCount += Math.Max(1, model.ConsolidatedGroupCount);
            group.StartTimeMs = Math.Min(group.StartTimeMs, model.StartTimeMs);
            group.EndTimeMs = Math.Max(group.EndTimeMs, model.EndTimeMs);
            AddBookImbalance(ref group.BookImbalance, model.BookImbalance);
            // Strictly greater, so of equal largest trades the earliest member's is kept.
            if (model.LargestTradeVolume > group.LargestTradeVolume)
            {
                group.LargestTradeVolume = model.LargestTradeVolume;
                group.LargestTradeSide = model.LargestTradeSide;
                group.LargestTradeTimeMs = model.LargestTradeTimeMs;
                group.LargestTradePriceTicks = model.LargestTradePriceTicks;
            }
            // The highest-volume member, the first of any ties, lends the merged marker its place,
            // colours, flags and remaining fields.
            if (model.Volume > group.DominantVolume)
            {
                group.DominantVolume = model.Volume;
                tradeMarkerConsolidatedModels[g] = model;
            }
        }

        // The accumulation pass is over and the dominant models are copies, so writing merged
        // models over the front of tradeMarkerModels loses nothing still needed. In the A, B, C
        // example, slot 0 becomes B's place with volume 40 and slot 1 stays C, and 2 is returned.
        for (int g = 0; g < groups; g++)
        {
            ref TradeMarkerMergeGroup group = ref tradeMarkerMergeGroups[g];
            TradeMarkerModel model = tradeMarkerConsolidatedModels[g];
            model.Volume = group.TotalVolume;
            model.BuyVolume = group.BuyVolume;
            model.SellVolume = group.SellVolume;
            model.NeutralVolume = group.NeutralVolume;
            model.PrintCount = group.PrintCount;
            model.ConsolidatedGroupCount = group.ConsolidatedGroupCount;
            model.StartTimeMs = group.StartTimeMs;
            model.EndTimeMs = group.EndTimeMs;
            model.LargestTradeVolume = group.LargestTradeVolume;
            model.LargestTradeSide = group.LargestTradeSide;
            model.LargestTradeTimeMs = group.LargestTradeTimeMs;
            model.LargestTradePriceTicks = group.LargestTradePriceTicks;
            model.BookImbalance = group.BookImbalance;
            // Kind and colours are worked out again from the summed buy and sell, since the
            // dominant member's own side may not match the group's.
            model.Kind = TradeKind(group.BuyVolume, group.SellVolume);
            model.Fill = TradeMarkerFill(settings, model.Kind, model.BuyFill, model.SellFill);
            model.Side = model.Fill;
            model.Top = TradeMarkerTop(settings, model.Kind, model.Fill);
            // Book percents are worked out from the summed weights.
            SetBookPercents(ref model);
            tradeMarkerModels[g] = model;
        }
        return groups;
    }

    /// <summary>
    /// The volume a 3D marker's height is measured against: 0 Raw has none (the height grows by
    /// TradeMarkerHeightDipPerContract), 1 Visible auto takes the normalization percentile of the
    /// markers drawn, 2 Session auto that of the session's trades, 3 Fixed max
    /// TradeMarkerFixedMaxContracts.
    /// </summary>
    internal static float TradeMarkerNormalizationReference(OverlaySettings settings, List<int> visibleVolumes, TradeBubbleFrame trades)
    {
        switch (settings.TradeMarkerNormalizationModeIndex)
        {
            case 1:
                // No visible volumes gives 0, so the caller falls back to the frame's largest
                // volume for the radius.
                if (visibleVolumes.Count == 0)
                {
                    return 0f;
                }
                // Sorts the caller's list in place.
                visibleVolumes.Sort();
                // Nearest-rank percentile, with the rank clamped into the list: ten volumes at the
                // 90th percentile give rank 9, the ninth smallest; a percentile of 0 gives rank 0,
                // clamped to the smallest.
                int rank = (int)Math.Ceiling(visibleVolumes.Count * LiveFrameBuilder.TradeMarkerNormalizationPercentile(settings) / 100);
                return visibleVolumes[Math.Clamp(rank - 1, 0, visibleVolumes.Count - 1)];
            case 2:
                return trades.SessionPercentileVolume;
            case 3:
                return settings.TradeMarkerFixedMaxContracts;
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Without a reference (Raw) the height is TradeMarkerMinHeightDip plus
    /// TradeMarkerHeightDipPerContract a contract; with one it spans TradeMarkerMinHeightDip to
    /// TradeMarkerMaxHeightDip over the volume's share of it, capped at 1, through the curve
    /// (linear, square root or log).
    /// </summary>
    private static float TradeMarkerHeight(OverlaySettings settings, int volume, float reference)
    {
        // The maximum is raised to the minimum when set lower, so the range never inverts.
        float min = settings.TradeMarkerMinHeightDip, max = Math.Max(min, settings.TradeMarkerMaxHeightDip);
        if (reference <= 0f)
        {
            // Minimum 4, 0.5 a contract, maximum 40 and volume 20 give 14.
            return Math.Clamp(min + volume * settings.TradeMarkerHeightDipPerContract, min, max);
        }
        // Share is volume over reference, clamped to 0 to 1, so volumes above the reference give
        // full height.
        double share = Math.Clamp(volume / (double)reference, 0.0, 1.0);
        // Curve 1 takes the square root; curve 2 takes log10(1 + 9 × share), which maps 0 to 0 and
        // 1 to 1 and raises small shares most. A share of 0.25 gives 0.5 and about 0.51.
        share = settings.TradeMarkerNormalizationCurveIndex switch { 1 => Math.Sqrt(share), 2 => Math.Log(1 + 9 * share, 10), _ => share };
        // Spreads the curved share linearly between the minimum and maximum height.
        return min + (max - min) * (float)share;
    }

    /// <summary>
    /// The X, Y and Z proportions of the shape: cones, robots (whose Z is TradeRobotProportionZ),
    /// rockets, number badges.
    /// </summary>
    private static void TradeMarkerProportions(OverlaySettings settings, int shape, out float x, out float y, out float z)
    {
        // Any shape index other than 2, 3 and 4 takes the cone proportions.
        switch (shape)
        {
            case 2:
                x = settings.TradeRobotProportionX;
                y = settings.TradeRobotProportionY;
                z = settings.TradeRobotProportionZ;
                break;
            case 3:
                x = settings.TradeRocketProportionX;
                y = settings.TradeRocketProportionY;
                z = settings.TradeRocketProportionZ;
                break;
            case 4:
                x = settings.TradeNumberBadgeProportionX;
                y = settings.TradeNumberBadgeProportionY;
                z = settings.TradeNumberBadgeProportionZ;
                break;
            default:
                x = settings.TradeConeProportionX;
                y = settings.TradeConeProportionY;
                z = settings.TradeConeProportionZ;
                break;
        }
    }

    /// <summary>
    /// A sized marker's instance with its shape's settings: cones with their mesh segments, top
    /// disk and silhouette; cones, robots and rockets with their contour and silhouette strengths;
    /// rockets with their thrust and their sonic rings and how many at most; number badges with
    /// their text, backing, frame and, past TradeNumberBadgeCornerThreshold of book imbalance,
    /// their corners.
    /// </summary>
    private static NativeInterop.T3dxProjectedTradeInstance TradeInstance(in TradeMarkerModel model, OverlaySettings settings, int shape)
    {
        // Fields shared by every shape; mesh segments are floored at 3.
        var instance = new NativeInterop.T3dxProjectedTradeInstance
        {
            x = model.X,
            y = model.Y,
            originZ = model.OriginZ,
            baseZ = model.BaseZ,
            radiusX = model.RadiusX,
            radiusY = model.RadiusY,
            height = model.Height,
            fillRgba = model.Fill,
            sideRgba = model.Side,
            topRgba = model.Top,
            outlineRgba = model.Outline,
            buyRgba = model.BuyFill,
            sellRgba = model.SellFill,
            shape = (uint)shape,
            flags = model.Flags,
            segments = (uint)Math.Max(3, settings.TradeConeSegments),
            outlineWidth = settings.TradeBubbleOutlineThicknessDip,
        };
        switch (shape)
        {
            case 1:
                // Top disk and silhouette each set their own flag; silhouette opacity is 0
                // whenever the silhouette is off, whatever its strength setting.
                instance.flags |= (settings.TradeConeTopDiskEnabled ? TradeMarkerFlagTopDisk : 0u) | (settings.TradeConeSilhouetteEnabled ? TradeMarkerFlagSilhouette : 0u);
                instance.contourOpacity = settings.TradeConeContrastOutlineStrength;
                instance.silhouetteOpacity = settings.TradeConeSilhouetteEnabled ? settings.TradeConeSilhouetteOutlineStrength : 0f;
                instance.silhouetteExpansion = settings.TradeConeSilhouetteWidthDip;
                break;
            case 2:
                instance.contourOpacity = settings.TradeRobotContrastOutlineStrength;
                instance.silhouetteOpacity = settings.TradeRobotSilhouetteOutlineStrength;
                break;
            case 3:
                // Thrust and sonic rings are switched on by separate flag bits.
                instance.flags |= (settings.TradeRocketThrustEnabled ? TradeMarkerFlagThrust : 0u) | (settings.TradeRocketSonicRingsEnabled ? TradeMarkerFlagSonicRings : 0u);
                // The most sonic rings a rocket shows, in bits 8 to 11.
                instance.flags |= (uint)Math.Clamp(settings.TradeRocketMaxSonicRings, 1, 6) << 8;
                instance.contourOpacity = settings.TradeRocketContrastOutlineStrength;
                instance.silhouetteOpacity = settings.TradeRocketSilhouetteOutlineStrength;
                break;
            case 4:
                // Number badges carry up to two text lines packed as glyph words.
                var format = (TradeNumberBadgeValueFormat)settings.TradeNumberBadgeValueFormatIndex;
                string first, second = string.Empty;
                // Total shows the volume and Delta shows buy less sell with its sign; any other
                // mode shows sell on the first line and buy on the second.
                switch ((TradeNumberBadgeDisplayMode)settings.TradeNumberBadgeDisplayModeIndex)
                {
                    case TradeNumberBadgeDisplayMode.Total:
                        first = TradeNumberBadgeLine(model.Volume, format, false);
                        break;
                    case TradeNumberBadgeDisplayMode.Delta:
                        first = TradeNumberBadgeLine(model.BuyVolume - model.SellVolume, format, true);
                        break;
                    default:
                        first = TradeNumberBadgeLine(model.SellVolume, format, false);
                        second = TradeNumberBadgeLine(model.BuyVolume, format, false);
                        break;
                }
                // Auto LOD leaves the text off badges too narrow to read.
                if ((TradeNumberBadgeLodMode)settings.TradeNumberBadgeLodModeIndex == TradeNumberBadgeLodMode.Off || model.RadiusX * 2f >= BadgeLodMinWidthPx)
                {
                    // Reached under Off, or when the badge is wide enough: RadiusX 7 gives 14 and
                    // is skipped under Auto, while RadiusX 8 gives 16 and is packed.
                    PackBadgeGlyphs(first, out instance.badgeGlyph0Lo, out instance.badgeGlyph0Hi);
                    PackBadgeGlyphs(second, out instance.badgeGlyph1Lo, out instance.badgeGlyph1Hi);
                }
                instance.badgeOpacity = settings.TradeNumberBadgeBadgeOpacity;
                instance.textScale = settings.TradeNumberBadgeTextScale;
                instance.frameThickness = settings.TradeNumberBadgeFrameThickness;
                // The corner test uses the gap between the bid and ask shares as a fraction of 1:
                // bid 70 and ask 30 give 0.4, which passes a threshold of 0.3.
                if (model.BookDepthAvailable && Math.Abs(model.BidPercent - model.AskPercent) / 100f >= settings.TradeNumberBadgeCornerThreshold)
                {
                    instance.flags |= TradeMarkerFlagCorners;
                    instance.cornerOpacity = 1f;
                }
                break;
        }
        return instance;
    }

    /// <summary>
    /// A badge line's text: the value in full (Raw) or, from a thousand on, in thousands as K and
    /// millions as M to one decimal (Compact); signed values show a plus when above zero.
    /// </summary>
    internal static string TradeNumberBadgeLine(long value, TradeNumberBadgeValueFormat format, bool signed)
    {
        // Only a positive signed value gains a plus; negative values keep their own minus from
        // formatting.
        string sign = signed && value > 0 ? "+" : string.Empty;
        long magnitude = Math.Abs(value);
        // Compact applies from a magnitude of 1000: 1500 gives 1.5K, 2,340,000 gives 2.3M, signed
        // 1200 gives +1.2K and -1200 gives -1.2K, while 999 stays 999.
        if (format == TradeNumberBadgeValueFormat.Compact && magnitude >= 1000)
        {
            return sign + (magnitude >= 1_000_000 ? (value / 1e6).ToString("0.#", CultureInfo.InvariantCulture) + "M" : (value / 1e3).ToString("0.#", CultureInfo.InvariantCulture) + "K");
        }
        return sign + value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A badge line as the renderer takes it: up to eight ASCII characters, four a word, the first
    /// in the lowest byte.
    /// </summary>
    private static void PackBadgeGlyphs(string text, out uint lo, out uint hi)
    {
        lo = 0;
        hi = 0;
        // Characters past the eighth are dropped.
        for (int i = 0; i < Math.Min(8, text.Length); i++)
        {
            // Each character is masked to seven bits and shifted into byte i mod 4 of its word, so
            // 12K packs 1 in the lowest byte of lo, 2 in the next and K in the third.
            uint glyph = (uint)(text[i] & 0x7F) << (i % 4 * 8);
            if (i < 4)
            {
                lo |= glyph;
            }
            else
            {
                hi |= glyph;
            }
        }
    }

    /// <summary>
    /// The prices and times the grid and the axis labels mark: the price rows a whole number of
    /// rows apart that stand at least 40 px apart, and times on the first round step at least
    /// 100 px wide.
    /// </summary>
    private void FindAxisTicks(ViewportProjection projection)
    {
        // Bucket is at least 1, so a zero bucket still steps through rows.
        int bucket = Math.Max(1, projection.PriceBucketTicks);
        // Rows to skip between price marks so marks stand at least 40 px apart; with rows of 16 px
        // this is ceil(2.5), or 3.
        int rowsPerMark = Math.Max(1, (int)Math.Ceiling(40f / ViewportProjection.RowHeightPx));
        priceTickCount = 0;
        // Runs one row past the visible rows, so a row at the edge can still be marked.
        for (int row = 0; row <= projection.VisibleRows; row++)
        {
            int price = projection.FirstVisibleTick + row * bucket;
            float y = projection.PriceToY(price);
            // The double modulo keeps the remainder non-negative for negative prices, so marks sit
            // on fixed multiples of rows and do not move while scrolling. With bucket 1 and three
            // rows a mark, -3 is marked and -4 is not. Prices outside the chart are skipped too.
            if ((price / bucket % rowsPerMark + rowsPerMark) % rowsPerMark != 0 || y < 0f || y > projection.ChartHeight)
            {
                continue;
            }
            if (priceTickCount == priceTicks.Length)
            {
                Array.Resize(ref priceTicks, priceTickCount * 2);
            }
            priceTicks[priceTickCount++] = price;
        }
        // Falls back to the widest step when even it is narrower than 100 px.
        long step = TimeTickStepsMs[TimeTickStepsMs.Length - 1];
        for (int i = 0; i < TimeTickStepsMs.Length; i++)
        {
            // The step's width in pixels is step × ChartWidth / SpanMs, compared with 100 without
            // dividing. At 1000 px showing 60 s, 5 s is about 83 px and fails, while 10 s is about
            // 167 px and is chosen.
            if (TimeTickStepsMs[i] * projection.ChartWidth >= 100.0 * projection.SpanMs)
            {
                step = TimeTickStepsMs[i];
                break;
            }
        }
        timeTickCount = 0;
        // Rounds the left edge up to the next multiple of the step: left 12,345 with a 5,000 step
        // starts at 15,000.
        for (long time = (projection.LeftUnixMs + step - 1) / step * step; time <= projection.RightUnixMs; time += step)
        {
            if (timeTickCount == timeTicks.Length)
            {
                Array.Resize(ref timeTicks, timeTickCount * 2);
            }
            timeTicks[timeTickCount++] = time;
        }
    }

    /// <summary>
    /// Grid lines across the chart at the marked prices and times, at the grid's thickness and
    /// opacity.
    /// </summary>
    private void DrawChartGrid(OverlaySettings settings, ViewportProjection projection)
    {
        if (!settings.ShowGrid || settings.ChartGridOpacity <= 0f)
        {
            return;
        }
        // The grid colour's alpha is scaled by the grid opacity.
        uint rgba = WithOpacity(GridRgba, settings.ChartGridOpacity);
        float thickness = settings.ChartGridThicknessDip;
        int count = 0;
        // Price lines come first, then time lines, both stopping once rects is full.
        for (int i = 0; i < priceTickCount && count < rects.Length; i++)
        {
            rects[count++] = new NativeInterop.T3dxRect
            {
                x = 0f,
                y = projection.PriceToY(priceTicks[i]) - thickness * 0.5f,
                width = projection.ChartWidth,
                height = thickness,
                rgba = rgba,
            };
        }
        // Time lines run the full chart height, each centred on its time's X.
        for (int i = 0; i < timeTickCount && count < rects.Length; i++)
        {
            rects[count++] = new NativeInterop.T3dxRect
            {
                x = projection.TimeToX(timeTicks[i]) - thickness * 0.5f,
                y = 0f,
                width = thickness,
                height = projection.ChartHeight,
                rgba = rgba,
            };
        }
        if (count > 0)
        {
            Check(NativeInterop.T3dxDrawRects(handle, rects, count), "grid");
        }
    }

    /// <summary>
    /// The flat chart's frame.
    /// </summary>
    private void DrawChartFrame(OverlaySettings settings, ViewportProjection projection)
    {
        // Corners go clockwise from the top left, and the fifth vertex repeats the first.
        box[0] = new NativeInterop.T3dxLineVertex { x = 0f, y = 0f };
        box[1] = new NativeInterop.T3dxLineVertex { x = projection.ChartWidth, y = 0f };
        box[2] = new NativeInterop.T3dxLineVertex { x = projection.ChartWidth, y = projection.ChartHeight };
        box[3] = new NativeInterop.T3dxLineVertex { x = 0f, y = projection.ChartHeight };
        box[4] = box[0];
        Check(NativeInterop.T3dxDrawPolyline(handle, box, box.Length, settings.ChartFrameThicknessDip, FrameRgba), "frame");
    }

    /// <summary>
    /// The marked prices in the price gutter right of the chart and the marked times under it.
    /// </summary>
    private void DrawAxisLabels(OverlaySettings settings, ViewportProjection projection)
    {
        float size = settings.ChartAxisLabelFontSizeDip;
        if (settings.ShowPriceScale)
        {
            for (int i = 0; i < priceTickCount; i++)
            {
                // With a tick size, the label shows the price in units to at most five decimals,
                // so 4213 ticks at 0.25 show 1053.25; otherwise it shows the raw tick count.
                string price = projection.TickSize > 0 ? (priceTicks[i] * projection.TickSize).ToString("0.#####", CultureInfo.InvariantCulture) : priceTicks[i].ToString(CultureInfo.InvariantCulture);
                // Placed 4 px right of the chart and vertically centred on its grid line.
                Check(NativeInterop.T3dxDrawTextUtf16(handle, price, projection.ChartWidth + 4f, projection.PriceToY(priceTicks[i]) - size * 0.5f, size, PanelTextRgba), "price label");
            }
        }
        if (settings.ShowTimeScale)
        {
            for (int i = 0; i < timeTickCount; i++)
            {
                // Times show in local time as hours, minutes and seconds.
                string time = DateTimeOffset.FromUnixTimeMilliseconds(timeTicks[i]).ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                // Shifted left by twice the font size from the grid line and set 4 px under the
                // chart.
                Check(NativeInterop.T3dxDrawTextUtf16(handle, time, projection.TimeToX(timeTicks[i]) - size * 2f, projection.ChartHeight + 4f, size, PanelTextRgba), "time label");
            }
        }
    }

    /// <summary>
    /// The height of the time labels' strip under the chart.
    /// </summary>
    internal static float TimeAxisHeight(OverlaySettings settings) => settings.ChartAxisLabelFontSizeDip + 8f;

    /// <summary>
    /// Physical tick row gaps: a strip of TickRowGapDip in the background colour on each border
    /// between the heatmap's rows.
    /// </summary>
    private void DrawRowGaps(OverlaySettings settings, ViewportProjection projection)
    {
        if (!settings.TickRowGapsEnabled || settings.TickRowGapDip <= 0f)
        {
            return;
        }
        // One strip goes on every row boundary including both outer edges, stopping once rects is
        // full.
        int bucket = Math.Max(1, projection.PriceBucketTicks), count = 0;
        for (int row = 0; row <= projection.VisibleRows && count < rects.Length; row++)
        {
            // Boundaries sit half a tick below each row's first tick, matching the heatmap's
            // edges.
            float y = projection.PriceToY(projection.FirstVisibleTick + row * bucket - 0.5);
            rects[count++] = new NativeInterop.T3dxRect
            {
                x = 0f,
                y = y - settings.TickRowGapDip * 0.5f,
                width = projection.ChartWidth,
                height = settings.TickRowGapDip,
                rgba = BackgroundRgba,
            };
        }
        // Drawn even when count is zero.
        Check(NativeInterop.T3dxDrawRects(handle, rects, count), "row gaps");
    }

    /// <summary>
    /// Where a quote moves the bid or ask: the line's vertical step connector, at the connector's
    /// thickness and opacity, while the lines are shown, and a square marker on the new price
    /// while the markers are.
    /// </summary>
    private void DrawBboSteps(RawEventRecord[] quotes, OverlaySettings settings, ViewportProjection projection)
    {
        // Connectors need the lines on and a positive thickness and opacity.
        bool connectors = settings.BboLinesVisible && settings.BboVerticalStepConnectorThicknessDip > 0f && settings.BboVerticalStepConnectorOpacity > 0f;
        if (!connectors && !settings.BboMarkersVisible)
        {
            return;
        }
        int count = 0;
        // Starts at the second quote because each step compares a quote with the one before it;
        // stops while fewer than four rects are free, since one quote can add a connector and a
        // marker for each of bid and ask.
        for (int i = 1; i < quotes.Length && count + 4 <= rects.Length; i++)
        {
            // Steps before the chart's left edge are drawn at the edge.
            float x = Math.Max(0f, projection.TimeToX(quotes[i].UnixMs));
            count = AddBboStep(count, x, quotes[i - 1].BidTicks, quotes[i].BidTicks, settings.BboBidThicknessDip, settings.BboBidColorRgba, connectors, settings, projection);
            count = AddBboStep(count, x, quotes[i - 1].AskTicks, quotes[i].AskTicks, settings.BboAskThicknessDip, settings.BboAskColorRgba, connectors, settings, projection);
        }
        if (count > 0)
        {
            Check(NativeInterop.T3dxDrawRects(handle, rects, count), "BBO steps");
        }
    }

    private int AddBboStep(int count, float x, int fromTicks, int toTicks, float thickness, uint rgba, bool connectors, OverlaySettings settings, ViewportProjection projection)
    {
        // An unchanged price adds nothing.
        if (fromTicks == toTicks)
        {
            return count;
        }
        float y0 = projection.PriceToY(fromTicks), y1 = projection.PriceToY(toTicks);
        if (connectors)
        {
            float width = settings.BboVerticalStepConnectorThicknessDip;
            // Spans from the upper to the lower price, so rising and falling steps both get a
            // positive height.
            rects[count++] = new NativeInterop.T3dxRect
            {
                x = x - width * 0.5f,
                y = Math.Min(y0, y1),
                width = width,
                height = Math.Abs(y1 - y0),
                rgba = WithOpacity(rgba, settings.BboVerticalStepConnectorOpacity),
            };
        }
        if (settings.BboMarkersVisible)
        {
            // The square is three times the line thickness, centred on the new price: thickness 2
            // gives a 6 px square.
            float size = thickness * 3f;
            rects[count++] = new NativeInterop.T3dxRect
            {
                x = x - size * 0.5f,
                y = y1 - size * 0.5f,
                width = size,
                height = size,
                rgba = rgba,
            };
        }
        return count;
    }

    /// <summary>
    /// The docked columns right of the chart and its price gutter, left to right: DOM, Agg DOM,
    /// visible and session volume profile, each PanelWidthPx wide and drawn only when the frame carries its data. Their bars
    /// sit on the chart's price rows and grow rightwards from the column's left edge.
    /// </summary>
    private void AddDockedColumns(NativeChartRenderFrame frame, OverlaySettings settings, ViewportProjection projection)
    {
        // Bars are rebuilt every frame.
        panelBarCount = 0;
        // Columns start right of the price gutter when the price scale is shown, or right at the
        // chart's edge when it is not.
        float left = projection.ChartWidth + (settings.ShowPriceScale ? settings.PriceAxisWidthDip : 0f);
        // Absent columns are left NaN.
        Array.Fill(panelColumnLeft, float.NaN);
        if (frame.Histogram != null)
        {
            panelColumnLeft[ProjectedPanelKind.Dom] = left;
            AddDomBars(frame.Histogram, ProjectedPanelKind.Dom, left, settings, projection, settings.CurrentDomDepthNormalizationEnabled, settings.CurrentDomDepthNormalizationCeilingUnits,
                settings.HistogramColorModeIndex, settings.HistogramOpacity, settings.HistogramBidColorRgba, settings.HistogramAskColorRgba, settings.HistogramShowValueLabels);
            // The edge moves only past columns present, so missing columns leave no gaps.
            left += PanelWidthPx;
        }
        if (frame.AggregatedHistogram != null)
        {
            panelColumnLeft[ProjectedPanelKind.AggregatedDom] = left;
            AddDomBars(frame.AggregatedHistogram, ProjectedPanelKind.AggregatedDom, left, settings, projection, settings.AggregatedDomDepthNormalizationEnabled, settings.AggregatedDomDepthNormalizationCeilingUnits,
                settings.AggregatedHistogramColorModeIndex, settings.AggregatedHistogramOpacity, settings.AggregatedHistogramBidColorRgba, settings.AggregatedHistogramAskColorRgba, settings.AggregatedHistogramShowValueLabels);
            left += PanelWidthPx;
        }
        if (frame.VisibleVolumeProfile != null)
        {
            panelColumnLeft[ProjectedPanelKind.VisibleVolumeProfile] = left;
            AddProfileBars(frame.VisibleVolumeProfile, ProjectedPanelKind.VisibleVolumeProfile, left, settings, projection, settings.VisibleVolumeProfileModeIndex, settings.VisibleVolumeProfileOpacity, settings.VisibleVolumeProfileShowValueArea);
            left += PanelWidthPx;
        }
        if (frame.SessionVolumeProfile != null)
        {
            panelColumnLeft[ProjectedPanelKind.SessionVolumeProfile] = left;
            AddProfileBars(frame.SessionVolumeProfile, ProjectedPanelKind.SessionVolumeProfile, left, settings, projection, settings.SessionVolumeProfileModeIndex, settings.SessionVolumeProfileOpacity, settings.SessionVolumeProfileShowValueArea);
        }
    }

    /// <summary>
    /// One bar per level, as long as its size against the normalization ceiling when normalized,
    /// or else against the largest level, in the side's colour (Mono: both blended) at the
    /// column's opacity.
    /// </summary>
    private void AddDomBars(DomHistogramFrame dom, int panelKind, float left, OverlaySettings settings, ViewportProjection projection, bool normalize, float ceiling,
        int colorMode, float opacity, uint bidRgba, uint askRgba, bool valueLabels)
    {
        RawDepthBookLevel[] levels = dom.Levels;
        // With normalization, bars are measured against the ceiling; without it, against the
        // largest level's size.
        float scale = ceiling;
        if (!normalize)
        {
            scale = 0f;
            for (int i = 0; i < levels.Length; i++)
            {
                scale = Math.Max(scale, levels[i].Size);
            }
        }
        // Bars fill their row of TicksPerRow ticks, less any row gap.
        float thickness = PanelRowThickness(settings, projection, dom.TicksPerRow);
        uint mono = BlendRgba(bidRgba, askRgba);
        for (int i = 0; i < levels.Length; i++)
        {
            float y = projection.PriceToY(levels[i].PriceTicks);
            // Levels outside the chart's height get no bar.
            if (y < 0f || y > projection.ChartHeight)
            {
                continue;
            }
            // Colour mode 1 draws every level in the blend of bid and ask.
            uint rgba = colorMode == 1 ? mono : levels[i].Side == (byte)DepthSide.Bid ? bidRgba : askRgba;
            // The divisor is at least 1, so a zero or small scale cannot blow up, and the length
            // is capped at the column width: size 50 against 200 gives 30 px.
            float length = PanelWidthPx * Math.Min(1f, levels[i].Size / Math.Max(1f, scale));
            AddPanelBar(new PanelBar(panelKind, left, left + length, y, thickness, levels[i].PriceTicks, levels[i].Size, WithOpacity(rgba, opacity), valueLabels));
        }
    }

    /// <summary>
    /// Bars per row by mode against the largest row total: 0 Total (in the larger side's colour),
    /// 1 Buy/Sell and 2 Bid/Ask (the two side by side), 3 Delta (buy less sell, against the
    /// largest), 4 Split (buy in the row's upper half, sell in its lower half); then the value
    /// area's high and low edges as lines across the column.
    /// </summary>
    private void AddProfileBars(VolumeProfileFrame profile, int panelKind, float left, OverlaySettings settings, ViewportProjection projection, int mode, float opacity, bool showValueArea)
    {
        VolumeAtPrice[] entries = profile.Entries;
        // Both maxima start at 1, so an empty or all-zero profile divides safely.
        long max = 1, maxDelta = 1;
        for (int i = 0; i < entries.Length; i++)
        {
            max = Math.Max(max, entries[i].Total);
            maxDelta = Math.Max(maxDelta, Math.Abs(entries[i].Buy - entries[i].Sell));
        }
        float thickness = PanelRowThickness(settings, projection, profile.TicksPerRow);
        // Offset from a row's first tick to its centre: a row of 4 ticks centres 1.5 ticks up.
        float rowCenter = (profile.TicksPerRow - 1) * 0.5f;
        uint buy = WithOpacity(settings.TradeBubbleBuyColorRgba, opacity), sell = WithOpacity(settings.TradeBubbleSellColorRgba, opacity);
        uint bid = WithOpacity(settings.HistogramBidColorRgba, opacity), ask = WithOpacity(settings.HistogramAskColorRgba, opacity);
        for (int i = 0; i < entries.Length; i++)
        {
            VolumeAtPrice entry = entries[i];
            float y = projection.PriceToY(entry.PriceTicks + rowCenter);
            if (y < 0f || y > projection.ChartHeight)
            {
                continue;
            }
            // Buy and sell share the largest total as scale, so a stacked buy-and-sell bar is as
            // long as a total bar would be.
            float buyLength = PanelWidthPx * entry.Buy / max, sellLength = PanelWidthPx * entry.Sell / max;
            switch (mode)
            {
                case 1:
                    AddPanelBar(new PanelBar(panelKind, left, left + buyLength, y, thickness, entry.PriceTicks, entry.Buy, buy, false));
                    AddPanelBar(new PanelBar(panelKind, left + buyLength, left + buyLength + sellLength, y, thickness, entry.PriceTicks, entry.Sell, sell, false));
                    break;
                case 2:
                    float bidLength = PanelWidthPx * entry.Bid / max;
                    AddPanelBar(new PanelBar(panelKind, left, left + bidLength, y, thickness, entry.PriceTicks, entry.Bid, bid, false));
                    AddPanelBar(new PanelBar(panelKind, left + bidLength, left + bidLength + PanelWidthPx * entry.Ask / max, y, thickness, entry.PriceTicks, entry.Ask, ask, false));
                    break;
                case 3:
                    long delta = entry.Buy - entry.Sell;
                    // Delta is measured against the largest absolute delta and takes the buy
                    // colour at zero or above.
                    AddPanelBar(new PanelBar(panelKind, left, left + PanelWidthPx * Math.Abs(delta) / maxDelta, y, thickness, entry.PriceTicks, delta, delta >= 0 ? buy : sell, false));
                    break;
                case 4:
                    // Split bars are half height, buy shifted a quarter thickness up the screen
                    // and sell a quarter down.
                    AddPanelBar(new PanelBar(panelKind, left, left + buyLength, y - thickness * 0.25f, thickness * 0.5f, entry.PriceTicks, entry.Buy, buy, false));
                    AddPanelBar(new PanelBar(panelKind, left, left + sellLength, y + thickness * 0.25f, thickness * 0.5f, entry.PriceTicks, entry.Sell, sell, false));
                    break;
                default:
                    AddPanelBar(new PanelBar(panelKind, left, left + PanelWidthPx * entry.Total / max, y, thickness, entry.PriceTicks, entry.Total, entry.Buy >= entry.Sell ? buy : sell, false));
                    break;
            }
        }
        if (showValueArea && entries.Length > 0)
        {
            // Row height as in PanelRowThickness but without the gap.
            float rowHeight = ViewportProjection.RowHeightPx / Math.Max(1, projection.PriceBucketTicks) * profile.TicksPerRow;
            // The high line sits half a row above the high row's centre and the low line half a
            // row below the low row's centre, so the lines enclose the value-area rows.
            float high = projection.PriceToY(profile.ValueAreaHighTicks + rowCenter) - rowHeight * 0.5f, low = projection.PriceToY(profile.ValueAreaLowTicks + rowCenter) + rowHeight * 0.5f;
            // Value-area lines are 1 px thick with value 0 and no label.
            AddPanelBar(new PanelBar(panelKind, left, left + PanelWidthPx, high, 1f, profile.ValueAreaHighTicks, 0, PanelTextRgba, false));
            AddPanelBar(new PanelBar(panelKind, left, left + PanelWidthPx, low, 1f, profile.ValueAreaLowTicks, 0, PanelTextRgba, false));
        }
    }

    /// <summary>
    /// Grows the bar array by doubling.
    /// </summary>
    private void AddPanelBar(PanelBar bar)
    {
        if (panelBarCount == panelBars.Length)
        {
            Array.Resize(ref panelBars, panelBarCount * 2);
        }
        panelBars[panelBarCount++] = bar;
    }

    /// <summary>
    /// A bar fills its row of ticksPerRow ticks, less the row gap when the gaps reach across the
    /// DOM and volume-profile columns.
    /// </summary>
    private static float PanelRowThickness(OverlaySettings settings, ViewportProjection projection, int ticksPerRow)
    {
        // Bucket ticks and TicksPerRow set how many chart rows one panel row covers: bucket 2 with
        // 4 ticks a row covers two chart rows.
        float rowHeight = ViewportProjection.RowHeightPx / Math.Max(1, projection.PriceBucketTicks) * ticksPerRow;
        // Gaps reach the panels only when both gap switches are on.
        float gap = settings.TickRowGapsEnabled && settings.TickRowGapsPanelsEnabled ? settings.TickRowGapDip : 0f;
        // Bars are never thinner than 1 px, even when the gap fills the row.
        return Math.Max(1f, rowHeight - gap);
    }

    /// <summary>
    /// The DOM title over its column, the value labels of the DOM columns beside their bars, and
    /// the POC label of each volume profile.
    /// </summary>
    private void DrawPanelLabels(NativeChartRenderFrame frame, OverlaySettings settings, ViewportProjection projection)
    {
        float size = settings.ChartAxisLabelFontSizeDip;
        if (frame.Histogram != null && settings.HistogramShowDomLabel)
        {
            // The DOM title sits at the top of the chart, 4 px into its column.
            Check(NativeInterop.T3dxDrawTextUtf16(handle, "DOM", panelColumnLeft[ProjectedPanelKind.Dom] + 4f, 0f, settings.ChartPanelTitleFontSizeDip, PanelTextRgba), "label");
        }
        // Only DOM bars carry value labels; profile bars are always added without them.
        for (int i = 0; i < panelBarCount; i++)
        {
            if (panelBars[i].ValueLabel)
            {
                // The value is written 2 px past the bar's end, centred on its row.
                Check(NativeInterop.T3dxDrawTextUtf16(handle, panelBars[i].Value.ToString(CultureInfo.InvariantCulture), panelBars[i].X1 + 2f, panelBars[i].Y - size * 0.5f, size, PanelTextRgba), "label");
            }
        }
        if (frame.VisibleVolumeProfile != null && settings.VisibleVolumeProfileShowPoc)
        {
            DrawPocLabel(frame.VisibleVolumeProfile, panelColumnLeft[ProjectedPanelKind.VisibleVolumeProfile], size, projection);
        }
        if (frame.SessionVolumeProfile != null && settings.SessionVolumeProfileShowPoc)
        {
            DrawPocLabel(frame.SessionVolumeProfile, panelColumnLeft[ProjectedPanelKind.SessionVolumeProfile], size, projection);
        }
    }

    private void DrawPocLabel(VolumeProfileFrame profile, float left, float size, ViewportProjection projection)
    {
        // The POC label sits on the centre of the POC row.
        float y = projection.PriceToY(profile.PocPriceTicks + (profile.TicksPerRow - 1) * 0.5f);
        // No label is drawn for an empty profile or a POC row outside the chart.
        if (profile.Entries.Length == 0 || y < 0f || y > projection.ChartHeight)
        {
            return;
        }
        // Placed near the column's right edge.
        Check(NativeInterop.T3dxDrawTextUtf16(handle, "POC", left + PanelWidthPx - size * 2.5f, y - size * 0.5f, size, PanelTextRgba), "label");
    }

    /// <summary>
    /// A step line through the bid or ask quotes: level until the next quote, then a vertical
    /// step, ending at the right edge.
    /// </summary>
    private void DrawBboLine(RawEventRecord[] quotes, ViewportProjection projection, bool bid, float thickness, uint rgba)
    {
        if (quotes.Length == 0)
        {
            return;
        }
        // Two vertices per quote, so the array is grown to that when short.
        if (bboLineVertices.Length < quotes.Length * 2)
        {
            Array.Resize(ref bboLineVertices, quotes.Length * 2);
        }
        int count = 0;
        for (int i = 0; i < quotes.Length; i++)
        {
            // Each quote holds its price until the next quote's time, and the last runs to the
            // chart's right edge; joining consecutive pairs in one polyline draws the vertical
            // steps.
            float y = projection.PriceToY(bid ? quotes[i].BidTicks : quotes[i].AskTicks);
            // Quotes before the left edge start at the edge.
            float x0 = Math.Max(0f, projection.TimeToX(quotes[i].UnixMs));
            float x1 = i + 1 < quotes.Length ? projection.TimeToX(quotes[i + 1].UnixMs) : projection.ChartWidth;
            bboLineVertices[count++] = new NativeInterop.T3dxLineVertex { x = x0, y = y };
            bboLineVertices[count++] = new NativeInterop.T3dxLineVertex { x = x1, y = y };
        }
        Check(NativeInterop.T3dxDrawPolyline(handle, bboLineVertices, count, thickness, rgba), "BBO line");
    }

    private int AddBboSegments(RawEventRecord[] quotes, ViewportProjection projection, bool bid, float thickness, uint rgba, int count)
    {
        // Grows to twice what is needed, so the ask call after the bid call seldom has to grow
        // again.
        if (projectedBboInstances.Length < count + quotes.Length)
        {
            Array.Resize(ref projectedBboInstances, (count + quotes.Length) * 2);
        }
        for (int i = 0; i < quotes.Length; i++)
        {
            float y = projection.PriceToY(bid ? quotes[i].BidTicks : quotes[i].AskTicks);
            projectedBboInstances[count++] = new NativeInterop.T3dxProjectedBboInstance
            {
                x0 = Math.Max(0f, projection.TimeToX(quotes[i].UnixMs)),
                x1 = i + 1 < quotes.Length ? projection.TimeToX(quotes[i + 1].UnixMs) : projection.ChartWidth,
                y0 = y,
                y1 = y,
                r = (rgba >> 16 & 255) / 255f,
                g = (rgba >> 8 & 255) / 255f,
                b = (rgba & 255) / 255f,
                a = (rgba >> 24) / 255f,
                borderThickness = thickness,
            };
        }
        return count;
    }

    /// <summary>
    /// Uploads the heatmap's values when its TileKey holds other content; the signature tells.
    /// </summary>
    private void UploadHeatmap(HeatmapFrame heatmap, ViewportProjection projection)
    {
        // A tile is uploaded again only when its key is new or its signature differs.
        if (uploadedHeat.TryGetValue(heatmap.TileKey, out ulong signature) && signature == heatmap.Signature)
        {
            return;
        }
        // Row pitch is two bytes per 16-bit value, and the visible tick range is the tile's full
        // source range.
        var desc = new NativeInterop.T3dxMinuteTileDescV2
        {
            minuteKey = heatmap.TileKey,
            width = heatmap.Width,
            height = heatmap.Height,
            rowPitchBytes = heatmap.Width * 2,
            x0 = projection.TimeToX(heatmap.StartMs),
            y0 = projection.PriceToY(heatmap.LastTickEx - 0.5),
            x1 = projection.TimeToX(heatmap.EndMs),
            y1 = projection.PriceToY(heatmap.FirstTick - 0.5),
            sourceFirstTick = heatmap.FirstTick,
            sourceLastTickExclusive = heatmap.LastTickEx,
            sourceRowCount = heatmap.Height,
            visibleFirstTick = heatmap.FirstTick,
            visibleLastTickExclusive = heatmap.LastTickEx,
            visibleTickCount = heatmap.LastTickEx - heatmap.FirstTick,
            canonicalSliceMs = heatmap.SliceMs,
            rawMax = heatmap.RawMax,
            heatmapBucketTicksPerRow = heatmap.PriceBucketTicks,
        };
        Check(NativeInterop.T3dxUploadMinuteTile16V2(handle, ref desc, heatmap.Values), "heatmap upload");
        // Recorded only after the upload succeeds, because Check throws first; a failed upload is
        // tried again on the next frame.
        uploadedHeat[heatmap.TileKey] = heatmap.Signature;
    }

    /// <summary>
    /// The volume a 2D bubble's size is measured against: 0 the largest marker in the frame, 1 the
    /// session's largest trade, 2 TradeBubbleFixedMaxMetric.
    /// </summary>
    internal static float BubbleNormalizationVolume(OverlaySettings settings, TradeBubbleFrame trades)
    {
        switch (settings.TradeBubbleNormalizationModeIndex)
        {
            case 1:
                return trades.SessionMaxVolume;
            case 2:
                return settings.TradeBubbleFixedMaxMetric;
            default:
                // With no markers the reference is 0, and every bubble takes the minimum size.
                int max = 0;
                for (int i = 0; i < trades.Markers.Length; i++)
                {
                    max = Math.Max(max, trades.Markers[i].Volume);
                }
                return max;
        }
    }

    /// <summary>
    /// Bubble and marker radius grows with the square root of the volume's share of the reference,
    /// capped at 1, from TradeBubbleMinSizeDip to TradeBubbleMaxSizeDip across, scaled by
    /// TradeBubbleScalePercent.
    /// </summary>
    internal static float MarkerRadius(OverlaySettings settings, int volume, float reference)
    {
        // Negative volumes count as 0, and a reference of 0 or less gives share 0, so the minimum
        // size.
        float share = reference > 0f ? (float)Math.Sqrt(Math.Min(1.0, Math.Max(0, volume) / (double)reference)) : 0f;
        // Half of the interpolated size, scaled by the percent: sizes 8 to 40 at 100%, volume 25
        // against 100, give share 0.5, a 24 dip size and a radius of 12.
        return (settings.TradeBubbleMinSizeDip + (settings.TradeBubbleMaxSizeDip - settings.TradeBubbleMinSizeDip) * share) * 0.5f * settings.TradeBubbleScalePercent / 100f;
    }

    /// <summary>
    /// A marker's model in the shape's colours at its place; it is sized once the markers are
    /// consolidated.
    /// </summary>
    private TradeMarkerModel TradeMarkerModelFor(TradeMarkerMeta meta, OverlaySettings settings, ViewportProjection projection)
    {
        (uint buy, uint sell, uint outline) = settings.TradeMarkerModeIndex switch
        {
            2 => (settings.TradeRobotBuyColorRgba, settings.TradeRobotSellColorRgba, settings.TradeRobotOutlineColorRgba),
            3 => (settings.TradeRocketBuyColorRgba, settings.TradeRocketSellColorRgba, settings.TradeRocketOutlineColorRgba),
            4 => (settings.TradeNumberBadgeBuyColorRgba, settings.TradeNumberBadgeSellColorRgba, settings.TradeNumberBadgeContourColorRgba),
            _ => (settings.TradeConeBuyColorRgba, settings.TradeConeSellColorRgba, settings.TradeConeOutlineColorRgba),
        };
        // Fill, side and top come from the shape's buy and sell colours; the model keeps both so
        // consolidation can colour it again.
        uint fill = TradeMarkerFill(settings, meta.Kind, buy, sell);
        var model = new TradeMarkerModel
        {
            Instrument = meta.Instrument,
            MarkerId = meta.MarkerId,
            Key = meta.Key,
            TimeMs = meta.TimeMs,
            PriceTicks = meta.PriceTicks,
            Volume = meta.Volume,
            BuyVolume = meta.BuyVolume,
            SellVolume = meta.SellVolume,
            NeutralVolume = meta.NeutralVolume,
            PrintCount = meta.PrintCount,
            Kind = meta.Kind,
            StartTimeMs = meta.StartTimeMs,
            EndTimeMs = meta.EndTimeMs,
            LargestTradeVolume = meta.LargestTradeVolume,
            LargestTradeSide = meta.LargestTradeSide,
            LargestTradeTimeMs = meta.LargestTradeTimeMs,
            LargestTradePriceTicks = meta.LargestTradePriceTicks,
            NativePriceLevelCount = meta.NativePriceLevelCount,
            TimeSliceCount = meta.TimeSliceCount,
            ConsolidatedGroupCount = meta.ConsolidatedGroupCount,
            AggregationWindowMs = meta.AggregationWindowMs,
            SourceKind = "live",
            BookImbalance = meta.BookImbalance,
            X = projection.TimeToX(meta.TimeMs),
            Y = projection.PriceToY(meta.PriceTicks),
            Fill = fill,
            Side = fill,
            Top = TradeMarkerTop(settings, meta.Kind, fill),
            Outline = outline,
            BuyFill = buy,
            SellFill = sell,
        };
        // Reads the frame's evaluation, so it is only reached while Draw has set one.
        SetBookPercents(ref model);
        return model;
    }

    /// <summary>
    /// The side's colour; neutral number badges take their own, other neutral markers blend buy and
    /// sell.
    /// </summary>
    private static uint TradeMarkerFill(OverlaySettings settings, int kind, uint buy, uint sell) =>
        kind == 1 ? buy : kind == 2 ? sell : settings.TradeMarkerModeIndex == 4 ? settings.TradeNumberBadgeNeutralColorRgba : BlendRgba(buy, sell);

    /// <summary>
    /// A rocket's top is its thrust, in the side's thrust colour; other shapes' tops are their fill.
    /// </summary>
    private static uint TradeMarkerTop(OverlaySettings settings, int kind, uint fill) =>
        settings.TradeMarkerModeIndex != 3 ? fill : kind == 2 ? settings.TradeRocketSellThrustColorRgba : settings.TradeRocketBuyThrustColorRgba;

    /// <summary>
    /// The bid and ask shares of the model's book weights, when the book's depth is known.
    /// </summary>
    private void SetBookPercents(ref TradeMarkerModel model)
    {
        // The signed imbalance goes from the bid side's weight to the ask side's.
        activeFrameEvaluation!.TradeMarker.ResolveBookImbalance(model.BookImbalance, out _, out float signedImbalance, out bool bookDepthAvailable);
        model.BookDepthAvailable = bookDepthAvailable;
        // Bid and ask shares add up to 100: a signed imbalance of 0.2 gives bid 60 and ask 40;
        // without known depth both are 0.
        model.BidPercent = bookDepthAvailable ? (1f + signedImbalance) * 50f : 0f;
        model.AskPercent = bookDepthAvailable ? (1f - signedImbalance) * 50f : 0f;
    }

    /// <summary>
    /// The camera from the TradeExtrusionCamera settings, looking at the chart's centre, and the
    /// scene light from the SceneLight settings.
    /// </summary>
    private static NativeInterop.T3dxProjectedSceneDesc SceneDescription(OverlaySettings settings, ViewportProjection projection)
    {
        // Camera and light angles are given in degrees and turned into radians.
        double yaw = settings.TradeExtrusionCameraYawDeg * Math.PI / 180, pitch = settings.TradeExtrusionCameraPitchDeg * Math.PI / 180;
        double lightYaw = settings.SceneLightYawDeg * Math.PI / 180, lightPitch = settings.SceneLightPitchDeg * Math.PI / 180;
        // The focal offsets move only the screen centre; the scene origin stays at the chart's
        // middle.
        return new NativeInterop.T3dxProjectedSceneDesc
        {
            viewportWidth = projection.ChartWidth,
            viewportHeight = projection.ChartHeight,
            screenCenterX = projection.ChartWidth * 0.5f + settings.TradeExtrusionCameraFocalOffsetXDip,
            screenCenterY = projection.ChartHeight * 0.5f + settings.TradeExtrusionCameraFocalOffsetYDip,
            originScreenX = projection.ChartWidth * 0.5f,
            originScreenY = projection.ChartHeight * 0.5f,
            yawCos = (float)Math.Cos(yaw),
            yawSin = (float)Math.Sin(yaw),
            pitchCos = (float)Math.Cos(pitch),
            pitchSin = (float)Math.Sin(pitch),
            distanceDip = settings.TradeExtrusionCameraDistanceDip,
            projectionDistanceDip = settings.TradeExtrusionCameraDistanceDip,
            scale = settings.TradeExtrusionCameraScale,
            orthographic = settings.ProjectionLensModeIndex == 1 ? 1f : 0f,
            lightDirX = (float)(Math.Cos(lightPitch) * Math.Sin(lightYaw)),
            lightDirY = (float)Math.Sin(lightPitch),
            lightDirZ = (float)(Math.Cos(lightPitch) * Math.Cos(lightYaw)),
            lightAmbient = settings.SceneLightAmbientStrength,
            lightDirectional = settings.SceneLightDirectionalStrength,
            lightRim = settings.SceneLightRimStrength,
            lightEnabled = settings.SceneLightingEnabled ? 1f : 0f,
        };
    }

    private static NativeInterop.T3dxHeatmapExtrusionStyleDesc ExtrusionStyle(OverlaySettings settings, ViewportProjection projection) => new()
    {
        heightDipPerUnit = settings.HeatmapDepthHeightDipPerUnit,
        normalizationCeilingUnits = settings.HeatmapDomDepthNormalizationCeilingUnits,
        normalizationEnabled = settings.HeatmapDomDepthNormalizationEnabled ? 1f : 0f,
        thresholdBucket = settings.HeatmapExtrusionThresholdBucket,
        fadeEnabled = settings.HeatmapShaderDistanceFadeEnabled ? 1f : 0f,
        currentPriceY0 = projection.PriceToY(projection.MarketPrice.PriceTicks + 0.5),
        currentPriceY1 = projection.PriceToY(projection.MarketPrice.PriceTicks - 0.5),
        currentPriceStrength = 1f,
        bboBidCapLineRgba = settings.BboBidColorRgba,
        bboAskCapLineRgba = settings.BboAskColorRgba,
        bboCapLineEnabled = settings.BboOverlayEnabled ? 1f : 0f,
        bboCapLineWidthPx = settings.BboBidThicknessDip,
    };

    /// <summary>
    /// Scales the alpha of a 0xAARRGGBB colour.
    /// </summary>
    private static uint WithOpacity(uint argb, float opacity) => (uint)Math.Round((argb >> 24) * Math.Clamp(opacity, 0f, 1f)) << 24 | argb & 0x00FFFFFFu;

    /// <summary>
    /// One bar of a docked column, on the row centred at Y.
    /// </summary>
    private readonly struct PanelBar
    {
        internal readonly int PanelKind;
        internal readonly float X0;
        internal readonly float X1;
        internal readonly float Y;
        internal readonly float Thickness;
        internal readonly int PriceTicks;
        /// <summary>
        /// The number a value label shows.
        /// </summary>
        internal readonly long Value;
        internal readonly uint Rgba;
        internal readonly bool ValueLabel;

        internal PanelBar(int panelKind, float x0, float x1, float y, float thickness, int priceTicks, long value, uint rgba, bool valueLabel)
        {
            PanelKind = panelKind;
            X0 = x0;
            X1 = x1;
            Y = y;
            Thickness = thickness;
            PriceTicks = priceTicks;
            Value = value;
            Rgba = rgba;
            ValueLabel = valueLabel;
        }
    }

    /// <summary>
    /// Safe to call more than once: the handle is zeroed after the first destroy.
    /// </summary>
    public void Dispose()
    {
        if (handle == 0)
        {
            return;
        }
        NativeInterop.T3dxDestroyRenderer(handle);
        handle = 0;
    }

    /// <summary>
    /// Any nonzero native result throws, naming the step and giving the renderer's last error.
    /// </summary>
    private void Check(int result, string step)
    {
        if (result != 0)
        {
            throw new InvalidOperationException("Native renderer " + step + " failed: " + NativeInterop.LastError(handle));
        }
    }
}
