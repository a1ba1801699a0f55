using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Jalmera.Services;

/// <summary>
/// Numbers said in words, in Spanish or English ("doce punto cinco", "one hundred and five",
/// "mil doscientos"), so readings can be checked against what the technician said.
/// </summary>
public static class SpokenNumbers
{
    // Word values below one hundred; words are compared without accents.
    private static readonly Dictionary<string, int> Small = new()
    {
        ["cero"] = 0, ["un"] = 1, ["uno"] = 1, ["una"] = 1, ["dos"] = 2, ["tres"] = 3, ["cuatro"] = 4, ["cinco"] = 5,
        ["seis"] = 6, ["siete"] = 7, ["ocho"] = 8, ["nueve"] = 9, ["diez"] = 10, ["once"] = 11, ["doce"] = 12,
        ["trece"] = 13, ["catorce"] = 14, ["quince"] = 15, ["dieciseis"] = 16, ["diecisiete"] = 17,
        ["dieciocho"] = 18, ["diecinueve"] = 19, ["veinte"] = 20, ["veintiun"] = 21, ["veintiuno"] = 21,
        ["veintiuna"] = 21, ["veintidos"] = 22, ["veintitres"] = 23, ["veinticuatro"] = 24, ["veinticinco"] = 25,
        ["veintiseis"] = 26, ["veintisiete"] = 27, ["veintiocho"] = 28, ["veintinueve"] = 29, ["treinta"] = 30,
        ["cuarenta"] = 40, ["cincuenta"] = 50, ["sesenta"] = 60, ["setenta"] = 70, ["ochenta"] = 80, ["noventa"] = 90,
        ["zero"] = 0, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5, ["six"] = 6,
        ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12,
        ["thirteen"] = 13, ["fourteen"] = 14, ["fifteen"] = 15, ["sixteen"] = 16, ["seventeen"] = 17,
        ["eighteen"] = 18, ["nineteen"] = 19, ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50,
        ["sixty"] = 60, ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90,
    };

    // Spanish hundreds are words of their own; English "hundred" multiplies what precedes it.
    private static readonly Dictionary<string, int> Hundreds = new()
    {
        ["cien"] = 100, ["ciento"] = 100, ["doscientos"] = 200, ["doscientas"] = 200, ["trescientos"] = 300,
        ["trescientas"] = 300, ["cuatrocientos"] = 400, ["cuatrocientas"] = 400, ["quinientos"] = 500,
        ["quinientas"] = 500, ["seiscientos"] = 600, ["seiscientas"] = 600, ["setecientos"] = 700,
        ["setecientas"] = 700, ["ochocientos"] = 800, ["ochocientas"] = 800, ["novecientos"] = 900,
        ["novecientas"] = 900,
    };

    private static readonly Dictionary<string, int> Scales = new()
    {
        ["mil"] = 1000, ["thousand"] = 1000, ["millon"] = 1_000_000, ["millones"] = 1_000_000, ["million"] = 1_000_000,
    };

    private static readonly HashSet<string> Joins = ["y", "and"];
    private static readonly HashSet<string> Points = ["punto", "coma", "point"];
    private static readonly Regex Words = new(@"\p{L}+", RegexOptions.CultureInvariant);
    private static readonly Regex Digits = new(@"\d+(?:[.,]\d+)?", RegexOptions.CultureInvariant);

    /// <summary>True for a number word, a joining "y"/"and" or a decimal point word.</summary>
    public static bool IsNumberToken(string token)
    {
        var word = Plain(token);
        return Small.ContainsKey(word) || Hundreds.ContainsKey(word) || Scales.ContainsKey(word)
            || word == "hundred" || Joins.Contains(word) || Points.Contains(word);
    }

    /// <summary>The numbers said in words in the text, in order; digits are not read here.</summary>
    public static IReadOnlyList<double> Values(string text)
    {
        var values = new List<double>();
        var words = Words.Matches(text ?? "").Select(m => Plain(m.Value)).ToList();
        for (var i = 0; i < words.Count;)
        {
            if (Whole(words, ref i) is not { } whole) { i++; continue; }
            // "punto"/"point" followed by digit words gives the decimals: "doce punto cinco" is 12.5,
            // "twelve point two five" is 12.25 and "doce punto veinticinco" is 12.25.
            if (i + 1 < words.Count && Points.Contains(words[i]))
            {
                var after = i + 1;
                var decimals = new StringBuilder();
                while (after < words.Count && Small.TryGetValue(words[after], out var digit) && digit < 10)
                {
                    decimals.Append(digit); after++;
                }
                if (decimals.Length == 0 && Whole(words, ref after) is { } fraction) decimals.Append(fraction);
                if (decimals.Length > 0)
                {
                    values.Add(double.Parse(whole + "." + decimals, CultureInfo.InvariantCulture));
                    i = after;
                    continue;
                }
            }
            values.Add(whole);
        }
        return values;
    }

    /// <summary>
    /// True when the words say the value, in digits ("12,5", "12.5") or in words ("doce punto
    /// cinco"). A value that is not a number must appear as written.
    /// </summary>
    public static bool Heard(string value, string words)
    {
        if (!double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var wanted))
            return words.Contains(value.Trim(), StringComparison.OrdinalIgnoreCase);
        var said = Digits.Matches(words).Select(m => double.Parse(m.Value.Replace(',', '.'), CultureInfo.InvariantCulture))
            .Concat(Values(words));
        return said.Any(v => Math.Abs(v - wanted) < 1e-9);
    }

    /// <summary>
    /// Reads one whole number starting at i and leaves i on the first word after it; null when
    /// no number starts there. A digit word right after another ("dos tres") starts a new number.
    /// </summary>
    private static long? Whole(List<string> words, ref int i)
    {
        long total = 0, current = 0;
        var any = false;
        var last = 0; // place of the last word: 1 ones/teens, 2 tens, 3 hundreds, 4 scale
        while (i < words.Count)
        {
            var word = words[i];
            if (Small.TryGetValue(word, out var small))
            {
                var place = small >= 20 ? 2 : 1;
                if (any && (last == 1 || (last == 2 && place == 2))) break;
                current += small; last = place;
            }
            else if (Hundreds.TryGetValue(word, out var hundreds))
            {
                if (any && current % 1000 >= 100) break;
                current += hundreds; last = 3;
            }
            else if (word == "hundred")
            {
                if (any && last > 2) break;
                // "one hundred" is 100 and "two hundred" 200: the ones and tens said before it
                // are multiplied.
                current += (current % 100 == 0 ? 1 : current % 100) * 100 - current % 100; last = 3;
            }
            else if (Scales.TryGetValue(word, out var scale))
            {
                total += (current == 0 ? 1 : current) * scale; current = 0; last = 4;
            }
            // "treinta y cinco", "one hundred and five": a join counts only between parts of one
            // number.
            else if (any && Joins.Contains(word) && i + 1 < words.Count && Small.TryGetValue(words[i + 1], out var next)
                     && (word == "y" ? last == 2 && next < 10 : last >= 3))
            {
                i++; continue;
            }
            else break;
            any = true; i++;
        }
        return any ? total + current : null;
    }

    /// <summary>Lower case without accents, so "veintidós" and "veintidos" are one word.</summary>
    private static string Plain(string word)
    {
        var plain = new StringBuilder();
        foreach (var c in word.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) plain.Append(c);
        return plain.ToString();
    }
}
