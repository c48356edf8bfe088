/*
 * Places a piece of WPF content in its own native child window positioned over an owner window.
 * The constructor creates the HwndSource that hosts the content, optionally under an extra layered
 * STATIC window that Windows blends at a fixed alpha. It can also hook hit-testing so that mouse
 * input falls through to whatever lies beneath. Show measures the content, sizes and positions the
 * outermost window in owner client pixels, and rebuilds a rounded window region only when the size
 * or radius changed. Hide and Dispose reverse this, and every call works through the owner's
 * native handle.
 */
namespace lorveTra;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

// A child window hosting a piece of WPF content over the owner window,
// optionally click-through and translucent.
internal sealed class ChildOverlay : IDisposable
{
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int cmd);

    [DllImport("user32.dll")]
    private static extern bool ScreenToClient(nint hWnd, ref POINT point);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(int exStyle, string className, string? windowName,
        int style, int x, int y, int width, int height,
        nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(nint hWnd, uint colorKey, byte alpha, uint flags);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hWnd, nint region, bool redraw);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom,
        int ellipseWidth, int ellipseHeight);

    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_CLIPSIBLINGS = 0x04000000;
    private const int WS_CLIPCHILDREN = 0x02000000;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_LAYERED = 0x00080000;
    private const uint LWA_ALPHA = 0x00000002;
    private const int WM_NCHITTEST = 0x0084;
    private const int HTTRANSPARENT = -1;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;
    private const int SW_HIDE = 0;

    /// <summary>
    /// The owner supplies the DPI scale and the client coordinate space that Show and
    /// ScreenToOwnerClient use.
    /// </summary>
    private readonly Window _owner;
    private readonly UIElement _content;
    private readonly HwndSource _source;
    // Non-zero when the overlay renders translucent: a layered parent window
    // with the content window drawn inside it.
    private readonly nint _container;
    // The rounded clip goes on whichever window is the outermost visible one.
    private nint Outer => _container != 0 ? _container : _source.Handle;
    /// <summary>
    /// These record the last region built, so repeated Show calls with the same pixel size and
    /// radius skip rebuilding it; they start at zero, so the first Show with a positive radius
    /// always builds one.
    /// </summary>
    private Size _lastSize;
    private double _lastRadius;

    public bool IsOpen { get; private set; }

    // opacity < 1 renders the content translucently: the parent becomes a
    // layered window which the content window then draws into.
    public ChildOverlay(Window owner, UIElement content, bool clickThrough, double opacity = 1.0)
    {
        _owner = owner;
        _content = content;
        // EnsureHandle creates the owner's native window if it does not exist yet, so the overlay
        // can be parented before the owner is shown.
        nint ownerHandle = new WindowInteropHelper(owner).EnsureHandle();
        nint parent = ownerHandle;
        if (opacity < 1.0)
        {
            // A layered child window; Windows composites it at the given alpha.
            _container = CreateWindowEx(WS_EX_NOACTIVATE | WS_EX_LAYERED, "STATIC", null,
                WS_CHILD | WS_CLIPSIBLINGS | WS_CLIPCHILDREN, 0, 0, 1, 1, ownerHandle, 0, 0, 0);
            // If the layered window cannot be created, _container stays 0 and the content is
            // parented straight to the owner, so it draws opaque.
            if (_container != 0)
            {
                // The opacity becomes a byte alpha, e.g. 0.6 gives 153. The container is created
                // without WS_VISIBLE and first appears when Show passes SWP_SHOWWINDOW.
                SetLayeredWindowAttributes(_container, 0, (byte)Math.Round(Math.Clamp(opacity, 0.0, 1.0) * 255.0), LWA_ALPHA);
                parent = _container;
            }
        }
        // The window starts at 1×1 because Show sets the real size. Without a container it is
        // visible from creation at the owner's client origin. WS_EX_NOACTIVATE stops a click on it
        // from taking activation away from the owner.
        var parameters = new HwndSourceParameters("lorveTraOverlay")
        {
            ParentWindow = parent,
            WindowStyle = WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS,
            ExtendedWindowStyle = WS_EX_NOACTIVATE,
            Width = 1,
            Height = 1
        };
        _source = new HwndSource(parameters) { RootVisual = content };
        // The hook is added only for click-through overlays; otherwise the content receives mouse
        // input normally.
        if (clickThrough)
            _source.AddHook(PassClicksThrough);
    }

    /// <summary>
    /// Answering WM_NCHITTEST with HTTRANSPARENT makes Windows deliver the mouse message to the
    /// window underneath. Every other message returns 0 with handled left false, so HwndSource
    /// processes it as usual.
    /// </summary>
    private static nint PassClicksThrough(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WM_NCHITTEST)
            return 0;
        handled = true;
        return (nint)HTTRANSPARENT;
    }

    // The content's desired size in physical pixels
    public Size PixelSize
    {
        get
        {
            // Measuring against infinite space gives the content's natural size in DIPs, which is
            // scaled by the owner's DPI; e.g. 200 DIPs at 150% becomes 300 pixels.
            _content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            DpiScale dpi = VisualTreeHelper.GetDpi(_owner);
            return new Size(
                _content.DesiredSize.Width * dpi.DpiScaleX,
                _content.DesiredSize.Height * dpi.DpiScaleY);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    /// <summary>
    /// This converts screen coordinates into owner client pixels, the space Show's x and y are in,
    /// rounding to whole pixels so that 100.6 becomes 101.
    /// </summary>
    public Point ScreenToOwnerClient(Point screen)
    {
        var point = new POINT { X = (int)Math.Round(screen.X), Y = (int)Math.Round(screen.Y) };
        ScreenToClient(new WindowInteropHelper(_owner).Handle, ref point);
        return new Point(point.X, point.Y);
    }

    // cornerRadius (in DIPs) rounds the shaped window itself so no square corners show behind
    public void Show(int x, int y, double cornerRadius = 0)
    {
        // Rounding up keeps a fractional pixel from being clipped: 120.4 becomes 121.
        Size size = PixelSize;
        int w = (int)Math.Ceiling(size.Width);
        int h = (int)Math.Ceiling(size.Height);
        // Outer is the container when there is one, otherwise the content window. SWP_SHOWWINDOW
        // also re-shows a window hidden by Hide.
        SetWindowPos(Outer, 0, x, y, w, h, SWP_NOACTIVATE | SWP_SHOWWINDOW);
        // inside a layered parent the content window fills it exactly, edge to edge
        if (_container != 0)
            SetWindowPos(_source.Handle, 0, 0, 0, w, h, SWP_NOACTIVATE | SWP_SHOWWINDOW);
        // The region is rebuilt only when the pixel size or radius differs from the last one
        // applied.
        if (cornerRadius > 0 && (_lastSize != new Size(w, h) || _lastRadius != cornerRadius))
        {
            _lastSize = new Size(w, h);
            _lastRadius = cornerRadius;
            double scale = VisualTreeHelper.GetDpi(_owner).DpiScaleX;
            // d is the corner ellipse diameter in pixels; e.g. a radius of 8 DIPs at 125% gives 8
            // × 2 × 1.25 = 20.
            int d = (int)Math.Round(cornerRadius * 2 * scale);
            // CreateRoundRectRgn leaves out the right and bottom edges, hence w + 1 and h + 1.
            // Once SetWindowRgn succeeds the system owns the region, so it is not deleted here.
            SetWindowRgn(Outer, CreateRoundRectRgn(0, 0, w + 1, h + 1, d, d), redraw: true);
        }
        IsOpen = true;
    }

    /// <summary>
    /// This is a no-op unless Show ran since the last Hide; hiding the container also hides the
    /// content window inside it.
    /// </summary>
    public void Hide()
    {
        if (!IsOpen)
            return;
        ShowWindow(Outer, SW_HIDE);
        IsOpen = false;
    }

    /// <summary>
    /// The content window is destroyed first, then the layered container it was parented to.
    /// </summary>
    public void Dispose()
    {
        _source.Dispose();
        if (_container != 0)
            DestroyWindow(_container);
    }
}
