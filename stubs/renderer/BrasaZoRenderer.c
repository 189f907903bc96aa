/*
 * STAND-IN for BrasaZoRenderer.dll, the viewer's native Direct3D renderer, which cannot be had
 * here. It exports every function NativeInterop declares, answers the ABI size check with C structs
 * that mirror NativeInterop's layouts, checks the call order (a frame begins before it is drawn
 * into) and the arguments it can, and draws nothing: at each EndFrame it appends one line to the
 * file named by BRASAZO_RENDERER_LOG with what the frame drew (rects, line vertices, bubbles,
 * heatmap tiles, text and the projected-scene instances), then where each batch of rects began
 * (rectRuns=x:count,...), the panel bars per panel id 1 to 4 (panelBarsById), the anti-aliasing
 * calls and mode, and of the projected trades the first one's shape, all their flags, the most mesh
 * segments, the sum of their radii and heights and how many carry badge text. Return values: 0 is
 * success.
 *
 * Build: gcc -shared -fPIC -O2 -o stubs/renderer/BrasaZoRenderer.dll stubs/renderer/BrasaZoRenderer.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define API_VERSION 2

typedef struct { float viewportWidth, viewportHeight, screenCenterX, screenCenterY, originScreenX, originScreenY,
    yawCos, yawSin, pitchCos, pitchSin, distanceDip, projectionDistanceDip, scale, orthographic, pad0, pad1,
    lightDirX, lightDirY, lightDirZ, lightAmbient, lightDirectional, lightRim, lightEnabled, pad2; } SceneDesc;
typedef struct { float heightDipPerUnit, normalizationCeilingUnits, normalizationEnabled, thresholdBucket, shaderEffectMode,
    fadeEnabled, cursorValid, minimumOpacity, cursorX, cursorY, fadeRadiusX, fadeRadiusY, currentPriceY0, currentPriceY1,
    selectedBandY0, selectedBandY1; uint32_t selectedTileKey, selectedRowIndex, selectedColumn0, selectedColumn1Exclusive;
    float selectionStrength, currentPriceStrength, cameraDepthFadeStrength, pad0, outlineEnabled, outlineWidthPx;
    uint32_t outlineRgba; float pad1; uint32_t bboBidCapLineRgba, bboAskCapLineRgba, bboLastCapLineRgba;
    float bboCapLineEnabled, bboCapLineWidthPx, bboCapVertexRadiusPx, bboCapLineStrength, bboCapLinePad0; } ExtrusionStyle;
typedef struct { float x0, x1, y0, y1; uint32_t rawDepth, tileKey, rowIndex, sourceColumn0, sourceColumn1Exclusive; } ExtrusionInstance;
typedef struct { float x, y, originZ, baseZ, radiusX, radiusY, height; uint32_t fillRgba, sideRgba, topRgba, outlineRgba,
    buyRgba, sellRgba, shape, flags, segments; float outlineWidth; uint32_t badgeGlyph0Lo, badgeGlyph0Hi, badgeGlyph1Lo,
    badgeGlyph1Hi, badgeFlags; float badgeOpacity, textScale, textDepth, textBrightness, frameThickness, frameOpacity,
    dominanceGlow, frameExpansion, cornerLength, cornerThickness, cornerGlow, cornerOpacity, contourOpacity,
    contourThickness, silhouetteOpacity, silhouetteExpansion, silhouetteSoftness, dominanceT, dominance, badgeDepth,
    badgeBevel; } TradeInstance;
typedef struct { float x0, y0, x1, y1, z0, z1, r, g, b, a, borderThickness, lineStyle; } BboInstance;
typedef struct { float x0, x1, y0, y1, heightDip; uint32_t rgba, panelId; int32_t priceTicks; uint32_t flags; } PanelBar;
typedef struct { int32_t startSlice, endSliceExclusive, priceTicks; } BboRun;
typedef struct { int32_t seriesKey, lineKind, style; float thicknessDip; uint32_t rgba; float chartLeft, chartTop,
    chartWidth, chartHeight, slotX, slotWidth, sourceLeftU, sourceRightU; int32_t sourceSliceCount,
    visiblePriceMinTicks, visiblePriceMaxTicks, crispCenterRows; } BboDrawDesc;
typedef struct { int32_t width, height, dpiX, dpiY, enableD2D, debugLayer; } InitOptions;
typedef struct { float x, y, width, height; uint32_t rgba; } Rect;
typedef struct { int32_t minuteKey, width, height, rowPitchBytes; } TileDescHead;

/* What one frame drew, written out at EndFrame. */
typedef struct {
    long clears, rects, polylines, lineVertices, solidQuads, bubbles, meshVertices, tileUploads, tiles, text,
        projectedTrades, projectedBbo, extrusions, deltaArrows, panelBars, bboSeriesDraws, panelBarsById[5],
        antiAliasingCalls, tradeShape, tradeFlags, tradeSegments, tradeSize, tradeBadges;
    char rectRuns[2048];
} Counts;

typedef struct {
    int width, height, inFrame, antiAliasingMode;
    long frame;
    Counts counts;
    char error[256];
} Renderer;

static char lastError[256];

static int fail(Renderer *r, const char *message)
{
    snprintf(r ? r->error : lastError, sizeof lastError, "%s", message);
    return 1;
}

/* A draw is accepted only inside a frame and with a non-negative count and a buffer for it. */
static int draw(Renderer *r, const void *items, int count, long *counter, long add)
{
    if (!r) return fail(NULL, "invalid renderer handle");
    if (!r->inFrame) return fail(r, "draw outside BeginFrame/EndFrame");
    if (count < 0 || (count > 0 && !items)) return fail(r, "bad item buffer or count");
    *counter += add;
    return 0;
}

int T3dxPing(void) { return 1; }
int T3dxGetApiVersion(void) { return API_VERSION; }

int T3dxGetStructSize(int structId)
{
    switch (structId) {
    case 1: return sizeof(SceneDesc);
    case 2: return sizeof(ExtrusionStyle);
    case 3: return sizeof(ExtrusionInstance);
    case 4: return sizeof(TradeInstance);
    case 5: return sizeof(BboInstance);
    case 6: return sizeof(PanelBar);
    case 7: return sizeof(BboRun);
    case 8: return sizeof(BboDrawDesc);
    default: return 0;
    }
}

int T3dxCreateRenderer(intptr_t hwnd, const InitOptions *options, intptr_t *handle)
{
    (void)hwnd;
    *handle = 0;
    if (!options || options->width <= 0 || options->height <= 0) return fail(NULL, "the renderer needs a positive size");
    Renderer *r = calloc(1, sizeof *r);
    if (!r) return fail(NULL, "out of memory");
    r->width = options->width;
    r->height = options->height;
    *handle = (intptr_t)r;
    return 0;
}

void T3dxDestroyRenderer(intptr_t handle) { free((Renderer *)handle); }

int T3dxResize(intptr_t handle, int width, int height)
{
    Renderer *r = (Renderer *)handle;
    if (!r) return fail(NULL, "invalid renderer handle");
    if (width <= 0 || height <= 0) return fail(r, "the renderer needs a positive size");
    r->width = width;
    r->height = height;
    return 0;
}

int T3dxBeginFrame(intptr_t handle)
{
    Renderer *r = (Renderer *)handle;
    if (!r) return fail(NULL, "invalid renderer handle");
    if (r->inFrame) return fail(r, "BeginFrame inside a frame");
    memset(&r->counts, 0, sizeof r->counts);
    r->inFrame = 1;
    return 0;
}


int T3dxEndFrame(intptr_t handle, int syncInterval)
{
    (void)syncInterval;
    Renderer *r = (Renderer *)handle;
    if (!r) return fail(NULL, "invalid renderer handle");
    if (!r->inFrame) return fail(r, "EndFrame without BeginFrame");
    r->inFrame = 0;
    r->frame++;
    const char *path = getenv("BRASAZO_RENDERER_LOG");
    FILE *log = path && *path ? fopen(path, "a") : NULL;
    if (!log) return 0;
    Counts *c = &r->counts;
    fprintf(log, "frame=%ld size=%dx%d clears=%ld rects=%ld polylines=%ld lineVertices=%ld solidQuads=%ld bubbles=%ld "
            "meshVertices=%ld tileUploads=%ld tiles=%ld text=%ld projectedTrades=%ld projectedBbo=%ld extrusions=%ld "
            "deltaArrows=%ld panelBars=%ld bboSeriesDraws=%ld rectRuns=%s panelBarsById=%ld,%ld,%ld,%ld "
            "antiAliasingCalls=%ld antiAliasingMode=%d tradeShape=%ld tradeFlags=%ld tradeSegments=%ld tradeSize=%ld tradeBadges=%ld\n",
            r->frame, r->width, r->height, c->clears, c->rects, c->polylines, c->lineVertices, c->solidQuads, c->bubbles,
            c->meshVertices, c->tileUploads, c->tiles, c->text, c->projectedTrades, c->projectedBbo, c->extrusions,
            c->deltaArrows, c->panelBars, c->bboSeriesDraws, c->rectRuns[0] ? c->rectRuns : "-",
            c->panelBarsById[1], c->panelBarsById[2], c->panelBarsById[3], c->panelBarsById[4],
            c->antiAliasingCalls, r->antiAliasingMode, c->tradeShape, c->tradeFlags, c->tradeSegments, c->tradeSize, c->tradeBadges);
    fclose(log);
    return 0;
}

int T3dxDrawPolyline(intptr_t handle, const void *vertices, int count, float strokeWidth, uint32_t rgba)
{
    (void)rgba;
    Renderer *r = (Renderer *)handle;
    if (r && (count == 1 || !(strokeWidth > 0))) return fail(r, "a polyline needs two vertices and a positive width");
    int result = draw(r, vertices, count, r ? &r->counts.lineVertices : NULL, count);
    if (result == 0) r->counts.polylines++;
    return result;
}

#define COUNTED(name, field, type) \
    int name(intptr_t handle, const type *items, int count) \
    { Renderer *r = (Renderer *)handle; return draw(r, items, count, r ? &r->counts.field : NULL, count); }
#define SCENE_COUNTED(name, field, type) \
    int name(intptr_t handle, const SceneDesc *scene, const type *items, int count) \
    { Renderer *r = (Renderer *)handle; return scene_draw(r, scene, items, count, r ? &r->counts.field : NULL); }

/* A projected draw also needs the scene it is seen through. */
static int scene_draw(Renderer *r, const SceneDesc *scene, const void *items, int count, long *counter)
{
    if (r && !scene) return fail(r, "no scene");
    return draw(r, items, count, counter, count);
}

/* A batch of rects is logged as the smallest x it reaches and its count. */
int T3dxDrawRects(intptr_t handle, const Rect *items, int count)
{
    Renderer *r = (Renderer *)handle;
    int result = draw(r, items, count, r ? &r->counts.rects : NULL, count);
    if (result != 0 || count == 0) return result;
    float x = items[0].x;
    for (int i = 1; i < count; i++) if (items[i].x < x) x = items[i].x;
    size_t used = strlen(r->counts.rectRuns);
    snprintf(r->counts.rectRuns + used, sizeof r->counts.rectRuns - used, "%s%d:%d", used ? "," : "", (int)x, count);
    return 0;
}

COUNTED(T3dxDrawSolidQuads, solidQuads, void)
COUNTED(T3dxDrawTradeBubbles, bubbles, void)
COUNTED(T3dxDrawHeatmapBlockMesh, meshVertices, void)
COUNTED(T3dxDrawHeatmapTileRegionsBatch, tiles, void)
COUNTED(T3dxDrawHeatmapTileQuadsBatch, tiles, void)
COUNTED(T3dxDrawBboSeriesBatch, bboSeriesDraws, BboDrawDesc)

int T3dxDrawProjectedTradeInstances(intptr_t handle, const SceneDesc *scene, const TradeInstance *items, int count)
{
    Renderer *r = (Renderer *)handle;
    int result = scene_draw(r, scene, items, count, r ? &r->counts.projectedTrades : NULL);
    for (int i = 0; result == 0 && i < count; i++) {
        Counts *c = &r->counts;
        if (i == 0) c->tradeShape = items[i].shape;
        c->tradeFlags |= items[i].flags;
        if (items[i].segments > c->tradeSegments) c->tradeSegments = items[i].segments;
        c->tradeSize += (long)(items[i].radiusX + items[i].radiusY + items[i].height);
        if (items[i].badgeGlyph0Lo) c->tradeBadges++;
    }
    return result;
}
SCENE_COUNTED(T3dxDrawProjectedBboInstances, projectedBbo, BboInstance)
SCENE_COUNTED(T3dxDrawHeatmapDeltaArrowInstances, deltaArrows, BboInstance)

int T3dxDrawPanelBarInstances(intptr_t handle, const SceneDesc *scene, const PanelBar *items, int count)
{
    Renderer *r = (Renderer *)handle;
    int result = scene_draw(r, scene, items, count, r ? &r->counts.panelBars : NULL);
    for (int i = 0; result == 0 && i < count; i++)
        if (items[i].panelId >= 1 && items[i].panelId <= 4) r->counts.panelBarsById[items[i].panelId]++;
    return result;
}

int T3dxDrawHeatmapExtrusionInstances(intptr_t handle, const SceneDesc *scene, const ExtrusionStyle *style, const ExtrusionInstance *items, int count)
{
    Renderer *r = (Renderer *)handle;
    if (r && (!scene || !style)) return fail(r, "no scene or style");
    return draw(r, items, count, r ? &r->counts.extrusions : NULL, count);
}

/* Uploads and settings are accepted in or out of a frame. */
static int accept(intptr_t handle, int ok, const char *message)
{
    Renderer *r = (Renderer *)handle;
    if (!r) return fail(NULL, "invalid renderer handle");
    return ok ? 0 : fail(r, message);
}

int T3dxClear(intptr_t handle, uint32_t rgba)
{
    (void)rgba;
    int result = accept(handle, 1, "");
    if (result == 0) ((Renderer *)handle)->counts.clears++;
    return result;
}

int T3dxUploadRobotMesh(intptr_t handle, const void *vertices, int count) { return accept(handle, count >= 0 && (count == 0 || vertices), "bad mesh"); }
int T3dxUploadBboSeries(intptr_t handle, int seriesKey, const BboRun *runs, int runCount, uint64_t signature) { (void)seriesKey; (void)signature; return accept(handle, runCount >= 0 && (runCount == 0 || runs), "bad BBO series"); }
int T3dxReleaseBboSeries(intptr_t handle, int seriesKey) { (void)seriesKey; return accept(handle, 1, ""); }
int T3dxRetainBboSeries(intptr_t handle, const int *keys, int count) { return accept(handle, count >= 0 && (count == 0 || keys), "bad series keys"); }
int T3dxSetPreferredHeatmapPath(intptr_t handle, int path) { (void)path; return accept(handle, 1, ""); }
int T3dxSetAntiAliasingMode(intptr_t handle, int mode)
{
    int result = accept(handle, mode >= 0, "bad anti-aliasing mode");
    if (result == 0) { ((Renderer *)handle)->antiAliasingMode = mode; ((Renderer *)handle)->counts.antiAliasingCalls++; }
    return result;
}
int T3dxSetHeatmapPalette10(intptr_t handle, const uint32_t *rgba10) { return accept(handle, rgba10 != NULL, "no palette"); }
int T3dxSetHeatmapSamplerMode(intptr_t handle, int mode) { return accept(handle, mode >= 0, "bad sampler mode"); }
int T3dxSetHeatmapSmoothAggregateTicks(intptr_t handle, int ticks) { return accept(handle, ticks >= 0, "bad smoothing"); }
int T3dxReleaseMinuteTile(intptr_t handle, int minuteKey) { (void)minuteKey; return accept(handle, 1, ""); }
int T3dxUpdateMinuteTileDescV2(intptr_t handle, const TileDescHead *desc) { return accept(handle, desc && desc->width > 0 && desc->height > 0, "bad tile descriptor"); }

int T3dxUploadMinuteTile16V2(intptr_t handle, const TileDescHead *desc, const uint16_t *data)
{
    Renderer *r = (Renderer *)handle;
    int result = accept(handle, desc && data && desc->width > 0 && desc->height > 0 && desc->rowPitchBytes >= desc->width * 2, "bad tile upload");
    if (result == 0) r->counts.tileUploads++;
    return result;
}

int T3dxUpdateMinuteTile16Region(intptr_t handle, int minuteKey, int x, int y, int width, int height, int rowPitchBytes, const uint16_t *data)
{
    (void)minuteKey;
    Renderer *r = (Renderer *)handle;
    int result = accept(handle, data && x >= 0 && y >= 0 && width > 0 && height > 0 && rowPitchBytes >= width * 2, "bad tile region");
    if (result == 0) r->counts.tileUploads++;
    return result;
}

static int text(intptr_t handle, const uint16_t *value, float sizeDip)
{
    Renderer *r = (Renderer *)handle;
    if (r && (!value || !(sizeDip > 0))) return fail(r, "text needs a string and a positive size");
    return draw(r, value, 0, r ? &r->counts.text : NULL, 1);
}

int T3dxDrawTextUtf16(intptr_t handle, const uint16_t *value, float x, float y, float sizeDip, uint32_t rgba) { (void)x; (void)y; (void)rgba; return text(handle, value, sizeDip); }
int T3dxDrawTextRotatedUtf16(intptr_t handle, const uint16_t *value, float x, float y, float sizeDip, uint32_t rgba, float angle) { (void)x; (void)y; (void)rgba; (void)angle; return text(handle, value, sizeDip); }

/* Copies the last error as UTF-16 (the messages are ASCII) and returns its length. */
int T3dxGetLastError(intptr_t handle, uint16_t *buffer, int chars)
{
    const char *message = handle ? ((Renderer *)handle)->error : lastError;
    int length = (int)strlen(message);
    if (!buffer || chars <= 0) return length;
    if (length >= chars) length = chars - 1;
    for (int i = 0; i < length; i++) buffer[i] = (uint16_t)message[i];
    buffer[length] = 0;
    return length;
}
