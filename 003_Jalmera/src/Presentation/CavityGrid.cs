namespace Jalmera.Presentation;

/// The cavities of a tool, found in a grayscale photograph and arranged into a grid. The
/// numbering the tool uses is then recovered from a few known numbers, so a number can be
/// located on the grid.
public static class CavityGrid
{
    /// The alphabets cavity names are read against; the empty one stands for plain numbers.
    public static readonly string[] Alphabets =
        ["", "ABCDEFGHIJKLMNOPQRSTUVWXYZ", "ABCDEFGHJKLMNPQRSTUVWXYZ",
          "ABCDEFGHJKLMNPRSTUVWXYZ", "ABCDEFGHJKLMNPRSTWXYZ"];

    public sealed record Cavity(double X, double Y, double Size, int Row = -1, int Column = -1);

    /// A hole is a bright region inside a dark outline. Which threshold separates the two is
    /// not known in advance, so several are tried: the first layout without a problem is kept,
    /// and after it only a layout without a problem that holds more cavities.
    public static Layout Detect(byte[] gray, int width, int height)
    {
        Layout? best = null;
        foreach (int threshold in new[] { 200, 180, 220, 150, 110 })
        {
            Layout candidate = Arrange(Complete(gray, width, height, Holes(gray, width, height, threshold)));
            // Any first candidate is kept so there is always a layout to return; a candidate with
            // a problem never replaces one, and a problem-free one replaces a problem layout
            // regardless of count.
            if (best is null || (candidate.Problem is null &&
                                 (best.Problem is not null || candidate.Cavities.Count > best.Cavities.Count)))
                best = candidate;
        }
        // The threshold list is never empty, so best is set on the first pass.
        return best!;
    }

    /// The bright regions that do not touch the image edge, have a plausible area and are
    /// roughly square and well filled. Only the holes whose size agrees with the size most of
    /// the holes share are kept.
    static List<Cavity> Holes(byte[] gray, int w, int h, int threshold)
    {
        var labels = new int[w * h];
        var found = new List<Cavity>();
        var queue = new Queue<int>();
        int next = 0;

        for (int start = 0; start < w * h; start++)
        {
            // A pixel is labelled once, so each bright region is flooded exactly once; the label
            // only marks visited pixels.
            if (gray[start] < threshold || labels[start] != 0) continue;
            next++;
            labels[start] = next;
            queue.Enqueue(start);
            long count = 0;
            int left = w, right = 0, top = h, bottom = 0;
            bool touchesEdge = false;

            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                int x = i % w, y = i / w;
                count++;
                if (x == 0 || y == 0 || x == w - 1 || y == h - 1) touchesEdge = true;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;

                // Four-neighbour flooding: diagonal contact does not join regions, and -1 marks a
                // step off the image.
                int[] neighbours = [x > 0 ? i - 1 : -1, x < w - 1 ? i + 1 : -1,
                                    y > 0 ? i - w : -1, y < h - 1 ? i + w : -1];
                foreach (int n in neighbours)
                    if (n >= 0 && labels[n] == 0 && gray[n] >= threshold)
                    {
                        labels[n] = next;
                        queue.Enqueue(n);
                    }
            }

            int width = right - left + 1, height = bottom - top + 1;
            // Regions touching the border may be cut off, so their box says nothing of their size.
            // Under 9 pixels is noise, and over a twentieth of the image is background rather than
            // a hole.
            if (touchesEdge || count < 9 || count > w * h / 20) continue;
            double aspect = (double)width / height;
            double fill = count / (double)(width * height);
            // Aspect 0.7 to 1.43 keeps the box within about 10:7 either way; fill below 0.55
            // rejects thin or ragged shapes. A disc fills about 0.785 of its box.
            if (aspect < 0.7 || aspect > 1.43 || fill < 0.55 || fill > 1) continue;

            // The centre and the longer side of the bounding box give position and diameter.
            found.Add(new Cavity(left + width / 2.0, top + height / 2.0, Math.Max(width, height)));
        }

        // With fewer than four holes no grid can be formed, so nothing is returned and Arrange
        // reports the problem.
        if (found.Count < 4) return [];
        double size = found.Select(c => c.Size)
                           .MaxBy(s => found.Count(o => Math.Abs(o.Size - s) <= 0.25 * s));
        // The size shared by the most holes (within 25% of each other) is the mode; holes within
        // 30% of it are kept. With sizes 20, 21, 20, 40 the mode is 20 and the 40 is dropped, so
        // one large stray cannot skew the median used later.
        return found.Where(c => Math.Abs(c.Size - size) <= 0.3 * size).ToList();
    }

    /// Steps one pitch either way from every hole along its row and column and adds a cavity
    /// where none was found yet and `Ring` confirms one. Repeated until a round adds nothing,
    /// for at most four rounds.
    static List<Cavity> Complete(byte[] gray, int w, int h, List<Cavity> found)
    {
        if (found.Count < 4) return found;
        double size = Median(found.Select(c => c.Size));
        for (int round = 0; round < 4; round++)
        {
            var gained = new List<Cavity>();
            foreach (bool vertical in new[] { true, false })
            {
                // Only lines that hold at least two holes give a step to walk by.
                var lines = Clusters(found.Select(vertical ? c => c.X : (Func<Cavity, double>)(c => c.Y)), 0.6 * size)
                            .Where(l => l.Count >= 2);
                foreach (var line in lines)
                {
                    var values = found.Where(c => line.Contains(vertical ? c.X : c.Y))
                                      .OrderBy(c => vertical ? c.Y : c.X).ToList();
                    var steps = values.Zip(values.Skip(1), (a, b) => (vertical ? b.Y - a.Y : b.X - a.X))
                                      .Where(d => d > 0.5 * size).ToList();
                    if (steps.Count == 0) continue;
                    // Steps over 1.5 times the smallest are taken to skip a missing hole, so they
                    // are left out of the median. Steps of 20, 21 and 40 give a pitch of 21, not
                    // 21 or 40 by chance.
                    double pitch = Median(steps.Where(d => d <= 1.5 * steps.Min()));
                    double at = line.Average();
                    foreach (var c in values)
                        foreach (int sign in new[] { -1, 1 })
                        {
                            double along = (vertical ? c.Y : c.X) + sign * pitch;
                            var at_ = vertical ? new Cavity(at, along, size) : new Cavity(along, at, size);
                            // A candidate within 0.7 size of a known or just-added cavity is the
                            // same cavity, so nothing is added twice in one round.
                            if (found.Concat(gained).Any(o => Math.Abs(o.X - at_.X) < 0.7 * size &&
                                                              Math.Abs(o.Y - at_.Y) < 0.7 * size)) continue;
                            if (Ring(gray, w, h, at_.X, at_.Y, size)) gained.Add(at_);
                        }
                }
            }
            if (gained.Count == 0) break;
            // Gains join the found list only after the round, so each round steps from the
            // previous round's cavities; the four-round cap bounds how far the grid can grow from
            // real holes.
            found = found.Concat(gained).ToList();
        }
        return found;
    }

    /// Whether a dark outline surrounds the point on nearly every side and the middle of it is
    /// bright, all of it inside the image.
    static bool Ring(byte[] gray, int w, int h, double x, double y, double size)
    {
        int dark = 0;
        for (int i = 0; i < 24; i++)
        {
            double angle = i * Math.PI / 12;
            // The ray starts just inside the rim (0.42 size) and reaches at least two pixels
            // beyond it, so small cavities still reach their outline. The first dark pixel on a
            // ray counts it and stops.
            for (double r = 0.42 * size; r <= 0.5 * size + Math.Max(2, 0.25 * size); r += 0.5)
            {
                int px = (int)(x + r * Math.Cos(angle)), py = (int)(y + r * Math.Sin(angle));
                if (px < 0 || py < 0 || px >= w || py >= h || gray[py * w + px] >= 150) continue;
                dark++;
                break;
            }
        }
        int body = 0, points = 0;
        for (int dy = -(int)(0.25 * size); dy <= (int)(0.25 * size); dy++)
            for (int dx = -(int)(0.25 * size); dx <= (int)(0.25 * size); dx++)
            {
                int px = (int)x + dx, py = (int)y + dy;
                // The bright middle must lie wholly in the image, otherwise no cavity is
                // confirmed.
                if (px < 0 || py < 0 || px >= w || py >= h) return false;
                points++;
                if (gray[py * w + px] >= 150) body++;
            }
        // 21 of 24 rays must meet a dark pixel, allowing three gaps in the outline; at least 60%
        // of the middle square must be bright.
        return dark >= 21 && body >= 0.6 * points;
    }

    public sealed record Layout(List<Cavity> Cavities, double[] Rows, double[] Columns, double Pitch,
        int Removed, string? Problem);

    /// Order the cavities into a grid: the columns and rows are the x- and y-positions
    /// clustered within 0.6 of the cavity size.
    static Layout Arrange(List<Cavity> cavities)
    {
        if (cavities.Count < 4)
            return new Layout([], [], [], 0, 0, "fewer than 4 cavity outlines were found in the region");

        double size = Median(cavities.Select(c => c.Size));

        // Drop the cavities that sit alone on their column or row where the other lines hold
        // more, in two passes so the second judges by the remaining cavities. What is dropped
        // is counted in the layout.
        int removed = 0;
        // The second pass recomputes clusters and medians, so a cavity left alone by the first
        // pass's removals can be dropped too.
        for (int pass = 0; pass < 2; pass++)
        {
            var columns = Clusters(cavities.Select(c => c.X), 0.6 * size);
            var rows = Clusters(cavities.Select(c => c.Y), 0.6 * size);
            double colMedian = Median(columns.Select(c => (double)c.Count));
            double rowMedian = Median(rows.Select(r => (double)r.Count));
            var kept = cavities
                .Where(c => !Stray(columns, c.X, colMedian) && !Stray(rows, c.Y, rowMedian))
                .ToList();
            removed += cavities.Count - kept.Count;
            cavities = kept;
        }

        var rws = Clusters(cavities.Select(c => c.Y), 0.6 * size).Select(r => r.Average()).ToArray();
        var cols = Clusters(cavities.Select(c => c.X), 0.6 * size).Select(c => c.Average()).ToArray();
        var arranged = cavities.Select(c => c with { Row = Nearest(rws, c.Y), Column = Nearest(cols, c.X) }).ToList();
        string? problem = arranged.Count < 4
            ? "fewer than 4 aligned cavities"
            : null;
        // With a single row and column there are no steps, so twice the size stands in for the
        // pitch.
        double pitch = Median(Steps(cols).Concat(Steps(rws)).DefaultIfEmpty(size * 2));
        return new Layout(arranged, rws, cols, pitch, removed, problem);
    }

    /// Whether a value lies on a line of one hole where the lines typically hold two or more,
    /// or on a line of two where they typically hold six or more.
    static bool Stray(List<List<double>> clusters, double v, double median)
    {
        // The value comes from the same cavities the clusters were built from, so some cluster
        // always holds it.
        int count = clusters.First(c => c.Contains(v)).Count;
        return count == 1 && median >= 2 || count == 2 && median >= 6;
    }

    static List<List<double>> Clusters(IEnumerable<double> values, double tolerance)
    {
        var clusters = new List<List<double>>();
        foreach (double v in values.OrderBy(v => v))
        {
            // Sorted values join the last cluster while the gap to its last member is at most the
            // tolerance, so a cluster can chain wider than the tolerance: 0, 10, 20 with tolerance
            // 12 form one cluster.
            if (clusters.Count > 0 && v - clusters[^1][^1] <= tolerance) clusters[^1].Add(v);
            else clusters.Add([v]);
        }
        return clusters;
    }

    static IEnumerable<double> Steps(double[] centres) =>
        centres.Zip(centres.Skip(1), (a, b) => b - a);

    static int Nearest(double[] centres, double v) =>
        Array.IndexOf(centres, centres.MinBy(c => Math.Abs(c - v)));

    static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        // For an even count this takes the upper middle value, not an average; empty input gives
        // 0.
        return sorted.Length == 0 ? 0 : sorted[sorted.Length / 2];
    }

    // ---- reading the numbers on a photograph ---------------------------

    public sealed record Pattern(bool ByColumn, bool Forward, bool Down, bool Serpentine, bool CountEmpty, int Offset)
    {
        public string Describe()
        {
            string along = ByColumn ? (Down ? "top to bottom" : "bottom to top")
                                    : (Forward ? "left to right" : "right to left");
            string banks = ByColumn ? (Forward ? "columns from left to right" : "columns from right to left")
                                    : (Down ? "rows from top to bottom" : "rows from bottom to top");
            return $"numbered {(ByColumn ? "by columns" : "by rows")}, {along} within each {(ByColumn ? "column" : "row")}"
                   + (Serpentine ? ", alternating direction (zigzag)" : "")
                   + $", {banks}"
                   + (CountEmpty ? ", counting empty grid positions" : ", counting only the cavities drawn");
        }
    }

    /// A known number and the index of the cavity in the layout that carries it.
    public sealed record Reference(int Number, int Cavity);

    /// Every way of numbering the grid that gives each reference its own number, with the
    /// offset of the first number.
    public static List<Pattern> Consistent(Layout layout, IReadOnlyList<Reference> references)
    {
        var fits = new List<Pattern>();
        if (references.Count == 0) return fits;

        foreach (bool byColumn in new[] { true, false })
            foreach (bool forward in new[] { true, false })
                foreach (bool down in new[] { true, false })
                {
                    foreach (bool serpentine in new[] { false, true })
                        foreach (bool countEmpty in new[] { false, true })
                        {
                            var order = Order(layout, byColumn, forward, down, serpentine, countEmpty);
                            // The first reference fixes the offset; every reference, the first
                            // included, must then land on its number.
                            int at = order.IndexOf(references[0].Cavity);
                            if (at < 0) continue;
                            int offset = references[0].Number - at;
                            if (references.All(r =>
                            {
                                int i = order.IndexOf(r.Cavity);
                                return i >= 0 && i + offset == r.Number;
                            }))
                                fits.Add(new Pattern(byColumn, forward, down, serpentine, countEmpty, offset));
                        }
                }
        return fits;
    }

    /// The layout index of the cavity a pattern gives a number, or null when the number falls
    /// outside the grid or on an empty position.
    public static int? Locate(Layout layout, Pattern p, int number)
    {
        var order = Order(layout, p.ByColumn, p.Forward, p.Down, p.Serpentine, p.CountEmpty);
        int at = number - p.Offset;
        // -1 marks an empty position, which has no cavity.
        return at >= 0 && at < order.Count && order[at] >= 0 ? order[at] : null;
    }

    /// Walk the grid the way the tool is numbered, returning the cavities' layout indices in
    /// that order. When empty positions are counted, an empty position is -1, and a grid where
    /// two cavities share a position gives an empty list.
    static List<int> Order(Layout layout, bool byColumn, bool forward, bool down,
        bool serpentine, bool countEmpty)
    {
        var cav = layout.Cavities;
        var order = new List<int>();

        int rows = layout.Rows.Length, cols = layout.Columns.Length;
        int positions = byColumn ? cols : rows;
        // Empty positions can only be counted when each grid position holds at most one cavity.
        bool counted = !cav.GroupBy(c => (c.Row, c.Column)).Any(g => g.Count() > 1);
        if (countEmpty && !counted) return order;

        for (int pass = 0; pass < positions; pass++)
        {
            int outer = byColumn ? (forward ? pass : cols - 1 - pass) : (down ? pass : rows - 1 - pass);
            bool step = byColumn ? down : forward;
            // In a zigzag the odd passes run the other way along their line.
            if (serpentine && pass % 2 == 1) step = !step;

            if (!countEmpty)
            {
                var numbered = Enumerable.Range(0, cav.Count)
                    .Where(i => (byColumn ? cav[i].Column : cav[i].Row) == outer);
                numbered = byColumn ? numbered.OrderBy(i => cav[i].Y) : numbered.OrderBy(i => cav[i].X);
                order.AddRange(step ? numbered : numbered.Reverse());
            }
            else
            {
                int alongCount = byColumn ? rows : cols;
                for (int a = 0; a < alongCount; a++)
                {
                    int along = step ? a : alongCount - 1 - a;
                    int row = byColumn ? along : outer;
                    int column = byColumn ? outer : along;
                    order.Add(cav.FindIndex(x => x.Row == row && x.Column == column));
                }
            }
        }
        return order;
    }

    /// Whether a cavity is at the end of its column or row, or next to a gap of more than 1.8
    /// times the pitch along it.
    public static bool Edge(Layout layout, int index)
    {
        var c = layout.Cavities[index];
        bool along(IEnumerable<Cavity> line, Func<Cavity, double> value)
        {
            var values = line.OrderBy(value).ToList();
            int at = values.IndexOf(c);
            // A cavity first or last on its line is always an edge, and a line of one has no pitch
            // to measure.
            if (at <= 0 || at == values.Count - 1) return true;
            double pitch = Median(values.Zip(values.Skip(1), (a, b) => value(b) - value(a)));
            return value(c) - value(values[at - 1]) > 1.8 * pitch || value(values[at + 1]) - value(c) > 1.8 * pitch;
        }
        return along(layout.Cavities.Where(x => x.Column == c.Column), x => x.Y)
            || along(layout.Cavities.Where(x => x.Row == c.Row), x => x.X);
    }

    /// The position of a cavity in its column counted from the top, starting at 1.
    public static int FromTopInColumn(Layout layout, int index) =>
        layout.Cavities.Count(x => x.Column == layout.Cavities[index].Column &&
                                   x.Y < layout.Cavities[index].Y) + 1;

    /// The alphabet as a phrase for the user: "A to Z", or the letters it leaves out.
    public static string AlphabetName(string alphabet) => alphabet.Length == 26 ? "A to Z" :
        "A to Z without " + string.Concat(
            "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Except(alphabet).Select(c => c + " ")).Trim().Replace(" ", ", ");

    /// The number a name stands for: with no alphabet the name must be all digits; otherwise a
    /// single letter counts from 1 and a doubled letter continues after the last single one.
    public static int? Index(string name, string alphabet)
    {
        if (alphabet == "")
            return name.Length > 0 && name.All(char.IsDigit) && int.TryParse(name, out int n) ? n : null;
        // Single letters number from 1: with the full alphabet "C" is 3.
        if (name.Length == 1 && alphabet.IndexOf(name[0]) is { } one and >= 0) return one + 1;
        if (name.Length == 2 && name[0] == name[1] && alphabet.IndexOf(name[0]) is { } two and >= 0)
            return alphabet.Length + two + 1;
        return null;
    }

    /// The inclusive index ranges of the runs a sequence of positions breaks into, split where
    /// the gap between neighbours is more than 1.8 times the pitch.
    public static List<(int From, int To)> Blocks(double[] centres, double pitch)
    {
        var runs = new List<(int, int)>();
        int start = 0;
        for (int i = 1; i < centres.Length; i++)
            if (centres[i] - centres[i - 1] > 1.8 * pitch)
            {
                runs.Add((start, i - 1));
                start = i;
            }
        // An empty sequence gives no runs; otherwise the last run always closes at the final
        // index.
        if (centres.Length > 0) runs.Add((start, centres.Length - 1));
        return runs;
    }
}
