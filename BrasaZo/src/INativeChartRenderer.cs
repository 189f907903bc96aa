/*
 * Abstracts a native chart renderer that is attached to a window handle, resized, cleared and
 * asked to draw frames, and that reports readiness and pending deferred heatmap uploads.
 */
using System;

namespace BrasaZo
{
    internal interface INativeChartRenderer : IDisposable
    {
        bool IsReady { get; }
        bool HasDeferredHeatmapUploads { get; }
        int DeferredHeatmapUploadCount { get; }
        void Attach(IntPtr windowHandle, int width, int height, double dpiScale);
        void Resize(int width, int height, double dpiScale);
        void Clear(uint rgba);
        void Draw(NativeChartRenderFrame frame);
    }
}
