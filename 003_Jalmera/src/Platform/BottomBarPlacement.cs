using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Jalmera.Platform;

/// <summary>
/// Keeps Jalmera's bar docked on the desktop: a frameless window on top of the others, at the bottom
/// centre of its screen's work area until the technician moves it, then at the position remembered,
/// always inside a work area. Positions are in device pixels.
/// </summary>
public sealed class BottomBarPlacement : IDisposable
{
    private const int WmSettingChange = 0x1A, WmDisplayChange = 0x7E, SpiSetWorkArea = 0x2F;

    private readonly Window _window;
    private HwndSource? _source;
    // The remembered top-left corner; null leaves the bar docked at the bottom centre.
    private int? _x, _y;

    public BottomBarPlacement(Window window)
    {
        _window = window;
        // The bar draws its own move handle and resize corners, so Windows draws no frame.
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        window.Topmost = true;
    }

    /// <summary>Starts following the screens once the window has its handle, and places the bar.</summary>
    public void Attach()
    {
        _source = HwndSource.FromHwnd(new WindowInteropHelper(_window).Handle);
        _source?.AddHook(Hook);
        Reposition();
    }

    /// <summary>The position to keep; null for either leaves the bar docked.</summary>
    public void RestorePosition(int? x, int? y)
    {
        _x = x;
        _y = y;
    }

    /// <summary>The bar's bounds now, whose corner becomes the position kept.</summary>
    public PixelBounds RememberPosition()
    {
        var bounds = DesktopScreens.WindowBounds(_window);
        _x = bounds.X;
        _y = bounds.Y;
        return bounds;
    }

    /// <summary>
    /// Moves the bar by a drag of its move handle. The handle sits in the bar's scaled content, so
    /// the change comes in content units: the content's scale and the screen's DPI make it pixels.
    /// </summary>
    public void MoveBy(double dx, double dy)
    {
        var scale = (_window.Content as FrameworkElement)?.LayoutTransform.Value.M11 ?? 1;
        var dpi = VisualTreeHelper.GetDpi(_window);
        var bounds = DesktopScreens.WindowBounds(_window);
        _x = bounds.X + (int)Math.Round(dx * scale * dpi.DpiScaleX);
        _y = bounds.Y + (int)Math.Round(dy * scale * dpi.DpiScaleY);
        Place(bounds.Width, bounds.Height);
    }

    /// <summary>Gives the bar a size in device-independent units and places it again.</summary>
    public void SetSize(double width, double height)
    {
        var dpi = VisualTreeHelper.GetDpi(_window);
        Place((int)Math.Ceiling(width * dpi.DpiScaleX), (int)Math.Ceiling(height * dpi.DpiScaleY));
    }

    /// <summary>Places the bar again at its size now.</summary>
    public void Reposition()
    {
        var bounds = DesktopScreens.WindowBounds(_window);
        Place(bounds.Width, bounds.Height);
    }

    public void Dispose() => _source?.RemoveHook(Hook);

    private void Place(int width, int height)
    {
        var bounds = DesktopScreens.WindowBounds(_window);
        var wanted = new PixelBounds(_x ?? bounds.X, _y ?? bounds.Y, width, height);
        var work = DesktopScreens.Nearest(wanted).Work;
        if (_x is null || _y is null)
            wanted = wanted with { X = work.X + (work.Width - width) / 2, Y = work.Y + work.Height - height };
        DesktopScreens.Place(_window, wanted.Within(work), true);
    }

    private nint Hook(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        // A screen added, removed or resized, or a taskbar moved, changes the work areas: the bar is
        // placed again so it stays on a screen.
        if (message == WmDisplayChange || message == WmSettingChange && wParam == SpiSetWorkArea)
        {
            try { Reposition(); }
            catch (Win32Exception) { }
        }
        return 0;
    }
}
