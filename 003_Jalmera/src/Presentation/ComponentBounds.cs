using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jalmera.Platform;

namespace Jalmera.Presentation;

/// <summary>
/// The drawn outline of a component found around its printed label: a rectangle of the page's
/// own lines that holds the label, or that starts just below or beside it. Only an outline whose
/// four sides are drawn nearly without a gap counts; anything else leaves the label alone marked.
/// </summary>
public static class ComponentBounds
{
    /// <summary>What was found: the outline in page units, whether it is complete, the cavity
    /// numbers printed inside it against the count the label announces, and the printing inside
    /// it that belongs to something else.</summary>
    public sealed record Outline(bool Complete, Rect Box, IReadOnlyList<Rect> Parts, string Reason,
        int Expected = 0, object? OwnCavities = null, object? Drawings = null, object? Excluded = null);

    /// <summary>"18-PIN CONNECTOR", "6 WAY", "12 VÍAS": the cavity count a label announces.</summary>
    private static readonly Regex Count = new(@"\b(\d{1,3})\s*-?\s*(PIN|PINS|WAY|POS|POL|CAV|V[IÍ]AS)\b", RegexOptions.IgnoreCase);

    /// <summary>A printed cavity number or designation: "12", "A", "B3".</summary>
    private static readonly Regex CavityMark = new(@"^([A-Z]?\d{1,3}|[A-Z])$");

    /// <param name="label">The printed label, in page units.</param>
    /// <param name="around">The words read over <paramref name="area"/>, in page units.</param>
    /// <param name="render">The page rendered at <paramref name="scale"/> pixels per page unit.</param>
    /// <param name="area">The part of the page the outline is looked for in, in page units.</param>
    public static Task<Outline> FindAsync(string evidence, Rect label, List<OcrWord> around,
        BitmapSource render, double scale, Rect area)
    {
        // The pixels are copied here, on the render's own thread; the search runs off it.
        var crop = new Int32Rect((int)(area.X * scale), (int)(area.Y * scale),
            (int)Math.Min(area.Width * scale, render.PixelWidth - (int)(area.X * scale)),
            (int)Math.Min(area.Height * scale, render.PixelHeight - (int)(area.Y * scale)));
        if (crop.Width < 8 || crop.Height < 8)
            return Task.FromResult(new Outline(false, Rect.Empty, [], "the area around the label is off the page"));
        var gray = new FormatConvertedBitmap(new CroppedBitmap(render, crop), PixelFormats.Gray8, null, 0);
        var pixels = new byte[crop.Width * crop.Height];
        gray.CopyPixels(pixels, crop.Width, 0);
        return Task.Run(() => Find(evidence, label, around, pixels, crop, scale));
    }

    private static Outline Find(string evidence, Rect label, List<OcrWord> around, byte[] pixels, Int32Rect crop, double scale)
    {
        int w = crop.Width, h = crop.Height;
        // Darker than 140 in grey is ink, as for the marks' own verification.
        bool Ink(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && pixels[y * w + x] < 140;
        Rect ToPixels(Rect r) => new((r.X * scale) - crop.X, (r.Y * scale) - crop.Y, r.Width * scale, r.Height * scale);
        Rect ToPage(Rect r) => new((r.X + crop.X) / scale, (r.Y + crop.Y) / scale, r.Width / scale, r.Height / scale);

        // The share of a horizontal or vertical run that lies on ink, two pixels either side
        // allowed for the line's width and a slightly tilted scan.
        double Covered(bool vertical, int at, int from, int to)
        {
            int on = 0, all = 0;
            for (int i = from; i <= to; i++, all++)
                for (int s = -2; s <= 2; s++)
                    if (vertical ? Ink(at + s, i) : Ink(i, at + s)) { on++; break; }
            return all == 0 ? 0 : (double)on / all;
        }

        // The nearest lines crossing the seed's rows (or columns) on one side, at most five,
        // each a few pixels apart from the one before.
        List<int> Lines(bool vertical, int start, int step, int from, int to)
        {
            var found = new List<int>();
            for (int at = start; at >= 0 && at < (vertical ? w : h) && found.Count < 5; at += step)
                if ((found.Count == 0 || Math.Abs(at - found[^1]) > 4) && Covered(vertical, at, from, to) >= 0.9)
                    found.Add(at);
            return found;
        }

        Rect? Enclose(Rect seed)
        {
            int top = (int)seed.Top, bottom = (int)seed.Bottom, left = (int)seed.Left, right = (int)seed.Right;
            var lefts = Lines(true, left - 3, -1, top, bottom);
            var rights = Lines(true, right + 3, 1, top, bottom);
            var tops = Lines(false, top - 3, -1, left, right);
            var bottoms = Lines(false, bottom + 3, 1, left, right);
            // The smallest rectangle whose four sides are drawn all along is the component's.
            var boxes = from l in lefts from r in rights from t in tops from b in bottoms
                        orderby (r - l) * (b - t)
                        select (l, r, t, b);
            foreach (var (l, r, t, b) in boxes)
                if (Covered(false, t, l, r) >= 0.92 && Covered(false, b, l, r) >= 0.92
                    && Covered(true, l, t, b) >= 0.92 && Covered(true, r, t, b) >= 0.92)
                    return new Rect(l, t, r - l, b - t);
            return null;
        }

        var own = ToPixels(label);
        double line = Math.Max(4, own.Height);
        // The label inside the outline, or the outline just below it, or just to its right.
        var box = Enclose(own)
            ?? Enclose(new Rect(own.Left, own.Bottom + line, Math.Max(line, own.Width), line))
            ?? Enclose(new Rect(own.Right + line, own.Top, line, own.Height));
        int expected = Count.Match(evidence) is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0;
        if (box is not { } found)
            return new Outline(false, Rect.Empty, [], "no closed outline is drawn around or next to the label", expected);

        var page = ToPage(found);
        var tokens = MarkVerifier.Tokens(evidence);
        var inside = around.Where(x => page.Contains(new Point(x.Box.X + x.Box.Width / 2, x.Box.Y + x.Box.Height / 2))).ToList();
        var cavities = inside.Where(x => CavityMark.IsMatch(x.Text.Trim().ToUpperInvariant()))
            .Select(x => x.Text.Trim()).Distinct().ToList();
        // Printed words inside that are neither the label's own nor cavity numbers belong to
        // something drawn through or beside it.
        var foreign = inside.Where(x => !CavityMark.IsMatch(x.Text.Trim().ToUpperInvariant())
                                        && !MarkVerifier.Tokens(x.Text).All(t => tokens.Any(e => MarkVerifier.TokenMatches(e, t)))
                                        && x.Text.Count(char.IsLetter) >= 3)
            .Select(x => x.Text.Trim()).Distinct().Take(8).ToList();
        if (expected > 0 && cavities.Count > expected)
            return new Outline(false, page, [page], $"the outline holds {cavities.Count} cavity numbers where the label announces {expected}",
                expected, cavities);
        return new Outline(true, page, [page], "", expected, cavities,
            new[] { new { x = (int)page.X, y = (int)page.Y, width = (int)page.Width, height = (int)page.Height } },
            foreign.Count > 0 ? foreign : null);
    }
}
