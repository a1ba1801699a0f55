using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jalmera.Platform;
using Jalmera.Services;
using Jalmera.Services.Kira;

namespace Jalmera.Presentation;

/// <summary>
/// The technical panel: the result of the search as rows matched by
/// meaning, and the manual browser that jumps on the page of a match.
/// It stays open when the case is saved or reset, so the reference stays
/// within reach until the technician closes it.
/// </summary>
public sealed partial class TechnicalPanel : Window, IVisibleToJalmera
{
    /// <summary>The manual and the diagram shown in the panel.</summary>
    public PdfPane Manual { get; }
    public PdfPane Diagram { get; }

    /// <summary>The result of the latest search, read by the window.</summary>
    public LibrarySearchOutcome? Results { get; private set; }

    public CaseAsset? ShownPhoto { get; private set; }

    /// <summary>Each sensor activated, with its text where stored and one
    /// crop per link from its diagram, ready to look at.</summary>
    public List<(LibraryHit Hit, string Text, IReadOnlyList<(string Label, string[] Given)> Links)> SensorFindings { get; } = [];

    /// <summary>The last result of a search, for the window to describe
    /// only when nothing came back to show.</summary>
    public string? LastMessage { get; private set; }

    /// <summary>The tabs the window selects when what the technician
    /// searched for has a place to be seen: the result, a manual, an
    /// illustration of a repair, a signal, a pinout or a photo.</summary>
    public TabItem ResultsTab { get; }
    public TabItem ManualTab { get; }
    public TabItem DiagramTab { get; }
    public TabItem SensorsTab { get; }
    public TabItem PinoutsTab { get; }
    public TabItem PhotosTab { get; }

    /// <summary>The tab in front, for the command that shows the else.</summary>
    public TabItem? SelectedTab =>
        (TabItem?)_tabs.SelectedItem;

    /// <summary>Selects a tab, for the window's commands.</summary>
    public void Select(TabItem tab)
    {
        _tabs.SelectedItem = tab;
        UpdateLayout();
    }

    /// <summary>
    /// Gives the whole screen to what is being looked at: the window over
    /// the monitor without its title bar and its frame, and the folded
    /// rows and the line above put away to make room.
    /// </summary>
    public void ToggleFullScreen()
    {
        bool entering = _fullScreen is null;
        if (entering)
        {
            // The saved state, style and Topmost double as the flag: null means the panel is not
            // full screen, and leaving restores exactly these three.
            _fullScreen = (WindowState, WindowStyle, Topmost);
            WindowStyle = WindowStyle.None;
            // Going to Normal first and then Maximized makes the window maximize again with no
            // frame, so it covers the whole monitor. Setting Maximized alone would leave an
            // already maximized window at its framed size.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            var (state, style, topmost) = _fullScreen.Value;
            _fullScreen = null;
            WindowStyle = style;
            WindowState = state;
            Topmost = topmost;
        }

        var visible = entering ? Visibility.Collapsed : Visibility.Visible;
        if (_header is not null) _header.Visibility = visible;
        _status.Visibility = visible;
        if (entering)
        {
            // The folds are only closed on entering. Leaving does not reopen them, so the
            // technician's later choice stands.
            _diagramFold.IsExpanded = false;
            _photoFold.IsExpanded = false;
        }
        UpdateLayout();       // so the page is measured at its new width
        foreach (var poster in new[] { Manual, Diagram })
        {
            // Only posters with a document loaded are refitted; an empty pane has no page to fit.
            if (poster.Document is not null) poster.View.FitPage();
        }
        if (ShownPhoto is not null) _photo.FitPage();
    }

    // ------------------------- the technician's own marks -------------------------

    // The technician's own marks. They are kept apart from what the manual
    // prints: they are his own reading, not the lines the document shows.

    /// <summary>Adds a mark the technician made to the part of the manual he
    /// is looking at. It is his own reading, marked so it is not taken for
    /// the manual's.</summary>
    public void AddOwnMark(string? key, Rect region)
    {
        if (key is null) return;
        if (!_marks.TryGetValue(key, out var list)) _marks[key] = list = [];
        // Numbers count the technician's marks only, not the manual's, so with two own marks on
        // this page the new one is "Technician mark 3".
        int count = list.Count(m => m.Evidence == OwnEvidence) + 1;
        list.Add(new PanelMark("component", region, null, Presentation.Language.T("Marca del técnico ", "Technician mark ") + count, OwnEvidence, null, null, null, null, null, null, default, default));
        ShowMarks();
    }

    /// <summary>Takes the technician's own marks off one poster's page.</summary>
    private void ClearOwn(string? key)
    {
        if (key is not null && _marks.TryGetValue(key, out var list))
        {
            // Only the technician's marks go; the marks that came from the document stay on the
            // page.
            list.RemoveAll(m => m.Evidence == OwnEvidence);
            ShowMarks();
        }
    }

    /// <summary>The technician's reading a repair illustration: a numbered
    /// cavity, found from the printed row and column names when the view
    /// carries them and deduced from the printed designations woven over
    /// the drawing otherwise. Jalmera marks the cavity and says how it was
    /// located; it corrects no drawing.</summary>
    private async Task<string> LocateCavityAsync(JsonElement a, ViewSource source)
    {
        var face = Region(a, source);
        if (face is null)
            return Json(new
            {
                status = "invalid-region",
                fix = "The face view region must lie inside the view image.",
            });
        var printedView = a.TryGetProperty("printed_view", out var pvValue) ? pvValue.GetString() ?? "" : "";
        var label = a.TryGetProperty("description", out var lblValue) ? lblValue.GetString() ?? "" : "";
        var connector = a.TryGetProperty("label", out var cnValue) ? (cnValue.GetString() ?? "").Trim() : "";
        // Blank names are dropped, duplicates are merged after the case is normalized, and at most
        // eight cavities are handled per call.
        var targets = a.GetProperty("cavities").EnumerateArray()
            .Select(CavityName).Where(n => n.Length > 0).Distinct().Take(8).ToList();
        var given = a.GetProperty("references").EnumerateArray().Select(r =>
        {
            var kind = r.TryGetProperty("kind", out var kindValue) ? (kindValue.GetString() ?? "").Trim().ToLowerInvariant() : "";
            var name = r.TryGetProperty("label", out var nameValue) ? (nameValue.GetString() ?? "").Trim() : "";
            return new Given(name, kind, r.GetProperty("x").GetDouble(), r.GetProperty("y").GetDouble());
        }).Take(16).ToList();
        // Any row or column reference switches to the axis method. That method needs at least one
        // row and one column, and in every case at least two references are required.
        bool axes = given.Any(g => g.Kind is "row" or "column");
        if (targets.Count == 0 || given.Count < 2
            || (axes && (!given.Any(g => g.Kind == "row") || !given.Any(g => g.Kind == "column"))))
            return Json(new
            {
                status = "invalid-arguments",
                fix = "Give the cavities to locate and what the view prints: the row names AND the column names (kind row / column), or at least two cavity designations (kind cavity).",
            });

        var high = await HighResolutionAsync(source, 4);
        // This is the ratio between the high resolution render and the source coordinates. A 1000
        // px wide source rendered at 4000 px gives 4, and every grid value found is divided by it
        // later.
        double scaleToHigh = (double)high.PixelWidth / source.Width;
        var region = face.Value;
        // The crop is clamped to the right and bottom edges of the render, so a face region
        // touching the edge does not overrun the bitmap.
        var crop = new Int32Rect((int)(region.X * scaleToHigh), (int)(region.Y * scaleToHigh),
            (int)Math.Min(region.Width * scaleToHigh, high.PixelWidth - (int)(region.X * scaleToHigh)),
            (int)Math.Min(region.Height * scaleToHigh, high.PixelHeight - (int)(region.Y * scaleToHigh)));
        var gray = new FormatConvertedBitmap(new CroppedBitmap(high, crop), PixelFormats.Gray8, null, 0);
        int w = gray.PixelWidth, h = gray.PixelHeight;
        // Gray8 is one byte per pixel, so the stride is the width and the buffer is exactly w*h.
        var data = new byte[w * h];
        gray.CopyPixels(data, w, 0);
        var layout = await Task.Run(() => CavityGrid.Detect(data, w, h));
        // The grid is brought back to source units here. Every later test, against reference
        // points, pitch fractions and the mark boxes, compares values in the same units as the
        // given x and y.
        layout = layout with
        {
            Cavities = layout.Cavities.Select(c => c with { X = c.X / scaleToHigh, Y = c.Y / scaleToHigh, Size = c.Size / scaleToHigh }).ToList(),
            Rows = layout.Rows.Select(v => v / scaleToHigh).ToArray(),
            Columns = layout.Columns.Select(v => v / scaleToHigh).ToArray(),
            Pitch = layout.Pitch / scaleToHigh,
        };
        var grid = new
        {
            cavities = layout.Cavities.Count,
            columns = layout.Columns.Length,
            rows = layout.Rows.Length,
            omitted_cavities = layout.Removed,
        };
        if (layout.Problem is not null)
            return Json(new
            {
                status = "not-determined",
                grid,
                reason = layout.Problem,
                fix = "Jalmera could not lay the cavities of this view on a grid. Say exactly that, describe what the view prints, and do not give a position for a cavity whose place is not printed.",
            });

        var rowBlocks = CavityGrid.Blocks(layout.Rows, layout.Pitch);
        var colBlocks = CavityGrid.Blocks(layout.Columns, layout.Pitch);
        var located = new List<(string Name, int I, string Method)>();
        var results = new List<object>();
        var checkedRefs = new List<object>();
        object[]? patternWords = null;
        string evidence;
        if (axes)
        {
            // The printed row and column names locate their cavities
            // directly: a row name answers for its row of cavities and a
            // column name for its column of cavities, and a cavity asked
            // for must lie where the two cross.
            var rowAt = new Dictionary<string, int>();
            var colAt = new Dictionary<string, int>();
            foreach (var g in given)
            {
                if (g.Kind is not ("row" or "column")) continue;
                bool row = g.Kind == "row";
                var pos = row ? layout.Rows : layout.Columns;
                double v = row ? g.Y : g.X;
                // The name is tied to the nearest row (by y) or column (by x) of cavities.
                int at = Array.IndexOf(pos, pos.MinBy(p => Math.Abs(p - v)));
                // A name more than 0.6 pitch from any row or column is refused, for example beyond
                // 6 when the pitch is 10. A second name on an index already taken is refused too,
                // so the first name given wins.
                string? flaw = Math.Abs(pos[at] - v) > 0.6 * layout.Pitch ? "no " + g.Kind + " of cavities at that " + (row ? "height" : "position")
                        : (row ? rowAt : colAt).ContainsValue(at) ? "another name already labels this " + g.Kind
                        : null;
                checkedRefs.Add(new { name = g.Name, kind = g.Kind, accepted = flaw is null, index = at + 1, reason = flaw });
                if (flaw is null) (row ? rowAt : colAt)[g.Name] = at;
            }
            foreach (var target in targets)
            {
                // Row name plus column name is compared with the target, ignoring hyphens and
                // spaces. Row "A" and column "12" match "A-12", "A 12" and "A12".
                string flat = target.Replace("-", "").Replace(" ", "");
                var hits = rowAt.SelectMany(_ => colAt, (r, c) => new { r, c })
                    .Where(p => (p.r.Key + p.c.Key).Replace("-", "").Replace(" ", "") == flat)
                    .Select(p => (Row: p.r.Value, Column: p.c.Value)).Distinct().ToList();
                int index = hits.Count == 1
                    ? layout.Cavities.FindIndex(cv => cv.Row == hits[0].Row && cv.Column == hits[0].Column) : -1;
                // A single crossing still fails when no cavity is drawn there, so gaps in the grid
                // are never marked.
                if (index >= 0) located.Add((target, index, "read"));
                else
                    results.Add(new
                    {
                        cavity = target,
                        located = false,
                        reason = hits.Count == 0
                            ? "its row or column name is not among the printed names given ("
                              + string.Join(" ", rowAt.Keys) + " / " + string.Join(" ", colAt.Keys) + ")"
                            : hits.Count > 1 ? "the name splits into row and column in more than one way"
                            : "no cavity is drawn where that row and column cross",
                    });
            }
            evidence = "read from the printed row and column names";
        }
        else
        {
            // Two printed designations locate the whole grid: when the two
            // given cavities only agree under one orientation, alphabet and
            // gaps, every other cavity's print follows from theirs. Every
            // numbering pattern that fits all the usable references is
            // taken; a cavity counts only when they all place it in the
            // same cavity.
            var cavityPins = new List<(string Name, int I)>();
            foreach (var g in given)
            {
                // The two nearest cavities are taken so that a point lying between two centres can
                // be told from one clearly on a cavity.
                var near = Enumerable.Range(0, layout.Cavities.Count)
                    .OrderBy(i => Distance(layout.Cavities[i], g.X, g.Y)).Take(2)
                    .Select(i => (I: i, C: layout.Cavities[i])).ToList();
                double d1 = Distance(near[0].C, g.X, g.Y);
                double d2 = near.Count > 1 ? Distance(near[1].C, g.X, g.Y) : double.MaxValue;
                // In order, a reference is refused when it names a target, lies over half a pitch
                // from any centre, or has its second nearest centre within 1.25 times the nearest
                // distance. It is also refused when it sits off the grid edge or points at a
                // cavity already claimed.
                string? flaw = targets.Contains(g.Name) ? "a cavity asked for cannot be its own reference"
                    : d1 > 0.5 * layout.Pitch ? "no drawn cavity at that point (a designation must point at the centre of a drawn cavity)"
                    : d2 < 1.25 * d1 ? "the point lies between two cavities; give the centre of the cavity the designation points to"
                    : !CavityGrid.Edge(layout, near[0].I) ? "this cavity is inside the grid, where face views do not print designations; check on a crop which cavity it points to"
                    : cavityPins.Any(p => p.I == near[0].I) ? "another reference already points at this cavity"
                    : null;
                checkedRefs.Add(new { name = g.Name, kind = "cavity", accepted = flaw is null, column = near[0].C.Column + 1, cavity_row = CavityGrid.FromTopInColumn(layout, near[0].I), reason = flaw });
                // If the same name is given twice, only its first accepted point is kept.
                if (flaw is null && !cavityPins.Any(p => p.Name == g.Name)) cavityPins.Add((g.Name, near[0].I));
            }
            if (cavityPins.Count < 2)
                return Json(new
                {
                    status = "not-determined",
                    grid,
                    references_checked = checkedRefs,
                    reason = "Fewer than two usable printed references, so the numbering pattern is not established. Say which reference was refused and why; never give a deduced position.",
                });
            var patterns = new List<(CavityGrid.Pattern Pattern, string Alphabet)>();
            foreach (var alphabet in CavityGrid.Alphabets)
            {
                var refs = cavityPins.Select(p => (G: CavityGrid.Index(p.Name, alphabet), p.I)).ToList();
                // An alphabet is tried only when every reference name reads under it and no target
                // begins with one of its characters.
                if (!refs.Any(r => r.G is null) && !targets.Any(t => alphabet.Contains(t[0])))
                {
                    patterns.AddRange(CavityGrid.Consistent(layout, refs.Select(r => new CavityGrid.Reference(r.G!.Value, r.I)).ToList()).Select(p => (p, alphabet)));
                    // When every reference name is two characters, the first alphabet that reads
                    // them all is the only one tried.
                    if (cavityPins.All(p => p.Name.Length == 2)) break;
                }
            }
            if (patterns.Count == 0)
                return Json(new
                {
                    status = "not-determined",
                    grid,
                    references_checked = checkedRefs,
                    reason = "No common numbering pattern (by rows or columns, either direction, straight or zigzag, letters with or without the usual omitted ones) matches all the printed references. Say so; do not give a position.",
                });
            foreach (var t in targets)
            {
                var options = patterns.Select(pt => (pt.Pattern, pt.Alphabet, Col: CavityGrid.Index(t, pt.Alphabet) is int n ? CavityGrid.Locate(layout, pt.Pattern, n) : null)).ToList();
                var answered = options.Where(p => p.Col is not null).Select(p => p.Col!.Value).Distinct().ToList();
                // A cavity counts only when every fitting pattern places it, and all in the same
                // cavity. One pattern leaving it out makes it unlocated.
                if (answered.Count == 1 && options.All(p => p.Col is not null))
                    located.Add((t, answered[0], "deduced"));
                else
                    results.Add(new
                    {
                        cavity = t,
                        located = false,
                        reason = answered.Count == 0
                            ? "outside the cavities drawn under every pattern that fits the references"
                            : "ambiguous: the printed references fit patterns that place it differently",
                        alternatives = options.Where(p => p.Col is not null)
                            .GroupBy(p => p.Col).Select(g => new
                            {
                                patterns = string.Join(", ", g.Select(p => Describe(p.Pattern, p.Alphabet))),
                                column = g.Key!.Value + 1,
                                cavity_row = CavityGrid.FromTopInColumn(layout, g.Key!.Value),
                            }),
                    });
            }
            patternWords = patterns.Select(p => (object)Describe(p.Pattern, p.Alphabet)).Distinct().ToArray();
            evidence = "deduced from the printed " + string.Join(", ", cavityPins.Select(p => p.Name));
            // A pattern as said to the model: how it numbers the grid and which names it reads.
            static string Describe(CavityGrid.Pattern pattern, string alphabet) =>
                pattern.Describe() + (alphabet == "" ? ", plain numbers" : ", letters " + CavityGrid.AlphabetName(alphabet));
        }

        // Each located cavity, marked on the original at the coordinate the
        // views share, and described in the grid terms they agree on.
        var marks = new List<PanelMark>();
        foreach (var (name, i, method) in located)
        {
            var c = layout.Cavities[i];
            int cavityRowBox = rowBlocks.FindIndex(b => b.From <= c.Row && c.Row <= b.To);
            int cavityColumnBox = colBlocks.FindIndex(b => b.From <= c.Column && c.Column <= b.To);
            // The mark box is 1.8 times the cavity size, and never smaller than 6 source units, so
            // small cavities stay visible.
            double box = Math.Max(c.Size * 1.8, 6);
            marks.Add(new PanelMark("highlight", Fraction(new(c.X - box / 2, c.Y - box / 2, box, box), source), null,
                string.IsNullOrWhiteSpace(label) ? name : label + " · " + name, evidence, null, null, null, null,
                connector.Length > 0 ? connector + " " + name : "Pin " + name, null, default, default));
            results.Add(new
            {
                cavity = name,
                located = true,
                marked = true,
                by = method == "read" ? "read: printed row and column names" : "deduced: numbering pattern of the printed references",
                column_from_left_on_this_view = c.Column + 1,
                columns_of_the_grid = layout.Columns.Length,
                cavity_row_from_top_on_this_view = c.Row + 1,
                rows_of_the_grid = layout.Rows.Length,
                cavity_row_from_top_in_column = CavityGrid.FromTopInColumn(layout, i),
                block_on_this_view = rowBlocks.Count > 1 ? $"row {c.Row - rowBlocks[cavityRowBox].From + 1} of {rowBlocks[cavityRowBox].To - rowBlocks[cavityRowBox].From + 1} in block {cavityRowBox + 1} of {rowBlocks.Count} from the top" : (string?)null,
                column_block_on_this_view = colBlocks.Count > 1 ? $"column {c.Column - colBlocks[cavityColumnBox].From + 1} of {colBlocks[cavityColumnBox].To - colBlocks[cavityColumnBox].From + 1} in block {cavityColumnBox + 1} of {colBlocks.Count} from the left" : (string?)null,
                column_from_left_seen_from_the_other_side = layout.Columns.Length - c.Column,
                located_at = Box(new(c.X - box / 2, c.Y - box / 2, box, box)),
            });
        }

        bool replace = a.TryGetProperty("replace", out var r2) && r2.GetBoolean();
        // Labels are added before storing, and "replace" is passed to both, so the stored marks
        // are the labelled ones.
        marks = await WithLabelsAsync(source, marks, replace);
        Store(source, marks, replace);
        // The view zooms to the face region with a 3% margin, and only when something was marked.
        if (marks.Count > 0) ViewOf(source).ZoomToRegion(Inflate(Fraction(region, source), 0.03), 0);
        return Json(new
        {
            status = marks.Count > 0 ? "ok" : "not-determined",
            updated = marks.Count,
            marks = Written(marks),
            grid,
            references_checked = checkedRefs,
            numbering_pattern = patternWords,
            printed_view = printedView,
            results,
            instruction = (marks.Count > 0
                ? "Marked on the original. Say for each cavity how it was located: READ from the printed row/column names, or DEDUCED from the printed references (say which) and the pattern; never present a deduction as a reading. Give its place as drawn (column and row, or block). "
                  + (printedView is "mating face" or "wire side"
                    ? "The view printed is the " + printedView + "; seen from the other side the columns are mirrored (column_from_left_seen_from_the_other_side), the rows are not. "
                    : "The side shown (wire side or mating face) is NOT printed: the place is certain on the drawing, but on the real connector say what decides it (the designations molded on the connector body, the latch or key position) and ask only for that view or photo if the technician needs it. ")
                : "") + "For a cavity with located = false say exactly why and which printed name or view would decide it.",
        });
    }

    /// <summary>Reads a cavity name from the shapes a model writes it in:
    /// normalized, so "C3", "c3" and 3 are the same answer.</summary>
    private static string CavityName(JsonElement e)
    {
        // A numeric cavity keeps its raw JSON text, so 3 becomes "3". Strings are trimmed and
        // upper-cased, so "c3" and "C3" match.
        string raw = e.ValueKind == JsonValueKind.Number ? e.GetRawText() : e.GetString() ?? "";
        return raw.Trim().ToUpperInvariant();
    }

    /// <summary>Distance from a centre to a point; the references are read
    /// at the centre of the designation, so a hit must be near one centre.</summary>
    private static double Distance(CavityGrid.Cavity c, double x, double y) =>
        Math.Sqrt((c.X - x) * (c.X - x) + (c.Y - y) * (c.Y - y));
}
