using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jalmera.Services;
using Jalmera.Services.Kira;
using LibraryDocument = Jalmera.Services.Kira.LibraryDocument;

namespace Jalmera.Presentation;

public sealed partial class TechnicalPanel : Window, Platform.IVisibleToJalmera
{
    /// <summary>
    /// Remember what is on the panel and answer with the id by which it is spoken about.
    /// Bounded: only the last views stay reachable.
    /// </summary>
    private string Remember(ViewSource source)
    {
        // Ids are a prefix plus the first 12 hex digits of a new GUID, so each remembered view
        // gets a short id that will not collide in practice.
        string id = "pv_" + Guid.NewGuid().ToString("N")[..12];
        _views[id] = source;
        _viewOrder.AddLast(id);
        LastViewId = id;
        // Only the eight newest views stay reachable. The oldest id is evicted from both the map
        // and the order list, so the two stay in step; an id looked up after eviction is no longer
        // found.
        while (_viewOrder.Count > 8)
        {
            _views.Remove(_viewOrder.First!.Value);
            _viewOrder.RemoveFirst();
        }
        return id;
    }

    /// <summary>A normalized rectangle as a region in the drawing's OWN pixels.</summary>
    private static object Region(Rect frame, int width, int height) =>
        new { x = (int)(frame.X * width), y = (int)(frame.Y * height),
              w = (int)(frame.Width * width), h = (int)(frame.Height * height) };

    /// <summary>Resize a drawing by a factor.</summary>
    private static BitmapSource Scale(BitmapSource source, double factor)
    {
        var scaled = new TransformedBitmap(source, new ScaleTransform(factor, factor));
        // Freezing makes the bitmap immutable and usable from threads other than the one that
        // created it.
        scaled.Freeze();
        return scaled;
    }

    /// <summary>Cut a rectangle out of a baked drawing and keep what was cut.</summary>
    private static BitmapSource Cut(BitmapSource source, double x, double y,
        double w, double h)
    {
        // Width and height are clamped to what is left of the bitmap past the truncated origin, so
        // a rectangle that runs off the right or bottom edge is cut short instead of overrunning.
        // For example, x=950, w=100 on a 1000-pixel-wide drawing gives a 50-pixel-wide cut.
        var rect = new Int32Rect((int)x, (int)y, (int)Math.Min(w, source.PixelWidth - (int)x),
            (int)Math.Min(h, source.PixelHeight - (int)y));
        var cut = new CroppedBitmap(source, rect);
        cut.Freeze();
        return cut;
    }

    private static (byte[] Bytes, string Mime) Encode(BitmapSource bitmap)
    {
        // PNG first — a drawing's lines are crisp — and JPEG only when the PNG is over the size
        // limit. Lower quality is tried before shrinking.
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = new MemoryStream())
        {
            png.Save(stream);
            // The PNG limit, 1,800,000 bytes, is lower than the JPEG limit of 2,000,000. A PNG
            // just under 2 MB still goes on to the JPEG attempts.
            if (stream.Length <= 1_800_000)
                return (stream.ToArray(), "image/png");
        }

        foreach (int quality in new[] { 90, 80, 70 })
        {
            var jpeg = new JpegBitmapEncoder { QualityLevel = quality };
            jpeg.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            jpeg.Save(stream);
            if (stream.Length <= 2_000_000)
                return (stream.ToArray(), "image/jpeg");
        }
        // Still over the limit at quality 70: the whole picture, smaller on both axes.
        return Encode(Scale(bitmap, 0.7));
    }

    /// <summary>
    /// Flat and Sharp are the Spanish and English labels for the same field. Each pattern matches
    /// either language's wording case-insensitively.
    /// </summary>
    private static readonly (string Flat, string Sharp, System.Text.RegularExpressions.Regex Pattern)[] SensorFields = new[]
    {
        ("Ubicación", "Location",
            new System.Text.RegularExpressions.Regex(@"\b(locat\w*|mounted|install\w*|position\w*|ubicad\w*|montad\w*)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
        ("Conector", "Connector",
            new System.Text.RegularExpressions.Regex(@"\b(connector|plug|harness|conector)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
        ("Alimentación", "Supply",
            new System.Text.RegularExpressions.Regex(@"\b(supply|reference voltage|vref|battery|ignition|power|alimentaci\w*)\b|\b(5|12|24)\s?v(dc)?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
        ("Tierra", "Ground",
            new System.Text.RegularExpressions.Regex(@"\b(ground|gnd|return|tierra|masa)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
        ("Señal", "Signal",
            new System.Text.RegularExpressions.Regex(@"\b(signal|output|input|se[ñn]al)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
        ("Valores", "Values",
            new System.Text.RegularExpressions.Regex(@"\b\d+(\.\d+)?\s?(v|vdc|volts?|ohms?|kohms?|kpa|psi|bar|hz|ma)\b|Ω|°[cf]", System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
    };

    /// <summary>
    /// Matches pin or cavity references ("pin A12", "cavidad 3"), numbered connectors ("connector
    /// C2") and short J/X designators such as J1 or X12.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PinPattern = new(
        @"\b(pin|pins|cavity|cavidad|terminal)\s*[A-Z]?\d+|\b(connector|conector)\s+[A-Z]?\d+|\bJ\d{1,2}\b|\bX\d{1,2}\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Page-local circuit labels: A23/21, C377/2, IV11/9.</summary>
    private static readonly System.Text.RegularExpressions.Regex Designation = new(
        @"\b(?:([A-Z]{2,4})\s+)?([A-Z]*\d+)/(\d+)\b");

    private void Close(object sender, RoutedEventArgs e) => HidePanel();

    private void Pin(object sender, RoutedEventArgs e)
    {
        // The checked state is applied to the window and stored in settings in one step, so the
        // pin survives a restart. A null IsChecked counts as unpinned.
        _d.Settings.TechnicalPanelTopmost = Topmost = _pin.IsChecked == true;
        _d.SaveSettings();
    }

    private void Search(object sender, RoutedEventArgs e) => _ = SearchAsync(_query.Text);

    private void SearchKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) _ = SearchAsync(_query.Text);
    }

    private void FindSensors(object sender, RoutedEventArgs e) => _ = SensorsAsync(_sensorQuery.Text);

    private void SensorKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) _ = SensorsAsync(_sensorQuery.Text);
    }

    private void TabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the selectors inside the tabs: only the tab control's
        // own change loads the photos.
        if (e.Source != _tabs || _tabs.SelectedItem != PhotosTab) return;
        LoadPhotos();
    }

    /// <summary>
    /// Closing the window would destroy it, so outside shutdown a close is cancelled and the
    /// window hides instead.
    /// </summary>
    private void PanelClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_shutdown) return;
        e.Cancel = true;
        HidePanel();
    }

    private void PanelMoved(object sender, EventArgs e)
    {
        // A move saves at once, so any pending debounced save is stopped first to avoid a second,
        // redundant write.
        _saveBounds.Stop();
        RememberBounds();
    }

    private void BoundsChanged(object sender, EventArgs e)
    {
        // Until the panel has been placed, size and location changes come from its own placement
        // and are not saved back.
        if (!_placed) return;
        // Restarting the timer debounces a drag or resize into a single save after it settles.
        _saveBounds.Stop();
        _saveBounds.Start();
    }

    private void BoundsSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (!_placed) return;
        _saveBounds.Stop();
        _saveBounds.Start();
    }

    private void FoldDiagram()
    {
        _diagramFold.IsExpanded = false;
    }

    private void DrawingMarked(Rect r)
    {
        var photo = ShownPhoto;
        // With no photo shown, the mark is added without a "photo:" owner key.
        AddOwnMark(photo is null ? null : "photo:" + photo.Id, r);
    }

    /// <summary>Esc leaves the full screen the panel was put into.</summary>
    private void PanelKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _fullScreen is not null)
        {
            ToggleFullScreen();
            e.Handled = true;
        }
    }

    private void RememberManualPage()
    {
        RememberPage(Manual);
        if (Manual.Document is { } document)
            _lastShown = (document.Id, false);
    }

    private void RememberDiagramPage()
    {
        RememberPage(Diagram);
        if (Diagram.Document is { } document)
            _lastShown = (document.Id, true);
    }

    /// <summary>An answer with a state and a message as JSON, and no mark.</summary>
    internal static (string State, string Json, PanelMark? Mark) Render(string st, string message) =>
        (st, Json(new { st, message }), null);

    private sealed record Given(string Name, string Kind, double X, double Y);

    public sealed record Dependencies(
        KiraSync Kira,
        CaseStore Cases,
        Func<Guid?> CurrentCase,
        UserSettings Settings,
        Action SaveSettings)
    {
        /// <summary>Where documents kept on this computer are found: the data root the cases share.</summary>
        public CaseStore Documents => Cases;
    }

    public sealed record PageAnalysis(
        CircuitTracer Tracer,
        List<Platform.OcrWord> Words,
        double K,
        int Width,
        int Height);

    private sealed partial record ViewSource(
        LibraryDocument? Document,
        int Page,
        CaseAsset? Photo,
        int Width,
        int Height,
        PdfPane? Pane = null);
}
