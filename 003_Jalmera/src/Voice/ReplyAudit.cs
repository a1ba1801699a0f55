/*
 * Finds figures in a model reply that the supplied evidence texts do not contain, then rewrites or
 * flags the reply. Unsupported collects four kinds of claim: numbers with a unit, pin or cavity
 * numbers, connector-style pin codes, and numbers spelled out in words before a unit.
 * WithoutUnsupported replaces the sentences holding those claims with a single notice, and
 * Correction builds instruction text that names them. Numbers are compared as parsed doubles, so
 * comma and dot decimals are equivalent.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Jalmera.Voice;

/// <summary>
/// Checks the figures, pins and codes a model reply states against the evidence it had.
/// </summary>
public static class ReplyAudit
{
    /// <summary>
    /// The values, pins and codes in the reply that appear nowhere in the evidence.
    /// </summary>
    public static IReadOnlyList<string> Unsupported(string reply, IEnumerable<string> evidence)
    {
        if (string.IsNullOrWhiteSpace(reply))
        {
            return [];
        }

        // Null or empty evidence entries are skipped before joining.
        var corpus = string.Join("\n", evidence.Where(e => !string.IsNullOrEmpty(e)));
        var haystack = corpus.ToUpperInvariant();
        // Every digit sequence in the evidence, with its decimal part, becomes a known value.
        // "12,6" and "12.6" both parse to 12.6.
        var declared = new HashSet<double>(Number.Matches(corpus)
            .Select(m => Parse(m.Value)).Where(v => v is not null).Select(v => v!.Value));
        var claims = new List<string>();
        foreach (Match m in Value.Matches(reply))
        {
            // For example, reply "1,200 rpm" parses to 1.2, but Thousands reads it as 1200, so
            // evidence stating 1200 supports it.
            if (Parse(m.Groups[1].Value) is { } v && !declared.Contains(v)
                && !declared.Contains(Thousands(m.Groups[1].Value)))
            {
                claims.Add(m.Value.Trim());
            }
        }

        foreach (Match m in Pin.Matches(reply))
        {
            // A pin number is supported if that number appears anywhere in the evidence, not
            // necessarily as a pin.
            if (Parse(m.Groups[1].Value) is { } d && !declared.Contains(d))
            {
                claims.Add(m.Value.Trim());
            }
        }

        foreach (Match m in PinCode.Matches(reply))
        {
            // PinCode captures only uppercase letters. The evidence is uppercased before the
            // substring search, and the code is also tried with its hyphen written as a space.
            string code = m.Groups[1].Value.ToUpperInvariant();
            if (!Regex.IsMatch(code, @"^\d{1,4}-\d{1,2}$")
                && !haystack.Contains(code) && !haystack.Contains(code.Replace('-', ' ')))
            {
                claims.Add(m.Value.Trim());
            }
        }

        // Values spelled out in words before a unit are checked too.
        var numbersInCorpus = new HashSet<double>(declared.Concat(Jalmera.Services.SpokenNumbers.Values(corpus)));
        // Tokens are words or numbers with an optional decimal part. A unit token is looked for
        // from the second token on, since it needs something before it.
        var tokens = Regex.Matches(reply, @"[\p{L}\d]+(?:[.,]\d+)?")
            .Cast<Match>().ToList();
        for (int idx = 1; idx < tokens.Count; idx++)
        {
            if (!UnitWord.IsMatch(tokens[idx].Value))
            {
                continue;
            }

            // Walks back only over number-word tokens without digits, so digit forms already
            // checked by Value are not checked again.
            int start = idx;
            while (start > 0 && Jalmera.Services.SpokenNumbers.IsNumberToken(tokens[start - 1].Value)
                && !Regex.IsMatch(tokens[start - 1].Value, @"\d"))
            {
                start--;
            }

            if (start != idx)
            {
                var phrase = reply.Substring(tokens[start].Index, tokens[idx].Index + tokens[idx].Length - tokens[start].Index);
                var phraseValues = Jalmera.Services.SpokenNumbers.Values(phrase);
                // Only the last value SpokenNumbers.Values gives for the phrase is compared. The
                // evidence set includes numbers spelled out there as well as digits.
                if (phraseValues.Count > 0 && !numbersInCorpus.Contains(phraseValues[^1]))
                {
                    claims.Add(phrase.Trim());
                }
            }
        }

        // Claims differing only in case are merged, keeping the first occurrence.
        return [.. claims.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Reads a number with a single three-digit group after a separator as thousands: "1.200" or
    /// "1,200" becomes 1200 once the separator is removed. Any other shape gives NaN, which never
    /// equals a declared value.
    /// </summary>
    private static double Thousands(string text)
    {
        return !Regex.IsMatch(text, @"^\d{1,3}[.,]\d{3}$")
            ? double.NaN
            : double.Parse(text.Remove(text.Length - 4, 1), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces the sentences holding unsupported claims with a single notice
    /// that the detail is not verified.
    /// </summary>
    public static string WithoutUnsupported(string reply, IReadOnlyList<string> claims, string language)
    {
        if (claims.Count == 0)
        {
            return reply.Trim();
        }

        // Any language code starting with "en" gets the English notice; everything else gets the
        // Spanish one.
        var lead = language.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            ? "That detail is not verified in KIRA; check it on the document or measure it."
            : "Ese dato no lo tengo verificado en KIRA; hay que confirmarlo en el documento o medirlo.";
        var kept = new List<string>();
        var warned = false;
        // Each sentence containing a claim, ignoring case, is dropped. The notice is inserted
        // once, in place of the first dropped sentence, and later dropped sentences leave nothing
        // behind.
        foreach (var sentence in Regex.Split(reply.Trim(), @"(?<=[.!?…])\s+"))
        {
            if (claims.Any(c => sentence.Contains(c, StringComparison.OrdinalIgnoreCase)))
            {
                if (!warned)
                {
                    kept.Add(lead);
                    warned = true;
                }

                continue;
            }

            if (sentence.Trim().Length > 0)
            {
                kept.Add(sentence.Trim());
            }
        }

        return string.Join(" ", kept);
    }

    /// <summary>
    /// Commas become dots before invariant parsing, so either decimal mark is read. Text that still
    /// fails to parse gives null.
    /// </summary>
    private static double? Parse(string s)
    {
        return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : null;
    }

    /// <summary>
    /// Builds English instruction text quoting each claim in «» and asking for a brief not-verified
    /// remark at the start of the next answer.
    /// </summary>
    public static string Correction(IReadOnlyList<string> claims)
    {
        return "VERIFICATION: your last answer stated "
            + string.Join(", ", claims.Select(c => $"«{c}»"))
            + ", which is not in KIRA's brief, the documents returned or the technician's words. "
            + "At the start of your next answer say briefly that it is not verified and must be "
            + "checked on the document or measured; do not repeat it as a fact.";
    }

    private static readonly Regex Value = new(
        @"(?<![\w.])(\d+(?:[.,]\d+)?)\s*(?:v\b|volts?\b|voltios?\b|ohms?\b|ohmios?\b|Ω|amps?\b|amperios?\b|ma\b|kpa\b|psi\b|rpm\b|hz\b|°\s*[cf]\b|grados\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Pin = new(
        @"\b(?:pin|pines|pins|cavidad|cavidades|cavity|cavities|terminal|terminales|terminals|borne)\s*(?:n[úu]mero\s*|#\s*)?(\d{1,3})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex PinCode = new(
        @"\b([A-Z]{1,3}\d{0,2}-\d{1,3}|\d{1,3}/\d{1,3})\b",
        RegexOptions.CultureInvariant);

    private static readonly Regex Number = new(@"\d+(?:[.,]\d+)?", RegexOptions.CultureInvariant);

    private static readonly Regex UnitWord = new(
        @"^(voltios?|volts?|ohmios?|ohms?|amperios?|amps?|psi|kpa|grados|rpm|hertz|milivoltios?|millivolts?)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
