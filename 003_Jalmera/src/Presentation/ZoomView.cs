using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Jalmera.Presentation;

/// <summary>
/// A page or a photo shown with a real zoom: the bitmap over its own units (page points or
/// photo pixels), the marks drawn over it, scrolled by dragging and zoomed with Ctrl + wheel.
/// In mark mode a drag draws a rectangle instead, handed back in fractions of the content.
/// </summary>
public sealed class ZoomView : Grid
{
    private readonly ScrollViewer _scroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Background = Brushes.Transparent,
    };
    private readonly Grid _content = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private readonly Canvas _drawing = new() { Background = Brushes.Transparent };
    private readonly Rectangle _region = new()
    {
        Stroke = AnnotationLayer.Outline, Fill = AnnotationLayer.Fill, StrokeThickness = 1.5, Visibility = Visibility.Collapsed,
    };
    private readonly TextBlock _message = new()
    {
        Foreground = Brushes.LightSteelBlue, FontSize = 14, TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16),
    };
    // A zoom change restarts the timer, so a run of wheel steps settles once.
    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private double _width, _height;
    private Point? _dragFrom;
    private Point _scrollFrom;

    /// <summary>The rectangle drawn in mark mode, in fractions of the content.</summary>
    public event Action<Rect>? RegionDrawn;
    public event Action? ZoomChanged;
    /// <summary>Raised once a zoom has stopped changing, for a sharper render.</summary>
    public event Action? ZoomSettled;

    public AnnotationLayer Marks { get; } = new();
    public BitmapSource? Bitmap { get; private set; }
    /// <summary>Screen units per content unit: 1 shows a page point as one device-independent pixel.</summary>
    public double Zoom { get; private set; } = 1;
    public bool MarkMode { get; set; }

    public ZoomView()
    {
        _content.Children.Add(_image);
        _content.Children.Add(Marks);
        _drawing.Children.Add(_region);
        _content.Children.Add(_drawing);
        _scroll.Content = _content;
        Children.Add(_scroll);
        Children.Add(_message);
        _settle.Tick += (_, _) => { _settle.Stop(); ZoomSettled?.Invoke(); };

        _scroll.PreviewMouseWheel += (_, e) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || Bitmap is null) return;
            e.Handled = true;
            ZoomAround(Zoom * (e.Delta > 0 ? 1.25 : 0.8), e.GetPosition(_scroll));
        };
        _content.MouseLeftButtonDown += (_, e) =>
        {
            if (Bitmap is null) return;
            _dragFrom = MarkMode ? e.GetPosition(_content) : e.GetPosition(_scroll);
            _scrollFrom = new Point(_scroll.HorizontalOffset, _scroll.VerticalOffset);
            _content.CaptureMouse();
            e.Handled = true;
        };
        _content.MouseMove += (_, e) =>
        {
            if (_dragFrom is not { } from) return;
            if (MarkMode)
            {
                var r = new Rect(from, e.GetPosition(_content));
                Canvas.SetLeft(_region, r.X); Canvas.SetTop(_region, r.Y);
                _region.Width = r.Width; _region.Height = r.Height;
                _region.Visibility = Visibility.Visible;
            }
            else
            {
                var at = e.GetPosition(_scroll);
                _scroll.ScrollToHorizontalOffset(_scrollFrom.X - (at.X - from.X));
                _scroll.ScrollToVerticalOffset(_scrollFrom.Y - (at.Y - from.Y));
            }
        };
        _content.MouseLeftButtonUp += (_, e) =>
        {
            if (_dragFrom is not { } from) return;
            _dragFrom = null;
            _content.ReleaseMouseCapture();
            _region.Visibility = Visibility.Collapsed;
            if (!MarkMode || _content.Width <= 0 || _content.Height <= 0) return;
            var r = new Rect(from, e.GetPosition(_content));
            r.Intersect(new Rect(0, 0, _content.Width, _content.Height));
            // A click or a stroke under 6 screen units on a side draws nothing.
            if (r.IsEmpty || r.Width < 6 || r.Height < 6) return;
            RegionDrawn?.Invoke(new Rect(r.X / _content.Width, r.Y / _content.Height,
                r.Width / _content.Width, r.Height / _content.Height));
        };
        Clear("");
    }

    /// <summary>Shows a bitmap of content <paramref name="width"/> by <paramref name="height"/>
    /// units; a fresh content is fitted to the width, otherwise the zoom and place stay.</summary>
    public void SetContent(BitmapSource bitmap, double width, double height, bool fit)
    {
        Bitmap = bitmap;
        _image.Source = bitmap;
        _width = width; _height = height;
        ShowContent();
        if (fit) FitWidth();
        else Apply(Zoom);
    }

    /// <summary>A sharper bitmap of the same content, at the same zoom and place.</summary>
    public void ReplaceBitmap(BitmapSource bitmap)
    {
        Bitmap = bitmap;
        _image.Source = bitmap;
    }

    /// <summary>Puts the content away and says why in its place.</summary>
    public void Clear(string message)
    {
        Bitmap = null;
        _image.Source = null;
        _message.Text = message;
        _message.Visibility = Visibility.Visible;
        _scroll.Visibility = Visibility.Collapsed;
    }

    public void ShowContent()
    {
        _message.Visibility = Visibility.Collapsed;
        _scroll.Visibility = Visibility.Visible;
    }

    public void ZoomIn() => ZoomAround(Zoom * 1.25, Middle());
    public void ZoomOut() => ZoomAround(Zoom * 0.8, Middle());

    /// <summary>The reading size: one content unit per screen unit, so a page's print reads at
    /// its printed size.</summary>
    public void Reading() => ZoomAround(1, Middle());

    public void FitWidth()
    {
        if (_width <= 0) return;
        Apply(Math.Max(1, Viewport().Width - 4) / _width);
        _scroll.ScrollToHorizontalOffset(0);
        _scroll.ScrollToVerticalOffset(0);
    }

    public void FitPage()
    {
        if (_width <= 0 || _height <= 0) return;
        var view = Viewport();
        Apply(Math.Min(Math.Max(1, view.Width - 4) / _width, Math.Max(1, view.Height - 4) / _height));
        _scroll.ScrollToHorizontalOffset(0);
        _scroll.ScrollToVerticalOffset(0);
    }

    /// <summary>Fills the view with a region given in fractions of the content and centres it;
    /// a <paramref name="maxZoom"/> above 0 caps the zoom.</summary>
    public void ZoomToRegion(Rect fraction, double maxZoom)
    {
        if (_width <= 0 || _height <= 0 || fraction.IsEmpty) return;
        var view = Viewport();
        double zoom = Math.Min(view.Width / Math.Max(1e-6, fraction.Width * _width),
                               view.Height / Math.Max(1e-6, fraction.Height * _height));
        if (maxZoom > 0) zoom = Math.Min(zoom, maxZoom);
        Apply(zoom);
        _scroll.UpdateLayout();
        _scroll.ScrollToHorizontalOffset((fraction.X + fraction.Width / 2) * _width * Zoom - view.Width / 2);
        _scroll.ScrollToVerticalOffset((fraction.Y + fraction.Height / 2) * _height * Zoom - view.Height / 2);
    }

    /// <summary>The part of the content on screen, in fractions of it.</summary>
    public Rect VisibleFraction()
    {
        if (_content.Width <= 0 || _content.Height <= 0) return new Rect(0, 0, 1, 1);
        var seen = new Rect(_scroll.HorizontalOffset / _content.Width, _scroll.VerticalOffset / _content.Height,
            _scroll.ViewportWidth / _content.Width, _scroll.ViewportHeight / _content.Height);
        seen.Intersect(new Rect(0, 0, 1, 1));
        return seen.IsEmpty ? new Rect(0, 0, 1, 1) : seen;
    }

    private Size Viewport() => new(
        _scroll.ViewportWidth > 0 ? _scroll.ViewportWidth : ActualWidth > 0 ? ActualWidth : 700,
        _scroll.ViewportHeight > 0 ? _scroll.ViewportHeight : ActualHeight > 0 ? ActualHeight : 700);

    private Point Middle() { var v = Viewport(); return new Point(v.Width / 2, v.Height / 2); }

    /// <summary>Zooms keeping the content under a point of the view where it is.</summary>
    private void ZoomAround(double zoom, Point at)
    {
        if (_width <= 0) return;
        double x = (_scroll.HorizontalOffset + at.X) / Zoom, y = (_scroll.VerticalOffset + at.Y) / Zoom;
        Apply(zoom);
        _scroll.UpdateLayout();
        _scroll.ScrollToHorizontalOffset(x * Zoom - at.X);
        _scroll.ScrollToVerticalOffset(y * Zoom - at.Y);
    }

    private void Apply(double zoom)
    {
        // Between 5 % and 1600 %.
        Zoom = Math.Clamp(zoom, 0.05, 16);
        _content.Width = _width * Zoom;
        _content.Height = _height * Zoom;
        ZoomChanged?.Invoke();
        _settle.Stop();
        _settle.Start();
    }
}
