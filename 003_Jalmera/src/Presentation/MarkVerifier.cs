using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using Jalmera.Platform;

namespace Jalmera.Presentation;

/// Puts an LLM's marks back where the evidence they quote actually sits on the page,
/// rather than where the model said to look. OCR is only the fallback and is used to
/// check the model's geometry.
public static class MarkVerifier
{
    public sealed record EvidenceMatch(bool Found, bool Located, string Text, Rect Box, double Score,
        bool Ambiguous = false);

    /// <summary>
    /// Splits text into upper-cased alphanumeric tokens, keeping slash-joined parts together.
    /// </summary>
    public static string[] Tokens(string text) =>
        Regex.Matches(text.ToUpperInvariant().Replace('–', '-').Replace('—', '-'),
                @"[A-Z0-9]+(?:/[A-Z0-9]+)*")
             .Select(m => m.Value).ToArray();

    private static bool HasDigit(string t) => t.Any(char.IsDigit);

    /// <summary>
    /// Whether a token read by OCR matches the expected one. Labels with digits only forgive
    /// I/L/| read for 1, O read for 0 and a slash read as 1; purely alphabetic labels forgive
    /// digits read for similar letters and, for longer words, one edit.
    /// </summary>
    public static bool TokenMatches(string expected, string read)
    {
        if (expected == read) return true;

        if (HasDigit(expected))
        {
            // 'M8/18' read as 'M8118': the slash is read as a 1.
            var joined = new string(read.Select(c => c is 'I' or 'L' or '|' ? '1'
                                                     : c is 'O' ? '0'
                                                     : c).ToArray());
            // Both forms are tried so 'M8/18' matches a read of 'M8/18' with O/I fixes as well as
            // 'M8118'.
            return expected == joined || expected.Replace('/', '1') == joined;
        }

        var wordA = new string(read.Select(c => c switch
        {
            '0' => 'O', '1' => 'I', '5' => 'S', '8' => 'B', _ => c,
        }).ToArray());
        // The one-edit allowance applies only to expected words of 5 or more letters and reads of
        // 4 or more, so short labels must match exactly after substitution.
        return expected == wordA || expected.Length >= 5 && wordA.Length >= 4
            && Distance(expected, wordA) <= 1;
    }

    private static int Distance(string a, string b)
    {
        // Standard Levenshtein table: d[i, j] is the edit count between the first i chars of a and
        // first j chars of b.
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    /// <summary>
    /// The best place on the page where the evidence reads, preferring places inside the
    /// target, then higher scores, then closeness to the target. A second equally good place
    /// about as close as the best makes the result ambiguous.
    /// </summary>
    public static EvidenceMatch Match(string evidence, IReadOnlyList<OcrWord> words, Rect target)
    {
        var expected = Tokens(evidence);
        if (expected.Length == 0) return new(false, false, "", Rect.Empty, 0);

        // Candidate regions: every row, every pair of consecutive rows, and every pair of
        // rows that sit directly above one another and overlap horizontally.
        var lines = Rows(words);
        var candidates = lines.Concat(lines.Zip(lines.Skip(1), (a, b) => a.Concat(b).ToList()))
                              .ToList();
        foreach (var pair in lines)
        {
            var a = pair.Select(w => w.Box).Aggregate(Rect.Union);
            foreach (var other in lines)
            {
                if (ReferenceEquals(pair, other)) continue;
                var b = other.Select(w => w.Box).Aggregate(Rect.Union);
                var height = Math.Max(a.Height, b.Height);
                // Gap between the bottom of one row and the top of the other; negative when they
                // overlap, allowed down to -0.3 of the taller height.
                var vertical = b.Top - a.Bottom;   // what lies BETWEEN, never the centre-to-centre
                var overlap = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
                if (vertical >= -0.3 * height && vertical <= 1.2 * height
                    && overlap > 0.3 * Math.Min(a.Width, b.Width))
                    candidates.Add([.. pair, .. other]);
            }
        }
        foreach (var segment in lines)
        {
            // All segments of one row that were split apart, joined once from the first of them.
            var run = lines.Where(o => Math.Abs(Mark(o) - Mark(segment))
                    < 0.6 * Math.Max(segment.Average(w => w.Box.Height),
                                     o.Average(w => w.Box.Height))).ToList();
            // Only the first segment of a run of three or more adds the joined row, so each split
            // row is added once; runs of two are already covered by the pair candidates.
            if (run.Count > 2 && ReferenceEquals(run[0], segment))
                candidates.Add(run.SelectMany(o => o).ToList());
        }

        // A pair of rows may carry on into a third row below it.
        foreach (var pair in from c in candidates.ToList()
                             where lines.Count(l => l.All(c.Contains)) == 2
                             select c)
        {
            var box = pair.Select(w => w.Box).Aggregate(Rect.Union);
            var height = pair.Average(w => w.Box.Height);
            foreach (var other in lines.Where(l => !l.Any(pair.Contains)))
            {
                var other1 = other.Select(w => w.Box).Aggregate(Rect.Union);
                var vertical = other1.Top - box.Bottom;
                var horizontal = Math.Min(box.Right, other1.Right) - Math.Max(box.Left, other1.Left);
                if (vertical >= -0.3 * height && vertical <= 1.2 * height
                    && horizontal > 0.3 * Math.Min(box.Width, other1.Width))
                    candidates.Add([.. pair, .. other]);
            }
        }

        var target1 = new Point(target.X + target.Width / 2, target.Y + target.Height / 2);
        var found = new List<EvidenceMatch>();

        foreach (var candidate in candidates)
        {
            var fragments = Expand(candidate);
            (List<OcrWord> Words, int Matched, bool Complete)? best = null;
            var bestKey = (double.MaxValue, double.MaxValue);

            // Each token lands on exactly ONE fragment, the nearest to the anchor, so a quote
            // cannot be satisfied twice.
            foreach (var anchor in fragments.Where(t => expected.Any(e => TokenMatches(e, t.Text)))
                                            .Select(t => Centre(t.Box.Box)).Distinct())
            {
                var chosen = new List<OcrWord>();
                // Chosen fragments are removed from the working copy so two tokens of the quote
                // cannot claim the same fragment.
                var rest = fragments.ToList();
                var matched = 0;
                var complete = true;
                foreach (var token in expected)
                {
                    var index = -1;
                    var bestDistance = double.MaxValue;
                    for (var k = 0; k < rest.Count; k++)
                        if (TokenMatches(token, rest[k].Text))
                        {
                            var d = (Centre(rest[k].Box.Box) - anchor).Length;
                            if (d < bestDistance) { bestDistance = d; index = k; }
                        }
                    if (index < 0)
                    {
                        // Words may go missing, numbers may not.
                        if (HasDigit(token)) complete = false;
                    }
                    else
                    {
                        matched++;
                        chosen.Add(rest[index].Box);
                        rest.RemoveAt(index);
                    }
                }
                // Groups whose words are scattered on the candidate rather than adjacent are
                // rejected.
                if (chosen.Count == 0 || !Together(chosen)) continue;
                var box = chosen.Select(w => w.Box).Aggregate(Rect.Union);
                var key = (Math.Round(box.Width + box.Height), (Centre(box) - target1).Length);
                // More matched tokens always win over a better key; the key only decides between
                // anchors that matched the same number.
                if (best == null || matched > best.Value.Matched
                    || matched == best.Value.Matched && key.CompareTo(bestKey) < 0)
                {
                    best = (chosen, matched, complete);
                    bestKey = key;
                }
            }

            if (best == null) continue;
            var score = (double)best.Value.Matched / expected.Length;
            // A group that missed any digit-bearing token is dropped whatever its score; otherwise
            // at least 80% of tokens must match, e.g. 4 of 5 passes but 3 of 4 does not.
            if (!best.Value.Complete || score < 0.8) continue;
            var evidenceBox = best.Value.Words.Select(w => w.Box).Aggregate(Rect.Union);
            var area = target;
            // The target is widened by 2 on each side so evidence centred just on its edge still
            // counts as located.
            area.Inflate(2, 2);
            found.Add(new EvidenceMatch(true, area.Contains(Centre(evidenceBox)),
                string.Join(" ", best.Value.Words.Distinct()
                                     .OrderBy(w => w.Box.Top).ThenBy(w => w.Box.Left)
                                     .Select(w => w.Text)),
                evidenceBox, score));
        }

        if (found.Count == 0) return new(false, false, "", Rect.Empty, 0);

        var best1 = found.OrderByDescending(m => m.Located)
                         .ThenByDescending(m => m.Score)
                         .ThenBy(m => (Centre(m.Box) - target1).Length)
                         .ToList();

        // A quote that occurs twice may be accepted, but must not be asserted.
        var runnerUp = best1.Skip(1).FirstOrDefault(m =>
            m.Located == best1[0].Located
            && Math.Abs(m.Score - best1[0].Score) < 1e-9
            && !m.Box.IntersectsWith(best1[0].Box));
        if (runnerUp != null)
        {
            var first = (Centre(best1[0].Box) - target1).Length;
            var second = (Centre(runnerUp.Box) - target1).Length;
            // The margin grows with box height and with the best distance, e.g. heights 10 and
            // first distance 100 give max(4, 2.5 + 15) = 17.5, so a runner-up fewer than 17.5
            // units further away makes the match ambiguous.
            if (second - first < Math.Max(4, .25 * Math.Max(best1[0].Box.Height,
                                                            runnerUp.Box.Height) + .15 * first))
                return best1[0] with { Found = false, Ambiguous = true };
        }
        return best1[0];
    }

    private static double Mark(List<OcrWord> s) => s.Average(w => w.Box.Y + w.Box.Height / 2);

    private static Point Centre(Rect r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// Every token of every word, plus a grid reference split off a fused suffix, plus a short
    /// letter prefix joined to the number that follows it closely on the same line.
    private static List<(string Text, OcrWord Box)> Expand(
        IReadOnlyList<OcrWord> words)
    {
        var result = new List<(string Text, OcrWord Box)>();
        foreach (var w in words)
            foreach (var t in Tokens(w.Text))
            {
                result.Add((t, w));
                // A grid reference fused to the word after it (M1006AB).
                var m = Regex.Match(t, @"^([A-Z]{1,3}\d+)([A-Z]{2,})$");
                // Both the whole token and the split-off reference are kept, so either form can
                // match.
                if (m.Success) result.Add((m.Groups[1].Value, w));
            }

        var ordered = words.OrderBy(w => w.Box.X).ToList();
        for (var i = 0; i + 1 < ordered.Count; i++)
        {
            // A letter prefix and its number that OCR split into two words.
            var a = ordered[i];
            var b = ordered[i + 1];
            var height = Math.Max(a.Box.Height, b.Box.Height);
            // Words whose vertical centres differ by half the taller height or more are not on the
            // same line and are not joined.
            if (Math.Abs((a.Box.Top + a.Box.Bottom) / 2 - (b.Box.Top + b.Box.Bottom) / 2)
                >= .5 * height)
                continue;
            var gap = b.Box.Left - a.Box.Right;
            var left = Tokens(a.Text).LastOrDefault() ?? "";
            var right = Tokens(b.Text).FirstOrDefault() ?? "";
            // Joined only when the gap is at most 0.4 of the height, allowing an overlap of 2;
            // e.g. height 10 allows gaps from -2 to 4.
            if (gap < -2 || gap > .4 * height || left.Length == 0) continue;
            var n = left.Length;
            if (n < 1 || n > 3) continue;
            var alphaPrefixSlashNo = n > 0
                && left.All(c => c is >= 'A' and <= 'Z'
                               || c is >= 'a' and <= 'z')
                && right.Length > 0
                && right[0] is >= '0' and <= '9'
                && !right.Contains('/');
            if (alphaPrefixSlashNo)
                result.Add((left + right, new OcrWord(a.Text + b.Text,
                    Rect.Union(a.Box, b.Box), a.Line)));
        }
        return result;
    }

    /// Every place the evidence reads on the page in full, in reading order.
    public static List<EvidenceMatch> MatchAll(string evidence, IReadOnlyList<OcrWord> words)
    {
        var expected = Tokens(evidence);
        var tokens = new List<EvidenceMatch>();
        if (expected.Length == 0) return tokens;

        foreach (var row in Rows(words))
        {
            var fragments = Expand(row);
            // Unlike Match, the first expected token is the fixed anchor and every other token
            // must be found on the same row, or the reading is dropped.
            foreach (var anchor in fragments.Where(t => TokenMatches(expected[0], t.Text)))
            {
                List<OcrWord> chosen = [anchor.Box];
                var rest = fragments.Where(t => !ReferenceEquals(t.Box, anchor.Box)).ToList();
                var all = true;
                foreach (var token in expected.Skip(1))
                {
                    var best = -1;
                    var bestDistance = double.MaxValue;
                    for (var k = 0; k < rest.Count; k++)
                        if (TokenMatches(token, rest[k].Text))
                        {
                            var d = (Centre(rest[k].Box.Box) - Centre(anchor.Box.Box)).Length;
                            if (d < bestDistance) { bestDistance = d; best = k; }
                        }
                    if (best < 0) { all = false; break; }
                    chosen.Add(rest[best].Box);
                    rest.RemoveAt(best);
                }
                if (!all || !Together(chosen)) continue;
                var box = chosen.Select(w => w.Box).Aggregate(Rect.Union);
                // Readings overlapping an earlier one are skipped so each place on the page is
                // reported once.
                if (tokens.Any(f => f.Box.IntersectsWith(box))) continue;
                tokens.Add(new EvidenceMatch(true, true,
                    string.Join(" ", chosen.OrderBy(w => w.Box.Left).Select(w => w.Text)),
                    box, 1));
            }
        }
        return tokens.OrderBy(f => f.Box.Top).ThenBy(f => f.Box.Left).ToList();
    }

    /// The table context of a box: the cavity reference to its left on the same line, the
    /// nearest connector heading above it, and the text of its row up to the next cavity
    /// reference or a wide gap.
    public static (OcrWord Cavity, string Heading, string Text) TableContext(
        Rect box, IReadOnlyList<OcrWord> words)
    {
        var cy = box.Top + box.Height / 2;
        var cavity = words.Where(w => Regex.IsMatch(w.Text.Trim().ToUpperInvariant(), @"^[A-Z]?\d+/\d+$")
                                      && w.Box.Right <= box.Left + 1
                                      && box.Left - w.Box.Right < 250
                                      && Math.Abs(w.Box.Top + w.Box.Height / 2 - cy)
                                         < .6 * Math.Max(w.Box.Height, box.Height))
                          .OrderBy(w => box.Left - w.Box.Right)
                          .FirstOrDefault();
        var left = cavity?.Box.Left ?? box.Left;
        var h = Math.Max(box.Height, 8);

        var heading = Rows(words)
            .Where(r => r.Any(w => w.Text.ToUpperInvariant().Contains("CONNECTOR"))
                        && !r.Any(w => w.Text.ToUpperInvariant() == "CAVITY"))
            .Select(r => (Text: string.Join(" ", r.Select(w => w.Text)),
                          Box: r.Select(w => w.Box).Aggregate(Rect.Union)))
            .Where(r => r.Box.Bottom <= box.Top && Math.Abs(r.Box.Left - left) <= 3 * h)
            .OrderByDescending(r => r.Box.Bottom)
            .Select(r => r.Text)
            .FirstOrDefault();

        var line = words.Where(w => Math.Abs(w.Box.Top + w.Box.Height / 2 - cy)
                                    < .5 * Math.Max(w.Box.Height, box.Height))
                        .OrderBy(w => w.Box.Left).ToList();
        var row = new List<OcrWord>();
        var right = cavity?.Box.Right ?? box.Right;
        if (cavity != null) row.Add(cavity);
        foreach (var w in line.Where(w => w.Box.Left >= (cavity?.Box.Right ?? box.Left) - 1))
        {
            if (row.Count > 0)
            {
                if (Cavity.IsMatch(w.Text.Trim().ToUpperInvariant())) break;
                // The row stops at a gap wider than 80 or eight times the height, whichever is
                // larger, e.g. height 12 gives 96.
                if (w.Box.Left - right > Math.Max(80, 8 * h)) break;
            }
            row.Add(w);
            right = w.Box.Right;
        }
        return (cavity, heading, string.Join(" ", row.Select(w => w.Text)));
    }

    /// Whether the words form one connected group: on the same line as one another, or
    /// stacked closely above one another.
    private static bool Together(List<OcrWord> words)
    {
        var boxes = words.Select(w => w.Box).Distinct().ToList();
        // Breadth-first search from the first box; the group is connected only if every distinct
        // box is reached.
        var reached = new HashSet<int> { 0 };
        var queue = new Queue<int>([0]);
        while (queue.Count > 0)
        {
            var a = boxes[queue.Dequeue()];
            for (var i = 0; i < boxes.Count; i++)
            {
                if (reached.Contains(i)) continue;
                var b = boxes[i];
                var height = Math.Max(a.Height, b.Height);
                var sameLine = Math.Abs((a.Top + a.Bottom) / 2 - (b.Top + b.Bottom) / 2) < .6 * height;
                var vertical = Math.Max(a.Top, b.Top) - Math.Min(a.Bottom, b.Bottom);
                var horizontal = Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right);
                // Stacked words count when their vertical gap is at most 1.2 heights and their
                // horizontal gap at most half a height.
                if (sameLine || vertical <= 1.2 * height && horizontal <= .5 * height)
                {
                    reached.Add(i);
                    queue.Enqueue(i);
                }
            }
        }
        return reached.Count == boxes.Count;
    }

    /// Whether the evidence lies near enough to the target, with a margin relative to the
    /// target's own size.
    public static bool CloseEnough(Rect target, Rect evidence)
    {
        var region = target;
        // Margin is at least 30, else half of the larger of height and width capped at 200, e.g. a
        // 400 by 20 target gets 100 on each side.
        region.Inflate(Math.Max(30, .5 * Math.Max(target.Height, Math.Min(target.Width, 200))),
                       Math.Max(30, .5 * Math.Max(target.Height, Math.Min(target.Width, 200))));
        return region.IntersectsWith(evidence);
    }

    /// Places on the page that contradict the evidence: rows elsewhere whose words agree with
    /// the evidence but whose numbers differ, and cavity references other than the evidence's own.
    public static List<(string Text, Rect Box)> Conflicts(
        string evidence, Rect evidenceBox, IReadOnlyList<OcrWord> words)
    {
        var expected = Tokens(evidence);
        var found = new List<(string, Rect)>();

        // Rows are scanned only when the evidence has both words and numbers, since a conflict
        // needs words to agree and numbers to differ.
        if (expected.Any(HasDigit) && expected.Any(t => !HasDigit(t)))
            foreach (var row in Rows(words))
            {
                var box = row.Select(w => w.Box).Aggregate(Rect.Union);
                if (box.IntersectsWith(evidenceBox)) continue;
                var row1 = row.SelectMany(w => Tokens(w.Text)).ToArray();
                for (var start = 0; start + expected.Length <= row1.Length; start++)
                {
                    var everywhere = true;
                    var refutes = false;
                    for (var k = 0; k < expected.Length && everywhere; k++)
                    {
                        var e = expected[k];
                        var r = row1[start + k];
                        // Digit tokens on both sides are compared for a difference; a word
                        // position must match as a word or the window is discarded.
                        if (HasDigit(e) && HasDigit(r)) { refutes |= !TokenMatches(e, r); continue; }
                        everywhere = !HasDigit(e) && !HasDigit(r) && TokenMatches(e, r);
                    }
                    // A window is a conflict only if all word positions agree and at least one
                    // number differs.
                    if (!everywhere || !refutes) continue;

                    found.Add((string.Join(" ", row.Select(w => w.Text)), box));
                    break;
                }
            }

        // Own cavity: the one the evidence names, else the nearest one below the evidence.
        var own = expected.Select(t => Cavity.Match(t))
                          .FirstOrDefault(m => m.Success)?.Groups[1].Value;
        var cavities = words.Select(w => (w, m: Cavity.Match(w.Text.ToUpperInvariant().Trim())))
                          .Where(c => c.m.Success).ToList();
        // Nearest cavity whose top is below the evidence's middle and which overlaps it
        // horizontally, with up to three evidence heights of slack to the left.
        own ??= cavities.Where(c => c.w.Box.Top >= evidenceBox.Top + evidenceBox.Height / 2
                                    && c.w.Box.Left < evidenceBox.Right
                                    && c.w.Box.Right > evidenceBox.Left - 3 * evidenceBox.Height)
                         .OrderBy(c => c.w.Box.Top).Select(c => c.m.Groups[1].Value).FirstOrDefault();
        if (own != null)
            foreach (var c in cavities.Where(c => c.m.Groups[1].Value != own))
                found.Add((c.w.Text, c.w.Box));

        return found;
    }

    /// The part of the search box that a conflicting reading has not reached, or nothing if
    /// there is no part of it left to stand on.
    ///
    /// Carved toward the evidence rather than shrunk uniformly, because the mistake this is
    /// for is a neighbouring paragraph partly inside the box: a uniform shrink either still
    /// contained its text or no longer contained the mark's own.
    public static Rect? Exclude(Rect region, Rect evidenceBox,
        IReadOnlyList<(string Text, Rect Box)> conflicts)
    {
        var top = region.Top; var bottom = region.Bottom;
        var left = region.Left; var right = region.Right;
        // Half the space between conflict and evidence, clamped to 1..6, is kept as clearance.
        double Gap(double space) => Math.Clamp(space / 2, 1, 6);

        var inBox = conflicts.Where(c => region.Contains(Centre(c.Box))).ToList();

        // Vertical first; the horizontal pass only considers what the vertical one left in.
        foreach (var c in inBox)
        {
            var v = c.Box;
            if (v.Bottom <= evidenceBox.Top + 1) top = Math.Max(top, v.Bottom + Gap(evidenceBox.Top - v.Bottom));
            else if (v.Top >= evidenceBox.Bottom - 1) bottom = Math.Min(bottom, v.Top - Gap(v.Top - evidenceBox.Bottom));
        }
        // Conflicts already cut off above or below are ignored here, so a conflict is never carved
        // twice.
        foreach (var c in inBox.Where(c => c.Box.Bottom > top && c.Box.Top < bottom))
        {
            var b = c.Box;
            if (b.Right <= evidenceBox.Left + 1) left = Math.Max(left, b.Right + Gap(evidenceBox.Left - b.Right));
            else if (b.Left >= evidenceBox.Right - 1) right = Math.Min(right, b.Left - Gap(b.Left - evidenceBox.Right));
            else return null;   // overlaps the evidence itself
        }
        if (right <= left || bottom <= top) return null;
        var result = new Rect(new Point(left, top), new Point(right, bottom));
        // What is left must still hold the mark's own evidence and none of the conflicts
        return result.Contains(Centre(evidenceBox))
            && !inBox.Any(c => result.Contains(Centre(c.Box))) ? result : null;
    }

    /// Whether a mark for this evidence must fit its ink tightly: highlights, and evidence
    /// quoting a slash-separated reference.
    public static bool NeedsTightFit(string kind, string evidence) =>
        kind == "highlight"
        || Tokens(evidence).Any(t => Regex.IsMatch(t, @"^[A-Z]?\d+/\d+$|^M\d+/\d+$"));

    /// Whether a mark marks this page's own line rather than a rectangle around it.
    ///
    /// Tighter than five times the evidence's area, and not much taller than three times its
    /// height, with a few points of slack for the width it is drawn at.
    public static bool FitsTightly(Rect mark, Rect evidence) =>
        mark.Width * mark.Height <= 5 * Math.Max(1, evidence.Width * evidence.Height)
        && mark.Height <= 3 * Math.Max(1, evidence.Height) + 8;

    /// Reading-order rows: words grouped by vertical centre, sorted left to right, and split
    /// where the horizontal gap exceeds four times the lettering height.
    public static List<List<OcrWord>> Rows(IReadOnlyList<OcrWord> words)
    {
        var rows = new List<List<OcrWord>>();
        foreach (var w in words.OrderBy(w => w.Box.Y + w.Box.Height / 2))
        {
            var cy = w.Box.Y + w.Box.Height / 2;
            // A word joins only the most recently started row within 0.6 heights of its centre,
            // since words arrive sorted by centre.
            var row = rows.LastOrDefault(r => Math.Abs(r.Average(x => x.Box.Y + x.Box.Height / 2) - cy)
                < .6 * Math.Max(w.Box.Height, r.Average(x => x.Box.Height)));
            if (row == null) rows.Add([w]); else row.Add(w);
        }
        var split = new List<List<OcrWord>>();
        foreach (var row in rows)
        {
            row.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));
            // Sorting by left edge before splitting means gaps are measured between horizontal
            // neighbours.
            var cluster = new List<OcrWord> { row[0] };
            for (var i = 1; i < row.Count; i++)
            {
                var gap = row[i].Box.X - row[i - 1].Box.Right;
                // A gap over four times the taller word's height starts a new cluster, e.g. height
                // 10 splits above 40.
                if (gap > 4 * Math.Max(row[i].Box.Height, row[i - 1].Box.Height))
                {
                    split.Add(cluster);
                    cluster = [];
                }
                cluster.Add(row[i]);
            }
            split.Add(cluster);
        }
        return split;
    }

    /// Honest and visibly imprecise: each point moves to the nearest dark pixel within
    /// <paramref name="radius"/>, bounded so that a word cannot walk onto an adjacent heading.
    public static List<Point> SnapToInk(BitmapSource page, IReadOnlyList<Point> points, double radius)
    {
        var converted = new FormatConvertedBitmap(page, System.Windows.Media.PixelFormats.Gray8, null, 0);
        var (w, h) = (converted.PixelWidth, converted.PixelHeight);
        var px = new byte[w * h];
        converted.CopyPixels(px, w, 0);
        var result = new List<Point>();
        foreach (var input in points)
        {
            var best = input;
            var bestD = double.MaxValue;
            var r = (int)Math.Ceiling(radius);
            for (var dy = -r; dy <= r; dy++)
                for (var dx = -r; dx <= r; dx++)
                {
                    var x = (int)Math.Round(input.X) + dx;
                    var y = (int)Math.Round(input.Y) + dy;
                    // Squared distances are compared so no square root is needed; ties keep the
                    // first pixel scanned.
                    var d2 = dx * dx + dy * dy;
                    // Pixels darker than 140 in greyscale count as ink; the nearest one within the
                    // circular radius wins, and the point stays put when none is found.
                    if (x < 0 || y < 0 || x >= w || y >= h || d2 > radius * radius || d2 >= bestD
                        || px[y * w + x] >= 140) continue;
                    best = new Point(x, y);
                    bestD = d2;
                }
            result.Add(best);
        }
        return result;
    }

    /// How much of a polyline sits on ink within <paramref name="tolerance"/> of its centre line,
    /// and the longest gap in it. A correct highlight is continuous over the segment it covers;
    /// a wrong one often sits NEAR ink while touching none of it, which is why mean distance
    /// to ink cannot tell the two apart.
    public static (double Covered, double MaxGap) Continuity(BitmapSource page,
        IReadOnlyList<Point> points, double tolerance)
    {
        var converted = new FormatConvertedBitmap(page, System.Windows.Media.PixelFormats.Gray8, null, 0);
        var (width, height) = (converted.PixelWidth, converted.PixelHeight);
        var pixels = new byte[width * height];
        converted.CopyPixels(pixels, width, 0);
        bool Ink(double x, double y)
        {
            int ix = (int)Math.Round(x), iy = (int)Math.Round(y);
            return ix >= 0 && iy >= 0 && ix < width && iy < height
                && pixels[iy * width + ix] < 140;
        }

        var total = 0; var covered = 0;
        double gap = 0, longest = 0;
        for (var i = 0; i + 1 < points.Count; i++)
        {
            var p0 = points[i];
            var d = points[i + 1] - p0;
            var length = d.Length;
            // Segments shorter than 1 are skipped so the direction is never divided by near zero.
            if (length < 1) continue;
            d /= length;
            var n = new Vector(-d.Y, d.X);
            // Samples every unit along the segment and checks across it within the tolerance on
            // both sides.
            for (double t = 0; t <= length; t += 1)
            {
                var c = p0 + d * t;
                total++;
                var on = false;
                for (double s = -tolerance; s <= tolerance && !on; s += 1)
                    on = Ink(c.X + n.X * s, c.Y + n.Y * s);
                // The gap counter resets on ink, and is counted in samples, carried across segment
                // joins.
                if (on) { covered++; gap = 0; }
                else { gap++; longest = Math.Max(longest, gap); }
            }
        }
        // No samples means no coverage rather than a division by zero.
        return total == 0 ? (0, 0) : ((double)covered / total, longest);
    }

    private static readonly Regex Cavity = new(@"^([A-Z]*\d+)/(\d+)$");
}
