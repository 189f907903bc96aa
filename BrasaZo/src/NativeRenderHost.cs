using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BrasaZo;

/// <summary>
/// Hosts the native renderer in a child window of the chart area. It owns the renderer from
/// NativeRendererFactory, attaches it to the child window, resizes it with the element and draws
/// each frame handed to it. A renderer that cannot start leaves the host showing nothing and its
/// error in InitializationError.
/// </summary>
internal sealed class NativeRenderHost : HwndHost
{
    private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipChildren = 0x02000000;
    private INativeChartRenderer? renderer;

    internal bool InitializationAttempted { get; private set; }

    internal string InitializationError { get; private set; } = string.Empty;

    internal bool IsRendererReady => renderer != null && renderer.IsReady;

    /// <summary>
    /// The chart's size in pixels, which frames are projected into.
    /// </summary>
    internal float PixelWidth => (float)(ActualWidth * DpiScale());

    internal float PixelHeight => (float)(ActualHeight * DpiScale());

    internal string RenderVersion => IsRendererReady ? "renderer API " + NativeInterop.T3dxGetApiVersion() : "Unavailable";

    internal void Draw(NativeChartRenderFrame frame)
    {
        if (IsRendererReady)
            renderer!.Draw(frame);
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        var dpi = DpiScale();
        int width = Math.Max(1, (int)(ActualWidth * dpi)), height = Math.Max(1, (int)(ActualHeight * dpi));
        nint hwnd = CreateWindowEx(0, "static", string.Empty, WsChild | WsVisible | WsClipChildren, 0, 0, width, height, hwndParent.Handle, 0, 0, 0);
        InitializationAttempted = true;
        renderer = NativeRendererFactory.CreateAttached(hwnd, width, height, dpi, out string error);
        InitializationError = error;
        return new HandleRef(this, hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        renderer?.Dispose();
        renderer = null;
        DestroyWindow(hwnd.Handle);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        var dpi = DpiScale();
        renderer?.Resize(Math.Max(1, (int)(sizeInfo.NewSize.Width * dpi)), Math.Max(1, (int)(sizeInfo.NewSize.Height * dpi)), dpi);
    }

    private double DpiScale() => System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);
}
