/*
 * Records owner teachings and traces printed wires on document pages. A teaching is checked, may
 * be matched against the page's OCR words, and is then proposed to Kira. A trace first asks Kira
 * for a vector route and falls back to a raster trace of the page analysis. AnalyseAsync renders
 * the page at four times its width, reads its words through the OCR cache and builds a
 * CircuitTracer, caching the result per document, page and width so that teaching checks and
 * traces reuse it. A trace that yields a mark stores it and zooms the view to it, and the JSON
 * returned by TraceCircuitAsync is kept in LastTrace.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using Jalmera.Platform;
using Jalmera.Services.Kira;

namespace Jalmera.Presentation;

public sealed partial class TechnicalPanel : Window, IVisibleToJalmera
{
    /// <summary>
    /// Returns a JSON string: an invalid-arguments or no-owner-words rejection, or Kira's proposal
    /// with an added field saying whether the printed evidence was found on the page.
    /// </summary>
    private async Task<string> RecordTeachingAsync(JsonElement a, ViewSource source)
    {
        // A missing property gives an empty string, or null for the optional texts; the statement
        // and evidence texts are trimmed first.
        string kind = a.TryGetProperty("kind", out var kindProp) ? kindProp.GetString() ?? "" : "";
        string statement = a.TryGetProperty("statement", out var statementProp) ? statementProp.GetString()?.Trim() ?? "" : "";
        string? printed = a.TryGetProperty("printed_evidence", out var printedProp) ? printedProp.GetString()?.Trim() : null;
        string? documentSays = a.TryGetProperty("document_says", out var saysProp) ? saysProp.GetString()?.Trim() : null;
        string? words = a.TryGetProperty("_owner_words", out var wordsProp) ? wordsProp.GetString() : null;
        // applies_when is kept only if it is a JSON object, parsed into its own node; anything
        // else becomes an empty object.
        var conditions = a.TryGetProperty("applies_when", out var condProp) && condProp.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(condProp.GetRawText()) as JsonObject
            : new JsonObject();
        // Length is checked after trimming, so a statement padded out to ten characters with
        // spaces is still rejected.
        if (kind is not ("correction" or "rule") || statement.Length < 10 || statement.Length > 2000)
            return Json(new { status = "invalid-arguments", detail = "kind must be correction or rule and statement 10 to 2000 characters." });
        // This check runs before any page analysis or Kira call, so a rejected teaching costs
        // nothing.
        if (string.IsNullOrWhiteSpace(words))
            return Json(new { status = "no-owner-words", detail = "Nothing was recorded: a teaching is recorded only from what the owner said in this conversation." });

        bool verified = false;
        // Only document views with printed evidence are checked; photo views and missing evidence
        // leave verified false.
        if (source.Document is not null && !string.IsNullOrWhiteSpace(printed))
        {
            var page = await AnalyseAsync(source);
            // The evidence is matched against words anywhere on the page, using the whole page
            // rectangle in page units.
            verified = MarkVerifier.Match(printed, page.Words,
                new Rect(0, 0, page.Width, page.Height)).Found;
        }
        var json = await _d.Kira.TeachingProposeAsync(kind, statement, words,
            source.Document?.Id,
            source.Document is not null ? source.Page : null,
            printed, verified,
            string.IsNullOrWhiteSpace(documentSays) ? null : documentSays,
            conditions ?? new JsonObject(), CancellationToken.None);
        // Null when no evidence was given, so "not checked" stays distinct from "checked and not
        // found".
        json["printed_evidence_found_on_page"] = string.IsNullOrWhiteSpace(printed) ? null : verified;
        return json.ToJsonString();
    }

    /// <summary>
    /// Trace one wire exactly as printed, named by its OWN label. The mark is
    /// the deterministic trace — the behaviour is Jalmera's code, never the model's word.
    /// </summary>
    private async Task<string> TraceCircuitAsync(JsonElement a, ViewSource source)
    {
        if (source.Document is null)
            return Json(new { status = "rejected", detail = "Circuits are traced only on document diagrams, not on photos." });
        // label falls back to start only when the property is absent; a present but null label
        // becomes empty.
        string start = a.TryGetProperty("start_evidence", out var sp) ? sp.GetString() ?? "" : "";
        string label = a.TryGetProperty("label", out var lp) ? lp.GetString() ?? "" : start;
        // The start must yield at least one token, otherwise neither the vector nor the raster
        // trace could find it.
        if (MarkVerifier.Tokens(start).Length == 0)
            return Json(new { status = "invalid-arguments", detail = "start_evidence must be the label printed where the wire starts." });
        var route = await _d.Kira.DiagramTraceAsync(source.Document.Id, source.Page, start);
        // A missing status counts as "error", which sends the trace to the raster fallback.
        string vectorStatus = route["status"]?.GetValue<string>() ?? "error";
        if (vectorStatus == "ok")
        {
            var (json, mark) = FromVectorRoute(route, start, label, source.Document.Title, source.Page);
            // The vector result is used if it produced a mark or its JSON holds no "not_found";
            // otherwise the raster trace on the page's pixels is tried.
            if (mark is not null || !json.Contains("\"not_found\""))
            {
                LastTrace = json;
                if (mark is not null)
                {
                    Store(source, new List<PanelMark> { mark }, false);
                    // The view zooms to the mark's region widened by 0.02.
                    ViewOf(source).ZoomToRegion(Inflate(mark.Region, 0.02), 0);
                }
                return json;
            }
        }
        var page = await AnalyseAsync(source);
        var (_, escaped, traceMark) = Trace(page, start, label, source.Document.Title, source.Page);
        var parsed = JsonNode.Parse(escaped) as JsonObject;
        if (parsed is not null)
        {
            // vector_index records the vector status that led to the fallback, for example
            // "error".
            parsed["vector_index"] = vectorStatus;
            escaped = parsed.ToJsonString();
        }
        // LastTrace is set even when the raster trace failed, so it holds the failure JSON too.
        LastTrace = escaped;
        if (traceMark is not null)
        {
            Store(source, new List<PanelMark> { traceMark }, false);
            ViewOf(source).ZoomToRegion(Inflate(traceMark.Region, 0.02), 0);
        }
        return escaped;
    }

    /// <summary>The JSON of the last circuit trace.</summary>
    public string? LastTrace { get; private set; }

    // ------------------------------------------------------------------
    // Reading

    public async Task<PageAnalysis?> AnalyseViewAsync(string viewId) =>
        _views.TryGetValue(viewId, out var source) && source.Document is not null
            ? await AnalyseAsync(source)
            : null;

    /// <summary>
    /// Reads a document page once per width: a render at four times its size,
    /// the printed words on it and the wires traced from that render.
    /// </summary>
    private async Task<PageAnalysis> AnalyseAsync(ViewSource source)
    {
        // Width is part of the key, so the same page shown at another width is analysed again.
        string key = $"{source.Document!.Id}:{source.Page}:{source.Width}";
        if (_analysis.TryGetValue(key, out var cached)) return cached;
        var render = await HighResolutionAsync(source, 4);
        // k maps page units to render pixels: a width of 800 with a 3200-pixel render gives k = 4.
        double k = render.PixelWidth / (double)source.Width;
        var words = await PageWordsAsync(source, render);
        // Word boxes are scaled into render pixels so the tracer gets them in its own coordinates.
        var text = words.Select(w => new Rect(w.Box.X * k, w.Box.Y * k, w.Box.Width * k, w.Box.Height * k)).ToList();
        // Building the tracer runs on the thread pool.
        var image = await Task.Run(() => new CircuitTracer(render, text));
        var analysis = new PageAnalysis(image, words, k, source.Width, source.Height);
        return _analysis[key] = analysis;
    }

    /// <summary>
    /// OCR words are cached per document or photo id and page, independent of width.
    /// </summary>
    private Task<List<OcrWord>> PageWordsAsync(ViewSource source, BitmapSource render) =>
        OcrCache.GetOrReadAsync(source.Document?.Id ?? source.Photo!.Id, source.Page, async () =>
        {
            if (source.Png is not null) return await Services.AgentTools.ReadPageAsync(source.Png);
            // Without a ready PNG the page is rendered at RenderScale; the ratio source.Width ×
            // RenderScale / pixel width then scales the OCR boxes. For example width 800,
            // RenderScale 2 and 1600 pixels gives a ratio of 1.
            var pixels = await RenderHighAsync(System.IO.Path.Combine(_d.Documents.Root,
                source.Document.RelativePath), source.Page, RenderScale);
            return await Services.AgentTools.ReadPageAsync(pixels.Png,
                source.Width * RenderScale / pixels.Width);
        });

    // ------------------------------------------------------------------
    // The circuit

    /// <summary>
    /// Traces the wire that starts at the printed label <paramref name="start"/>
    /// on the page's own drawn lines: only splice dots connect.
    /// </summary>
    public (string Status, string Json, PanelMark? Mark) Trace(PageAnalysis page, string start, string label,
        string? document = null, int? pageNumber = null)
    {
        double k = page.K;
        var tracer = page.Tracer;
        var expected = MarkVerifier.Tokens(start);
        var rows = MarkVerifier.Rows(page.Words);
        // Each OCR row is a candidate line on its own. Merged pairs of neighbouring rows are added
        // below, so a label split across two OCR rows can still match.
        var lines = rows.Select(r => r.ToList()).ToList();
        for (int x = 0; x + 1 < rows.Count; x++)
        {
            var left = rows[x].Select(w => w.Box).Aggregate((p, q) => Rect.Union(p, q));
            var right = rows[x + 1].Select(w => w.Box).Aggregate((p, q) => Rect.Union(p, q));
            // Two rows merge when their vertical centres differ by less than 0.6 of the taller row
            // and the second begins to the right within 160 units. For example, centres 100 and
            // 104 with heights 10 and 12 give 4 < 7.2.
            if (Math.Abs((left.Top + left.Bottom) / 2 - (right.Top + right.Bottom) / 2) < Math.Max(left.Height, right.Height) * 0.6
                && right.Left > left.Right && right.Left - left.Right < 160)
                lines.Add([.. rows[x], .. rows[x + 1]]);
        }

        var candidates = lines
            .Select(r => (Words: r, Match: MarkVerifier.Match(start, r, new Rect(0, 0, page.Width, page.Height))))
            .Where(c => c.Match.Found)
            .ToList();
        // Requiring the same token count drops matches that are part of a longer printed label.
        candidates = candidates.Where(c => MarkVerifier.Tokens(c.Match.Text).Length == expected.Length).ToList();
        // A merged line and its own row can match the same label, so matches at the same rounded
        // position are kept once.
        candidates = candidates
            .GroupBy(c => (Math.Round(c.Match.Box.X), Math.Round(c.Match.Box.Y)))
            .Select(g => g.First())
            .ToList();

        if (candidates.Count == 0)
        {
            // Suggests up to three distinct rows of at most 80 characters sharing a token with the
            // start, most shared tokens first, shorter text on ties.
            var closest = rows.Select(r => string.Join(" ", r.Select(w => w.Text)))
                .Select(s => (Text: s, Shared: MarkVerifier.Tokens(s).Count(t => expected.Contains(t))))
                .Where(c => c.Shared > 0 && !(c.Text.Length > 80))
                .OrderByDescending(c => c.Shared)
                .ThenBy(c => c.Text.Length)
                .Select(c => c.Text)
                .Distinct()
                .Take(3)
                .ToList();
            return TraceFailure("start-not-found", "«" + start + "» is not printed on this page (OCR). Nothing was traced."
                + (closest.Count > 0
                    ? " Closest printed labels: " + string.Join(" | ", closest.Select(n => "«" + n + "»")) + ". Use one exactly as printed if it is the wire meant."
                    : ""));
        }
        if (candidates.Count > 1)
            return TraceFailure("ambiguous-start", $"«{start}» is printed {candidates.Count} times on this page: "
                + string.Join(" | ", candidates.Select(c => c.Match.Text)) + ". Ask which one, or give the full label.");

        var startBox = candidates[0].Match.Box;
        // The probe spans 40 units either side of the label, starts 40% down its box and is 1.2
        // box heights tall, scaled by k into render pixels.
        var probe = new Rect((startBox.Left - 40) * k, (startBox.Top + startBox.Height * 0.4) * k,
            (startBox.Width + 80) * k, startBox.Height * 1.2 * k);
        var edges = tracer.EdgesIn(probe);
        if (edges.Count == 0)
            return TraceFailure("no-wire", "No wire is drawn at «" + candidates[0].Match.Text + "». "
                + References(page, candidates[0].Match.Text, null));

        // Only the first edge found in the probe seeds the trace.
        var result = tracer.Trace([edges[0]]);

        // Converts render pixels to fractions of the page: divide by k, then by the page size.
        Point Normal(Point p) => new(p.X / k / page.Width, p.Y / k / page.Height);

        var terminals = result.Terminals.Select(t =>
        {
            var at = Normal(tracer.Nodes[t.Item1].At);
            // LabelAt expects page units, so the fraction is scaled back up by the page size.
            string printed = LabelAt(page, new Point(at.X * page.Width, at.Y * page.Height)) ?? "";
            return new
            {
                label = printed,
                kind = t.Item2,
                at = new { x = (int)Math.Round(at.X * 100), y = (int)Math.Round(at.Y * 100) },
                note = printed.Length > 0 ? "" : "no label printed here",
            };
        }).ToList();
        var crossings = result.Crossings.Select(c =>
        {
            var at = Normal(tracer.Nodes[c.Item1].At);
            return new { at = new { x = (int)Math.Round(at.X * 100), y = (int)Math.Round(at.Y * 100) }, note = "crossing without a dot: not followed" };
        }).ToList();
        var joins = result.Joins.Select(j =>
        {
            var at = Normal(tracer.Nodes[j.Item1].At);
            return new { at = new { x = (int)Math.Round(at.X * 100), y = (int)Math.Round(at.Y * 100) }, note = "join without a dot: not followed" };
        }).ToList();
        var stops = result.Stops.Select(s =>
        {
            var at = Normal(tracer.Nodes[s.Item1].At);
            return new
            {
                at = new { x = (int)Math.Round(at.X * 100), y = (int)Math.Round(at.Y * 100) },
                reason = s.Item2,
                label = LabelAt(page, new Point(at.X * page.Width, at.Y * page.Height)) ?? "",
            };
        }).ToList();
        // The trace counts as partial if it stopped anywhere or reached a terminal with no printed
        // label.
        bool partial = stops.Count > 0 || terminals.Any(t => t.label.Length == 0);

        var paths = result.Edges
            .Select(e => tracer.Edges[e].Pixels.Select(Normal).ToArray())
            .Where(p => p.Length >= 2)
            .ToArray();
        var origin = new Point((startBox.Left + startBox.Width / 2) / page.Width, (startBox.Top + startBox.Height / 2) / page.Height);
        // The first path is reversed when its far end is nearer the start label, so the drawing
        // begins at the label.
        if (paths.Length != 0 && (paths[0][^1] - origin).Length < (paths[0][0] - origin).Length)
            paths[0] = paths[0].Reverse().ToArray();
        var all = paths.SelectMany(p => p).ToList();
        // The mark's region is the bounding box of every path point, in page fractions.
        var region = new Rect(new Point(all.Min(p => p.X), all.Min(p => p.Y)),
            new Point(all.Max(p => p.X), all.Max(p => p.Y)));

        var mark = new PanelMark("circuit", region, null, label, candidates[0].Match.Text, null, paths,
            result.Junctions.Select(n => Normal(tracer.Nodes[n].At)).ToArray(),
            result.Terminals.Select(t => Normal(tracer.Nodes[t.Item1].At)).ToArray(),
            null, null, null, null);

        string status = partial ? "partial" : "ok";
        string json = Json(new
        {
            status,
            start = candidates[0].Match.Text,
            document,
            page = pageNumber,
            edges = result.Edges.Count,
            junctions = result.Junctions.Count,
            terminals,
            crossings,
            joins,
            stops,
            connections = "only as printed in the terminal labels; none are inferred",
            instruction = (partial ? "Traced up to the last confirmed point; where it stopped, say what is missing. " : "")
                + "This route was followed by Jalmera on the original's own lines: only splice dots connect; crossings, hops and joins without a dot were not followed. Describe only these terminals and crossings; never add connections. A drawn route is documentation: continuity must still be measured on the truck.",
        });
        return (status, json, mark);
    }

    /// <summary>
    /// Returns the text of the OCR row whose box is nearest the point within 14 page units. When no
    /// row is that close, the default tuple gives null.
    /// </summary>
    private static string? LabelAt(PageAnalysis page, Point at) =>
        MarkVerifier.Rows(page.Words)
            .Select(r => (Text: string.Join(" ", r.Select(w => w.Text)), Box: r.Select(w => w.Box).Aggregate((p, q) => Rect.Union(p, q))))
            .Select(r => (r.Text, Distance: Distance(r.Box, at)))
            .Where(r => r.Distance <= 14)
            .OrderBy(r => r.Distance)
            .FirstOrDefault().Text;
}
