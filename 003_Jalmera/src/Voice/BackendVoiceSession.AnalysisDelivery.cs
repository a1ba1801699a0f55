using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Jalmera.Voice;

/// <summary>
/// Sesión de voz en tiempo real: análisis técnico en segundo plano y entrega de su respuesta por voz.
/// </summary>
public sealed partial class BackendVoiceSession : Services.IVoiceSession, IDisposable
{
    /// <summary>Si la respuesta del análisis no llegó a oírse, la deja pendiente una vez más; a la segunda, cierra el análisis con una nota.</summary>
    private void AnalysisNotHeard(long responseSeq)
    {
        var a = _rtAnalysis;
        // Only the delivery whose sequence number is still recorded counts; a stale or unrelated
        // response sequence leaves the analysis untouched, and zero means nothing is being
        // delivered.
        if (a == null || a.Delivering <= 0 || a.Delivering != responseSeq) return;
        a.Delivering = 0;
        // One requeue is allowed per analysis: the first unheard delivery resets Delivering so
        // TryDeliverAnalysis can try again, the second ends the analysis for good.
        if (a.Requeued < 1)
        {
            a.Requeued++;
            AnalysisTrace(VoiceTraceEvent.AnalysisRequeued, a, VoiceTraceReason.Cancelled, new VoiceTraceMetrics(ResponseSequence: responseSeq));
            return;
        }
        a.Ended = true;
        // Clearing the field before writing the notes keeps later callbacks from seeing an ended
        // analysis as current.
        _rtAnalysis = null;
        AnalysisTrace(VoiceTraceEvent.AnalysisEnded, a, VoiceTraceReason.Cancelled, new VoiceTraceMetrics(ResponseSequence: responseSeq));
        CloseAnalysisNotes(a, "The technical analysis for «" + a.Request + "» has finished, but its answer was interrupted before the technician heard it: «" + a.Spoken +
            "». If the technician asks for it again, give it. No technical analysis is in progress now: send every new technical request to diagnose_technical, as the technical reasoning rules say.");
    }

    /// <summary>Corta el análisis en curso (pausa o despedida); lo que ya haya dicho, queda dicho, y al final entrega lo pendiente.</summary>
    private void EndAnalysisBy(string reason)
    {
        var flush = false;
        lock (_rtGate)
        {
            if (_rtAnalysis is { } a)
            {
                EndAnalysis(a, reason == "pause" ? VoiceTraceReason.Pause : VoiceTraceReason.Silence);
                // The turn is closed here only when the analysis still owns the current turn and
                // no response is being created, playing or pending; otherwise the next response
                // close picks up what is pending.
                if (!a.Detached && ReferenceEquals(_rtTurn, a.Turn) && !_rtResponseActive && !_rtResponseCreating
                    && _rtPlayback is not { IsCompleted: false })
                {
                    // Nada habla: cerrar el turno aquí y entregar lo pendiente.
                    CompleteTurn(_rtReply.ToString(), true);
                    flush = true;
                }
            }
        }
        // FlushFinished runs outside the lock, after the turn has been completed under it.
        if (flush) FlushFinished();
    }

    /// <summary>Anota un mensaje del usuario llegado mientras corre el análisis.</summary>
    private void AnalysisHeard(string itemId)
    {
        var a = _rtAnalysis;
        // Items already in the initial request or already recorded are skipped, so a message
        // counts at most once per analysis.
        if (a != null && !a.Ended && !a.Initial.Contains(itemId) && !a.Added.Contains(itemId)) a.Added.Add(itemId);
    }

    /// <summary>Clasifica la transcripción de un mensaje oído durante el análisis: eco, frase de parada o aporte.</summary>
    private void AnalysisTranscript(string itemId, UserItem user)
    {
        var a = _rtAnalysis;
        // Only items recorded by AnalysisHeard are classified; anything else arrived before the
        // analysis or after it ended.
        if (a == null || a.Ended || !a.Added.Contains(itemId)) return;
        if (user.Rejected) { a.Added.Remove(itemId); return; }                // Eco del altavoz: no es un pedido.
        // A stop phrase ends the analysis but stays in Added, so it is not removed like an echo or
        // empty item.
        if (IsStopPhrase(user.Transcript ?? ""))
        {
            AnalysisTrace(VoiceTraceEvent.AnalysisUserHeard, a, VoiceTraceReason.Voice, new VoiceTraceMetrics(Words: EchoMatch.Words(user.Transcript ?? "").Length));
            EndAnalysis(a, VoiceTraceReason.StopPhrase);  // El análisis en curso corta aquí.
            return;
        }
        // At most three contributions are forwarded per analysis; from the fourth on, the item is
        // dropped from Added and does not trigger a rerun.
        if (!EchoMatch.HasContent(user.Transcript ?? "") || a.Forwarded >= 3)
        {
            a.Added.Remove(itemId);                               // Vacío o tope por análisis: no cuenta.
            AnalysisTrace(VoiceTraceEvent.AnalysisUserHeard, a, VoiceTraceReason.Filtered, new VoiceTraceMetrics(Words: EchoMatch.Words(user.Transcript ?? "").Length));
            return;
        }
        a.Forwarded++;
        AnalysisTrace(VoiceTraceEvent.AnalysisUserHeard, a, VoiceTraceReason.Voice, new VoiceTraceMetrics(Words: EchoMatch.Words(user.Transcript ?? "").Length));
    }

    /// <summary>
    /// Antes de una respuesta con el análisis en marcha: da a la tool su salida provisional y añade al
    /// historial una nota de sistema con el estado del análisis.
    /// </summary>
    private bool AnalysisBeforeResponse()
    {
        var a = _rtAnalysis;
        // No note is added while the result is being spoken, because Delivering is nonzero then.
        if (a == null || a.Ended || a.Delivering != 0) return false;
        // The tool call gets a provisional output only once; TryDeliverAnalysis skips its own
        // output when this flag is already set.
        if (!a.OutputSent)
        {
            ScreenshotOutput(a.CallId, RunningOutput(a));       // La llamada a la tool recibe ya su salida de «en curso».
            a.OutputSent = true;
        }
        if (!a.Detached)
        {
            // Once detached, the analysis no longer owns its original turn, so delivery later
            // needs its own turn.
            a.Detached = true;
            AnalysisTrace(VoiceTraceEvent.AnalysisDetached, a, VoiceTraceReason.Voice);
        }
        // The id is recorded so CloseAnalysisNotes can find every note this analysis added; 20 hex
        // characters of a GUID keep it unique.
        var id = "joelanalysis" + Guid.NewGuid().ToString("N").Substring(0, 20);
    _rtAnalysisNotes.Add(id);
        Send(new
        {
            type = "conversation.item.create",
            item = new
            {
                id,
                type = "message",
                role = "system",
                content = new[] { new { type = "input_text", text = AnalysisNote(a) } },
            },
        });
        return true;
    }

    /// <summary>
    /// Entrega el resultado del análisis cuando la voz está libre. Si el técnico añadió algo nuevo, el
    /// análisis vuelve a correr (hasta dos veces); si no, la respuesta se audita, se cierran las notas y
    /// se pide al modelo que la diga tal cual.
    /// </summary>
    private bool TryDeliverAnalysis()
    {
        var reanswering = false;
        Analysis? a;
        string altered;
        IReadOnlyList<string> unsupported;
        long deliverySeq;
        lock (_rtGate)
        {
            a = _rtAnalysis;
            if (a == null || a.Ended || a.Delivering != 0 || a.Result is not { } early) return false;
            // A rerun needs an ok result, new words from the technician, fewer than two previous
            // reruns, and AllowExtraRound's approval; an error result is delivered as it is.
            if (Status(early) == "ok" && HasUnseenWords(a) && a.Reanswers < 2 && AllowExtraRound(a))
            {
                a.Reanswers++;
                // Clearing Result makes later calls return false until the new run stores a
                // result.
                a.Result = null;                                  // El análisis vuelve a empezar, con lo nuevo del técnico.
                a.Running = reanswering = true;
            }
        }
        if (reanswering)
        {
            AnalysisTrace(VoiceTraceEvent.AnalysisAddendum, a, VoiceTraceReason.Voice);
            // Running starts outside the lock; the earlier check already set Running, so a
            // concurrent call cannot start a second run.
            RunAnalysisAsync(a);
            return false;
        }
        lock (_rtGate)
        {
            // The lock was released in between, so the analysis may have been replaced, ended or
            // reset; each condition is checked again.
            if (!ReferenceEquals(_rtAnalysis, a) || a.Ended || a.Result is not { } r) return false;
            if (_rtStopped || _paused || _rtResponseActive || _rtResponseCreating || _rtPlayback is { IsCompleted: false }
                || _rtServerSpeechOpen) return false;             // La voz está ocupada: el siguiente cierre lo retoma.
            // Se entrega en el turno del propio análisis o en el turno vacío ya abierto para entregarlo; otro turno en marcha lo retrasa.
            var ownTurn = !a.Detached && ReferenceEquals(_rtTurn, a.Turn);
            // An empty turn opened earlier for this same analysis can be reused, so a retried
            // delivery does not open yet another turn.
            var emptyDeliveryTurn = !ownTurn && _rtTurn is { Items.Count: 0 } && ReferenceEquals(_rtTurn, a.DeliveryTurn);
            // A pending response request, a queued next turn or some other active turn has
            // priority; delivery waits for the next free moment.
            if (_rtCreateWanted || _rtNextTurn != null || (_rtTurn != null && !ownTurn && !emptyDeliveryTurn)) return false;
            var say = "";
            if (Status(r) == "ok")
            {
                // Lo que se dice viene en answer_to_speak.
                try { using var doc = JsonDocument.Parse(r); say = doc.RootElement.GetProperty("answer_to_speak").GetString() ?? ""; }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
            }
            // An empty or missing answer_to_speak, or a non-ok status, falls back to a fixed
            // apology in the session language.
            if (say.Length == 0) say = Language.StartsWith("en", StringComparison.OrdinalIgnoreCase)
                ? "The technical analysis could not finish; I can try again if you want."
                : "El análisis técnico no pudo terminar; si quieres, lo intento de nuevo.";
            var spoken = say;
            // The audit checks the spoken text against evidence from the current reply plus
            // evidence gathered by the analysis.
            var trace = new List<string>(_rtReplyEvidence.Count + a.Evidence.Count);
            foreach (var e in _rtReplyEvidence) trace.Add(e);
            trace.AddRange(a.Evidence);
            unsupported = ReplyAudit.Unsupported(spoken, trace);
            // Unsupported claims are removed from the text before it is spoken, and the notes and
            // the speak-exactly instruction carry the altered version.
            altered = ReplyAudit.WithoutUnsupported(say, unsupported, Language);
            if (!a.OutputSent)                                    // La tool aún no tenía salida: recibe la respuesta dicha.
            {
                ScreenshotOutput(a.CallId, SpokenOutput(r));
                a.OutputSent = true;
            }
            CloseAnalysisNotes(a, "The technical analysis for «" + a.Request + "» has finished; Jalmera says its answer now: «" + altered +
                "». No technical analysis is in progress now: send every new technical request to diagnose_technical, as the technical reasoning rules say.");
            if (!ownTurn && !emptyDeliveryTurn)
            {
                // A new turn starts with the analysis evidence, so later replies in that turn are
                // audited against it.
                _rtTurn = new Turn();
                _rtTurn.Evidence.AddRange(a.Evidence);
            }
            // Remembering the delivery turn lets a retry after AnalysisNotHeard reuse it while it
            // is still empty.
            a.DeliveryTurn = _rtTurn;
            _rtResponseCreating = true;
            _rtPlayback = null;
            _rtPausedPlayback = 0;
            NewResponseState();
            // Each delivery gets a new sequence number; AnalysisNotHeard compares against it to
            // tell this response apart from later ones.
            ++_rtResponseSeq;
            deliverySeq = _rtResponseSeq;
            _rtResponseText[deliverySeq] = new StringBuilder();
            // Si esta respuesta no llega a oírse, AnalysisNotHeard la deja pendiente otra vez.
            a.Delivering = deliverySeq;
            a.Spoken = altered;
            Send(new
            {
                type = "response.create",
                response = new
                {
                    output_modalities = new[] { "audio" },
                    tool_choice = "none",                                 // El resultado no abre trabajo nuevo.
                    instructions = SpeakExactly(Language) + "\n\n" + altered,      // El texto ya verificado, para decirlo tal cual.
                },
            });
        }
        AnalysisTrace(VoiceTraceEvent.AnalysisDelivered, a, VoiceTraceReason.Completed, new VoiceTraceMetrics(ResponseSequence: deliverySeq, ToolStatus: Status(a.Result)));
        if (unsupported.Count > 0) UnsupportedClaims?.Invoke(unsupported);
        VerifiedBeforeSpeaking?.Invoke(unsupported, altered);
        RtTrace(VoiceTraceEvent.ResponseCreate, null, null, VoiceTraceReason.Tool, new VoiceTraceMetrics(ResponseSequence: deliverySeq)); // Entregar el resultado fuera del ciclo normal.
        ProcessingStage = "response";
        LastFirstAudioMilliseconds = null;                  // Se vuelve a medir el tiempo hasta el primer audio.
        _firstAudioClock.Restart();
        Change(VoiceState.Responding);
        return true;
    }

    /// <summary>
    /// Every parse failure, a missing status or a non-string status becomes "error", so callers
    /// only have to compare against "ok".
    /// </summary>
    private static string Status(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String
                ? st.GetString() ?? "error" : "error";
        }
        catch (JsonException)
        {
            // Un resultado ilegible cuenta como error.
            return "error";
        }
    }

    /// <summary>Cancela el análisis en curso cuando lo pide el flujo de voz, y se lo contesta al propio modelo.</summary>
    private void StopAnalysisFromVoice(string callId, ScreenshotOrigin origin)
    {
        lock (_rtGate)
        {
            // Un pedido de una respuesta o conexión ya pasada no para nada.
            if (!ScreenshotIsCurrent(origin, CancellationToken.None))
            {
                TraceStale(VoiceTraceReason.Tool, origin.Response, null);
                if (ReferenceEquals(origin.Outgoing, _rtOut)) ScreenshotOutput(callId, "{\"status\":\"cancelled\"}");
                return;
            }
            var was = _rtAnalysis != null && !_rtAnalysis.Ended;
            if (_rtAnalysis is { Ended: false } a) EndAnalysis(a, VoiceTraceReason.VoiceRequest);
            ScreenshotOutput(callId, was
                ? "{\"status\":\"stopped\",\"instruction\":\"Say in a few words that you stopped it.\"}"
                : "{\"status\":\"none\",\"instruction\":\"No analysis was running; do not mention it.\"}");
            _rtToolContinuation = origin.Turn;                        // La respuesta sigue el contexto del turno que la pidió.
            // The follow-up response is only marked as wanted here; CreateResponseIfReady, called
            // outside the lock, decides when to create it.
            _rtCreateWanted = true;
        }
        CreateResponseIfReady();
    }

    /// <summary>Registrar un hueco de la biblioteca con lo que sí se encontró. Lo pone la sesión.</summary>
    public Func<string, JsonObject, CancellationToken, Task>? ReportLibraryGap { get; set; }

    /// <summary>
    /// Anota si el análisis abrió algo de la biblioteca y, de cada búsqueda, la consulta, su estado,
    /// cuántos resultados dio y los tres primeros documentos.
    /// </summary>
    private static void NoteLibraryUse(Analysis a, string tool, string arguments, string result)
    {
        if ((tool == "open_technical_panel" || tool == "view_technical_panel"
             || tool == "view_technical_panel_crop" || tool == "read_library_page")
            && Status(result) == "ok") { a.OpenedDocument = true; return; }
        if (tool != "search_library") return;
        var query = "";
        try
        {
            using var doc = JsonDocument.Parse(arguments);
            query = doc.RootElement.TryGetProperty("query", out var q) && q.ValueKind == JsonValueKind.String
                ? q.GetString()?.Trim() ?? "" : "";
        }
        catch (JsonException) { }
        var count = 0;
        var top = Array.Empty<string>();
        try
        {
            using var doc = JsonDocument.Parse(result);
            if (doc.RootElement.TryGetProperty("results", out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                count = rows.GetArrayLength();
                top = rows.EnumerateArray().Take(3)
                    .Select(x => x.TryGetProperty("document", out var d) ? d.GetString() ?? "" : "").ToArray();
            }
        }
        catch (JsonException) { }
        // Empty queries, including unparsable arguments, and queries longer than 300 characters
        // are not recorded.
        if (query.Length > 0 && query.Length <= 300)
            a.Searches.Add((query, Status(result), count, top));
    }

    /// <summary>
    /// Si el análisis buscó en la biblioteca pero no abrió ningún documento, informa cada consulta
    /// (la última de cada una) como hueco de la biblioteca.
    /// </summary>
    private void ReportUnresolvedSearches(Analysis a)
    {
        if (a.OpenedDocument || a.Searches.Count == 0) return;
        var report = ReportLibraryGap;
        if (report == null) return;
        // Queries are grouped ignoring case and only the last search of each is reported, so
        // repeated searches produce one report.
        foreach (var s in a.Searches.GroupBy(s => s.Query, StringComparer.OrdinalIgnoreCase)
                     .Select(g => g.Last()))
        {
            var evidence = new JsonObject
            {
                ["status"] = s.Outcome,
                ["results"] = s.Count,
                ["opened"] = false,
                ["analysis_id"] = a.Id.ToString(),
                ["top"] = new JsonArray(s.Hits.Select(t => (JsonNode)t).ToArray()),
                ["source"] = "jalmera-engine",
            };
            // Reports run in the background without a cancellation token, and their exceptions are
            // swallowed so a failed report never affects the voice session.
            _ = Task.Run(async () =>
            {
                try { await report(s.Query, evidence, CancellationToken.None); }
                catch (Exception) { }
            });
        }
        // The word count in this trace is the number of recorded searches, duplicates included,
        // not the number of reports sent.
        AnalysisTrace(VoiceTraceEvent.AnalysisLibraryGap, a, VoiceTraceReason.Tool, new VoiceTraceMetrics(Words: a.Searches.Count, Tool: "library_gap", ToolStatus: "reported"));
    }
}
