/*
 * A WPF dock panel that shows one PDF page at a time in a ZoomView, with a toolbar for paging,
 * zoom, marking and full screen, a collapsible details line and a legend of marks. It can also
 * swap the page for a read-only view of indexed text. OpenAsync and GoAsync render a draft bitmap
 * fitted to the pane, and SharpenAsync re-renders at the needed pixel width once a zoom settles.
 * Every open, page turn and Release bumps the shared _version counter, so a render that finishes
 * after a newer request is dropped instead of overwriting the screen. ShowMessage, Redisplay and
 * OpenAsync call HideText first to leave text mode.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jalmera.Platform;
using Jalmera.Services.Kira;
using static Jalmera.Presentation.Language;
using Dock = System.Windows.Controls.Dock;
using DateTime = System.DateTime;
using Orientation = System.Windows.Controls.Orientation;
using Timer = System.Threading.Timer;

namespace Jalmera.Presentation;

/// <summary>Document viewer: the original PDF rendered by Windows and shown
/// with a real zoom, toolbar and drawn marks.</summary>
public sealed class PdfPane : DockPanel
{
    /// <summary>
    /// Draws the page bitmap, zoom and marks; its RegionDrawn event is forwarded as MarkDrawn in
    /// the constructor.
    /// </summary>
    private readonly ZoomView _view = new();
    /// <summary>
    /// Details text rebuilt by UpdateToolbar; it stays collapsed until the Details button toggles
    /// it.
    /// </summary>
    private readonly TextBlock _info =
        new() { TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.LightSteelBlue,
                FontSize = 12, Margin = new System.Windows.Thickness(0, 2, 0, 6) };
    /// <summary>
    /// Typing an integer and pressing Enter jumps there; GoAsync clamps the number, so 0 or 999
    /// lands on the first or last page.
    /// </summary>
    private readonly TextBox _pageBox = new()
    { Width = 54, TextAlignment = TextAlignment.Center, VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
      Margin = new System.Windows.Thickness(4, 2, 4, 2) };
    private readonly TextBlock _count = new() { VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = System.Windows.Media.Brushes.WhiteSmoke, Margin = new System.Windows.Thickness(0, 0, 10, 0) };
    private readonly TextBlock _zoomText = new() { VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = System.Windows.Media.Brushes.WhiteSmoke, Width = 48, TextAlignment = TextAlignment.Center };
    private readonly WrapPanel _toolbar = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 0, 4) };
    private readonly TextBlock _title = new()
    { Foreground = System.Windows.Media.Brushes.LightSteelBlue, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new System.Windows.Thickness(0, 0, 0, 2) };
    private readonly System.Windows.Controls.Button _details = new() { Margin = new System.Windows.Thickness(2), Padding = new System.Windows.Thickness(6, 2, 6, 2) };
    private readonly System.Windows.Controls.ScrollViewer _legendBox = new()
    { MaxHeight = 64, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled, Visibility = System.Windows.Visibility.Collapsed };
    public System.Windows.Controls.Primitives.ToggleButton MarkButton { get; } = new()
    { Margin = new System.Windows.Thickness(2), Padding = new System.Windows.Thickness(6, 2, 6, 2) };
    private readonly TextBlock _legend = new() { TextWrapping = System.Windows.TextWrapping.Wrap,
                                                  Foreground = System.Windows.Media.Brushes.Gold, FontSize = 12,
                                                  Margin = new System.Windows.Thickness(0, 0, 0, 4),
                                                  Visibility = System.Windows.Visibility.Collapsed };
    public event Action? FullScreenRequested;
    public event Action<Rect>? MarkDrawn;
    public event Action? ClearOwnMarks;

    /// <summary>
    /// Renderer of the open document, owned by this pane and disposed when replaced or on Release;
    /// null means nothing is open, which also disables the toolbar.
    /// </summary>
    private PdfRenderer? _pdf;
    public LibraryDocument? Document { get; private set; }
    /// <summary>
    /// One-based page on screen; 0 means no page of the current document has been shown yet, which
    /// GoAsync treats as a fresh fit.
    /// </summary>
    public int Page { get; private set; }
    public int PageCount => _pdf?.PageCount ?? 0;
    public ZoomView View => _view;
    public string Empty { get; }
    /// <summary>
    /// Width of the bitmap currently shown, or 0 without one; SharpenAsync compares it with the
    /// width the zoom needs.
    /// </summary>
    public int RenderedPixels => _view.Bitmap?.PixelWidth ?? 0;
    public event Action? PageShown;
    /// <summary>
    /// Size of the last shown page as returned by PageSizeAsync; SharpenAsync needs its width to
    /// compute pixels without asking the renderer again.
    /// </summary>
    private (double W, double H) _size;
    /// <summary>
    /// Generation counter: a render keeps the value it started with and commits only if nothing has
    /// bumped it since.
    /// </summary>
    private long _version;

    public PdfPane(string empty)
    {
        Empty = empty;

        // Buttons are appended to the toolbar in call order, so the order of the Tool calls below
        // is the on-screen order; the tooltip doubles as the automation name for screen readers.
        System.Windows.Controls.Button Tool(string? text, string? help, Action action)
        {
            var button = new System.Windows.Controls.Button { Content = text, ToolTip = help, MinWidth = 34,
                                                      Margin = new System.Windows.Thickness(2), Padding = new System.Windows.Thickness(6, 2, 6, 2) };
            button.SetValue(AutomationProperties.NameProperty, help);
            button.Click += (_, _) => action();
            _toolbar.Children.Add(button);
            return button;
        }
        // On page 1 the clamp keeps the target at 1, and GoAsync returns early because the page is
        // already shown.
        Tool("◀", T("Página anterior", "Previous page"), () => GoAsync(Page - 1));
        _toolbar.Children.Add(_pageBox);
        _toolbar.Children.Add(_count);
        _pageBox.KeyDown += (_, e) =>
        {
            // Text that is not an integer is ignored; the task is discarded because a key handler
            // cannot await it.
            if (e.Key == Key.Enter && int.TryParse(_pageBox.Text, out var n)) _ = GoAsync(n);
        };
        Tool("▶", T("Página siguiente", "Next page"), () => GoAsync(Page + 1));
        Tool("−", T("Alejar (Ctrl + rueda)", "Zoom out (Ctrl + wheel)"), _view.ZoomOut);
        _toolbar.Children.Add(_zoomText);
        Tool("+", T("Acercar (Ctrl + rueda)", "Zoom in (Ctrl + wheel)"), _view.ZoomIn);
        Tool(T("Ancho", "Width"), T("Ajustar al ancho", "Fit width"), _view.FitWidth);
        Tool(T("Página", "Page"), T("Ver la página completa", "Fit page"), _view.FitPage);
        Tool(T("Lectura 100 %", "Read 100 %"), T("Tamaño de lectura: el texto impreso legible", "Reading size: printed text legible"),
            _view.Reading);
        MarkButton.Content = T("✎ Marcar", "✎ Mark");
        MarkButton.ToolTip = T("Arrastra un rectángulo sobre la página para marcarla (no cambia el original)",
            "Drag a rectangle on the page to mark it (the original is not changed)");
        AutomationProperties.SetName(MarkButton, (string?)MarkButton.ToolTip);
        // Mark mode follows the toggle state; while on, rectangles dragged on the view come back
        // through RegionDrawn and MarkDrawn.
        MarkButton.Click += (_, _) => _view.MarkMode = MarkButton.IsChecked == true;
        _toolbar.Children.Add(MarkButton);
        Tool(T("Borrar mis marcas", "Clear my marks"), T("Quita las marcas que hiciste en esta página",
                "Remove the marks you made on this page"), () => ClearOwnMarks?.Invoke());
        Tool(T("⛶ Pantalla completa", "⛶ Full screen"), T("El diagrama ocupa toda la pantalla (Esc para salir)",
                "The diagram fills the screen (Esc to leave)"), () => FullScreenRequested?.Invoke());
        _details.Content = T("Detalles ▾", "Details ▾"); _details.ToolTip = T("Mostrar u ocultar fuente, nota y aplicabilidad",
            "Show or hide source, note and applicability");
        // Toggles the details line and flips the arrow in the button caption to match.
        _details.Click += (_, _) =>
        {
            var shown = _info.Visibility != System.Windows.Visibility.Visible;
            _info.Visibility = shown ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _details.Content = shown ? T("Detalles ▴", "Details ▴") : T("Detalles ▾", "Details ▾");
        };
        _toolbar.Children.Add(_details);
        _view.RegionDrawn += r => MarkDrawn?.Invoke(r);

        SetDock(_toolbar, Dock.Top); Children.Add(_toolbar);
        SetDock(_title, Dock.Top); Children.Add(_title);
        _info.Visibility = System.Windows.Visibility.Collapsed;
        SetDock(_info, Dock.Top); Children.Add(_info);
        _legendBox.Content = _legend; SetDock(_legendBox, Dock.Top); Children.Add(_legendBox);

        // The source link opens only when SafeSourceUrl accepts it; if the shell cannot start a
        // browser, the note line says so instead of throwing.
        _textOpen.Click += (_, _) =>
        {
            var safe = SafeSourceUrl(_textUrl);
            if (safe is not null)
                try { Process.Start(new ProcessStartInfo(safe) { UseShellExecute = true }); }
                catch (Exception exception) when (exception is InvalidOperationException
                    or System.ComponentModel.Win32Exception) { _textNote.Text = T("No se pudo abrir el navegador.", "The browser could not be opened."); }
        };
        var textTop = new WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 4) };
        textTop.Children.Add(_textOpen); textTop.Children.Add(_textNote);
        SetDock(textTop, Dock.Top);
        _textPanel.Children.Add(textTop);
        _textPanel.Children.Add(_text);
        _textPanel.Visibility = System.Windows.Visibility.Collapsed;

        // The view and the text panel share one grid cell and only one is visible at a time; as
        // the dock panel's last child the grid fills the remaining space.
        var stack = new Grid();
        stack.Children.Add(_view);
        stack.Children.Add(_textPanel);
        Children.Add(stack);

        _view.ZoomChanged += () => _zoomText.Text = $"{_view.Zoom * 100:0} %";
        // A settled zoom starts a sharper render; the task is discarded and its own errors are
        // swallowed inside.
        _view.ZoomSettled += () => _ = SharpenAsync();
        // Starts empty with the toolbar disabled, because no renderer exists yet.
        _view.Clear(empty);
        UpdateToolbar();
    }

    public void ShowMessage(string text)
    {
        HideText();
        _view.Clear(text);
    }

    /// <summary>The indexed text while it is shown, otherwise null.</summary>
    public string? IndexedText => _textPanel.Visibility == System.Windows.Visibility.Visible ? _text.Text : null;
    /// <summary>
    /// True only while the text view shows a link that passed SafeSourceUrl.
    /// </summary>
    public bool CanOpenOriginal => _textOpen.Visibility == System.Windows.Visibility.Visible;

    public static string? SafeSourceUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
               uri.Host.Equals("static.nhtsa.gov", StringComparison.OrdinalIgnoreCase) ? uri.AbsoluteUri : null;
    private readonly DockPanel _textPanel = new();
    private readonly TextBox _text = new()
    {
        IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap,
        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
        Background = System.Windows.Media.Brushes.Transparent, Foreground = System.Windows.Media.Brushes.WhiteSmoke,
        BorderThickness = new System.Windows.Thickness(0), FontSize = 14, Padding = new System.Windows.Thickness(8),
    };
    private readonly System.Windows.Controls.Button _textOpen = new()
    {
        Content = T("Abrir el original en NHTSA", "Open the original at NHTSA"),
        Padding = new System.Windows.Thickness(8, 2, 8, 2), Margin = new System.Windows.Thickness(2),
    };
    private readonly TextBlock _textNote = new()
    {
        Foreground = System.Windows.Media.Brushes.LightSteelBlue, FontSize = 12,
        VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(8, 0, 0, 0),
        TextWrapping = System.Windows.TextWrapping.Wrap,
    };
    /// <summary>
    /// Link for the open button, kept as given and checked again on click.
    /// </summary>
    private string? _textUrl;
    /// <summary>
    /// Title that was showing before text mode, restored by HideText.
    /// </summary>
    private string _titleBehind = "";

    /// <summary>Shows the indexed text of a document in place of the rendered page.</summary>
    public void ShowIndexedText(string title, IReadOnlyList<(int Page, string Text)> pages, int page, string? url)
    {
        // Builds one text with a header per page and records where the requested page's header
        // starts; if that page is missing the offset stays 0 and the view starts at the top, and
        // with duplicate numbers the last one wins.
        var sb = new System.Text.StringBuilder();
        int start = 0;
        foreach (var (pageNumber, textOfPage) in pages)
        {
            if (pageNumber == page) start = sb.Length;
            sb.Append(T($"── Página {pageNumber} ──", $"── Page {pageNumber} ──")).Append("\n\n")
              .Append(textOfPage.Trim()).Append("\n\n");
        }
        // Compare first: a repeated answer must not remember its own
        // replacement text as the title and a return would restore
        // something that was never shown.
        if (_textPanel.Visibility != System.Windows.Visibility.Visible) _titleBehind = _title.Text;
        // Paging and zoom make no sense over plain text, so the toolbar is hidden until HideText.
        _toolbar.Visibility = System.Windows.Visibility.Collapsed;
        _title.Text = title;
        _textUrl = url;
        _text.Text = sb.ToString();
        _textOpen.Visibility = SafeSourceUrl(url) is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        _textNote.Text = T("Texto indexado: el PDF no se guarda en KIRA.", "Indexed text: the PDF is not stored in KIRA.");
        _view.Visibility = System.Windows.Visibility.Collapsed;
        _textPanel.Visibility = System.Windows.Visibility.Visible;
        // Layout must be current before a character offset can map to a line; a negative line
        // index skips scrolling.
        _text.UpdateLayout();
        int lineNumber = _text.GetLineIndexFromCharacterIndex(start);
        if (lineNumber >= 0) _text.ScrollToLine(lineNumber);
    }

    /// <summary>
    /// False while the indexed text replaces the page.
    /// </summary>
    public bool PageControlsVisible => _toolbar.Visibility == System.Windows.Visibility.Visible;

    /// <summary>
    /// Does nothing outside text mode, so calling it before every page operation leaves the current
    /// title untouched.
    /// </summary>
    private void HideText()
    {
        if (_textPanel.Visibility != System.Windows.Visibility.Visible) return;
        _textPanel.Visibility = System.Windows.Visibility.Collapsed;
        _view.Visibility = System.Windows.Visibility.Visible;
        _toolbar.Visibility = System.Windows.Visibility.Visible;
        _title.Text = _titleBehind;
    }

    /// <summary>
    /// Returns to the page after text mode: it re-renders fitted if no bitmap exists, otherwise it
    /// only shows the existing content again.
    /// </summary>
    public async Task Redisplay()
    {
        HideText();
        if (_pdf is null || Page == 0) return;
        if (_view.Bitmap is null) await GoAsync(Page, fit: true);
        else _view.ShowContent();
    }

    /// <summary>
    /// Reopens only for a different document id or when no renderer is open; otherwise it just
    /// navigates, fitted.
    /// </summary>
    public async Task<bool> OpenAsync(LibraryDocument doc, int page)
    {
        HideText();
        if (Document?.Id != doc.Id || _pdf is null)
        {
            // Taking a version here also cancels any page render still running for the old
            // document.
            var version = ++_version;
            var showing = _pdf is not null && _view.Bitmap is not null;
            // A different document keeps the old drawing until its
            // replacement is ready. A first opening has nothing to show and
            // states the wait.
            if (!showing) _view.Clear(T("Abriendo el documento original…", "Opening the original document…"));
            PdfRenderer next;
            try { next = await PdfRenderer.OpenAsync(doc.Pdf); }
            catch (InvalidDataException)
            {
                // Only the latest attempt may change what is on screen: a
                // file chosen a moment later must not be replaced by this
                // older failure.
                if (version == _version && !showing)
                    _view.Clear(T("Windows no pudo abrir este PDF.", "Windows could not open this PDF."));
                return false;
            }
            if (version != _version) { next.Dispose(); return false; }   // another file won
            // The old renderer is disposed only after the new one opened, and Page is reset so the
            // first page of the new document renders fitted.
            _pdf?.Dispose();
            _pdf = next; Document = doc; Page = 0;
        }
        return await GoAsync(page, fit: true);
    }

    /// <summary>
    /// Returns true when the page is shown, and false when nothing is open, the render failed or a
    /// newer request superseded it.
    /// </summary>
    public async Task<bool> GoAsync(int page, bool fit = false)
    {
        if (_pdf is null || Document is null) return false;
        // Example: in a 12-page document, 15 becomes 12 and 0 becomes 1.
        page = Math.Clamp(page, 1, _pdf.PageCount);
        // Same page, no fit requested and a bitmap present: nothing to redo.
        if (page == Page && !fit && _view.Bitmap is not null) return true;
        var version = ++_version;          // navigating cancels what was still rendering
        // Keeps this renderer even if a newer open swaps _pdf during the awaits; if it is disposed
        // meanwhile, the exception is caught below.
        var pdf = _pdf;
        try
        {
            var fresh = fit || Page == 0;
            var size = await pdf.PageSizeAsync(page);
            // A fresh view fits the width less a 40 margin, with a floor of 50. Example: a
            // 1040-wide pane and a page 612 wide give 1000 / 612 ≈ 1.63; a pane not yet measured
            // counts as 700, giving 660 / 612 ≈ 1.08. Otherwise the current zoom is kept.
            var zoom = fresh ? Math.Max(50, (_view.ActualWidth > 0 ? _view.ActualWidth : 700) - 40) / size.W : _view.Zoom;
            var draft = await pdf.RenderAsync(page, Pixels(size.W, zoom));
            if (version != _version) return false;        // superseded while rendering
            // Size and page are committed only after the version check, so a superseded render
            // leaves both unchanged.
            _size = size; Page = page;
            _view.SetContent(draft, size.W, size.H, fresh);
        }
        catch (Exception exception) when (exception is InvalidDataException or ObjectDisposedException)
        {
            // Only the latest request may replace the screen with an error.
            if (version == _version) _view.Clear(T("No se pudo mostrar esta página del PDF.", "This PDF page could not be shown."));
            return false;
        }
        UpdateToolbar();
        PageShown?.Invoke();
        return true;
    }

    /// <summary>Pixels a zoom needs at the screen's scale, capped at 7000.</summary>
    private int Pixels(double width, double zoom) =>
        (int)Math.Min(7000, Math.Ceiling(width * zoom * VisualTreeHelper.GetDpi(this).DpiScaleX));

    /// <summary>
    /// Re-renders the current page at the settled zoom and swaps the bitmap without changing layout
    /// or fit.
    /// </summary>
    private async Task SharpenAsync()
    {
        if (_pdf is null || Page == 0) return;
        var wanted = Pixels(_size.W, _view.Zoom);
        // Re-render only when the needed width differs by 15 % or more.
        if (Math.Abs(wanted - RenderedPixels) < wanted * 0.15) return;
        // Sharpening reads the current version without taking a new one, so a page turn started
        // meanwhile discards this finer bitmap while one already in flight is left to finish.
        var version = _version;
        // The page is captured too, so a result for a page no longer shown is not swapped in.
        var page = Page;
        try
        {
            var fine = await _pdf.RenderAsync(page, wanted);
            if (version == _version && page == Page) _view.ReplaceBitmap(fine);
        }
        catch (Exception exception) when (exception is InvalidDataException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Refreshes page box, count, zoom, enabled state, title and details from the current document
    /// and page.
    /// </summary>
    private void UpdateToolbar()
    {
        _pageBox.Text = Page > 0 ? Page.ToString() : "";
        _count.Text = PageCount > 0 ? "/ " + PageCount : "";
        _zoomText.Text = $"{_view.Zoom * 100:0} %";
        // All toolbar controls, including the page box, are enabled only while a renderer is open.
        foreach (UIElement element in _toolbar.Children) element.IsEnabled = _pdf is not null;
        var doc = Document;
        if (doc is null) { _info.Text = ""; _title.Text = ""; return; }
        _title.Text = doc.Title + " · " + T("Página ", "Page ") + Page + " / " + PageCount;
        // A local file is labelled as local even if it is also marked shared.
        var where = doc.Local ? T("Archivo del técnico (no está en KIRA)", "Technician's file (not in KIRA)")
            : doc.Shared ? T("Biblioteca técnica KIRA", "KIRA technical library")
            : T("Biblioteca privada del taller", "Workshop private library");
        // Empty parts such as a blank document number are filtered out before joining. Non-local
        // documents add an applicability warning with model years and note, and a numbering
        // warning when Windows and the index disagree on the page count.
        _info.Text = string.Join(" · ", new[] { doc.Title, doc.Manufacturer,
            doc.DocumentNumber.Length > 0 ? "Nº " + doc.DocumentNumber : "",
            doc.Revision.Length > 0 ? T("Rev. ", "Rev. ") + doc.Revision : "",
            T("Página ", "Page ") + Page + " / " + PageCount, where }.Where(s => s.Length > 0))
            + "\n" + T("Fuente: ", "Source: ") + doc.SourceReference
            + (doc.Local ? "" : " · " + T("Aplicabilidad a su vehículo no confirmada", "Applicability to your vehicle unconfirmed")
                + (doc.ModelYears.Length > 0 ? $" ({doc.ModelYears})" : "")
                + (doc.ExtractionNote.Length > 0 ? ": " + doc.ExtractionNote : ""))
            + (!doc.Local && PageCount != doc.PageCount
                ? $"\n⚠ " + T($"Windows ve {PageCount} páginas y KIRA indexó {doc.PageCount}: la numeración podría no coincidir.",
                              $"Windows sees {PageCount} pages and KIRA indexed {doc.PageCount}: numbering may differ.") : "");
    }

    /// <summary>The page at the width the print asks for, for the PDF export.</summary>
    public Task<BitmapSource> RenderCurrentAsync(int pixelWidth)
        => _pdf is { } pdf && Page > 0 ? pdf.RenderAsync(Page, pixelWidth) : throw new InvalidOperationException("no-page");

    /// <summary>The items drawn over the page, for its own report.</summary>
    public string Legend => _legend.Text;

    /// <summary>
    /// Hands the marks to the view and lists them in the legend, numbered from 1. An evidence value
    /// equal to the technician-mark text is shown as unverified; any other value is quoted as
    /// evidence, and the path kind adds a reminder to check crossings.
    /// </summary>
    public void ShowMarks(IReadOnlyList<PanelMark> marks)
    {
        _view.Marks.Marks = marks;
        _legend.Text = string.Join(Environment.NewLine, marks.Select((m, i) =>
            m.Evidence == "marca del técnico (no verificada)"
                ? $"{i + 1}. {m.Label} — {T("marca del técnico (no verificada)", "technician mark (not verified)")}"
                : $"{i + 1}. {m.Label} — {T("evidencia en el original", "evidence on the original")}: «{m.Evidence}»" +
                  (m.Kind == "path"
                      ? " · " + T("recorrido sobre línea continua; confirma los cruces en el diagrama",
                        "route on continuous ink; confirm crossings on the diagram") : "")));
        // The legend and its scroll box are shown only when there is at least one mark.
        _legend.Visibility = marks.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        _legendBox.Visibility = _legend.Visibility;
    }

    /// <summary>
    /// Bumping the version first makes any render still in flight drop its result; the pane then
    /// returns to its empty message with the toolbar disabled.
    /// </summary>
    public void Release()
    {
        _version++;
        _pdf?.Dispose();
        _pdf = null; Document = null; Page = 0;
        _view.Clear(Empty);
        UpdateToolbar();
    }
}
