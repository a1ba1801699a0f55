/*
 * Cleans a free-text search query by truncating it to 300 characters and removing caller-supplied
 * private terms, emails, VINs, phone numbers and names that follow role or title words. It also
 * records each kind it removed. Field labels are stripped only when something was removed. The
 * query comes back null when fewer than two word tokens remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jalmera.Voice;

public static class WebQueryFilter
{
    public const int MaxChars = 300;
    /// <summary>
    /// Seventeen characters without I, O or Q; the lookaheads require at least one letter and one
    /// digit, so an all-digit run is not taken as a VIN.
    /// </summary>
    private static readonly Regex Vin = new(@"\b(?=[A-HJ-NPR-Z0-9]*[A-HJ-NPR-Z])(?=[A-HJ-NPR-Z0-9]*[0-9])[A-HJ-NPR-Z0-9]{17}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Email = new(@"\b[\w.+-]+@[\w-]+(\.[\w-]+)+\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// Either a grouped number with an optional country code, such as "+1 555 123 4567", or a
    /// compact "+" followed by 10–13 digits.
    /// </summary>
    private static readonly Regex Phone = new(@"(?<![\w-])(\+\d{1,3}[\s.-]?)?\(?\d{2,4}\)?[\s.-]\d{3,4}[\s.-]\d{4}(?![\w-])|\+\d{10,13}\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 2 captures one to three capitalised words after a role or title, such as "Sr. Juan
    /// Pérez".
    /// </summary>
    private static readonly Regex Person = new(@"\b(customer|client|cliente|driver|chofer|conductor|owner|dueño|dueno|propietario|technician|técnico|tecnico|mecánico|mecanico|mr|mrs|sr|sra|señor|señora)\.?\s+((\p{Lu}[\p{L}'-]+\b\s*){1,3})", RegexOptions.CultureInvariant);
    private static readonly Regex Label = new(@"\b(vin|plate|plates|license|licence|placa|placas|matr[ií]cula|patente|mileage|odometer|kilometraje|millaje)\b[:#]?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public sealed record Result(string? Query, string[] Removed);

    public static Result Clean(string? query, IEnumerable<string>? privateTerms = null)
    {
        // An ordinal sorted set keeps Removed free of duplicates and in a stable order.
        var removed = new SortedSet<string>(StringComparer.Ordinal);
        var text = (query ?? "").Trim();
        if (text.Length > MaxChars) text = text[..MaxChars];

        foreach (var pair in Terms(privateTerms))
        {
            var term = pair.value;
            // Separators may appear between the term's characters, so "ABC123" also matches
            // "ABC-123" or "a b c 1 2 3"; the lookarounds stop matches inside longer alphanumeric
            // runs.
            var regex = new Regex(@"(?<![A-Za-z0-9])" + string.Join(@"[\s.\-]*", term.Select(c => Regex.Escape(c.ToString()))) + @"(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!regex.IsMatch(text)) continue;
            text = regex.Replace(text, " ");
            removed.Add(pair.kind);
        }
        text = Strip(text, Email, "email", removed); text = Strip(text, Vin, "vin", removed); text = Strip(text, Phone, "phone", removed);
        var match = Person.Match(text);
        // Only the name group is replaced, so the title word stays; the search resumes one
        // character past the name's start because the text length changed.
        while (match.Success) { text = text.Remove(match.Groups[2].Index, match.Groups[2].Length).Insert(match.Groups[2].Index, " "); removed.Add("name"); match = Person.Match(text, Math.Min(text.Length, match.Groups[2].Index + 1)); }
        if (removed.Count > 0) text = Label.Replace(text, " ");
        text = Regex.Replace(text, @"\s+", " ").Trim([',', ';', ':', '-', ' ']);
        // At least two tokens of two or more characters are needed, so "brake noise" is kept and
        // "brakes" returns null.
        return new(Regex.Matches(text, @"[\p{L}\p{N}][\p{L}\p{N}.\-/]+").Count < 2 ? null : text, removed.ToArray());
    }

    public static bool HasPrivatePattern(string? query) => Clean(query).Removed.Length > 0;
    public static string Key(string query) => Regex.Replace(query.Trim().ToLowerInvariant(), @"\s+", " ");

    private static string Strip(string text, Regex regex, string kind, SortedSet<string> removed)
    {
        if (!regex.IsMatch(text)) return text;
        removed.Add(kind);
        return regex.Replace(text, " ");
    }

    private static IEnumerable<(string value, string kind)> Terms(IEnumerable<string>? terms)
    {
        foreach (var raw in terms ?? [])
        {
            var value = (raw ?? "").Trim();
            // Terms under four characters are ignored.
            if (value.Length < 4) continue;
            var compact = Regex.Replace(value, @"[\s.\-]", "");
            if (value.Contains('@')) yield return (value, "email");
            else if (compact.Length == 17 && Vin.IsMatch(compact)) { yield return (compact, "vin"); yield return (compact[^8..], "vin"); yield return (compact[^6..], "vin"); }
            else yield return (compact.Length >= 4 ? compact : value, "private");
        }
    }
}
