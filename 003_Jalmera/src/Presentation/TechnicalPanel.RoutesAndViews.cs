using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Jalmera.Platform;
using Jalmera.Presentation;
using Jalmera.Services;
using Jalmera.Services.Kira;
using Jalmera.Voice;
using Microsoft.Win32;

namespace Jalmera.Presentation;

/// <summary>
/// The workshop's technical panel: the manual, the electrical diagram and the case photos
/// the technician is looking at.
/// It also exposes to Jalmera the same view the technician has (IVisibleToJalmera).
/// </summary>
public sealed partial class TechnicalPanel : Window, IVisibleToJalmera
{
    static string? LabelAlong(PageAnalysis page, List<Point> wire, Point near)
    {
        // The label the printed line runs along: a row of words that at least two points of
        // the wire within 160 points of near cross, inside it or a little below it; the
        // nearest such row wins.
        var close = wire.Where(p => (p - near).Length <= 160).ToList();
        // No point of the wire lies within 160 points of near, so no label is looked for.
        if (close.Count == 0) return null;
        return MarkVerifier.Rows(page.Words).AsEnumerable()
            .Select(r => (Text: string.Join(" ", r.Select(w => w.Text)), Box: r.Select(w => w.Box).Aggregate(Rect.Union)))
            .Select(r => (r.Text, Crossings: close.Count(p => p.X >= r.Box.Left - 4 && p.X <= r.Box.Right + 4
             && p.Y >= r.Box.Top && p.Y <= r.Box.Bottom + 12), Distance: Distance(r.Box, near)))
            .Where(r => r.Crossings >= 2).OrderBy(r => r.Distance).Select(r => r.Text).FirstOrDefault();
    }

    static double Distance(Rect r, Point p)
    {
        // dx and dy are zero when the point lies within the rectangle's span on that axis, so a
        // point inside gives 0. A point 3 to the right of the box and 4 below it gives 5.
        double dx = Math.Max(0, Math.Max(r.Left - p.X, p.X - r.Right));
        double dy = Math.Max(0, Math.Max(r.Top - p.Y, p.Y - r.Bottom));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Other places of the sheet where the same designation code is printed, outside
    /// <paramref name="exclude"/>: rows of words, a single-word row joined to the aligned
    /// row right after it when that row starts within 160 points to its right.
    /// </summary>
    static string References(PageAnalysis page, string label, Rect? exclude)
    {
        // The label is upper-cased before matching. The code is built from groups 2 and 3 joined
        // by a slash.
        var match = Designation.Match(label.ToUpperInvariant());
        if (!match.Success) return "";
        var code = match.Groups[2].Value + "/" + match.Groups[3].Value;
        var blocks = MarkVerifier.Rows(page.Words)
            .Select(r => (Text: string.Join(" ", r.Select(w => w.Text)), Box: r.Select(w => w.Box).Aggregate(Rect.Union))).ToList();
        // A single-word row is joined to the next row only when their vertical centres differ by
        // less than 0.6 of its height and the gap to the right is under 160 points. The next row
        // also stays in the list as its own entry.
        var others = blocks.Select((bl, i) => i + 1 < blocks.Count &&
                Math.Abs((bl.Box.Top + bl.Box.Bottom) / 2 - (blocks[i + 1].Box.Top + blocks[i + 1].Box.Bottom) / 2) < bl.Box.Height * .6 &&
                blocks[i + 1].Box.Left > bl.Box.Right && blocks[i + 1].Box.Left - bl.Box.Right < 160 &&
                bl.Text.Split(' ').Length == 1
                ? (Text: bl.Text + " " + blocks[i + 1].Text, Box: Rect.Union(bl.Box, blocks[i + 1].Box)) : bl)
            .Where(r => exclude is null || !r.Box.IntersectsWith(exclude.Value)).ToList();
        var strong = others
            .Where(r => r.Text.ToUpperInvariant().Split(' ').Contains(code) && !r.Text.Equals(label, StringComparison.OrdinalIgnoreCase))
            .Select(r => "«" + r.Text + "»").Distinct().Take(4).ToList();
        // An empty string means there is no designation or no other place, and the caller gets no
        // sentence to add.
        return strong.Count == 0 ? "" :
            $"The designation {code} is also printed at: {string.Join(", ", strong)} (same designation on this page; confirm it is the same connector).";
    }

    /// <summary>
    /// Ramer-Douglas-Peucker simplification: the display keeps the corners, never the
    /// ruler ticks of the schematic, without adding a single step to the claimed path.
    /// </summary>
    static List<Point> Simplify(List<Point> pts, double tolerance)
    {
        // With fewer than three points there is nothing to drop, and the same list instance is
        // returned.
        if (pts.Count < 3) return pts;
        var keep = new bool[pts.Count];
        keep[0] = keep[^1] = true;
        var stack = new Stack<(int A, int B)>();
        stack.Push((0, pts.Count - 1));
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            double worst = 0; int at = -1;
            var baseLine = pts[b] - pts[a];
            double length = baseLine.Length;
            for (int i = a + 1; i < b; i++)
            {
                // When both ends of the span coincide, as on a closed loop, there is no base line.
                // The distance to that shared end is used instead.
                double d = length < 1e-9 ? (pts[i] - pts[a]).Length
                    : Math.Abs(Vector.CrossProduct(baseLine, pts[i] - pts[a])) / length;
                if (d > worst) { worst = d; at = i; }
            }
            // The span is split only at a point farther than the tolerance. When no point is
            // farther, only the two ends of the span survive.
            if (worst > tolerance && at > 0)
            {
                keep[at] = true; stack.Push((a, at)); stack.Push((at, b));
            }
        }
        // Only original points are returned, in their original order, and the first and last are
        // always kept. The simplified line therefore never passes through a point the route did
        // not have.
        return pts.Where((_, i) => keep[i]).ToList();
    }

    // A KIRA vector route turned into the answer and the panel mark. Everything relative to
    // the page comes from KIRA's own vector geometry (the original electric PDF), never from bitmaps.
    public static (string Json, PanelMark? Mark) FromVectorRoute(System.Text.Json.Nodes.JsonObject kira, string start,
        string label, string document, int page)
    {
        var routesArr = kira["routes"] as JsonArray ?? new JsonArray();
        var tablesArr = kira["tables"] as JsonArray ?? new JsonArray();
        var wires = new List<Point[]>();
        var connectorBlocks = new List<Point>();
        var boxes = new List<Point>();
        var ends = new JsonArray();
        var route = new JsonArray();
        var warnings = new JsonArray();
        bool solid = true;
        foreach (var r in routesArr.OfType<JsonObject>())
        {
            var hops = r["hops"] as JsonArray ?? new JsonArray();
            foreach (var hop in hops.OfType<JsonObject>())
            {
                foreach (var seg in (hop["path"] as JsonArray ?? new JsonArray()).OfType<JsonArray>())
                    if (seg is { Count: 2 } s && s[0] is JsonArray a && s[1] is JsonArray b)
                        wires.Add([new Point(a[0]!.GetValue<double>(), a[1]!.GetValue<double>()),
                                   new Point(b[0]!.GetValue<double>(), b[1]!.GetValue<double>())]);
                // A hop with no continuity status counts as not_verified. Any hop that is not
                // confirmed makes the whole result partial.
                string cont = hop["continuity"]?["status"]?.GetValue<string>() ?? "not_verified";
                if (cont != "confirmed") solid = false;
                foreach (var w in (hop["warnings"] as JsonArray ?? new JsonArray()).OfType<JsonValue>())
                    warnings.Add(w.GetValue<string>());
                var hopEnds = new JsonArray();
                foreach (var end in (hop["ends"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    if (end["at"] is JsonArray at && at.Count == 2)
                        connectorBlocks.Add(new Point(at[0]!.GetValue<double>(), at[1]!.GetValue<double>()));
                    var pin = end["pin"] as JsonObject;
                    string pinStatus = pin?["evidence"]?.GetValue<string>() ?? "not_verified";
                    // The pin value and printed function are withheld whenever the pin evidence is
                    // not_verified, so they cannot be stated by mistake.
                    var entry = new JsonObject
                    {
                        ["pin"] = (pinStatus == "not_verified" ? null : pin?["value"]?.DeepClone()),
                        ["pin_status"] = pinStatus,
                        ["printed_function"] = (pinStatus == "not_verified" ? null : pin?["function"]?.DeepClone()),
                        ["connector"] = end["connector"]?["designator"]?.DeepClone(),
                        ["connector_status"] = end["connector"]?["evidence"]?.DeepClone() ?? "not_verified",
                        ["component"] = end["component"]?.DeepClone(),
                        ["physical_position_in_connector"] = "not_verified",
                        ["other_sheet"] = end["offpage"]?["quote"]?.DeepClone()
                    };
                    hopEnds.Add(entry);
                    // A JsonNode can have only one parent, so this entry goes to the flat list as
                    // a copy while the original stays in the hop.
                    ends.Add(entry.DeepClone());
                }
                route.Add(new JsonObject { ["wire"] = hop["wire"]?.DeepClone(), ["continuity"] = cont,
                    ["through"] = hop["via"] is JsonObject hvia ? $"{hvia["connector"]?["designator"]?.GetValue<string>() ?? "inline connector"} cavity {hvia["cavity"]?.GetValue<string>()}" : null,
                    ["ends"] = hopEnds });
            }
        }
        // Every connector table KIRA returned, untouched and in order.
        var tables = new JsonArray(tablesArr.OfType<JsonObject>().Select(t => new JsonObject
        {
            ["connector"] = t["connector"]?.DeepClone(),
            ["cavity"] = t["pos"]?.DeepClone(),
            ["wire_color"] = t["color"]?.DeepClone(),
            ["status"] = t["evidence"]?.DeepClone(),
            ["method"] = "connector table"
        }).Cast<JsonNode>().ToArray());
        // With no wire segments and no connector tables there is nothing to mark or say.
        if (wires.Count == 0 && tables.Count == 0)
            return (Json(new { status = "not_found", message = "KIRA has no vector route for that label." }), null);
        PanelMark? mark = null;
        if (wires.Count > 0)
        {
            var pts = wires.SelectMany(p => p).ToList();
            // The mark's rectangle is the bounding box of every wire segment end.
            var rect = new Rect(new Point(pts.Min(p => p.X), pts.Min(p => p.Y)),
                                new Point(pts.Max(p => p.X), pts.Max(p => p.Y)));
            mark = new PanelMark("circuit", rect, null, label, start, null,
                wires.ToArray(), boxes.ToArray(), connectorBlocks.ToArray(), null, null, null, null);
        }
        // The status is ok only when wires exist and every hop is confirmed. Tables without wires
        // give table-only.
        var resultStatus = solid && wires.Count > 0 ? "ok" : wires.Count > 0 ? "partial" : "table-only";
        var payload = new JsonObject
        {
            ["status"] = resultStatus,
            ["method"] = "KIRA vector geometry of the original PDF (" + (kira["engine"]?.GetValue<string>() ?? "?") + ")",
            ["start"] = start,
            ["document"] = document,
            ["page"] = page,
            ["route"] = route,
            ["terminals"] = ends,
            ["connector_tables"] = tables,
            ["warnings"] = warnings,
            ["rules"] = kira["rules"]?.DeepClone(),
            ["message"] = "Say only these ends. A pin with pin_status confirmed may be stated; probable must be said as 'according to this page' and checked; not_verified is never stated. The physical position of a cavity in the connector is NOT verified: never describe it. Continuity must still be measured on the truck."
        };
        return (payload.ToJsonString(), mark);
    }

    /// <summary>Identifier of the view Jalmera last saw, for his follow-up crop.</summary>
    public string? LastViewId { get; private set; }

    /// <summary>
    /// The panel always reports itself as available for viewing. Whether the technician actually
    /// sees it is given separately as visible_to_technician.
    /// </summary>
    bool IVisibleToJalmera.VisibleToJalmeraNow => true;

    /// <summary>The pane the panel is currently showing: the diagram, the manual, the last pane used, or none.</summary>
    PdfPane? ShownPane => SelectedTab == DiagramTab && Diagram.Document is not null ? Diagram
        : SelectedTab == ManualTab && Manual.Document is not null ? Manual
        : SelectedTab == PhotosTab && ShownPhoto is not null ? null
        : _lastPane?.Document is not null ? _lastPane : Manual.Document is not null ? Manual
        : Diagram.Document is not null ? Diagram : null;

    /// <summary>
    /// Exactly what the panel shows (image plus facts), for the model's answer.
    /// Memory only: nothing is saved anywhere.
    /// </summary>
    public async Task<PanelVisionResult> ViewForModelAsync()
    {
        var pane = ShownPane;
        if (pane is { Document: { } doc })
        {
            // The image is rendered fresh from the PDF, not captured from the screen.
            var bitmap = await pane.RenderCurrentAsync(1600);
            var (data, mime) = Encode(bitmap);
            // The remembered source holds the image size, which sets the coordinate space that
            // CropForModelAsync later clamps and scales against.
            var id = Remember(new ViewSource(doc, pane.Page, null, bitmap.PixelWidth, bitmap.PixelHeight, pane) { Png = data });
            var region = Region(pane.View.VisibleFraction(), bitmap.PixelWidth, bitmap.PixelHeight);
            var json = JsonSerializer.Serialize(new
            {
                status = "ok",
                view_id = id,
                subject = "technical panel, rendered directly from the original PDF (not a desktop screenshot)",
                page_type = ReferenceEquals(pane, Diagram) ? "diagram_page" : "manual_page",
                title = doc.Title,
                manufacturer = doc.Manufacturer,
                document_number = doc.DocumentNumber,
                revision = doc.Revision,
                doc_type = doc.DocType,
                page = pane.Page,
                page_count = pane.PageCount,
                origin = doc.Local ? "file the technician attached from their own computer (not in the KIRA library)"
                       : doc.Shared ? "shared public library" : "workshop private library",
                source_reference = doc.SourceReference,
                compatibility = "not checked against the user's truck; it does not matter for finding or marking things on this page, mention it only if the user asks whether this document fits their truck" + (doc.ExtractionNote.Length > 0 ? $" ({doc.ExtractionNote})" : ""),
                image = new { width = bitmap.PixelWidth, height = bitmap.PixelHeight },
                region_pixels = region,
                zoom_percent = Math.Round(pane.View.Zoom * 100d),
                visible_to_technician = IsVisible,
                coordinates = "integer pixels of this image, origin top-left; use view_technical_panel_crop with this view_id to read small text"
            });
            return new PanelVisionResult("ok", json, data, mime);
        }
        // A photo or screenshot of the case.
        if (ShownPhoto is { } photo)
        {
            var full = ImageFiles.Load(_d.Cases.OriginalPath(photo), 0, photo.Rotation);
            // Only photos wider than 1600 pixels are shrunk. Smaller ones keep their own size.
            var bitmap = full.PixelWidth > 1600 ? Scale(full, 1600d / full.PixelWidth) : full;
            var (data, mime) = Encode(bitmap);
            var id = Remember(new ViewSource(null, 0, photo, bitmap.PixelWidth, bitmap.PixelHeight, null) { Png = data });
            var kind = photo.Kind == "capture" ? "screenshot" : "photo";
            var region = Region(_photo.VisibleFraction(), bitmap.PixelWidth, bitmap.PixelHeight);
            var json = JsonSerializer.Serialize(new
            {
                status = "ok",
                view_id = id,
                subject = "technical panel, case " + kind + " (original file, not a desktop screenshot)",
                page_type = photo.Kind == "capture" ? "case_screenshot" : "case_photo",
                title = photo.OriginalName,
                received_at = photo.ReceivedAt,
                image = new { width = bitmap.PixelWidth, height = bitmap.PixelHeight },
                region_pixels = region,
                zoom_percent = Math.Round(_photo.Zoom * 100d),
                visible_to_technician = IsVisible,
                coordinates = "integer pixels of this image, origin top-left; use view_technical_panel_crop with this view_id for detail"
            });
            return new PanelVisionResult("ok", json, data, mime);
        }
        return PanelVision.Failure("nothing-shown",
            "The technical panel shows no document page or photo. Search the library and open a page first, or ask the user which document to open.");
    }

    /// <summary>
    /// A region of the shown view at higher detail, re-rendered from the original.
    /// Coordinates are pixels of the view image given by <see cref="ViewForModelAsync"/>.
    /// </summary>
    public async Task<PanelVisionResult> CropForModelAsync(string viewId, int x, int y, int width, int height)
    {
        // Only view ids kept by Remember are accepted, so the crop always maps onto a known image
        // size.
        if (!_views.TryGetValue(viewId, out var source))
            return PanelVision.Failure("view-not-current", "Unknown or expired view_id: call view_technical_panel again.");
        // Each edge is clamped into the view image. A region lying wholly outside it collapses to
        // zero width or height, and the next check rejects it.
        int x0 = Math.Clamp(x, 0, source.Width), y0 = Math.Clamp(y, 0, source.Height);
        int x1 = Math.Clamp(x + width, 0, source.Width), y1 = Math.Clamp(y + height, 0, source.Height);
        // Regions under 8 pixels on either side are refused, because re-rendering so little gives
        // nothing readable.
        if (x1 - x0 < 8 || y1 - y0 < 8)
            // Saying which coordinate system the caller must use avoids the trap of handing back
            // a point of the crop image and expecting the view image to locate it.
            return PanelVision.Failure("invalid-region",
                $"The region x={x} y={y} width={width} height={height} is not inside the {source.Width}x{source.Height} view image of {viewId}. " +
                "Coordinates are always pixels of that whole view image (view_technical_panel), never of a crop: a point at (cx, cy) in a crop returned with x, y, width, height and image size W x H is at (x + cx * width / W, y + cy * height / H) in the view. Ask again with view coordinates.");
        BitmapSource bitmap;
        double scale;
        if (source.Document is { } doc)
        {
            // The scale aims at a crop about 1600 pixels wide, but never below the view's own
            // resolution and never above 6x. A 400-pixel-wide region gives 4x, a 200-pixel one
            // would give 8x and is held at 6x, and a 2000-pixel one would give 0.8x and is raised
            // to 1x.
            scale = Math.Clamp(1600d / (x1 - x0), 1d, 6d);
            // Large formats would need a huge bitmap at that scale: the render width is capped,
            // and the scale is derived again from the capped width so the mapping stays exact.
            const int MaxRenderWidth = 7000;
            // Example: a 1600-pixel view at 6x would need 9600 pixels, so it is capped at 7000,
            // and the next line brings the scale down to 4.375.
            int renderWidth = (int)Math.Min(MaxRenderWidth, source.Width * scale);
            scale = (double)renderWidth / source.Width;
            // A fresh renderer, so the crop never depends on the tab currently shown: the
            // view only supplies the page number and the coordinate space, both stable.
            using var crop = await PdfRenderer.OpenAsync(doc.Pdf);
            var full = await crop.RenderAsync(source.Page, renderWidth);
            // The rendered width can differ from renderWidth by a pixel: the scale is the one
            // of the bitmap actually cut, which is exact.
            scale = (double)full.PixelWidth / source.Width;
            // The cut uses the same scale for all four values, so the crop covers exactly the
            // requested region of the view.
            bitmap = Cut(full, x0 * scale, y0 * scale, (x1 - x0) * scale, (y1 - y0) * scale);
        }
        else
        {
            // A photo: its file is already the picture the panel showed.
            var full = ImageFiles.Load(_d.Cases.OriginalPath(source.Photo!), 0, source.Photo!.Rotation);
            // The view of a photo may have been shrunk to 1600 pixels wide, so view coordinates
            // are mapped back through this ratio. A 4000-pixel original gives 2.5. An original
            // already at most 1600 wide gives 1.
            scale = (double)full.PixelWidth / source.Width;
            bitmap = Cut(full, x0 * scale, y0 * scale, (x1 - x0) * scale, (y1 - y0) * scale);
            // The crop of a large original is shrunk again, so the returned image is never wider
            // than 1600 pixels.
            if (bitmap.PixelWidth > 1600) bitmap = Scale(bitmap, 1600d / bitmap.PixelWidth);
        }
        var (data, mime) = Encode(bitmap);
        var json = JsonSerializer.Serialize(new
        {
            status = "ok",
            view_id = viewId,
            x = x0,
            y = y0,
            width = x1 - x0,
            height = y1 - y0,
            note = $"re-rendered from the original at {scale:0.#}x the view resolution",
            image = new { width = bitmap.PixelWidth, height = bitmap.PixelHeight },
            page = source.Document is null ? (int?)null : source.Page,
            title = source.Document?.Title
        });
        return new PanelVisionResult("ok", json, data, mime);
    }
}
