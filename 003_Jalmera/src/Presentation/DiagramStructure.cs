using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using Jalmera.Platform;

namespace Jalmera.Presentation;

/// <summary>
/// Pulls the structure out of what a diagram page printed. An OCR line
/// arrives as words in no order, so once they stand in reading order the
/// designations, the connectors that carry them and the continuation
/// flags can be told apart from one another.
/// </summary>
public static class DiagramStructure
{
    static readonly Regex Designation = new(
        @"\b(?:([A-Z]{2,5})\s+)?([A-Z]{0,3}\d{1,3})/(\d{1,3}|[A-Z]{1,2})\b",
        RegexOptions.CultureInvariant);

    static readonly Regex ConnectorWord = new(
        @"\b(CONNECTOR|CONECTOR|CONN|PLUG|HEADER|RECEPTACLE|BULKHEAD)\b|\b(?:[JPX]|C-?)\d{1,4}\b|\b\d{1,3}-(?:PIN|WAY|POLE|CAV(?:ITY)?)\b",
        RegexOptions.CultureInvariant);

    static readonly Regex PinRow = new(
        @"^(?:PIN\s+)?([A-Z]{1,2}|\d{1,3})\s+(?=.*[A-Z]{2,})(.{3,})$",
        RegexOptions.CultureInvariant);

    static readonly Regex Legend = new(
        @"\b(LEGEND|LEYENDA|SYMBOLS?|SIMBOLOS?|NOTES?|NOTAS?|ABBREVIATIONS?|WIRE COLOU?RS?)\b|\b(BK|BU|BL|BR|GN|GY|OR|PK|RD|TN|VT|WH|YL|YE)\s*[=:\-]\s*[A-Z]{3,}",
        RegexOptions.CultureInvariant);

    static readonly Regex CrossPage = new(
        @"\b(?:SEE|VER|TO|FROM|A|DE|CONT(?:INUED|INÚA|\.)?\s*(?:ON|EN)?)\s+(?:PAGE|PG\.?|P\.|SHEET|HOJA|P[ÁA]G(?:INA|\.)?)\s*(\d{1,4})\b|\b(?:SHEET|HOJA)\s+(\d{1,3})\s+(?:OF|DE)\s+(\d{1,3})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Pins list in number order; «A».. and letters come after the numbers.
    static readonly IComparer<string> PinOrder = Comparer<string>.Create((a, b) =>
        int.TryParse(a, out var na) && int.TryParse(b, out var nb) ? na.CompareTo(nb)
        : int.TryParse(a, out _) ? -1
        : int.TryParse(b, out _) ? 1
        : string.CompareOrdinal(a, b));

    // Two-letter codes that are words or colours, not a cavity.
    static readonly HashSet<string> NotCavity = new(StringComparer.Ordinal)
    {
        "DK", "LT", "TO",
    };

    static readonly Regex Heading = new(
        @"^(LABEL|DESCRIPTION|DESCRIPCI[OÓ]N|FUNCTION|FUNCI[OÓ]N|SIGNAL|SE[NÑ]AL|CIRCUIT|CIRCUITO|WIRE|CABLE|CAVITY|CAVIDAD|CAV\.?|PIN|TERMINAL|COLOU?R|GAUGE|SIZE)$",
        RegexOptions.CultureInvariant);

    static readonly Regex CavityHeading = new(
        @"^(CAVITY|CAVIDAD|CAV\.?|PIN|TERMINAL)$", RegexOptions.CultureInvariant);

    static readonly Regex LetterDash = new(
        @"^([A-Za-z]{1,2})\s?[-–—]\s?([0-9lIi|oO]{1,2})$", RegexOptions.CultureInvariant);

    public const int Version = 2;

    /// <summary>
    /// An index of what the page prints, each item with the pixel region
    /// of the image it is printed in.
    /// </summary>
    public static JsonObject Extract(IReadOnlyList<OcrWord> words, int width, int height)
    {
        // Printed lines, each with the region it covers.
        var rows = MarkVerifier.Rows(words)
            .Select(r => (Text: string.Join(" ", r.Select(w => w.Text)).Trim(),
                          Box: r.Select(w => w.Box).Aggregate(Rect.Union)))
            .Where(r => r.Text.Length > 0)
            .ToList();

        var pagesFor = new Dictionary<string, (SortedSet<string> Pins, List<Rect> At)>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            foreach (Match d in Designation.Matches(row.Text.ToUpperInvariant()))
            {
                // The key keeps an optional 2–5 letter prefix, so the same base with different
                // prefixes becomes separate entries.
                var key = (d.Groups[1].Success ? d.Groups[1].Value + " " : "") + d.Groups[2].Value;
                if (!pagesFor.TryGetValue(key, out var entry))
                    pagesFor[key] = entry = (new SortedSet<string>(PinOrder), new List<Rect>());
                // SortedSet with PinOrder drops duplicate pins, while every occurrence adds its
                // region to At.
                entry.Pins.Add(d.Groups[3].Value);
                entry.At.Add(row.Box);
            }
        }

        var names = rows.Where(r => ConnectorWord.IsMatch(r.Text.ToUpperInvariant())
                                    && r.Text.Length <= 60)
            .GroupBy(r => r.Text.ToUpperInvariant()).Select(g => g.First()).Take(40).ToList();

        var pinRows = rows.Select(r => (Row: r, M: PinRow.Match(r.Text.ToUpperInvariant())))
            .Where(x => x.M.Success && x.Row.Text.Length <= 80
                        && !NotCavity.Contains(x.M.Groups[1].Value))
            .ToList();

        var tables = PinTables(words);

        var legend = rows.Where(r => Legend.IsMatch(r.Text.ToUpperInvariant())).Take(20).ToList();

        // CrossPage runs on the raw text with IgnoreCase, unlike the other patterns, which match
        // upper-cased text.
        var cross = rows.SelectMany(r => CrossPage.Matches(r.Text).Select(m => (R: r, M: m))).ToList();
        // Groups 2 and 3 come from the "SHEET n OF m" form, and the first such match gives the
        // sheet label.
        var pageMatch = cross.FirstOrDefault(x => x.M.Groups[2].Success);

        return new()
        {
            ["structure_version"]    = Version,
            ["page_size"]     = new JsonObject { ["width"] = width, ["height"] = height },
            ["printed_lines"] = rows.Count,
            ["sheet"]         = pageMatch.M is null ? null : pageMatch.M.Groups[2].Value + " of " + pageMatch.M.Groups[3].Value,
            ["connectors_by_designation"] = new JsonArray(pagesFor.OrderByDescending(c => c.Value.Pins.Count).ThenBy(c => c.Key).Take(30)
                .Select(c => (JsonNode)new JsonObject
                {
                    ["connector"]    = c.Key,
                    ["pins_printed"] = new JsonArray(c.Value.Pins.Select(p => (JsonNode)p).ToArray()),
                    ["at"]           = Region(c.Value.At.Aggregate(Rect.Union)),
                }).ToArray()),
            ["connector_names"] = new JsonArray(names.Select(r => (JsonNode)new JsonObject { ["text"] = r.Text, ["at"] = Region(r.Box) }).ToArray()),
            // Lines that read like a row of a pin table: a cavity, then
            // its text.
            ["pin_table_rows"] = new JsonObject
            {
                ["count"] = pinRows.Count,
                ["rows"]  = new JsonArray(pinRows.Take(60).Select(x => (JsonNode)new JsonObject
                {
                    ["cavity"] = x.M.Groups[1].Value,
                    ["text"]   = x.Row.Text,
                    ["at"]     = Region(x.Row.Box),
                }).ToArray()),
            },
            ["pin_tables"] = new JsonArray(tables.Select(t => (JsonNode)new JsonObject
            {
                ["columns"] = new JsonArray(t.Columns.Select(c => (JsonNode)c).ToArray()),
                ["at"]      = Region(t.Box),
                ["rows"]    = new JsonArray(t.Rows.Select(r => (JsonNode)new JsonObject
                {
                    // Alongside the text, the rendered region: a reader
                    // that disputes a cell (or sees it empty) shows the
                    // pixels instead of re-reading the same words.
                    ["cells"] = new JsonObject(t.Columns.Select((c, i) =>
                        KeyValuePair.Create(c, (JsonNode)r.Cells[i]))),
                    ["at"]    = Region(r.At),
                }.WithUnread(t, t.Rows.IndexOf(r), Region)).ToArray()),
            }).ToArray()),
            ["legends"]         = new JsonArray(legend.Select(r => (JsonNode)new JsonObject { ["text"] = r.Text, ["at"] = Region(r.Box) }).ToArray()),
            ["references_to_other_pages"] = new JsonArray(cross.Where(x => x.M.Groups[1].Success)
                .GroupBy(x => x.R.Text).Select(g => g.First()).Take(30)
                .Select(x => (JsonNode)new JsonObject
                {
                    ["text"] = x.R.Text,
                    ["page"] = int.Parse(x.M.Groups[1].Value),
                    ["at"]   = Region(x.R.Box),
                }).ToArray()),
            ["how_to_use"] = "Index of what is printed on this page (OCR of the original at high resolution). Coordinates are view pixels: use them to crop and read, to mark with evidence, or to start a trace. It never proves a connection: follow wires with trace_technical_panel. Pins listed under a designation are those printed with it on this page only; do not carry them to another document or variant. pin_tables are tables printed in columns, split by their printed headings: each row ties a function to its wire number, cavity and colour as printed; the table belongs to the connector it is printed with (check its title or drawing on a crop). The OCR misses or misreads short codes (often cavities such as R-3): an empty cell in a column that has values is listed in «unread» with the region where it is printed; read it there with view_technical_panel_crop before naming that cavity, and read the row on a crop before stating it.",
        };
    }

    static JsonObject WithUnread(this JsonObject row, PinTable t, int index, Func<Rect, JsonObject> at)
    {
        // Cells are indexed by position in Columns, so every row's Cells array has the same length
        // as Columns.
        var unread = Enumerable.Range(0, t.Columns.Length)
            .Where(c => t.Rows[index].Cells[c] is null
                        && (c == t.CavityColumn || t.Rows.Count(r => r.Cells[c] is not null) * 3 >= t.Rows.Count))
            .Select(c => (JsonNode)new JsonObject { ["column"] = t.Columns[c], ["at"] = at(t.Cell(index, c)) })
            .ToArray();
        if (unread.Length > 0)
            row["unread"] = new JsonArray(unread);
        return row;
    }

    /// <summary>
    /// A cavity printed as one or two letters, a dash and a digit («R-3»)
    /// comes back from the OCR with other dashes or with letters in place
    /// of digits. The dash in that shape is the hyphen, «l», «I», «i» and
    /// «|» read as 1 and «o», «O» as 0.
    /// </summary>
    public static string CavityText(string text)
    {
        var m = LetterDash.Match(text.Trim());
        // Text that does not have the letter-dash-digit shape is returned trimmed and otherwise
        // unchanged.
        if (!m.Success) return text.Trim();
        // The digit substitutions apply only after the dash; the letters before it are just
        // upper-cased.
        var n = m.Groups[2].Value.Replace('l', '1').Replace('I', '1').Replace('i', '1')
                                  .Replace('|', '1').Replace('o', '0').Replace('O', '0');
        return m.Groups[1].Value.ToUpperInvariant() + "-" + n;
    }

    // ------------------------------------------------------------------
    // Pin tables: a cell belongs to the column whose heading it sits
    // under. Body lines are merged by y and sorted by x; the columns come
    // from the printed headings.
    // ------------------------------------------------------------------

    /// <summary>A table printed under headings, with every cell's place.</summary>
    /// <param name="Lefts">Where each column reads from.</param>
    /// <param name="Pad">How far ahead of its heading a column reaches.</param>
    /// <param name="Right">Where the last column may reach.</param>
    public sealed record PinTable(string[] Columns, Rect Box, List<(string[] Cells, Rect At)> Rows,
        double[] Lefts, double Pad, double Right)
    {
        // The column a row is told apart by: the one whose heading reads
        // CAV/CAVITY/PIN/TERMINAL. Its text is read back through CavityText.
        public int CavityColumn => Array.FindIndex(Columns,
            c => c.Split(' ').Any(w => CavityHeading.IsMatch(w.ToUpperInvariant().TrimEnd(':'))));

        /// <summary>
        /// The region a cell occupies on the image: slightly above a normal
        /// row (titles wrap into it), reaching to where the next column
        /// reads from. An empty region says «blank» — never «I could not
        /// read» — when someone re-reads what is printed.
        /// </summary>
        public Rect Cell(int row, int col)
        {
            var line = Rows[row].At;
            // Each cell starts a lead (Pad) left of its heading's left edge; column 0 is computed
            // the same way as the others.
            var x = col == 0 ? Lefts[0] - Pad : Lefts[col] - Pad;
            // A cell ends where the next column starts reading. The last column ends at Right.
            var right = col == Columns.Length - 1 ? Right : Lefts[col + 1] - Pad;
            // The cell is 1.6 row heights tall, starting 0.3 of a row height above the row. The
            // width is at least 1 px, because headings that overlap could give a negative width.
            return new Rect(x, line.Y - 0.3 * line.Height, Math.Max(1, right - x), 1.6 * line.Height);
        }
    }

    public static List<PinTable> PinTables(IReadOnlyList<OcrWord> words)
    {
        // As printed lines: words whose centres sit at the same height.
        var bands = new List<List<OcrWord>>();
        foreach (var w in words.Where(w => w.Text.Trim().Length > 0).OrderBy(w => w.Box.Y + w.Box.Height / 2))
        {
            var cy = w.Box.Y + w.Box.Height / 2;
            // A word joins the most recent band whose mean centre lies within 0.6 of the taller of
            // its height and the band's mean height. For example, words 20 px tall join a band
            // centred at 100 if their own centre is within 12 px of it.
            var band = bands.LastOrDefault(l => Math.Abs(l.Average(x => x.Box.Y + x.Box.Height / 2) - cy)
                < 0.6 * Math.Max(w.Box.Height, l.Average(x => x.Box.Height)));
            if (band is null) bands.Add([w]);
            else band.Add(w);
        }
        // Bands are sorted left to right here; cell grouping and column assignment below depend on
        // this x order.
        foreach (var band in bands) band.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));

        var tables = new List<(int Band, List<List<OcrWord>> H, double Pad)>();
        for (var band = 0; band < bands.Count; band++)
        {
            var line = bands[band];
            // Median word height of the band, taken as the unit for every gap test on this line;
            // the band is never empty, since each one is created holding a word.
            var hPad = line.Select(w => w.Box.Height).OrderBy(x => x).ElementAt(line.Count / 2);

            // Words close together form one cell; a heading word starts a
            // new cell when the last one already has a heading, unless it
            // continues WIRE.
            var groups = new List<List<OcrWord>>();
            foreach (var w in line)
            {
                var text = Normalized(w.Text);
                // A word joins the current cell when the gap to it is under 1.2 line heights. A
                // heading word still opens a new cell once the cell already holds a heading, which
                // keeps LABEL and PIN apart. The exception is WIRE followed by COLOR, GAUGE or
                // SIZE, which stays one cell.
                if (groups.Count > 0 && w.Box.X - groups[^1][^1].Box.Right < 1.2 * hPad
                    && (!(Heading.IsMatch(text) && groups[^1].Any(x => Heading.IsMatch(Normalized(x.Text))))
                        || Normalized(groups[^1][^1].Text) == "WIRE" && text is "COLOR" or "COLOUR" or "GAUGE" or "SIZE"))
                    groups[^1].Add(w);
                else groups.Add([w]);
            }

            for (var s = 0; s < groups.Count; s++)
            {
                if (!IsHeading(groups[s])) continue;
                var end = s;
                // A heading row runs on while its headings stay close;
                // a heading that repeats starts the next table.
                while (end + 1 < groups.Count && IsHeading(groups[end + 1])
                    && groups[end + 1][0].Box.X - groups[end][^1].Box.Right < 30 * hPad
                    && !groups.GetRange(s, end - s + 1).Any(c => NormalizedText(c) == NormalizedText(groups[end + 1])))
                    end++;
                var hs = groups.GetRange(s, end - s + 1);
                // The headings just consumed are skipped, so each run is read only once.
                s = end;
                // A table needs at least two columns and a cavity-type heading; without the cavity
                // column, CavityColumn would be -1.
                if (hs.Count < 2 || !hs.Any(c => c.Any(w => CavityHeading.IsMatch(Normalized(w.Text)))))
                    continue;
                tables.Add((band, hs, hs.SelectMany(c => c).Average(w => w.Box.Height)));
            }
        }

        // A cell counts as a heading when it holds at least one heading word and every other word
        // is a heading word or a number marker such as NO or #.
        bool IsHeading(List<OcrWord> c) => c.Any(w => Heading.IsMatch(Normalized(w.Text)))
            && c.All(w => Heading.IsMatch(Normalized(w.Text)) || Normalized(w.Text) is "NO" or "NO." or "#" or "NUMBER" or "N°" or "Nº");

        var result = new List<PinTable>();
        foreach (var (from, hs, pad) in tables.Take(12))
        {
            var names = hs.Select(c => string.Join(" ", c.Select(w => w.Text.Trim().TrimEnd(':')))).ToArray();
            var lefts = hs.Select(c => c[0].Box.X).ToArray();
            var rights = hs.Select(c => c[^1].Box.Right).ToArray();
            // The columns reach 0.8 of the mean heading height to the left of each heading. For
            // example, a 20 px heading gives a 16 px lead.
            var revealed = 0.8 * pad;             // OCR boxes sit just inside the glyphs
            var tableLeft = lefts[0] - revealed;
            // The last column may run 4 heading heights past its heading, for text that is wider
            // than the heading.
            var tableRight = rights[^1] + 4 * pad;

            var box = hs.SelectMany(c => c).Select(w => w.Box).Aggregate(Rect.Union);
            var rows = new List<(string[] Cells, Rect At)>();
            var bottom = box.Bottom;          // stacked tables stay apart
            var allowance = 3 * pad;
            // Scanning stops after 80 rows, so one table cannot swallow the rest of the page.
            for (var band = from + 1; band < bands.Count && rows.Count < 80; band++)
            {
                // A band whose headings read into this table starts another one.
                if (tables.Any(o => o.Band == band && o.H.SelectMany(c => c).Any(w =>
                        w.Box.Right > tableLeft && w.Box.X < tableRight)))
                    break;
                var line = bands[band].Where(w => w.Box.X >= tableLeft && w.Box.X <= tableRight).ToList();
                if (line.Count == 0)
                {
                    // A blank line still belongs to the table; a long one
                    // is where a second table or the legend begins.
                    if (bands[band].Min(w => w.Box.Y) - bottom > allowance) break;
                    continue;
                }
                if (line.Min(w => w.Box.Y) - bottom > allowance) break;

                // Each word belongs to the cell whose printed region
                // holds it, not its nearest heading: each column's region
                // starts just ahead of where its heading reads from. A
                // leading number sits its own width in front of the text,
                // so a word whose middle lies past the first quarter of a
                // heading counts for that column too.
                var parts = new List<OcrWord>[names.Length];
                foreach (var w in line)
                {
                    var mid = w.Box.X + w.Box.Width / 2;
                    var col = 0;
                    for (var i = 0; i < names.Length; i++)
                        if (w.Box.X >= lefts[i] - revealed || mid >= lefts[i] + 0.25 * (rights[i] - lefts[i]))
                            col = i;
                    (parts[col] ??= new List<OcrWord>()).Add(w);
                }
                // One line per cell: a cell ends where its next part is
                // printed far to the right.
                foreach (var col in parts.Where(c => c is not null && c.Count > 1))
                    for (var i = 1; i < col!.Count; i++)
                        if (col[i].Box.X - col[i - 1].Box.Right > 3 * pad)
                        {
                            // Words after a wide gap (over 3 heading heights) are dropped rather
                            // than moved to another column.
                            col.RemoveRange(i, col.Count - i);
                            break;
                        }
                var rect = line.Select(w => w.Box).Aggregate(Rect.Union);
                // A column with no words stays null. WithUnread treats null as unread and never
                // treats it as an empty string.
                rows.Add((parts.Select(c => c is null ? null : string.Join(" ", c.Select(w => w.Text.Trim()))).ToArray(), rect));
                bottom = rect.Bottom;
                // After the first row, the allowed gap grows with row height, at least 3 heading
                // heights and otherwise 2.5 times the height of the last row.
                allowance = Math.Max(3 * pad, 2.5 * rect.Height);      // a table's rows stay close
            }
            // A heading with no body rows below it adds nothing.
            if (rows.Count == 0) continue;   // a lone header is not a table

            var pin = new PinTable(
                names,
                rows.Select(r => r.At).Aggregate(box, Rect.Union),
                rows,
                lefts,
                revealed,
                tableRight);
            // The cavity column is read back with its dash as a hyphen.
            var cav = pin.CavityColumn;
            foreach (var row in rows)
                if (row.Cells[cav] is { } code) row.Cells[cav] = CavityText(code);
            result.Add(pin);
        }
        return result;
    }

    internal static JsonObject Region(Rect b) => new()
    {
        ["x"] = (int)b.X, ["y"] = (int)b.Y, ["width"] = (int)Math.Ceiling(b.Width), ["height"] = (int)Math.Ceiling(b.Height),
    };

    internal static string Normalized(string t) => t.Trim().ToUpperInvariant().TrimEnd(':');

    internal static string NormalizedText(List<OcrWord> c) => string.Join(" ", c.Select(w => Normalized(w.Text)));
}
