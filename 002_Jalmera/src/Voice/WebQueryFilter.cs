using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Jalmera.Voice;

/// <summary>
/// Strips private detail (vehicle plates, VINs, asset numbers, emails, phones, person
/// names) from Jalmera's question before it goes to a public web search, and decides
/// whether what is left is searchable at all. Anything with fewer than two words left
/// returns a null query. HasPrivatePattern tells whether anything private was found.
/// </summary>
public static class WebQueryFilter
{
    public const int MaxChars = 300;

    /// <summary>Vehicle Identification Number: 17 letters and digits without I, O or Q.</summary>
    static readonly Regex Vin = new(
        @"\b(?=[A-HJ-NPR-Z0-9]*[A-HJ-NPR-Z])(?=[A-HJ-NPR-Z0-9]*[0-9])[A-HJ-NPR-Z0-9]{17}\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    static readonly Regex Email = new(
        @"\b[\w.+-]+@[\w-]+(\.[\w-]+)+\b", RegexOptions.CultureInvariant);

    /// <summary>Separated number groups, so a bare identifier is not enough to
    /// match, with an optional +country prefix; or a + followed by 10-13 digits.</summary>
    static readonly Regex Phone = new(
        @"(?<![\w-])(\+\d{1,3}[\s.-]?)?\(?\d{2,4}\)?[\s.-]\d{3,4}[\s.-]\d{4}(?![\w-])|\+\d{10,13}\b",
        RegexOptions.CultureInvariant);

    /// <summary>A capitalized 1-3 word name behind an address or honorific.</summary>
    static readonly Regex Person = new(
        @"\b(?i:(customer|client|cliente|driver|chofer|conductor|owner|dueño|dueno|propietario|technician|técnico|tecnico|mecánico|mecanico|mr|mrs|sr|sra|señor|señora))\.?\s+((\p{Lu}[\p{L}'-]+\b\s*){1,3})",
        RegexOptions.CultureInvariant);

    /// <summary>A field label left dangling once its value was removed:
    /// "the VIN is", "placa:", "kilometraje".</summary>
    static readonly Regex Label = new(
        @"\b(vin|plate|plates|license|licence|placa|placas|matr[ií]cula|patente|mileage|odometer|kilometraje|millaje)\b[:#]?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public sealed record Result(string? Query, string[] Removed);

    public static Result Clean(string query, IEnumerable<string>? privateTerms = null)
    {
        // Ordinal sorted set keeps each kind once and in a stable order in Removed.
        var removed = new SortedSet<string>(StringComparer.Ordinal);
        var q = (query ?? "").Trim();
        // Long queries are cut at MaxChars.
        if (q.Length > MaxChars)
            q = q[..MaxChars];
        // Exact private values given by the caller. Each is matched across spaces,
        // dots and dashes; terms shorter than four characters are skipped.
        foreach (var (term, kind) in Terms(privateTerms))
        {
            // Each character may be followed by spaces, dots or dashes, so "ABC-1234" also matches
            // "abc 1234" or "ABC.12.34".
            var core = string.Join("[\\s.\\-]*", term.Select(c => Regex.Escape(c.ToString())));
            // Alphanumeric lookarounds keep a term from matching inside a longer word or number.
            var regex = new Regex(@"(?<![A-Za-z0-9])" + core + @"(?![A-Za-z0-9])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (regex.IsMatch(q)) { q = regex.Replace(q, " "); removed.Add(kind); }
        }
        // Emails go first so their digits or dotted parts are not half-taken by the VIN or phone
        // patterns.
        q = Strip(q, Email, "email", removed);
        q = Strip(q, Vin, "vin", removed);
        q = Strip(q, Phone, "phone", removed);
        var p = Person.Match(q);
        while (p.Success)
        {
            // Only the name group is replaced; the honorific or role word stays so the question
            // still reads sensibly.
            q = q.Remove(p.Groups[2].Index, p.Groups[2].Length).Insert(p.Groups[2].Index, " ");
            removed.Add("name");
            // Re-scan after the edit, starting past the replaced name.
            p = Person.Match(q, Math.Min(q.Length, p.Groups[2].Index + 1));
        }
        // Once something was removed, drop the bare field labels left behind.
        if (removed.Count > 0) q = Label.Replace(q, " ");
        // Removals leave stray spaces and punctuation; collapse and trim them before counting
        // words.
        q = Regex.Replace(q, @"\s+", " ").Trim(' ', ',', ';', ':', '-');
        // A word is a letter or digit followed by at least one more such character, dot, dash or
        // slash, so single characters never count.
        var words = Regex.Matches(q, "[\\p{L}\\p{N}][\\p{L}\\p{N}.\\-/]+").Count;
        return new Result(words < 2 ? null : q, removed.ToArray()); // fewer than two words -> no query
    }

    /// <summary>Does this query contain any vehicle-private pattern at all?</summary>
    public static bool HasPrivatePattern(string query) => Clean(query).Removed.Length > 0;

    /// <summary>The exact private terms to remove, each with its kind. Terms shorter
    /// than four characters are skipped.</summary>
    static IEnumerable<(string Value, string Kind)> Terms(IEnumerable<string>? terms)
    {
        foreach (var raw in terms ?? [])
        {
            var trimmed = (raw ?? "").Trim();
            if (trimmed.Length < 4) continue;
            // Separators are dropped so the per-character pattern can reinsert them anywhere.
            var normalized = Regex.Replace(trimmed, "[\\s.\\-]", "");
            if (trimmed.Contains('@')) yield return (trimmed, "email");
            else if (normalized.Length == 17 && Vin.IsMatch(normalized))
            {
                yield return (normalized, "vin");
                // The last eight and last six characters are also removed, so a partial VIN quoted
                // by the user is caught too.
                yield return (normalized[^8..], "vin");
                yield return (normalized[^6..], "vin");
            }
            else yield return (normalized.Length >= 4 ? normalized : trimmed, "private");
        }
    }

    /// <summary>
    /// Lower-cased, space-collapsed form, so queries differing only in case or spacing give the
    /// same key.
    /// </summary>
    public static string Key(string query) => Regex.Replace(query.Trim().ToLowerInvariant(), @"\s+", " ");

    static string Strip(string text, Regex regex, string kind, SortedSet<string> removed)
    {
        // Kind is recorded only when the pattern actually matched.
        if (!regex.IsMatch(text)) return text;
        removed.Add(kind);
        return regex.Replace(text, " ");
    }
}
