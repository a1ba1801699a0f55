using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jalmera.Voice;

/// <summary>
/// The technician knows the fault code. That code is exactly what printed diagnostics match on:
/// find it on a page and the page's own steps are no longer "applicability unconfirmed".
/// </summary>
public static partial class CodeMatch
{
    /// <summary>SPNs from this number up are manufacturer-specific: the same number means different things across manufacturers.</summary>
    public const int ProprietarySpn = 520192;

    /// <summary>
    /// The FMI group is optional, so "SPN 110" alone yields an SPN with no FMI; IDs stay strings so
    /// leading zeros are kept.
    /// </summary>
    [GeneratedRegex(@"\bSPN\s*[:#\-]?\s*(\d{2,7})(?:\s*[/,;\-]?\s*FMI\s*[:#\-]?\s*(\d{1,2}))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Spn();
    [GeneratedRegex(@"\b([PUBC][0-3][0-9A-F]{3})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Dtc();
    /// <summary>
    /// Lookarounds reject digits that are part of a longer number or a decimal, so "12.34567" and
    /// "1234567890" give no match.
    /// </summary>
    [GeneratedRegex(@"(?<!\d|\d[.,])(\d{5,7})(?!\d|[.,]\d)", RegexOptions.CultureInvariant)]
    private static partial Regex Bare();
    [GeneratedRegex(@"\bFMI\s*[:#\-]?\s*(\d{1,2})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LooseFmi();

    public sealed record Code(string Kind, string Id, int? Fmi)
    {
        public override string ToString() => Kind == "SPN" ? $"SPN {Id}{(Fmi is int f ? $" FMI {f}" : "")}" : Id;
    }

    /// <summary>A code printed on a page paired with the code the technician reported.</summary>
    public sealed record CodeHit(Code Printed, Code Reported, bool FmiConfirmed, bool FmiDiffers);

    /// <summary>The reliable shapes: every SPN (with FMI when stated) and every DTC spelling.</summary>
    public static List<Code> Printed(string text)
    {
        var codes = new List<Code>();
        foreach (Match m in Spn().Matches(text ?? ""))
            Add(codes, new Code("SPN", m.Groups[1].Value, m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : null));
        foreach (Match m in Dtc().Matches(text ?? ""))
            Add(codes, new Code("DTC", m.Groups[1].Value.ToUpperInvariant(), null));
        return codes;
    }

    /// <summary>
    /// Bare five- to seven-digit numbers additionally count as SPN? candidates, with the first
    /// loose FMI in the text: a technician often says the number without the word SPN.
    /// </summary>
    public static List<Code> Reported(string text)
    {
        var codes = Printed(text);
        // SPN phrases are blanked first so their numbers and FMIs are not picked up again as bare
        // candidates.
        var flattened = Spn().Replace(text ?? "", " ");
        // One FMI applies to every bare candidate: with two FMIs spoken, only the first is used.
        int? fmi = LooseFmi().Match(flattened) is { Success: true } f ? int.Parse(f.Groups[1].Value) : null;
        foreach (Match m in Bare().Matches(flattened))
            Add(codes, new Code("SPN?", m.Groups[1].Value, fmi));
        return codes;
    }

    /// <summary>
    /// Each code the page prints paired with a reported code of the same ID: an "SPN?" candidate
    /// matches a printed SPN; the FMI is confirmed when both state the same one and differs when
    /// both state different ones.
    /// </summary>
    public static List<CodeHit> Matches(string page, string technician)
    {
        var hits = new List<CodeHit>();
        var reported = Reported(technician);
        foreach (var printed in Printed(page))
            foreach (var r in reported)
                if (r.Id == printed.Id && (r.Kind == printed.Kind || (r.Kind == "SPN?" && printed.Kind == "SPN")))
                    hits.Add(new CodeHit(printed, r, r.Fmi is int heard && heard == printed.Fmi,
                        r.Fmi is int said && printed.Fmi is int shown && said != shown));
        return hits;
    }

    private static void Add(List<Code> codes, Code c)
    {
        // Equality covers kind, ID and FMI, so "SPN 100" and "SPN 100 FMI 3" are both kept.
        if (!codes.Any(x => x.Kind == c.Kind && x.Id == c.Id && x.Fmi == c.Fmi)) codes.Add(c);
    }

    /// <summary>
    /// The instruction for the answer when the page prints a code the technician reported, or null
    /// when it prints none. A page whose only match has a different FMI is flagged as not the
    /// procedure for the reported failure mode.
    /// </summary>
    public static string? Note(string page, string technician, string manufacturer)
    {
        var hits = Matches(page, technician);
        if (hits.Count == 0) return null;
        var sameFmi = hits.Where(m => !m.FmiDiffers).ToList();
        // Every hit differs only in FMI: the page is flagged rather than presented as the
        // procedure.
        if (sameFmi.Count == 0)
        {
            var other = hits[0];
            return "This page prints " + other.Printed + "; the technician reported " + other.Reported.ToString().Replace("SPN?", "SPN")
                + ": same SPN, different FMI, so it is NOT the procedure for the reported failure mode. Say so if you cite it.";
        }

        var hit = sameFmi[0];
        // Only a printed SPN can be manufacturer-specific; a DTC never takes this branch.
        bool proprietary = hit.Printed.Kind == "SPN" && int.TryParse(hit.Printed.Id, out var spn) && spn >= ProprietarySpn;
        // Only spoken when the page states an FMI the technician has not confirmed.
        var fmiNote = hit.Printed.Kind == "SPN" && !hit.FmiConfirmed && hit.Printed.Fmi is int fmi
            ? " The technician has not said the FMI: this page is for FMI " + fmi + ". Do not hold the procedure back for it: give the first step not yet done now, saying the steps are for FMI " + fmi + ", and, only if the screen and the conversation do not show the FMI, ask for it once in that same answer; never ask for it again in later answers."
            : "";
        return "EXACT CODE MATCH: this page prints " + hit.Printed + ", the code the technician reported. It is the documented troubleshooting for that code: do not say its applicability is unconfirmed"
            + (proprietary
                ? " unless the truck's " + (manufacturer.Length > 0
                    ? "component is not from " + manufacturer + " (it is a manufacturer-specific SPN, valid only for that manufacturer's module)"
                    : "manufacturer differs (it is a manufacturer-specific SPN)")
                : "")
            + ". Give its printed steps in order, starting with the first step the technician has not done yet, with the decision each step prints (yes/no and where it leads); when they report a step done or with nothing found, give the NEXT printed step, never the same one again. If they ask for something the procedure does not include (a calibration, a part location), say the procedure does not include it and give the next printed step."
            + fmiNote;
    }

    /// <summary>
    /// Adds a code_match note to a library tool's JSON result when the page or a search result
    /// prints a code the technician reported; any other result is returned unchanged.
    /// </summary>
    public static string Annotate(string tool, string result, string technician)
    {
        // Nothing the technician said parses as a code, so parsing the result would be wasted.
        if (string.IsNullOrWhiteSpace(technician) || Reported(technician).Count == 0) return result;
        JsonObject? root;
        try
        {
            root = JsonNode.Parse(result) as JsonObject;
        }
        catch (JsonException)
        {
            // Output that is not JSON is passed through untouched rather than failing the tool
            // call.
            return result;
        }
        // Error results are never annotated.
        if (root is null || root["status"]?.GetValue<string>() != "ok") return result;

        bool changed = false;
        if (tool == "read_library_page" && root["text"]?.GetValue<string>() is { Length: > 0 } text
            && Note(text, technician, root["manufacturer"]?.GetValue<string>() ?? "") is { } note)
        {
            root["code_match"] = note;
            // Applicability is overwritten only for an exact match; a different-FMI note leaves it
            // as it was.
            if (note.StartsWith("EXACT", StringComparison.Ordinal))
                root["applicability"] = "the page is the documented procedure for the fault code the technician reported (see code_match)";
            changed = true;
        }
        else if (tool == "search_library" && root["results"] is JsonArray results)
        {
            foreach (var item in results.OfType<JsonObject>())
            {
                // Document name is appended so a code printed only in the title still matches; a
                // missing field concatenates as empty.
                var itemNote = Note(item["excerpt"]?.GetValue<string>() + " " + item["document"]?.GetValue<string>(),
                    technician, item["manufacturer"]?.GetValue<string>() ?? "");
                if (itemNote is null) continue;
                // Search results get a short pointer instead of the full instruction, which is
                // given once the page is read.
                item["code_match"] = itemNote.StartsWith("EXACT", StringComparison.Ordinal)
                    ? "This result prints the exact code the technician reported: read this page first (read_library_page) before any other search."
                    : itemNote;
                changed = true;
            }
        }

        // Unchanged input is returned as the original string, not reserialized.
        return changed ? root.ToJsonString() : result;
    }
}
