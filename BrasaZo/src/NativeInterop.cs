/*
 * Declares the cdecl P/Invoke bindings to the native renderer library, along with
 * sequential-layout structs that mirror the native structs passed by ref or as arrays.
 * T3dxCreateRenderer returns a handle through its out parameter, and most other entry points take
 * that handle first and return an int. LastError reads the text for a handle into a managed
 * string. ValidateAbi compares the managed size of eight structs against sizes the library returns
 * for matching ids. It runs the checks once per process under a lock and throws if any size
 * differs.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BrasaZo;

internal static class NativeInterop
{
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxPing();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxGetApiVersion();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxGetStructSize(int structId);

    /// <summary>
    /// Options go by ref, so the native side reads the struct in place. The handle written to the
    /// out parameter is the value passed as the first argument to every other per-renderer call, up
    /// to T3dxDestroyRenderer.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxCreateRenderer(nint hwnd, ref T3dxInitOptions options, out nint handle);

    /// <summary>
    /// This returns void, so there is no result to check. The handle should not be passed to other
    /// calls afterwards.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void T3dxDestroyRenderer(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxResize(nint handle, int width, int height);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxBeginFrame(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxClear(nint handle, uint rgba);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxEndFrame(nint handle, int syncInterval);

    /// <summary>
    /// [In] marshals the array to native only. The element count goes as a separate argument, so
    /// native code reads as many elements as count says, not as many as the array holds. The same
    /// pattern holds for every array-plus-count call below.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawPolyline(nint handle, [In] T3dxLineVertex[] vertices, int count, float strokeWidth, uint rgba);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawRects(nint handle, [In] T3dxRect[] rects, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawSolidQuads(nint handle, [In] T3dxSolidQuad[] quads, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawTradeBubbles(nint handle, [In] T3dxTradeBubbleInstance[] bubbles, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawHeatmapBlockMesh(nint handle, [In] T3dxHeatmapBlockMeshVertex[] vertices, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxUploadRobotMesh(nint handle, [In] T3dxRobotMeshVertex[] vertices, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawProjectedTradeInstances(nint handle, ref T3dxProjectedSceneDesc scene, [In] T3dxProjectedTradeInstance[] instances, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawProjectedBboInstances(nint handle, ref T3dxProjectedSceneDesc scene, [In] T3dxProjectedBboInstance[] instances, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawHeatmapExtrusionInstances(
        nint handle,
        ref T3dxProjectedSceneDesc scene,
        ref T3dxHeatmapExtrusionStyleDesc style,
        [In] T3dxHeatmapExtrusionInstance[] instances,
        int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawHeatmapDeltaArrowInstances(nint handle, ref T3dxProjectedSceneDesc scene, [In] T3dxProjectedBboInstance[] instances, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawPanelBarInstances(nint handle, ref T3dxProjectedSceneDesc scene, [In] T3dxPanelBarInstance[] instances, int count);

    /// <summary>
    /// Upload, draw, release and retain all refer to a series by the integer seriesKey.
    /// T3dxBboSeriesDrawDesc carries only that key, so a batch draw uses runs sent earlier through
    /// this call rather than runs passed with the draw.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxUploadBboSeries(nint handle, int seriesKey, [In] T3dxBboSeriesRun[] runs, int runCount, ulong contentSignature);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawBboSeriesBatch(nint handle, [In] T3dxBboSeriesDrawDesc[] descs, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxReleaseBboSeries(nint handle, int seriesKey);

    /// <summary>
    /// This takes an array of keys plus a count, where the other series calls take a single key.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxRetainBboSeries(nint handle, [In] int[] seriesKeys, int count);

    /// <summary>
    /// CharSet.Unicode marshals the string as UTF-16, which matches the Utf16 suffix of the export.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal static extern int T3dxDrawTextUtf16(nint handle, string text, float x, float y, float sizeDip, uint rgba);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal static extern int T3dxDrawTextRotatedUtf16(nint handle, string text, float x, float y, float sizeDip, uint rgba, float angleDegrees);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxSetPreferredHeatmapPath(nint handle, int path);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxSetAntiAliasingMode(nint handle, int mode);

    /// <summary>
    /// No count is passed with the array, so the number of entries the native side reads is fixed
    /// there, not by this call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxSetHeatmapPalette10(nint handle, [In] uint[] rgba10);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxSetHeatmapSamplerMode(nint handle, int mode);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxSetHeatmapSmoothAggregateTicks(nint handle, int ticks);

    /// <summary>
    /// The descriptor and the ushort data go together. The descriptor's minuteKey is the key later
    /// passed to the region update, the descriptor update, the release and the tile draw commands.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxUploadMinuteTile16V2(nint handle, ref T3dxMinuteTileDescV2 desc, [In] ushort[] data);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxUpdateMinuteTile16Region(nint handle, int minuteKey, int x, int y, int width, int height, int rowPitchBytes, [In] ushort[] data);

    /// <summary>
    /// EntryPoint binds this method to the same export as the array overload above. This version
    /// passes a raw address, so the memory must stay valid, and must not move, for the duration of
    /// the call.
    /// </summary>
    [DllImport(Dll, EntryPoint = "T3dxUpdateMinuteTile16Region", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxUpdateMinuteTile16RegionPtr(nint handle, int minuteKey, int x, int y, int width, int height, int rowPitchBytes, nint data);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxUpdateMinuteTileDescV2(nint handle, ref T3dxMinuteTileDescV2 desc);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxReleaseMinuteTile(nint handle, int minuteKey);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawHeatmapTileRegionsBatch(nint handle, [In] T3dxHeatmapTileRegionCommand[] commands, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int T3dxDrawHeatmapTileQuadsBatch(nint handle, [In] T3dxHeatmapTileQuadCommand[] commands, int count);

    /// <summary>
    /// With CharSet.Unicode, the StringBuilder is marshalled as a writable UTF-16 buffer, and chars
    /// tells the native side how many characters it holds.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int T3dxGetLastError(nint handle, StringBuilder buffer, int chars);

    /// <summary>
    /// Lock object guarding abiValidated, so concurrent first calls to ValidateAbi run the checks
    /// only once.
    /// </summary>
    private static readonly object AbiSync = new();
    /// <summary>
    /// Set only after every check passes. When validation throws, it stays false, so the next call
    /// repeats the checks and throws again if the mismatch remains.
    /// </summary>
    private static bool abiValidated;

    /// <summary>
    /// Every DllImport in the class loads this one library. Loading happens on the first call into
    /// it, which is where a DllNotFoundException appears if the file is absent.
    /// </summary>
    private const string Dll = "BrasaZoRenderer.dll";
    /// <summary>
    /// Ids passed to T3dxGetStructSize. ValidateAbi pairs each id with exactly one managed struct
    /// type, and the numbering must match the one the native side uses.
    /// </summary>
    private const int StructIdProjectedSceneDesc = 1;
    private const int StructIdHeatmapExtrusionStyleDesc = 2;
    private const int StructIdHeatmapExtrusionInstance = 3;
    private const int StructIdProjectedTradeInstance = 4;
    private const int StructIdProjectedBboInstance = 5;
    private const int StructIdPanelBarInstance = 6;
    private const int StructIdBboSeriesRun = 7;
    private const int StructIdBboSeriesDrawDesc = 8;

    internal static void ValidateAbi()
    {
        lock (AbiSync)
        {
            if (abiValidated)
                return;

            // The scene descriptor is checked on its own first, so its failure can be recorded as
            // a projection contract failure before the combined result is known.
            bool sceneOk = CheckAbi<T3dxProjectedSceneDesc>(StructIdProjectedSceneDesc);
            if (!sceneOk)
                ProductionAuthorityDiagnostics.RecordProjectionContractFailure();
            // The non-short-circuit & runs every CheckAbi even after a mismatch. For example, if
            // the scene size differs, sceneOk is false, but all seven remaining sizes are still
            // queried; ok ends up false and the method throws. With &&, those later checks would
            // be skipped.
            bool ok = sceneOk
                & CheckAbi<T3dxHeatmapExtrusionStyleDesc>(StructIdHeatmapExtrusionStyleDesc)
                & CheckAbi<T3dxHeatmapExtrusionInstance>(StructIdHeatmapExtrusionInstance)
                & CheckAbi<T3dxProjectedTradeInstance>(StructIdProjectedTradeInstance)
                & CheckAbi<T3dxProjectedBboInstance>(StructIdProjectedBboInstance)
                & CheckAbi<T3dxPanelBarInstance>(StructIdPanelBarInstance)
                & CheckAbi<T3dxBboSeriesRun>(StructIdBboSeriesRun)
                & CheckAbi<T3dxBboSeriesDrawDesc>(StructIdBboSeriesDrawDesc);
            // Throwing here skips the assignment below, which leaves validation to be retried on
            // the next call.
            if (!ok)
                throw new InvalidOperationException("Native renderer ABI mismatch. Rebuild BrasaZoRenderer.dll.");
            abiValidated = true;
        }
    }

    private static bool CheckAbi<T>(int structId) where T : struct
    {
        // Marshal.SizeOf returns the unmanaged marshalled size, not the managed one. For
        // T3dxBboSeriesRun, three ints give 12, which must equal what the library returns for id
        // 7.
        int actual = Marshal.SizeOf<T>();
        int expected = T3dxGetStructSize(structId);
        return actual == expected;
    }

    internal static string LastError(nint h)
    {
        // The buffer holds 4096 characters, and that capacity is passed as the limit on what
        // native code may write.
        var sb = new StringBuilder(4096);
        int length = T3dxGetLastError(h, sb, sb.Capacity);
        // A length of zero or less yields an empty string. Otherwise the whole builder content is
        // returned; length itself is not used to cut it.
        return length <= 0 ? string.Empty : sb.ToString();
    }

    /// <summary>
    /// All 43 fields are 4 bytes, so the sequential layout has no padding and totals 172 bytes.
    /// ValidateAbi compares only sizes, so swapping two fields of equal size would pass the check
    /// while the native side reads the wrong values. Field order must match the native declaration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxProjectedTradeInstance
    {
        public float x;
        public float y;
        public float originZ;
        public float baseZ;
        public float radiusX;
        public float radiusY;
        public float height;
        public uint fillRgba;
        public uint sideRgba;
        public uint topRgba;
        public uint outlineRgba;
        public uint buyRgba;
        public uint sellRgba;
        public uint shape;
        public uint flags;
        public uint segments;
        public float outlineWidth;
        public uint badgeGlyph0Lo;
        public uint badgeGlyph0Hi;
        public uint badgeGlyph1Lo;
        public uint badgeGlyph1Hi;
        public uint badgeFlags;
        public float badgeOpacity;
        public float textScale;
        public float textDepth;
        public float textBrightness;
        public float frameThickness;
        public float frameOpacity;
        public float dominanceGlow;
        public float frameExpansion;
        public float cornerLength;
        public float cornerThickness;
        public float cornerGlow;
        public float cornerOpacity;
        public float contourOpacity;
        public float contourThickness;
        public float silhouetteOpacity;
        public float silhouetteExpansion;
        public float silhouetteSoftness;
        public float dominanceT;
        public float dominance;
        public float badgeDepth;
        public float badgeBevel;
    }

    /// <summary>
    /// Twelve floats, so 48 bytes. The same struct is the element type for both projected BBO
    /// drawing and heatmap delta arrows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxProjectedBboInstance
    {
        public float x0;
        public float y0;
        public float x1;
        public float y1;
        public float z0;
        public float z1;
        public float r;
        public float g;
        public float b;
        public float a;
        public float borderThickness;
        public float lineStyle;
    }

    /// <summary>
    /// Nine 4-byte fields, so 36 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxPanelBarInstance
    {
        public float x0;
        public float x1;
        public float y0;
        public float y1;
        public float heightDip;
        public uint rgba;
        public uint panelId;
        public int priceTicks;
        public uint flags;
    }

    /// <summary>
    /// Three ints, so 12 bytes. The endSliceExclusive name gives a half-open range, so a run with
    /// startSlice 4 and endSliceExclusive 7 covers slices 4, 5 and 6.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxBboSeriesRun
    {
        public int startSlice;
        public int endSliceExclusive;
        public int priceTicks;
    }

    /// <summary>
    /// Seventeen 4-byte fields, so 68 bytes. One descriptor is drawn per uploaded series named by
    /// seriesKey.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxBboSeriesDrawDesc
    {
        public int seriesKey;
        public int lineKind;
        public int style;
        public float thicknessDip;
        public uint rgba;
        public float chartLeft;
        public float chartTop;
        public float chartWidth;
        public float chartHeight;
        public float slotX;
        public float slotWidth;
        public float sourceLeftU;
        public float sourceRightU;
        public int sourceSliceCount;
        public int visiblePriceMinTicks;
        public int visiblePriceMaxTicks;
        public int crispCenterRows;
    }

    /// <summary>
    /// Twenty-four floats, so 96 bytes. Yaw and pitch arrive as precomputed cosine and sine pairs.
    /// orthographic and lightEnabled are floats rather than bools, which keeps every field 4 bytes,
    /// and the pad fields hold the native alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxProjectedSceneDesc
    {
        public float viewportWidth;
        public float viewportHeight;
        public float screenCenterX;
        public float screenCenterY;
        public float originScreenX;
        public float originScreenY;
        public float yawCos;
        public float yawSin;
        public float pitchCos;
        public float pitchSin;
        public float distanceDip;
        public float projectionDistanceDip;
        public float scale;
        public float orthographic;
        public float pad0;
        public float pad1;
        public float lightDirX;
        public float lightDirY;
        public float lightDirZ;
        public float lightAmbient;
        public float lightDirectional;
        public float lightRim;
        public float lightEnabled;
        public float pad2;
    }

    /// <summary>
    /// Flags such as normalizationEnabled are passed as floats, not bools, to keep every field 4
    /// bytes. The pad fields keep the native alignment; size is 36 * 4 = 144 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxHeatmapExtrusionStyleDesc
    {
        public float heightDipPerUnit;
        public float normalizationCeilingUnits;
        public float normalizationEnabled;
        public float thresholdBucket;
        public float shaderEffectMode;
        public float fadeEnabled;
        public float cursorValid;
        public float minimumOpacity;
        public float cursorX;
        public float cursorY;
        public float fadeRadiusX;
        public float fadeRadiusY;
        public float currentPriceY0;
        public float currentPriceY1;
        public float selectedBandY0;
        public float selectedBandY1;
        public uint selectedTileKey;
        public uint selectedRowIndex;
        public uint selectedColumn0;
        public uint selectedColumn1Exclusive;
        public float selectionStrength;
        public float currentPriceStrength;
        public float cameraDepthFadeStrength;
        public float pad0;
        public float outlineEnabled;
        public float outlineWidthPx;
        public uint outlineRgba;
        public float pad1;
        public uint bboBidCapLineRgba;
        public uint bboAskCapLineRgba;
        public uint bboLastCapLineRgba;
        public float bboCapLineEnabled;
        public float bboCapLineWidthPx;
        public float bboCapVertexRadiusPx;
        public float bboCapLineStrength;
        public float bboCapLinePad0;
    }

    /// <summary>
    /// Nine 4-byte fields, so 36 bytes. tileKey and rowIndex use uint here, while the tile
    /// descriptors and commands key tiles by an int minuteKey.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxHeatmapExtrusionInstance
    {
        public float x0;
        public float x1;
        public float y0;
        public float y1;
        public uint rawDepth;
        public uint tileKey;
        public uint rowIndex;
        public uint sourceColumn0;
        public uint sourceColumn1Exclusive;
    }

    /// <summary>
    /// This struct is not among the sizes ValidateAbi compares, so a layout mismatch here is not
    /// reported by that check. The same goes for every struct below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxInitOptions
    {
        public int width;
        public int height;
        public int dpiX;
        public int dpiY;
        public int enableD2D;
        public int debugLayer;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxRect
    {
        public float x;
        public float y;
        public float width;
        public float height;
        public uint rgba;
    }

    /// <summary>
    /// Eight bytes per vertex. T3dxDrawPolyline takes an array of these plus one stroke width and
    /// colour for the whole line.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxLineVertex
    {
        public float x;
        public float y;
    }

    /// <summary>
    /// Four explicit corners plus one colour, so 36 bytes. The corners need not form an
    /// axis-aligned rectangle, unlike T3dxRect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxSolidQuad
    {
        public float x0;
        public float y0;
        public float x1;
        public float y1;
        public float x2;
        public float y2;
        public float x3;
        public float y3;
        public uint rgba;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxHeatmapBlockMeshVertex
    {
        public float x;
        public float y;
        public float z;
        public float r;
        public float g;
        public float b;
        public float a;
    }

    /// <summary>
    /// Position, normal and two uint tags, so 32 bytes per vertex, passed as one array to
    /// T3dxUploadRobotMesh.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxRobotMeshVertex
    {
        public float x;
        public float y;
        public float z;
        public float nx;
        public float ny;
        public float nz;
        public uint material;
        public uint part;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxTradeBubbleInstance
    {
        public float x;
        public float y;
        public float radius;
        public uint fillRgba;
        public uint buyFillRgba;
        public uint sellFillRgba;
        public uint outlineRgba;
        public float outlineThicknessDip;
        public int renderMode;
        public float piePrimaryFraction;
    }

    /// <summary>
    /// Thirty-one 4-byte fields, so 124 bytes. The struct is passed by ref to both the initial
    /// upload and the descriptor update. Fields ending in Exclusive mark half-open tick ranges; for
    /// instance, visibleFirstTick 100 and visibleLastTickExclusive 110 span ten ticks, the same
    /// number a matching visibleTickCount would hold.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxMinuteTileDescV2
    {
        public int minuteKey;
        public int width;
        public int height;
        public int rowPitchBytes;
        public int format;
        public float x0;
        public float y0;
        public float x1;
        public float y1;
        public int sourceFirstTick;
        public int sourceLastTickExclusive;
        public int sourceRowCount;
        public int domainFirstTick;
        public int domainLastTickExclusive;
        public int domainTickCount;
        public int visibleFirstTick;
        public int visibleLastTickExclusive;
        public int visibleTickCount;
        public int smoothAggregateTicks;
        public int smoothAnchorTick;
        public int presentationLevel;
        public int canonicalSliceMs;
        public int flags;
        public int rawMax;
        public int normalizeLoRaw;
        public int normalizeHiRaw;
        public int normalizationMode;
        public float heatmapValueScale;
        public float heatmapNormalizationMaxPerTick;
        public float heatmapBucketTicksPerRow;
        public float heatmapReserved;
    }

    /// <summary>
    /// Picks a tile by minuteKey, selects a source rectangle in U/V terms, and draws it into an
    /// axis-aligned destination with the given opacity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxHeatmapTileRegionCommand
    {
        public int minuteKey;
        public float sourceLeftU;
        public float sourceTopV;
        public float sourceRightU;
        public float sourceBottomV;
        public float x;
        public float y;
        public float width;
        public float height;
        public float opacity;
    }

    /// <summary>
    /// Like the region command, but the destination is four free corners instead of a rectangle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct T3dxHeatmapTileQuadCommand
    {
        public int minuteKey;
        public float sourceLeftU;
        public float sourceTopV;
        public float sourceRightU;
        public float sourceBottomV;
        public float x0;
        public float y0;
        public float x1;
        public float y1;
        public float x2;
        public float y2;
        public float x3;
        public float y3;
        public float opacity;
    }
}
