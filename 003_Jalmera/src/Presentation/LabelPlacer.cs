using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Jalmera.Presentation;

/// <summary>
/// Chooses a place for each callout label so it never overlaps the page's
/// drawing, the controls it explains or another label. The page keeps no
/// document model, so the drawing's own ink — a dark line or saturated colour
/// on white — is the one place these strokes are described, and the page is
/// scanned for it directly.
///
/// Candidates are tried on rings around the control, and within a ring
/// every angle, so the label lands right beside its control instead of being
/// filed into an empty corner of the sheet. Geometry and ink are combined into
/// one score with an arrow attached: where no clear place exists, a short
/// arrow crossing only a little blank space reads better than a label floating
/// over someone else's text. Every free candidate still wins over any blocked
/// one, and where nothing is free at all the least damaging candidate is used.
/// </summary>
public sealed class LabelPlacer
{
    readonly bool[] _ink;
    readonly int _w,
        _h;
    readonly double _k,
        _viewW,
        _viewH;
    public double LineHeight { get; }

    // Zones already given out: each placed label and the element it explains,
    // so a later caller does not take the space an earlier one just claimed.
    private readonly List<Rect> _taken = [];
    private readonly List<(Point From, Point To)> _arrows = [];

    public LabelPlacer(BitmapSource page, int viewWidth, int viewHeight, IEnumerable<Rect>? taken = null)
    {
        // Converting to Bgr24 makes every pixel exactly three bytes, which the ink scan and the
        // stride _w * 3 rely on.
        var bgr = new FormatConvertedBitmap(page, PixelFormats.Bgr24, null, 0);
        _w = bgr.PixelWidth;
        _h = bgr.PixelHeight;
        // _k maps view coordinates to bitmap pixels; a page of 2000 pixels shown 1000 wide gives
        // 2, so a one-unit step spans two pixels.
        _k = (double)_w / viewWidth;
        var pixels = new byte[_w * _h * 3];
        bgr.CopyPixels(pixels, _w * 3, 0);
        _ink = new bool[_w * _h];
        for (var i = 0; i < _ink.Length; i++)
        {
            int b = pixels[i * 3],
                g = pixels[i * 3 + 1],
                r = pixels[i * 3 + 2];
            // Integer luma weights 0.299, 0.587, 0.114, kept in thousandths to avoid floating
            // point per pixel.
            var lum = (r * 299 + g * 587 + b * 114) / 1000;
            var chroma = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
            // Dark pixels always count as ink; a strongly coloured pixel counts unless it is
            // almost white, so pale tints of paper stay blank.
            _ink[i] = lum < 150 || (chroma > 60 && lum < 235);
        }
        // The zones come in page fractions, like the marks they belong to.
        if (taken != null)
            _taken.AddRange(taken.Select(t => new Rect(t.X * viewWidth, t.Y * viewHeight, t.Width * viewWidth, t.Height * viewHeight)));
        // Example: a 2600-wide view gives a line height of 10; widths under 2080 stay at 8 and
        // over 4160 at 16.
        LineHeight = Math.Clamp(viewWidth / 260.0, 8, 16);
        _viewW = viewWidth;
        _viewH = viewHeight;
    }

    /// <summary>
    /// Width is estimated from the longest line at 0.58 of a line height per character, since the
    /// text itself is not measured; an empty list throws from Max.
    /// </summary>
    public Size Measure(IReadOnlyList<string> lines) =>
        new(lines.Max(l => l.Length) * LineHeight * 0.58 + LineHeight * 0.6, lines.Count * LineHeight + LineHeight * 0.3);

    /// <summary>
    /// Position a label for a highlighted element. Everything except the
    /// element's own interior and its immediate surroundings counts as
    /// occupied: the drawing, the other controls and the labels already
    /// placed, so the label sits beside its own control rather than merely
    /// beside somebody else's.
    ///
    /// A candidate that covers any of the drawing loses to every one that
    /// covers none.
    /// </summary>
    public Placement Place(Rect target, Size size)
    {
        var element = target;
        // The one-unit inflation lets a candidate touching the element's edge still count as
        // overlapping it.
        element.Inflate(1, 1);
        // A label right beside its control needs no arrow; one placed further
        // out gets an arrow from its nearest edge to the control.
        var gap = Math.Max(3, LineHeight * 0.25);
        Placement Take(Placement p)
        {
            _taken.Add(p.Label);
            // The element is claimed too, so later labels never cover a control that has already
            // been explained.
            _taken.Add(element);
            if (p.Tip is { } tip)
                _arrows.Add((Nearest(p.Label, tip), tip));
            return p;
        }

        foreach (
            var c in new[]
            {
                new Rect(
                    target.Right + gap,
                    target.Top + target.Height / 2 - size.Height / 2,
                    size.Width,
                    size.Height
                ),
                new Rect(
                    target.Left - gap - size.Width,
                    target.Top + target.Height / 2 - size.Height / 2,
                    size.Width,
                    size.Height
                ),
                new Rect(
                    target.Left + target.Width / 2 - size.Width / 2,
                    target.Top - gap - size.Height,
                    size.Width,
                    size.Height
                ),
                new Rect(
                    target.Left + target.Width / 2 - size.Width / 2,
                    target.Bottom + gap,
                    size.Width,
                    size.Height
                ),
            }
        )
            if (Inside(c) && Ink(c, 2) == 0 && Free(c))
                return Take(new Placement(c, null, true, 0));
        var centre = new Point(target.X + target.Width / 2, target.Y + target.Height / 2);
        // span is the distance at which a label centred on the ring just clears the target, so
        // every ring starts outside it.
        var span = Math.Max(target.Width, target.Height) / 2 + Math.Max(size.Width, size.Height) / 2;

        Placement? best = null;
        var bestCost = double.MaxValue;
        // Ring steps grow wider further out, trading finer spacing near the control for fewer
        // candidates far away.
        foreach (var scale in new[] { 1, 1.5, 2, 2.5, 3, 4, 5, 6.5, 8, 10, 13, 17, 22, 30 })
        {
            var radius = scale * LineHeight + span;
            for (var i = 0; i < 24; i++)
            {
                var angle = i * Math.PI / 12; // every 15°, so the label hugs its control
                var r = new Rect(
                    centre.X + radius * Math.Cos(angle) - size.Width / 2,
                    centre.Y + radius * Math.Sin(angle) - size.Height / 2,
                    size.Width,
                    size.Height
                );
                // Candidates off the view, touching a taken zone or overlapping the element are
                // never scored, so every scored one is at least geometrically free.
                if (!Inside(r) || !Free(r) || r.IntersectsWith(element))
                    continue;
                var covered = Ink(r, 2);
                var tip = Touch(target, Nearest(r, centre));
                var from = Nearest(r, tip);
                // Each ink pixel under the arrow counts once; crossing a taken zone or an earlier
                // arrow adds a flat 1000.
                var over = LineInk(from, tip) + (Crosses(from, tip) ? 1000 : 0)
                    + (_arrows.Any(x => Intersect(x.From, x.To, from, tip)) ? 1000 : 0);
                // Covering the drawing outweighs any distance; the arrow's ink
                // and crossings are weighed against how far the label sits.
                var cost = (covered > 0 ? 1_000_000 + covered : 0) + over * 6 + radius;
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = new Placement(r, tip, false, covered);
                }
            }
        }

        return Take(
            best
                ?? new Placement(
                    new Rect(
                        Math.Clamp(centre.X + 20, 0, _viewW - size.Width),
                        Math.Clamp(centre.Y - 20 - size.Height, 0, _viewH - size.Height),
                        size.Width,
                        size.Height
                    ),
                    Touch(target, centre),
                    false,
                    -1
                )
        );
    }

    /// <summary>
    /// Places a mark's callout beside it, the mark's region and the label both in page
    /// fractions: the boxes the callout takes, none when the mark has no text to write.
    /// </summary>
    public IEnumerable<Rect> Add(PanelMark mark)
    {
        var lines = mark.LabelLines;
        if (lines.Count == 0) return [];
        var r = mark.Region;
        var label = Place(new Rect(r.X * _viewW, r.Y * _viewH, r.Width * _viewW, r.Height * _viewH), Measure(lines)).Label;
        return [new Rect(label.X / _viewW, label.Y / _viewH, label.Width / _viewW, label.Height / _viewH)];
    }

    // Proper intersection, not sharing an edge: two arrows meeting at a
    // common box corner is how a cluttered page is supposed to look.
    static bool Intersect(Point a, Point b, Point c, Point d)
    {
        // The sign of the cross product tells which side of line o-p the point q lies on; zero
        // means collinear.
        static double Cross(Point o, Point p, Point q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        var d1 = Cross(c, d, a);
        var d2 = Cross(c, d, b);
        var d3 = Cross(a, b, c);
        var d4 = Cross(a, b, d);
        // Strict signs exclude endpoints and collinear overlaps, so segments that only touch do
        // not count.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    bool Inside(Rect r) => r.Left >= 0 && r.Top >= 0 && r.Right <= _viewW && r.Bottom <= _viewH;

    // A small breathing gap around the candidate keeps it from touching a
    // zone that is already taken.
    bool Free(Rect r)
    {
        var relaxed = r;
        relaxed.Inflate(2, 2);
        return !_taken.Any(t => t.IntersectsWith(relaxed));
    }

    bool Crosses(Point a, Point b)
    {
        return _taken.Any(t =>
        {
            var interior = t;
            interior.Inflate(-1, -1);
            // Shrinking by one unit lets an arrow end on a box's edge without counting as crossing
            // it; boxes two units or smaller in either direction are ignored.
            return interior.Width > 0 && interior.Height > 0 && Segment(interior, a, b);
        });
    }

    static bool Segment(Rect r, Point a, Point b)
    {
        // Sampling 19 interior points skips both ends and can miss a box thinner than a twentieth
        // of the segment.
        for (var i = 1; i < 20; i++)
        {
            var p = a + (b - a) * (i / 20.0);
            if (r.Contains(p))
                return true;
        }
        return false;
    }

    /// <summary>Ink pixels under a box widened by the margin.</summary>
    int Ink(Rect r, double margin)
    {
        // The box is scaled into bitmap pixels and clipped, so areas partly or wholly outside the
        // page count only their pixels on it.
        int x0 = Math.Max(0, (int)((r.Left - margin) * _k)),
            y0 = Math.Max(0, (int)((r.Top - margin) * _k));
        int x1 = Math.Min(_w, (int)Math.Ceiling((r.Right + margin) * _k)),
            y1 = Math.Min(_h, (int)Math.Ceiling((r.Bottom + margin) * _k));
        var n = 0;
        for (var y = y0; y < y1; y++)
        for (var x = x0; x < x1; x++)
            if (_ink[y * _w + x])
                n++;
        return n;
    }

    int LineInk(Point a, Point b)
    {
        // About one sample per bitmap pixel of length, with at least two steps, so a zero-length
        // arrow still checks its end point.
        var steps = (int)Math.Max(2, (b - a).Length * _k);
        var n = 0;
        for (var i = 0; i <= steps; i++)
        {
            var p = a + (b - a) * (i / (double)steps);
            var x = (int)(p.X * _k);
            var y = (int)(p.Y * _k);
            if (x >= 0 && y >= 0 && x < _w && y < _h && _ink[y * _w + x])
                n++;
        }
        return n;
    }

    /// <summary>
    /// Returns p itself when it lies inside r, otherwise the closest point on r's border.
    /// </summary>
    static Point Nearest(Rect r, Point p) => new(Math.Clamp(p.X, r.Left, r.Right), Math.Clamp(p.Y, r.Top, r.Bottom));

    public static Point Touch(Rect target, Point from)
    {
        var centre = new Point(target.X + target.Width / 2, target.Y + target.Height / 2);
        var d = from - centre;
        if (d.Length < 1e-6)
            return centre;
        // Each t is the fraction of d that reaches a vertical or horizontal edge; the smaller one
        // is hit first, and capping at 1 keeps a point already inside unchanged.
        var tx = d.X == 0 ? double.MaxValue : target.Width / 2 / Math.Abs(d.X);
        var ty = d.Y == 0 ? double.MaxValue : target.Height / 2 / Math.Abs(d.Y);
        return centre + d * Math.Min(1, Math.Min(tx, ty));
    }

    /// <param name="Tip">
    /// Null when the label sits right beside its own element and needs no
    /// arrow; otherwise the point on the element the arrow ends at.
    /// </param>
    public sealed record Placement(Rect Label, Point? Tip, bool Beside, int InkCovered);
}
