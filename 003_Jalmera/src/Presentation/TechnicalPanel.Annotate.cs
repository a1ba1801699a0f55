using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Jalmera.Platform;
using Jalmera.Services;
using Jalmera.Services.Kira;
using Microsoft.Win32;

namespace Jalmera.Presentation;

public sealed partial class TechnicalPanel : Window, IVisibleToJalmera
{
    /// <summary>Jalmera points by words: OCR finds the evidence words at the marked spot
    /// on a high-resolution render, and this draws the verified marks and zooms to
    /// them.</summary>
    private async Task<string> AnnotateAsync(JsonElement a, ViewSource source)
    {
        // One entry per requested mark, in input order, drawn or not; the caller reads which marks
        // failed and why from this list.
        var results = new List<object>();
        var placed = new List<PanelMark>();
        void Place(PanelMark mark) => placed.Add(mark);
        var render = await HighResolutionAsync(source, 4);
        foreach (var n in a.GetProperty("marks").EnumerateArray())
        {
            var kind = n.TryGetProperty("kind", out var k) ? k.GetString() ?? "box" : "box";
            if (kind is not ("box" or "arrow" or "highlight" or "note")) kind = "box";
            var label = n.TryGetProperty("label", out var l) ? l.GetString() ?? "" : "";
            var evidence = n.TryGetProperty("evidence", out var e) ? e.GetString() ?? "" : "";
            var tag = n.TryGetProperty("note", out var t) && t.GetString() is { Length: > 0 } s ? s
                : label.Length is > 0 and <= 28 ? label : label.Length > 28 ? label[..26] + "…" : null;
            var note = n.TryGetProperty("description", out var w) ? w.GetString() : null;
            var region = Region(n, source);
            if (region == null) { results.Add(new { label, drawn = false, status = "rejected", reason = "region outside the view image" }); continue; }
            if (MarkVerifier.Tokens(evidence).Length == 0)
            {
                results.Add(new { label, drawn = false, status = "rejected", reason = "no evidence text: give the label printed at that spot" });
                continue;
            }
            if (n.TryGetProperty("everywhere", out var all) && all.GetBoolean())
            {
                // Every place the document prints this text: a word that appears twice
                // in one table must be marked twice, or nothing says where it belongs.
                var pageWords = await PageWordsAsync(source, render);
                var matches = MarkVerifier.MatchAll(evidence, pageWords);
                if (matches.Count == 0)
                {
                    results.Add(new { label, drawn = false, status = "rejected",
                        reason = "OCR did not locate this text on the original page; absence is not established. Inspect a crop before claiming a location" });
                    continue;
                }
                // At most 40 occurrences are highlighted and reported, while count still gives the
                // full number found.
                foreach (var o in matches.Take(40))
                {
                    // Cavity numbers, never the whole row: the row decides which
                    // column each context belongs to and the caller must see that
                    // basis. No row OCR read means no cavity association: absence
                    // reads as null, never as an invented connection.
                    var box = o.Box; box.Inflate(3, 2);
                    placed.Add(new PanelMark("highlight", Fraction(box, source), null, label, evidence));
                }
                results.Add(new
                {
                    label, drawn = true, status = "verified and drawn", count = matches.Count,
                    occurrences = matches.Take(40).Select(o =>
                    {
                        var context = MarkVerifier.TableContext(o.Box, pageWords);
                        return new { text = o.Text, box = Box(o.Box),
                            cavity_printed_on_row = context.Cavity?.Text,
                            table_heading_above = context.Heading, row_text = context.Text,
                            read_from = "ocr_original_page" };
                    }),
                    basis = "Only the printed text is highlighted at each place; it says nothing about which wires or pins are connected. cavity_printed_on_row and table_heading_above are read from the page: to mark the connector of this text, mark exactly that heading; never select a connector solely because it carries a similar signal. row_text is OCR evidence: verify the full row on the original image. Null fields mean OCR did not establish the association, not that the page lacks it."
                });
                continue;
            }
            var match = await FindAsync(render, source, region.Value, evidence);
            // Not found yet: read again at other resolutions, the last time on the
            // first render with a wider margin around the drawn region.
            foreach (var (scale, grow) in new[] { (3.0, 40.0), (4.4, 40.0), (4.0, 140.0) })
            {
                // An ambiguous match stops the retries too: reading at another scale could settle
                // on one of the two spots and hide the doubt.
                if (match.Found || match.Ambiguous) break;
                // Scale 4.0 is the render already made above, so the last pass reuses it and only
                // widens the window; the other scales are rendered fresh.
                var other = scale == 4.0 ? render : await HighResolutionAsync(source, scale);
                match = await FindAsync(other, source, region.Value, evidence, grow);
                // Later marks keep the render that found this one, so the next search starts at
                // the resolution that last succeeded.
                if (match.Found) render = other;
            }
            if (match.Ambiguous)
            {
                results.Add(new
                {
                    label, drawn = false, status = "rejected",
                    reason = "the evidence is printed at two different spots near that region; mark again with the region on the one meant", box = Box(match.Box),
                });
                continue;
            }
            if (!match.Found)
            {
                results.Add(new { label, drawn = false, status = "rejected",
                    reason = "OCR did not locate the text in this region; absence is not established. Inspect a crop or choose the exact printed label" });
                continue;
            }
            var target = region.Value;
            var snapped = false;
            // Evidence that does not sit where it was marked, or that must fit the
            // drawn region tightly and does not, is snapped to its printing when
            // that is close enough; otherwise the mark is rejected.
            var tight = MarkVerifier.NeedsTightFit(kind, evidence);
            // A match outside the marked region, or a loose fit where a tight one is required, is
            // only accepted by snapping to where the text is printed.
            if (!match.Located || (tight && !MarkVerifier.FitsTightly(target, match.Box)))
            {
                if (!MarkVerifier.CloseEnough(target, match.Box))
                {
                    results.Add(new { label, drawn = false, status = "rejected",
                        reason = "the evidence text is printed elsewhere on the page, not at the marked region", box = Box(match.Box) });
                    continue;
                }
                // From here the mark sits on the printing, not on the caller's region, and snapped
                // records that for the caller.
                target = match.Box;
                target.Inflate(3, 2);
                snapped = true;
            }
            if (kind == "box")
            {
                // The component's drawn outline is looked for around its printed
                // label, with the words around it known. Anything not confirmed
                // stays a printed label only.
                var area = new Rect(match.Box.Left - 40, match.Box.Top - 80, match.Box.Width + 560, match.Box.Height + 640);
                area.Intersect(new Rect(0, 0, source.Width, source.Height));
                // Pixels of the render per page unit, e.g. a 7000 pixel render of a 1750 wide page
                // gives 4.
                var scale = (double)render.PixelWidth / source.Width;
                var around = await RegionWordsAsync(render, source, area);
                var drawn = await ComponentBounds.FindAsync(evidence, match.Box, around, render, scale, area);
                var drawnFrame = region.Value;
                if (drawn.Complete)
                {
                    target = drawn.Box;
                    // Within 3 units on every edge counts as the caller's own frame; otherwise the
                    // confirmed outline is reported as smaller than, larger than, or just moved
                    // from it.
                    var id = Math.Abs(drawnFrame.Left - target.Left) < 3 && Math.Abs(drawnFrame.Top - target.Top) < 3
                             && Math.Abs(drawnFrame.Right - target.Right) < 3 && Math.Abs(drawnFrame.Bottom - target.Bottom) < 3
                        ? "unchanged" : drawnFrame.Contains(target) ? "reduced"
                        : target.Contains(drawnFrame) ? "expanded" : "adjusted";
                    Place(new PanelMark(kind, Fraction(target, source), null, label, evidence,
                        Parts: drawn.Parts.Select(p => Fraction(p, source)).ToArray(), Tag: tag, Note: note));
                    results.Add(new { label, drawn = true, status = "verified and drawn", read = match.Text, box = Box(target),
                        drawn_frame = Box(drawnFrame), method = "complete component confirmed on the original", frame = id,
                        own_cavities = drawn.OwnCavities,
                        expected_cavities = drawn.Expected > 0 ? drawn.Expected : (int?)null,
                        segments = drawn.Drawings, excluded = drawn.Excluded });
                }
                else
                {
                    target = match.Box; target.Inflate(3, 2);
                    Place(new PanelMark("highlight", Fraction(target, source), null, label, evidence, Tag: tag, Note: note));
                    results.Add(new { label, drawn = true, status = "label verified; component outline NOT confirmed", method = "printed label only",
                        read = match.Text, box = Box(target),
                        basis = "not confirmed: " + drawn.Reason + ". Only the printed label is highlighted: say that its label is marked, never that the whole component is marked." });
                }
            }
            else
            {
                // An exact connector body says nothing about another component
                // drawn through it. When another printed evidence lies WITHIN the
                // drawn frame, the frame is excluded around it: the marks say
                // exactly which parts of the drawing this printing covers.
                var excluded = Array.Empty<string>();
                // Snapped or tight marks already fit their printing, so other text inside them is
                // not treated as a conflict.
                if (!snapped && !tight)
                {
                    var within = await RegionWordsAsync(render, source, target);
                    var conflicts = MarkVerifier.Conflicts(evidence, match.Box, within);
                    if (conflicts.Count > 0)
                    {
                        var safe = MarkVerifier.Exclude(target, match.Box, conflicts);
                        if (safe == null)
                        {
                            results.Add(new { label, drawn = false, status = "rejected",
                                reason = "the region also covers other components that cannot be separated: " +
                                    string.Join(", ", conflicts.Select(c => c.Text).Distinct().Take(6)) + "; mark only this one" });
                            continue;
                        }
                        var original = target;
                        // Only conflicts whose centre lies in the frame before exclusion are
                        // reported; the copy keeps the lambda from seeing the narrowed target.
                        excluded = conflicts.Where(c => original.Contains(new Point(c.Box.X + c.Box.Width / 2, c.Box.Y + c.Box.Height / 2)))
                            .Select(c => c.Text).Distinct().Take(8).ToArray();
                        target = safe.Value;
                    }
                }
                Place(new PanelMark(kind, Fraction(target, source), null, label, evidence, Tag: tag, Note: note));
                results.Add(new { label, drawn = true, status = "verified and drawn", read = match.Text, box = Box(target),
                    snapped, excluded = excluded.Length > 0 ? excluded : null });
            }
        }
        // With replace, the page's earlier marks are dropped both when placing labels and when
        // storing.
        var replace = a.TryGetProperty("clear_previous", out var r) && r.GetBoolean();
        // The marks get their labels where the page leaves room for them.
        var labelled = await WithLabelsAsync(source, placed, replace);
        placed = labelled;
        Store(source, placed, replace);
        // The view zooms to the new marks unless the call turns zooming off.
        var turn = placed.Count > 0 && (!a.TryGetProperty("zoom", out var recenter) || recenter.GetBoolean());
        if (turn)
            ViewOf(source).ZoomToRegion(Inflate(placed.Select(p => p.Region).Aggregate(Rect.Union), 0.04), 0);
        return Json(new { status = placed.Count > 0 ? "ok" : "rejected", drawn = placed.Count, shown = turn, results,
            placed = Written(placed),
            delivery = placed.Count > 0
                ? $"{placed.Count} mark(s) are now drawn on the original page (drawn = true). Tell the user what is marked; only for marks with drawn = false say the location could not be confirmed."
                : "Nothing was drawn: no mark could be confirmed on the original. Say so; never describe an unconfirmed location." });
    }

    /// <summary>Places each mark's label where the page leaves room, clear of the
    /// marks already kept for the page unless they are being replaced.</summary>
    private async Task<List<PanelMark>> WithLabelsAsync(ViewSource source, List<PanelMark> marks, bool replace)
    {
        // Without any label text there is nothing to place, and the marks are returned unchanged.
        if (!marks.Any(m => m.LabelLines.Count > 0)) return marks;
        var key = source.Document is { } d ? MarkKey(d.Id, source.Page) : "photo:" + source.Photo!.Id;
        var kept = !replace && _marks.TryGetValue(key, out var old) ? old : new List<PanelMark>();
        // Space taken by kept marks' labels and by every new mark, each grown by the Inflate12
        // margin, so labels do not cover them.
        var taken = kept.SelectMany(p => p.HaloBoxes.Select(Inflate12)).Concat(marks.Select(m => Inflate12(m.Region)));
        var render = await HighResolutionAsync(source, 1);
        var placer = new LabelPlacer(render, source.Width, source.Height, taken);
        return marks.Select(m => m with
        {
            HaloBoxes = placer.Add(m).ToArray(),
            AtTarget = !m.LabelLines.Any(),
        }).ToList();
    }

    private static object[] Written(IEnumerable<PanelMark> marks) => marks.Where(m => m.Drawn)
        .Select(m => (object)new { box = m.Region, drawn_above = m.Bloom, drawn_beside = m.Label,
            drawn_on_both_sides = m.Bloom is { } && m.HaloBoxes.Count > 0, kind = m.Kind }).ToArray();

    private async Task<BitmapSource> HighResolutionAsync(ViewSource source, double factor)
    {
        if (source.Document is { } doc)
        {
            using var pdf = await PdfRenderer.OpenAsync(doc.Pdf, CancellationToken.None);
            // The render width is capped at 7000 pixels, so a factor of 4 on a page wider than
            // 1750 gives less than 4 times.
            return await pdf.RenderAsync(source.Page, (int)Math.Min(7000, source.Width * factor), CancellationToken.None);
        }
        // Photos are loaded at their original size whatever factor is asked for.
        return ImageFiles.Load(_d.Cases.OriginalPath(source.Photo!), 0, source.Photo!.Rotation);
    }

    /// <summary>Where the evidence text is printed: OCR over a window around the
    /// marked spot, never the whole page. With the evidence's own words the match may
    /// run beyond the window, because a label can stand beside what the part is
    /// called; without them everything stays close, so printing all over the diagram
    /// cannot masquerade as the part.</summary>
    private static async Task<MarkVerifier.EvidenceMatch> FindAsync(BitmapSource render, ViewSource source, Rect target, string evidence, double margin = 40)
    {
        // The window grows with the region: at least the margin, or 0.6 of its longer side, e.g. a
        // 200 by 50 region looks 120 beyond each edge.
        var beyond = Math.Max(margin, 0.6 * Math.Max(target.Width, target.Height));
        var area = target; area.Inflate(beyond, beyond);
        var words = await RegionWordsAsync(render, source, area);
        // No words at all means not found, not ambiguous, so the caller retries at other
        // resolutions.
        return words.Count == 0 ? new MarkVerifier.EvidenceMatch(false, false, "", Rect.Empty, 0, false)
            : MarkVerifier.Match(evidence, words, target);
    }

    /// <summary>The printed text of a view's page, or of a region of it, read row by
    /// row down the page.</summary>
    public async Task<string?> EvidenceTextAsync(string viewId, int[]? region)
    {
        if (!_views.TryGetValue(viewId, out var source)) return null;
        var render = await HighResolutionAsync(source, 4);
        var words = region is { Length: 4 }
            ? await RegionWordsAsync(render, source, new Rect(region[0], region[1], region[2], region[3]))
            : await PageWordsAsync(source, render);
        return string.Join("\n", MarkVerifier.Rows(words).Select(row => string.Join(" ",
            row.Select(w => w.Text))));
    }

    /// <summary>OCR of one region of the page only, its words returned in page
    /// coordinates: words near a mark are what is needed to verify it.</summary>
    private static async Task<List<OcrWord>> RegionWordsAsync(BitmapSource render, ViewSource source, Rect area)
    {
        var factor = (double)render.PixelWidth / source.Width;
        area.Intersect(new Rect(0, 0, source.Width, source.Height));
        // Regions under 2 units wide or tall after clipping are not read at all.
        if (area.IsEmpty || area.Width < 2 || area.Height < 2) return [];
        // The crop is clamped to the render so rounding at the page edge cannot run past its
        // pixels.
        var crop = new Int32Rect((int)(area.X * factor), (int)(area.Y * factor),
            (int)Math.Min(area.Width * factor, render.PixelWidth - (int)(area.X * factor)),
            (int)Math.Min(area.Height * factor, render.PixelHeight - (int)(area.Y * factor)));
        var window = (BitmapSource)new CroppedBitmap(render, crop);
        // Windows larger than 4000 pixels on their longer side are scaled down before OCR; shrink
        // is kept so word boxes map back correctly.
        var shrink = Math.Min(1, 4000 / (double)Math.Max(window.PixelWidth, window.PixelHeight));
        if (shrink < 1) window = new TransformedBitmap(window, new ScaleTransform(shrink, shrink));
        // Frozen so the bitmap can be used off the thread that created it during the awaited OCR.
        window.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(window));
        using var bytes = new MemoryStream();
        encoder.Save(bytes);
        var found = await WindowsOcr.RecognizeAsync(bytes.ToArray(), CancellationToken.None);
        // Converts OCR pixels back to page units, undoing both the render scale and the shrink.
        var toView = 1 / (factor * shrink);
        return found.Select(w => w with { Box = new Rect(area.X + w.Box.X * toView,
            area.Y + w.Box.Y * toView, w.Box.Width * toView, w.Box.Height * toView) }).ToList();
    }
    /// <summary>Keeps the marks of a page, replacing its earlier marks when asked,
    /// and redraws them.</summary>
    private void Store(ViewSource source, List<PanelMark> marks, bool replace)
    {
        var key = source.Document is { } d ? MarkKey(d.Id, source.Page) : "photo:" + source.Photo!.Id;
        // A page's first marks, or a replace, start a new list; otherwise new marks are added to
        // the kept ones.
        if (replace || !_marks.TryGetValue(key, out var record)) _marks[key] = record = [];
        record.AddRange(marks);
        ShowMarks();
    }

    private ZoomView ViewOf(ViewSource source) => source.Pane?.View ?? _photo;

    /// <summary>Brings a mark's place on screen and lets it lay out: a drawing and a
    /// centring made in the same turn are neither seen nor settled. Brought forward
    /// only when it is not what is already shown: bringing forward what is shown
    /// would lose the place the technician is working on.</summary>
    private async Task BringIntoViewAsync(ViewSource source)
    {
        ShowPanel();
        if (source.Pane is { } pane && source.Document is { } doc)
        {
            Select(pane == Diagram ? DiagramTab : ManualTab);
            if (pane.Document?.Id != doc.Id) await pane.OpenAsync(doc, source.Page);
            else if (pane.Page != source.Page) await pane.GoAsync(source.Page, false);
        }
        else if (source.Photo is { } photo && ShownPhoto?.Id != photo.Id) ShowPhoto(photo);
        else if (source.Photo != null) Select(PhotosTab);
        // Layout is forced now so the page or photo just opened has its size before any centring
        // on it.
        UpdateLayout();
    }

    private static Rect? Region(JsonElement e, ViewSource source)
    {
        double x = e.GetProperty("x").GetDouble(), y = e.GetProperty("y").GetDouble();
        double w = e.GetProperty("width").GetDouble(), h = e.GetProperty("height").GetDouble();
        // A region may overshoot the page by 2 units and is then trimmed to it; anything smaller
        // than 4 on a side, or starting off the page, is rejected.
        return w < 4 || h < 4 || x < 0 || y < 0 || x + w > source.Width + 2 || y + h > source.Height + 2
            ? null : new Rect(x, y, Math.Min(w, source.Width - x), Math.Min(h, source.Height - y));
    }

    /// <summary>
    /// Page units to fractions of the page, e.g. x 300 on a 1200 wide page is 0.25.
    /// </summary>
    private static Rect Fraction(Rect r, ViewSource s) => new(r.X / s.Width, r.Y / s.Height, r.Width / s.Width, r.Height / s.Height);

    /// <summary>A fraction rectangle grown by a margin on each side, held inside the
    /// page.</summary>
    private static Rect Inflate(Rect r, double by)
    {
        r.Inflate(by, by);
        r.Intersect(new Rect(0, 0, 1, 1));
        return r;
    }
    private static object Box(Rect r) => new { x = (int)r.X, y = (int)r.Y, width = (int)r.Width, height = (int)r.Height };

    private static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>A document's content hash, computed once per document.</summary>
    private string DocumentSha(LibraryDocument doc)
    {
        // The lock makes the hash compute and cache safe across concurrent callers; the SHA-256 of
        // the PDF bytes keys the structure files.
        lock (_documentSha) return _documentSha.TryGetValue(doc.Id, out var value)
            ? value : _documentSha[doc.Id] = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(doc.Pdf)).ToLowerInvariant();
    }

    /// <summary>Where a page's structure is kept: under the cases root, named by the
    /// document's content hash, the page, the width the words were read at and the
    /// format version, so a document that changes gets a new reading and one read
    /// twice costs one.</summary>
    private string StructurePath(string sha, int page, int width) => Path.Combine(_d.Cases.Root,
        "diagram-structure", $"{sha}-p{page}-w{width}-v2.json");

    /// <summary>The ONE read of a document's structure: the stored reading when there
    /// is one, otherwise a new reading of the page that is stored for next time.</summary>
    private async Task<(System.Text.Json.Nodes.JsonObject Structure, bool Reused)> StructureOfAsync(
        ViewSource source)
    {
        var doc = source.Document!;
        var sha = DocumentSha(doc);
        // The page width is part of the name, so a page read at another width gets its own file.
        var path = StructurePath(sha, source.Page, source.Width);
        // A stored reading that cannot be read is simply read again from the page.
        if (File.Exists(path))
        {
            try
            {
                // A file that parses but is not a JSON object also falls through to a fresh read.
                if (JsonNode.Parse(await File.ReadAllTextAsync(path)) is JsonObject stored)
                    return (stored, true);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        var read = await AnalyseAsync(source);
        var structure = DiagramStructure.Extract(read.Words, read.Width, read.Height);
        structure["document_sha256"] = sha;
        structure["read_at"] = DateTimeOffset.Now.ToString("o");
        // A failed write only loses the cache; the reading is still returned.
        try { LocalJson.Save(path, structure); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return (structure, false);
    }

    /// <summary>What the assistant can be told about a page's structure: Jalmera's
    /// own reading of it, remembered under the document's own content hash rather
    /// than re-read on every turn, and the teachings kept for that page. A
    /// licensed document's printed text is not given to the assistant.</summary>
    private async Task<string?> DiagramStructureAsync(ViewSource source)
    {
        if (source.Document is not { } doc) return Json(new { status = "rejected", reason = "The structure is read on document pages, not on photos." });
        // Restricted documents are refused before any reading, so their text is never computed or
        // stored for the assistant.
        if (doc.AiRestricted)
            return Json(new { status = "restricted", reason = "Licensed document: its printed text may not be given to the assistant. Look at the page with the technician on the panel." });
        var (structure, reused) = await StructureOfAsync(source);
        var teachings = await _d.Kira.TeachingsForAsync(doc.Id, source.Page, null, CancellationToken.None);
        return new JsonObject
        {
            ["status"] = "ok", ["document"] = doc.Title, ["document_number"] = doc.DocumentNumber, ["page"] = source.Page,
            ["reused"] = reused, ["structure"] = structure.DeepClone(),
            ["owner_teachings"] = teachings,
        }.ToJsonString();
    }
}
