/*
 * Fills the technical panel's tabs and carries out the panel actions Jalmera requests. The sensor
 * and pinout searches query the KIRA library, fetch each hit's page text, keep only the lines that
 * matter and render one card per useful page. Photos come from the current case's file. Marks live
 * in `_marks`, keyed by document and page or by photo, and are read back by `MarksOf` and
 * `PhotoMarks`. `ActAsync` parses a tool's JSON arguments, resolves `view_id` through `_views` and
 * dispatches to the matching handler, returning a JSON status in every handled case.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jalmera.Platform;
using Jalmera.Services;
using Jalmera.Services.Kira;

namespace Jalmera.Presentation;

public sealed partial class TechnicalPanel : Window, IVisibleToJalmera
{
    /// <summary>Literal lines of the indexed text that mention the sensor or
    /// one of its documented fields, first for the technician and then for
    /// Jalmera. The model paraphrases snippets; quoting the document's own line
    /// is the point, so the words can be checked against the original page.</summary>
    public static IReadOnlyList<(string Field, string[] Lines)> SensorLines(string text, string sensor)
    {
        // Splits the sensor name into lowercase words on runs of non-letter, non-digit characters
        // and drops words of two characters or fewer and the word "sensor". For example, "Sensor
        // MAP (B+)" leaves only "map". If nothing is left, every line counts as a mention.
        var terms = Regex.Split(sensor.ToLowerInvariant(), @"[^\p{L}\p{N}]+")
            .Where(t => t.Length > 2 && t != "sensor").ToArray();
        var lines = Lines(text).ToArray();
        // A line belongs to a field because it is near a line that names the
        // sensor, not just the other way round: a complete pin table of 40
        // positions next to one mention of the sensor's code is the typical
        // shape, and its own "Función" column (Señal/Alimentación/Tierra)
        // is what answers the question.
        var mentions = Enumerable.Range(0, lines.Length)
            .Where(i => terms.Length == 0 || terms.Any(t => lines[i].Contains(t, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        var relevant = lines.Where((_, i) => mentions.Any(m => Math.Abs(m - i) <= 8)).ToArray();
        // Picks Item2 as the field label when the language code is "en", otherwise Item1. Each
        // field keeps at most 4 distinct lines matching its regex, and fields with no match are
        // dropped. A single line may appear under several fields.
        return SensorFields
            .Select(f => (Field: Presentation.Language.Code == "en" ? f.Item2 : f.Item1, Lines: relevant.Where(l => f.Item3.IsMatch(l)).Distinct().Take(4).ToArray()))
            .Where(f => f.Lines.Length > 0).ToArray();
    }

    /// <summary>
    /// Switches to the sensors tab, fills the query box and shows a searching note before the
    /// search awaits.
    /// </summary>
    public async Task SensorsAsync(string sensor)
    {
        _tabs.SelectedItem = SensorsTab;
        _sensorQuery.Text = sensor;
        Note(_sensors, Presentation.Language.T("Buscando el sensor en KIRA…", "Searching KIRA for the sensor…"));
        // Cleared before the await so that earlier findings are not left in place while the search
        // runs.
        SensorFindings.Clear();
        // Passes 8 to the library search; only the first 6 hits are inspected below.
        var outcome = await _d.Kira.SearchLibraryHitsAsync(sensor, 8, CancellationToken.None);
        // Any status other than "ok" is shown as a note and leaves the findings empty.
        if (outcome.Status != "ok") { Note(_sensors, StatusText(outcome.Status)); return; }
        _sensors.Children.Clear();
        // Cleared again after the await, together with the panel, so that `SensorFindings` is
        // refilled in step with the cards built below.
        SensorFindings.Clear();
        _sensors.Children.Add(new TextBlock
        {
            Text = Presentation.Language.T("Líneas literales del texto indexado de cada página. Comprueba siempre en la página original; la aplicabilidad a su vehículo no está confirmada.",
                "Literal lines of each page's indexed text. Always check the original page; applicability to your vehicle is unconfirmed."),
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Khaki, FontSize = 12, Margin = new Thickness(2, 0, 2, 8)
        });
        var shown = 0;
        foreach (var hit in outcome.Hits.Take(6))
        {
            // Falls back to the hit's snippet when the page text comes back null.
            var text = await _d.Kira.LibraryPageTextAsync(hit.DocumentId, hit.Page) ?? hit.Snippet;
            var fields = SensorLines(text, sensor);
            // Pages with no matching field get no card and no number, so `shown` counts only the
            // cards displayed.
            if (fields.Count == 0) continue;
            SensorFindings.Add((hit, text, fields));

            var card = Card(hit, ++shown);
            // Drops the last element `Card` added, so this tab's field lines and button take its
            // place.
            card.Children.RemoveAt(card.Children.Count - 1);
            foreach (var (field, lines) in fields)
            {
                card.Children.Add(new TextBlock { Text = field, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Aquamarine, Margin = new Thickness(0, 4, 0, 0) });
                foreach (var t in lines)
                    card.Children.Add(new TextBlock { Text = "• " + t, TextWrapping = TextWrapping.Wrap, FontSize = 13 });
            }
            var row = new WrapPanel();
            row.Children.Add(Action(Presentation.Language.T($"Ver página {hit.Page}", $"View page {hit.Page}"),
                () => { _ = OpenHitAsync(hit, IsDiagram(hit)); }));
            card.Children.Add(row);
            _sensors.Children.Add(new Border { Child = card, BorderBrush = Brushes.SlateGray, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(4, 6, 4, 8) });
        }
        // The note appears only when none of the inspected pages produced a field.
        if (shown == 0)
            Note(_sensors, Presentation.Language.T("Las páginas encontradas no documentan ubicación, conector, alimentación, tierra, señal ni valores de ese sensor.",
                "The pages found do not document location, connector, supply, ground, signal or values for that sensor."));
    }

    /// <summary>
    /// Compares `outcome` to `Results` by reference around each await, so a newer search stops this
    /// one from adding cards to the tab.
    /// </summary>
    private async Task PinoutsAsync(LibrarySearchOutcome outcome)
    {
        _pinouts.Children.Clear();
        _pinouts.Children.Add(new TextBlock
        {
            Text = Presentation.Language.T("Los pines válidos son los de la página original. El texto extraído puede perder la relación entre etiqueta y pin: úsalo solo para localizar la página.",
                "Valid pins are those on the original page. Extracted text may lose the label–pin link: use it only to locate the page."),
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Khaki, FontSize = 12, Margin = new Thickness(2, 0, 2, 8)
        });
        var shown = 0;
        foreach (var hit in outcome.Hits)
        {
            if (!ReferenceEquals(Results, outcome)) return; // another search started
            // Fetches the full page only for diagram hits, or when the snippet already shows pin
            // lines. Otherwise the text stays empty and a non-diagram hit is skipped below.
            var text = IsDiagram(hit) || PinLines(hit.Snippet).Any()
                ? await _d.Kira.LibraryPageTextAsync(hit.DocumentId, hit.Page) ?? hit.Snippet : "";
            if (!ReferenceEquals(Results, outcome)) return; // another search started
            // At most 8 pin lines per card. Diagram hits still get a card when no pin line was
            // found.
            var lines = PinLines(text).Take(8).ToArray();
            if (!IsDiagram(hit) && lines.Length == 0) continue;
            var card = Card(hit, ++shown);
            card.Children.RemoveAt(card.Children.Count - 1);
            foreach (var t in lines)
                card.Children.Add(new TextBlock { Text = "• " + t, TextWrapping = TextWrapping.Wrap, FontSize = 13 });
            var row = new WrapPanel();
            // Unlike the sensor cards, this button always passes true.
            row.Children.Add(Action(Presentation.Language.T($"Ver pinout original (pág. {hit.Page})", $"View original pinout (p. {hit.Page})"), () => { _ = OpenHitAsync(hit, true); }));
            card.Children.Add(row);
            _pinouts.Children.Add(new Border { Child = card, BorderBrush = Brushes.SlateGray, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(4, 6, 4, 8) });
        }
        // No "nothing found" note is written once a newer search has taken over the tab.
        if (shown == 0 && ReferenceEquals(Results, outcome))
            Note(_pinouts, Presentation.Language.T("Ningún resultado documenta conectores o pines.", "No result documents connectors or pins."));
    }

    /// <summary>
    /// Rebuild the photos tab from the current case's own file, so a
    /// technician looking at the panel sees the same images Jalmera has.
    /// </summary>
    public void LoadPhotos()
    {
        // Cleared first so that thumbnails from a previous case never remain, even on the early
        // returns.
        _thumbs.Children.Clear();
        if (_d.CurrentCase() is not { } caseId)
        {
            _photoInfo.Text = Presentation.Language.T("Elige un caso en Jalmera para ver sus fotos y capturas.", "Choose a case in Jalmera to see its photos and captures.");
            return;
        }
        CaseFile file;
        try
        {
            file = _d.Cases.Read(caseId);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException) { _photoInfo.Text = Presentation.Language.Error(ex); return; }
        // Removed assets are hidden and the newest come first.
        var assets = file.Assets.Where(a => !a.Removed)
            .OrderByDescending(a => a.ReceivedAt).ToArray();
        _photoInfo.Text = assets.Length == 0 ? Presentation.Language.T("Este caso no tiene fotos ni capturas.", "This case has no photos or captures.")
            : Presentation.Language.T($"{assets.Length} imágenes del caso {file}.", $"{assets.Length} images of case {file}.");
        foreach (var asset in assets)
        {
            try
            {
                // Each thumbnail is loaded with the asset's stored rotation, and 160 is passed
                // where `ShowPhoto` passes 0.
                var thumb = ImageFiles.Load(_d.Cases.OriginalPath(asset), 160, asset.Rotation);
                var button = new Button
                {
                    Content = new Image { Source = thumb, Height = 100, Stretch = Stretch.Uniform },
                    Margin = new Thickness(3), Padding = new Thickness(2),
                    ToolTip = asset.OriginalName + " · " + asset.Kind
                };
                // Each iteration has its own `asset` variable, so each button opens its own photo.
                button.Click += (_, _) => ShowPhoto(asset);
                _thumbs.Children.Add(button);
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidDataException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Show one of the case's own photos or captures, full size.</summary>
    public void ShowPhoto(CaseAsset asset)
    {
        // The tab switches first, so a load failure still shows its reason in the viewer.
        _tabs.SelectedItem = PhotosTab;
        try
        {
            var image = ImageFiles.Load(_d.Cases.OriginalPath(asset), 0, asset.Rotation);
            _photo.SetContent(image, image.PixelWidth, image.PixelHeight, true);
            // Set before `ShowMarks`, because `PhotoMarks` looks up marks by `ShownPhoto`.
            ShownPhoto = asset;
            ShowMarks();
            _photoFold.IsExpanded = false; // the image itself is the thumbnail
            _photoInfo.Text = $"{asset.OriginalName} · {(asset.Kind == "capture" ? Presentation.Language.T("captura", "capture") : Presentation.Language.T("foto", "photo"))} · {asset.ReceivedAt.LocalDateTime:g}";
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidDataException or UnauthorizedAccessException)
        {
            // The viewer shows the reason instead of going blank.
            _photo.Clear(Presentation.Language.Error(ex));
        }
    }

    public ZoomView PhotoView => _photo;

    /// <summary>Open a PDF the technician picked locally, in the diagram pane.
    /// The file gets a fresh identifier, so Jalmera can point at it without
    /// the file path being handed over.</summary>
    public async Task<(string Status, int Pages)> OpenLocalPdfAsync(string path)
    {
        var info = new FileInfo(path);
        // Returns a status tuple rather than throwing: "missing" when the file does not exist,
        // "too-large" above `MaxLocalPdfBytes`. The size is checked before the whole file is read
        // into memory.
        if (!info.Exists) return ("missing", 0);
        if (info.Length > MaxLocalPdfBytes) return ("too-large", 0);
        var bytes = await File.ReadAllBytesAsync(path);
        // A new Guid on each call means the same file opened twice gets two identifiers, and marks
        // keyed to the old one do not apply to the new one.
        var doc = new LibraryDocument(Guid.NewGuid(), Path.GetFileNameWithoutExtension(path), "", "local_file", "", "", Presentation.Language.T("Archivo del técnico: ", "Technician's file: ") + info.Name, "", "", 0, false, bytes, false, true);
        ShowPanel();
        Select(DiagramTab);
        _lastPane = Diagram;
        // On failure it returns "error" and the document is neither recorded as shown nor cached.
        if (!await Diagram.OpenAsync(doc, 1)) { Status(Presentation.Language.T("Windows no pudo abrir este PDF.", "Windows could not open this PDF.")); return ("error", 0); }
        _lastShown = (doc.Id, true);
        // The cache holds the 3 most recent documents, newest first.
        _cache.AddFirst(doc);
        while (_cache.Count > 3) _cache.RemoveLast();
        Status(Presentation.Language.T($"«{doc.Title}», página 1 de {Diagram.PageCount} (archivo del técnico, no está en KIRA).",
            $"“{doc.Title}”, page 1 of {Diagram.PageCount} (technician's file, not in KIRA)."));
        return ("ok", Diagram.PageCount);
    }

    /// <summary>
    /// The marks on a pane's page: shown over it, and handed back to Jalmera's
    /// reply so what the technician sees and what Jalmera names are the same
    /// regions. Keyed by document and page.
    /// </summary>
    public IReadOnlyList<PanelMark> MarksOf(PdfPane pane) =>
        pane.Document is { } doc && _marks.TryGetValue(MarkKey(doc.Id, pane.Page), out var marks) ? marks : new List<PanelMark>();

    /// <summary>What the technician marked on the photo now shown.</summary>
    public IReadOnlyList<PanelMark> PhotoMarks =>
        ShownPhoto is { } asset && _marks.TryGetValue("photo:" + asset.Id, out var marks) ? marks : new List<PanelMark>();

    /// <summary>
    /// A document's page 3 yields a key of the form "doc:&lt;guid&gt;:3", while photos use
    /// "photo:&lt;id&gt;"; the two forms never collide.
    /// </summary>
    private static string MarkKey(Guid doc, int page) => $"doc:{doc}:{page}";

    /// <summary>Re-show the marks over the pages and the photo being watched.</summary>
    private void ShowMarks()
    {
        Manual.ShowMarks(MarksOf(Manual));
        Diagram.ShowMarks(MarksOf(Diagram));
        _photo.Marks.Marks = PhotoMarks;
        // When the shown photo has marks, the info text becomes a numbered list of the form "1.
        // label — «evidence»".
        if (ShownPhoto is { } asset && PhotoMarks.Count > 0)
            _photoInfo.Text = asset.OriginalName + Environment.NewLine + string.Join(Environment.NewLine,
                PhotoMarks.Select((m, i) => $"{i + 1}. {m.Label} — «{m.Evidence}»"));
    }

    public async Task<string> ActAsync(string tool, string arguments)
    {
        try
        {
            // Arguments are parsed even for the clear tool, so malformed JSON yields
            // "invalid-arguments" there too.
            var args = JsonDocument.Parse(arguments).RootElement;
            if (tool == "clear_technical_panel_marks")
            {
                // Builds one key each for the manual's page, the diagram's page and the shown
                // photo; a pane with no document or photo contributes an empty string.
                foreach (var key in new[] { Manual.Document is { } md ? MarkKey(md.Id, Manual.Page) : "",
                    Diagram.Document is { } dd ? MarkKey(dd.Id, Diagram.Page) : "",
                    ShownPhoto is { } sa ? "photo:" + sa.Id : "" })
                    _marks.Remove(key);
                ShowMarks();
                return Json(new { status = "ok", message = "Marks removed from the pages shown." });
            }
            // A missing `view_id` throws `KeyNotFoundException`, and a value that is not a string
            // throws `InvalidOperationException`. Both are reported as "invalid-arguments".
            var id = args.GetProperty("view_id").GetString() ?? "";
            if (!_views.TryGetValue(id, out var source))
                return Json(new { status = "view-not-current", message = "Unknown or expired view_id: call view_technical_panel again." });
            await BringIntoViewAsync(source);
            if (tool == "zoom_technical_panel")
            {
                var rect = Region(args, source);
                if (rect is null) return Json(new { status = "invalid-region", message = "The region must lie inside the view image." });
                var view = ViewOf(source);
                var before = view.Zoom;
                // The zoom target is 1.5 times the current zoom, capped at 8. A zoom of 2 goes to
                // 3, and a zoom of 6 goes to 8.
                view.ZoomToRegion(Fraction(rect.Value, source), Math.Min(8, before * 1.5));
                return Json(new { status = "ok", zoom_percent = Math.Round(view.Zoom * 100), before_zoom_percent = Math.Round(before * 100), message = "The panel shows that region enlarged." });
            }
            if (tool == "annotate_technical_panel") return await AnnotateAsync(args, source);
            if (tool == "trace_technical_panel") return await TraceCircuitAsync(args, source);
            if (tool == "read_diagram_structure") return await DiagramStructureAsync(source);
            if (tool == "locate_connector_cavity") return await LocateCavityAsync(args, source);
            if (tool == "record_teaching") return await RecordTeachingAsync(args, source);
            return Json(new { status = "error", message = "Unknown panel action." });
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Parse and argument-shape errors from this method or from the delegated handlers all
            // end here.
            return Json(new { status = "invalid-arguments", message = "Arguments do not match the tool definition." });
        }
        catch (InvalidDataException)
        {
            // An `InvalidDataException` from any handler is reported as an unreadable original
            // page, with nothing marked.
            return Json(new { status = "error", message = "The original page could not be read for verification; nothing was marked." });
        }
    }
}
