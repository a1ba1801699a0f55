using System.Text.RegularExpressions;

namespace Jalmera;

internal static partial class SpokenNarrationFilter
{
    private static readonly Regex narrationRegex = BuildNarrationRegex();

    /// <summary>
    /// Detecta respuestas cortas que sólo servirían para narrar la acción. OpenAI a veces
    /// devuelve eso como respuesta "final", pero no trae contenido útil para HOT: la intención
    /// correcta es hacer una llamada de herramienta sin hablar en ese turno y terminar en la
    /// segunda pasada con otra respuesta o con estado honesto.
    /// </summary>
    public static bool IsSpokenNarrationForTts(string? reply)
    {
        // Newlines and repeated spaces collapse to single spaces first, so a line break inside an
        // announcement does not change the length or the match.
        var cleaned = CollapseSpaces(Regex.Replace(reply ?? string.Empty, @"\s+", " "));
        if (string.IsNullOrWhiteSpace(cleaned)) return false;

        int sentenceEnd = cleaned.IndexOfAny(['.', '!', '?', '…']);
        if (sentenceEnd < 0)
        {
            // With no terminal punctuation, the whole reply is the single candidate sentence and
            // gets the same 120-character cap.
            if (cleaned.Length > 120 || !narrationRegex.IsMatch(cleaned)) return false;
        }
        else
        {
            int rest = sentenceEnd + 1;
            while (rest < cleaned.Length && char.IsPunctuation(cleaned[rest])) rest++;
            string tail = cleaned[rest..].Trim();
            // Any text after the first sentence means the reply is more than a bare announcement,
            // so it is not treated as narration. Only the first sentence counts against the
            // 120-character limit, preamble included.
            if (tail.Length != 0 || sentenceEnd > 120 || !narrationRegex.IsMatch(cleaned)) return false;
        }

        return true;
    }

    /// <summary>
    /// Quita únicamente manifestaciones aisladas de acción antes de TTS o antes de que la
    /// persona reciba una asistencia que ya no es una oferta válida. Deja la respuesta útil
    /// sin convertirla en un placeholder mudo cuando ya tiene evidencia de pantalla.
    /// </summary>
    public static string StripSpokenNarrationForTts(string? reply)
    {
        var cleaned = (reply ?? string.Empty).Trim();
        if (cleaned.Length == 0) return cleaned;
        // A reply that is nothing but one announcement becomes empty instead of a trimmed
        // fragment.
        if (IsSpokenNarrationForTts(cleaned)) return string.Empty;

        int start = 0;
        while (start < cleaned.Length)
        {
            // Sólo segmentos completos terminados en puntuación terminal. No se eliminan frases
            // largas ni desde una conjunción: esa forma sí puede ser evidencia ("... veo la
            // ventana"). Los diálogos donde Jalmera ya pidió permiso ("¿Ok si reviso?") siguen
            // incompletos y deben pasar para que pueda recibir el consentimiento en el turno.
            int end = cleaned.IndexOfAny(['.', '!', '?', '…'], start);
            if (end < 0) break;
            int rest = end + 1;
            while (rest < cleaned.Length && char.IsPunctuation(cleaned[rest])) rest++;
            string tail = cleaned[rest..].Trim();
            string sentence = cleaned[start..end].Trim();
            // The loop stops at the first sentence that is long or is not narration, so narration
            // that follows real content stays in place; a reply made only of announcements empties.
            if (sentence.Length > 120 ||
                !narrationRegex.IsMatch(CollapseSpaces(Regex.Replace(sentence, @"\s+", " "))))
                break;
            start = rest;
        }

        return CollapseSpaces(cleaned[start..].Trim(' ', '\r', '\n'));
    }

    private static string CollapseSpaces(string text) =>
        Regex.Replace(text.Trim(), @"\s{2,}", " ");

    /// <summary>
    /// Acknowledgements are optional, each can be followed by one comma, period or exclamation
    /// mark, and a sentence made only of them counts as an announcement.
    /// </summary>
    private const string preamble =
        @"^\s*(?:(?:claro|vale|ok|okay|okey|perfecto|bien|muy bien|est[áa] bien|entendido|listo|de acuerdo|d[áa]melo|sure|alright|all right|got it|right)\s*[,.!]?\s*)*";

    /// <summary>
    /// "voy a \p{L}+" accepts any verb after "voy a", whereas "vamos a" only matches the listed
    /// verbs.
    /// </summary>
    private const string spanish =
        @"(?:d[ée]jame|perm[ií]teme|dame un (?:momento|segundo)|un (?:momento|segundo)|" +
        @"ahora (?:voy|vamos)|voy a \p{L}+|revisar|" +
        @"vamos a (?:revisar|buscar|ubicar|localizar|abrir|mirar|ver|enfocar(?:nos|me)?|centrar(?:nos|me)|confirmar|tomar|acercar|leer|pensar|consultar|analizar|identificar|ajustar|afinar|preparar|cambiar|ir por partes|hacer(?:lo)? con cuidado|seguir desde|mostrar(?:te|lo|la)?|dejar(?:lo|la)?|poner(?:lo|la)?|cargar(?:lo|la)?|traer(?:te|lo|la)?|sacar(?:lo|la)?|encontrar(?:lo|la)?|checar|chequear|echar(?:le)? un vistazo|dar(?:le)? un vistazo|ver qu[ée])|" +
        @"ajustar[ée]|" +
        @"estoy (?:revisando|buscando|mirando|analizando)|" +
        @"(?:estoy (?:viendo|leyendo|observando)|veo) " +
        @"(?:en )?(?:la|tu|esta|esa) (?:pantalla|imagen|captura|ventana))";

    private const string english =
        @"(?:let me|give me a (?:moment|second)|one (?:moment|second)|" +
        @"i(?:'m| am) (?:looking at|reading|seeing) (?:the|your|this) (?:screen|image|screenshot|window)|" +
        @"i(?:'ll| will) (?:check|look|search|open|find|read|zoom|take a look))";

    /// <summary>
    /// Consumes up to the first terminator. "¿" is excluded so that a Spanish question starting
    /// mid-sentence ends the match there, and a finding ("veo", "I see") ends it too, so the
    /// sentence that reports one is not an announcement.
    /// </summary>
    private const string tail = @"(?:(?!\b(?:veo|I see)\b)[^.!?¿])*(?:[.!?…]+|$)\s*";

    /// <summary>
    /// Only the start is anchored. The reply has to open with optional acknowledgements followed
    /// by a narration phrase, or be made only of acknowledgements. For example, "Claro, dame un momento." matches "Claro, " and then
    /// "dame un momento".
    /// </summary>
    [GeneratedRegex(
        preamble + "(?:(?:" + spanish + "|" + english + ")" + tail + "|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BuildNarrationRegex();
}
