/*
 * Turns recognizer transcripts into lowercase, accent-free word arrays and runs word-level tests
 * on them. Compare finds the longest run of words a transcript shares with a piece of recent
 * speech text, and LooksLikeEcho and RepeatsPrompt turn that run into yes/no answers.
 * WithoutPrompt splits an utterance into sentences and drops those that quote the fixed
 * recognition prompt, its example readings or its tool names. ConsentAnswer, HasContent and
 * IsBackchannel classify short answers against the word sets at the bottom, and
 * ImplausibleForSpeech compares the word count with the audio duration. The word lists are matched
 * against Words or Padded output rather than raw text.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Jalmera.Voice;

/// <summary>
/// Word-level checks on what the recognizer heard: echo of Jalmera's own speech,
/// echo of the recognition prompt, short consent answers and timing plausibility.
/// </summary>
public static class EchoMatch
{
    /// <summary>Highest word rate a transcript may show against its audio timestamps.</summary>
    public const double MaxWordsPerSecond = 6;

    /// <summary>Transcripts shorter than this are never judged by their word rate.</summary>
    public const int ImplausibleMinWords = 7;

    /// <summary>
    /// Splits text into comparable words. FormD decomposition separates accents, which are then
    /// dropped as nonspacing marks. Letters and digits are lowercased, and every other character
    /// becomes a break. For example, "Módulo ECM-3.1V" yields modulo, ecm, 3, 1v. Empty or
    /// punctuation-only text gives an empty array.
    /// </summary>
    public static string[] Words(string text)
    {
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var folded = new StringBuilder(decomposed.Length);
        foreach (char ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                folded.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');
            }
        }

        return folded.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Returns the heard word count and the longest run of consecutive words shared with Jalmera's
    /// recent speech. The scan costs heard times said comparisons.
    /// </summary>
    public static (int WordCount, int MaxRun) Compare(string utterance, string jalmeraRecent)
    {
        var heard = Words(utterance);
        var said = Words(jalmeraRecent);
        // A single word counts only when it is among the last 15 words Jalmera said.
        if (heard.Length == 1)
        {
            return (1, said.TakeLast(15).Contains(heard[0]) ? 1 : 0);
        }

        // Brute-force longest common run: from every pair of start positions it counts matching
        // words forward. For example, heard "revisa el conector ahora" against said "primero
        // revisa el conector" gives a run of 3, so the result is (4, 3).
        int max = 0;
        for (int i = 0; i < heard.Length; i++)
        for (int j = 0; j < said.Length; j++)
        {
            int k = 0;
            while (i + k < heard.Length && j + k < said.Length && heard[i + k] == said[j + k])
            {
                k++;
            }

            max = Math.Max(max, k);
        }

        // An empty utterance skips the loop and returns (0, 0), which LooksLikeEcho treats as
        // echo.
        return (heard.Length, max);
    }

    /// <summary>
    /// True when the utterance shares at least five consecutive words with the fixed prompt text
    /// after the same folding. A five-word stretch read back in order counts, while scattered
    /// vocabulary terms do not.
    /// </summary>
    public static bool RepeatsPrompt(string utterance)
    {
        return Compare(utterance, "Conversación de taller de camiones con Jalmera, en español o inglés. Vocabulario: Jalmera, ECM, ECU, módulo, Cat ET, INSITE, DiagnosticLink, DDDL, JPRO, ServiceMaxx, DAVIE, Tech Tool, ServiceRanger, J1939, SPN, FMI, CID, MID, PID, arnés, conector, terminal, pin, cavidad, voltios, ohmios, multímetro, check engine, campaña de seguridad, recall, NHTSA. Los códigos de falla se escriben con guion entre código y subcódigo. Las lecturas se escriben con cifras. Las campañas NHTSA se escriben juntas, sin espacios.").MaxRun >= 5;
    }

    /// <summary>
    /// Expects Padded text, because every pattern here relies on surrounding spaces to match whole
    /// words. The placeholder SPN code is decisive before any other test.
    /// </summary>
    private static bool RetoldVocabulary(string norm)
    {
        if (PlaceholderCode.IsMatch(norm))
        {
            return true;
        }

        // A real measurement of the technician is never a tell.
        if (AnyFigure.IsMatch(norm) || OwnFinding.IsMatch(norm))
        {
            return false;
        }

        // Three terms including "cat et", or four including "jalmera", count as the vocabulary
        // list read back.
        int hits = Vocabulary.Count(norm.Contains);
        // For example, " ecm insite cat et arnes " gives four hits including cat et, so it is
        // treated as the list read back. The same terms beside a figure or a finding word were
        // already excluded above.
        return (hits >= 3 && norm.Contains(" cat et ")) || (hits >= 4 && norm.Contains(" jalmera "));
    }

    /// <summary>
    /// True when the transcript cannot be speech: more words than the clock
    /// can account for. Works from audio timestamps only, never the
    /// recognizer's confidence. Frames without timestamps are exempt.
    /// </summary>
    public static bool ImplausibleForSpeech(string transcript, long? audioStartMs, long? audioEndMs)
    {
        // A missing timestamp, or an end not after the start, returns false before any words are
        // counted.
        if (audioStartMs is not { } start || audioEndMs is not { } end || end <= start)
        {
            return false;
        }

        int words = Words(transcript).Length;

        // The allowance is six words per second of audio plus two. For 1000 ms the limit is 8, so
        // 9 words is implausible. For 500 ms the limit is 5, and because of ImplausibleMinWords, 7
        // words is the least that can be flagged.
        return words >= ImplausibleMinWords && words > MaxWordsPerSecond * (end - start) / 1000 + 2;
    }

    /// <summary>
    /// Removes the sentences that retell the recognition prompt and reports
    /// how many words were removed.
    /// </summary>
    public static string WithoutPrompt(string utterance, out int removedWords)
    {
        removedWords = 0;
        // Splits after sentence punctuation, including the Spanish opening marks and newlines, and
        // discards blank pieces. A null utterance is handled as empty.
        var sentences = Regex.Split(utterance ?? "", @"(?<=[.!?;¿¡\n])\s+")
            .Where(s => s.Trim().Length > 0)
            .ToList();
        if (sentences.Count == 0)
        {
            return utterance ?? "";
        }

        // For each sentence, collects the distinct example readings and tool names it contains.
        // Matching on Padded text means a code written 84-02 is found as " 84 02 ".
        var values = sentences.Select(s => PromptValues.Where(Padded(s).Contains).ToHashSet()).ToList();
        var names = sentences.Select(s => PromptNames.Where(Padded(s).Contains).ToHashSet()).ToList();
        var drop = new bool[sentences.Count];
        for (int i = 0; i < sentences.Count; i++)
        {
            int hits = values[i].Count + names[i].Count;
            // First test: a long verbatim run of the prompt, or at least two values or names
            // together with prompt wording such as "vocabulario".
            if (RepeatsPrompt(sentences[i]) || (hits >= 2 && PromptWording.Any(Padded(sentences[i]).Contains)))
            {
                drop[i] = true;
            }
        }

        // A run of consecutive sentences quoting the prompt's examples is echo as a whole.
        int run = 0;
        while (run < sentences.Count)
        {
            if (values[run].Count + names[run].Count == 0)
            {
                run++;
                continue;
            }

            int end = run;
            var runValues = new HashSet<string>();
            var runNames = new HashSet<string>();
            while (end < sentences.Count && values[end].Count + names[end].Count > 0)
            {
                runValues.UnionWith(values[end]);
                runNames.UnionWith(names[end]);
                end++;
            }

            // A run is dropped only if it spans at least two sentences and gathers at least four
            // distinct items, two of them values. For example, "84-02 en Cat ET." followed by
            // "99-07 con JPRO." gives 2 values plus 2 names, so both sentences go.
            if (end - run >= 2 && runValues.Count + runNames.Count >= 4 && runValues.Count >= 2)
            {
                for (int k = run; k < end; k++)
                {
                    drop[k] = true;
                }
            }

            // Scanning resumes after the run, so each sentence belongs to at most one run.
            run = end;
        }

        for (int i = 0; i < sentences.Count; i++)
        {
            if (RetoldVocabulary(Padded(sentences[i])))
            {
                drop[i] = true;
            }
        }

        // When nothing is dropped, the input is returned untouched, keeping its original spacing.
        if (!drop.Any(d => d))
        {
            return utterance!;
        }

        // removedWords counts the Words of the dropped sentences. The kept sentences are rejoined
        // with single spaces, so the line breaks between them are not kept.
        removedWords = sentences.Where((_, i) => drop[i]).Sum(s => Words(s).Length);
        return string.Join(' ', sentences.Where((_, i) => !drop[i])).Trim();
    }

    /// <summary>
    /// True for a short approval, false for a short refusal, null for
    /// anything else, including answers that mix both.
    /// </summary>
    public static bool? ConsentAnswer(string utterance)
    {
        var words = Words(utterance);
        // More than six words, no words, or any word outside the three consent sets makes the
        // answer undecided.
        if (words.Length > 6 || words.Length == 0
            || words.Any(w => !ConsentYes.Contains(w) && !ConsentNo.Contains(w) && !ConsentFill.Contains(w)))
        {
            return null;
        }

        bool yes = words.Any(ConsentYes.Contains);
        bool no = words.Any(ConsentNo.Contains);
        // A decision needs exactly one side present: "si por favor" gives true, "no gracias" gives
        // false, and "si no" gives null.
        return yes != no ? yes : null;
    }

    /// <summary>
    /// True when any word holds a digit, or any word of four or more letters is not a filler, stop
    /// word or light word. For example, "bueno pues ahora" is false because every word is listed,
    /// while "revisa" is true.
    /// </summary>
    public static bool HasContent(string utterance)
    {
        var words = Words(utterance);
        if (words.Any(w => w.Any(char.IsDigit)))
        {
            return true;
        }

        return words.Any(w => w.Length >= 4 && !Fillers.Contains(w) && !StopWords.Contains(w) && !Light.Contains(w));
    }

    /// <summary>
    /// A stop word anywhere, such as "espera" or "no", rules it out. Otherwise any single word
    /// counts, as does a run made only of fillers like "ok claro". Empty input is false.
    /// </summary>
    public static bool IsBackchannel(string utterance)
    {
        var words = Words(utterance);
        if (words.Length == 0 || words.Any(StopWords.Contains))
        {
            return false;
        }

        return words.Length == 1 || words.All(Fillers.Contains);
    }

    public static bool LooksLikeEcho(string utterance, string jalmeraRecent)
    {
        var (count, run) = Compare(utterance, jalmeraRecent);
        // Echo means the shared run covers at least three quarters of the heard words, compared in
        // integers: 8 heard words need a run of 6 (24 >= 24).
        return count == 0 || run * 4 >= count * 3;
    }

    /// <summary>
    /// Folds text with Words and wraps it in single spaces, so entries written with leading and
    /// trailing spaces match whole words only, even at the very start or end.
    /// </summary>
    internal static string Padded(string s)
    {
        return " " + string.Join(' ', Words(s)) + " ";
    }

    private static readonly HashSet<string> Fillers = new()
    {
        "ok", "okay", "si", "aja", "aha", "mm", "mhm", "mmm", "hm", "hmm", "eh", "ah", "uh", "um", "este", "bueno",
        "vale", "claro", "ya", "dale", "yes", "yeah", "right", "sure", "exacto", "perfecto", "entiendo", "correcto"
    };

    private static readonly HashSet<string> StopWords = new()
    {
        "para", "pare", "alto", "espera", "espere", "stop", "wait", "basta", "callate", "silencio", "momento",
        "pausa", "no", "jalmera"
    };

    /// <summary>
    /// Folded forms in which punctuation has become spaces. An entry without a trailing space, like
    /// " 3 1 volt", also matches longer words such as voltios.
    /// </summary>
    private static readonly string[] PromptValues =
    [
        " 84 02 ", " 99 07 ", " 110 03 ", " 3 1 volt", " 0 4 ohm", " 22v277000 ", " p1 24 ", " j1 p1 "
    ];

    /// <summary>
    /// " servicerang" has no trailing space, so it matches any word that begins that way.
    /// </summary>
    private static readonly string[] PromptNames =
    [
        " cat et ", " insite ", " diagnosticlink ", " dddl ", " jpro ", " servicemaxx ", " davie ", " tech tool ",
        " servicerang"
    ];

    private static readonly string[] PromptWording =
    [
        " espanol o ingles ", " vocabulario ", " se mencionan ", " se discuten ", " se escriben ",
        " incluye terminos ", " campana de seguridad "
    ];

    /// <summary>
    /// Each entry counts at most once in RetoldVocabulary, however often it is repeated.
    /// </summary>
    private static readonly string[] Vocabulary =
    [
        " jalmera ", " ecm ", " ecu ", " modulo ", " cat et ", " insite ", " jpro ", " spn ", " fmi ", " arnes ",
        " conector ", " multimetro ", " voltios ", " nhtsa ", " check engine "
    ];

    /// <summary>
    /// Measurement and finding words. One of these in a sentence stops RetoldVocabulary from
    /// treating it as a recited list.
    /// </summary>
    private static readonly Regex OwnFinding = new(
        " (mido|medi|medimos|tengo|veo|vi|encontre|encontramos|desconecte|conecte|cambie|quite|puse|suelto|suelta|flojo|floja|roto|rota|quemado|quemada|sulfatado|sulfatada|mojado|mojada|partido|partida|pelado|pelada|dañado|danado|dañada|danada) ",
        RegexOptions.CultureInvariant);

    private static readonly Regex PlaceholderCode = new(" spn 123(4)? ", RegexOptions.CultureInvariant);

    private static readonly Regex AnyFigure = new(@"\d", RegexOptions.CultureInvariant);

    /// <summary>
    /// Entries are in the accent-free form produced by Words, so "si" also covers "sí".
    /// </summary>
    private static readonly HashSet<string> ConsentYes = new()
    {
        "si", "acepto", "aceptar", "adelante", "dale", "autorizo", "claro", "ok", "okay", "va", "sale",
        "permitido", "yes", "sure", "toma", "tomala", "hazla", "puedes"
    };

    private static readonly HashSet<string> ConsentNo = new()
    {
        "no", "nope", "rechazo", "cancela", "cancelala", "olvidalo", "cancelar"
    };

    private static readonly HashSet<string> ConsentFill = new()
    {
        "jalmera", "gracias", "por", "favor", "una", "la", "captura", "pantalla", "screenshot", "de", "mejor",
        "ahora", "ya", "bueno", "pues", "esta", "bien"
    };

    /// <summary>
    /// Function words that never count as content in HasContent.
    /// </summary>
    private static readonly HashSet<string> Light = new()
    {
        "de", "la", "el", "los", "las", "que", "y", "a", "en", "lo", "le", "me", "te", "se", "un", "una", "es",
        "por", "con", "del", "al", "mi", "tu", "su", "pues", "ahi", "aqui", "asi", "eso", "esto", "esa", "ese",
        "muy", "mas", "pero", "o", "va", "ver", "mira", "oye", "the", "a", "an", "and", "to", "is", "it", "of",
        "so", "now", "ahora", "entonces", "bien", "nada", "algo", "favor", "gracias"
    };
}
