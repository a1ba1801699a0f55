using System.Text.RegularExpressions;

namespace Jalmera.Voice
{
    /// <summary>Recognises a line that only announces what Jalmera is about to do.</summary>
    /// <remarks>Written rules keep losing to the situation they are written beside: Jalmera has
    /// announced a panel action again and again when the request that went with it had already
    /// been worked out. So an announcement which names no result is the model accompanying an
    /// answer that already exists, and is not worth waiting for. Lines that ask the person for
    /// something are kept, and so are announcements carrying a figure, which are the start of an
    /// answer.</remarks>
    public static partial class Preamble
    {
        /// <summary>
        /// The match must start at the beginning of the text: an optional acknowledgement ("vale,",
        /// "got it"), then an announcing phrase, then everything up to the first sentence end. ¿
        /// also stops it, so a question that follows is not consumed. Matching is case-insensitive
        /// and culture-invariant.
        /// </summary>
        [GeneratedRegex(@"^\s*(?:(?:claro|vale|ok|okay|perfecto|bien|muy bien|est[áa] bien|entendido|listo|de acuerdo|sure|alright|got it|right)\s*[,.!]?\s*)?(?:d[ée]jame|perm[ií]teme|dame un (?:momento|segundo)|un (?:momento|segundo)|ahora (?:voy|vamos)|voy a \p{L}+|vamos a (?:revisar|buscar|ubicar|localizar|abrir|mirar|ver|enfocar(?:nos|me)?|centrar(?:nos|me)|confirmar|tomar|acercar|leer|pensar|consultar|analizar|identificar|ajustar|afinar|preparar|cambiar|ir por partes|hacer(?:lo)? con cuidado|seguir desde|mostrar(?:te|lo|la)?|dejar(?:lo|la)?|poner(?:lo|la)?|cargar(?:lo|la)?|traer(?:te|lo|la)?|sacar(?:lo|la)?|encontrar(?:lo|la)?|checar|chequear|echar(?:le)? un vistazo|dar(?:le)? un vistazo|ver qu[ée])|ajustar[ée]|estoy (?:revisando|buscando|mirando|analizando)|(?:estoy (?:viendo|leyendo|observando)|veo) (?:en )?(?:la|tu|esta|esa) (?:pantalla|imagen|captura|ventana)|let me|give me a (?:moment|second)|one (?:moment|second)|i(?:'m| am) (?:looking at|reading|seeing) (?:the|your|this) (?:screen|image|screenshot|window)|i(?:'ll| will) (?:check|look|search|open|find|read|zoom|take a look))[^.!?¿]*(?:[.!?…]+|$)\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex Leading();

        /// <summary>Whether the text, once what it says and what it promises are separated, is only a promise.</summary>
        public static bool IsAnnouncement(string text)
        {
            Match match = Leading().Match(text ?? "");
            // A head containing any digit, or longer than 22 words, counts as the start of an
            // answer, not a bare announcement. Strip uses the same two tests and must stay in step
            // with this.
            return match.Success && match.Length > 0 && !match.Value.Any(char.IsDigit)
                && match.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 22;
        }

        /// <summary>The announcements at the start of the text removed, until what follows is the answer.</summary>
        public static string Strip(string text)
        {
            string answer = text ?? "";
            // At most three leading announcements are removed, for example "Vale, déjame ver. Voy
            // a abrir el manual." followed by the answer.
            for (int pass = 0; pass < 3; pass++)
            {
                Match match = Leading().Match(answer);
                if (!match.Success || match.Length == 0)
                {
                    break;
                }

                string head = match.Value;
                if (head.Any(char.IsDigit) || head.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 22)
                {
                    break;
                }

                string rest = answer[match.Length..];
                // If nothing but whitespace would remain, the announcement is kept, so Strip never
                // turns a non-empty reply into an empty one.
                if (rest.Trim().Length == 0)
                {
                    break;
                }

                answer = rest;
            }

            return answer.TrimStart();
        }
    }
}
