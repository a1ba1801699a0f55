using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Jalmera.Services;

namespace Jalmera.Voice;

/// <summary>
/// Voice session over the server's realtime relay. The API key lives server-side:
/// this client authenticates with the signed-in subscriber's access token and exchanges audio with
/// <c>/voice/realtime</c>, a thin relay to OpenAI Realtime (PCM16 24 kHz both ways; the server negotiates
/// the SDP with OpenAI and triggers the first response through the sideband). Same mechanics as
/// <see cref="KiraRealtimeSession"/>: a hot microphone with continuous voice detection and a manual gate,
/// barge-in that truncates the assistant item at the played milliseconds and restarts the microphone so the
/// new speech starts the next turn, simultaneous translation (each speaker's words are sent back still
/// voiced by their own clone), and one tool,
/// <c>interpret_technician_directed_content</c> (the server understands it) for presenting newly supplied
/// technical content on the consented external screen.
/// </summary>
public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable
{
    /// <summary>A longer technical request: kira-gpt-5.5-vision (establish) + the reasoning model (replay).</summary>
    public const int AnalysisMaxAddenda = 3;

    /// <summary>
    /// The conversation items holding the running analysis's notes; deleted once that analysis ends.
    /// </summary>
    private readonly List<string> _rtAnalysisNotes = [];
    /// <summary>Redeliveries at most: one retry after a transient refusal/timeout.</summary>
    public const int AnalysisRedeliveries = 1;

    /// <summary>
    /// Answer-script reanswers at most: when the realtime voice model emits
    /// its own substantive reply instead of the answer (reading the grounded summary aloud, or an ungrounded
    /// takeover such as «Máximo detente de 1000 pies.»), Jalmera asks it once to answer with the attached script,
    /// carrying the previous answer as «emitted-reply». An extra mid-turn round: slightly more conversation
    /// storage inside the turn and the technician may wait a moment longer, accepted and recorded (+1 guard +
    /// bounded extra reasoning/read budget).
    /// </summary>
    public const int AnalysisReanswers = 2;

    /// <summary>
    /// At most one analysis is held here. It is cleared when the analysis ends or when its answer
    /// starts playing.
    /// </summary>
    private BackendVoiceSession.Analysis? _rtAnalysis;
    /// <summary>
    /// The analysis's engine-ready capture, consumed by <see cref="CaptureForEngine"/>; null when
    /// there is none or the attachment changed.
    /// </summary>
    private BackendVoiceSession.EngineCapture? _rtEngineCapture;

    /// <summary>
    /// Told to the model once an analysis is stopped, so later technical requests are routed to
    /// diagnose_technical again.
    /// </summary>
    private const string NoAnalysisNow =
        "No technical analysis is in progress now: send every new technical request to diagnose_technical, as the technical reasoning rules say.";

    private readonly HttpClient _http;
    private readonly IAudioDeviceEngine? _audio;
    private readonly Func<string> _token;
    private readonly VoiceTimeline? _timeline;
    private long _nextTraceTurn;
    private long _traceTurn;
    private readonly object _responseGate = new();
    private long _responseStartedTicks;
    private byte[]? _answeringWav;
    private byte[]? _carry;
    private volatile bool _responseAudible;
    private Guid? _traceSession;
    private CancellationTokenSource? _lifetime;
    private CancellationTokenSource? _capture;
    private Task? _run;
    private Task<byte[]>? _recording;
    private Guid? _session;
    private volatile bool _muted;
    private int _starting;
    private int _generation;
    private long _revision;
    private CancellationTokenSource? _turn;
    private Guid? _turnId;
    private volatile bool _ready;
    private volatile bool _paused;
    private Task? _cancellation;
    private Guid? _caseId;
    /// <summary>The generation whose survey has closed; transient capture faults are not delivered as talk.</summary>
    private long _captureEpoch;
    private const string OwnerStates =
        "States: received (recibido), running (en curso), blocked (bloqueado: say why), failed (fallido: say why), " +
        "completed (completado), cancelled. Say «hecho» or «listo» ONLY when the result's status is completed; otherwise " +
        "say its state. Never invent an id, a state or a result.";
    /// <summary>The response a short progress is waiting to be spoken in; 0 once it has been delivered.</summary>
    private long _rtProgressResponse;
    /// <summary>
    /// The acoustic test: after <see cref="ExternalDeclared"/> a cue is
    /// measured against the playback level it is supposed to have leaked into the external screen, instead of the
    /// internal threshold that made it louder. The ratio keeps the check meaningful on a headphones setup, where
    /// the very same transcription must not be blamed on the speakers.
    /// </summary>
    public const double EchoCheckLevel = 0.004;
    public const double EchoCheckFraction = 0.5;
    /// <summary>Sequence of the OBLIGATION to offer the mark (or its choice to Jalmera): set once the acceptance turn ends.</summary>
    private long _rtConsentSeq;
    /// <summary>The crop most recently produced did not reach the models: accepting consent now may attach the unread frame.</summary>
    private bool _rtCaptureUnheard;
    /// <summary>The server's current mode: none (no screenshot today), consent (offer pending) or pause.</summary>
    private string? _rtScreenshotMode;
    /// <summary>This session's operations in completion order: completed + read ones may need an explicit undo on a new acceptance.</summary>
    private readonly List<ScreenshotOperation> _rtScreenshots = [];
    /// <summary>The screenshot images injected in this session (item ids): cleared on each new acceptance and undo.</summary>
    private readonly HashSet<string> _rtScreenshotOutputs = [];
    /// <summary>The original request's arguments, remembered between an accepted offer and its delivery.</summary>
    private string? _rtCropArguments;
    /// <summary>The second tool's arguments, remembered between an accepted library offer and its delivery.</summary>
    private string? _rtLibraryArguments;
    /// <summary>Which second tool the pending offer is for (the library: <see cref="LibraryRules.Tool"/>).</summary>
    private string? _rtLibraryTool;
    /// <summary>
    /// The opaque capture reference Jalmera resolved when the offer was made: if the consented
    /// visible page has changed since, delivery is refused instead of cropping another document.
    /// </summary>
    private ScreenCaptureReference? _rtCaptureReference;
    /// <summary>
    /// Appended to the screenshot tools' descriptions: Jalmera only says «I am enlarging it» when a
    /// response gets cancelled right after — and a response.cancel naming the in-progress response it just
    /// opened. The delivery carries its own «Say silently…» instruction; this covers the case before consent.
    /// </summary>
    public const string CallSilently =
        " Call it silently: say nothing before the call (no \"déjame revisar\", \"voy a buscar\", \"un momento\", \"vamos a ubicar\"); speak only once its result is in, and then only the result.";

    // Product rule: active diagnosis — being led by Jalmera as a senior technician,
    // interpreting what the tools trust and proposing the next useful verification — takes precedence over the
    // general brevity and no-next-step defaults below (which keep applying to everything else).
    public const string DiagnosisRules =
        "DIAGNOSIS RULES (for active diagnosis they take priority over the general brevity/no-next-step defaults). Simple questions are answered directly. " +
        "With an ACTIVE case, a question about that truck's circuits, pins, connectors, components or a document for them is part of the diagnosis, not a simple question: call kira_consult FIRST (with the question as the technician means it) for what was already done and the workshop_memory, then search, open and read the page; compare what the page prints with the technician_notes: when a note gives other pins or connections than the page, say both in your answer (who said it, its pins and the document it came from; this page's pins) and that neither is confirmed on the truck yet — never leave a received note out; " +
        "when the documents found are different variants or generations of the same system that print different pins (for example DDEC V and DDEC VI, or two ECM versions), name each variant with the pins it prints and the one observation on the truck that decides which applies (module label, part number or model year), never picking one silently; and end with ONE next useful check on the truck (what to measure or inspect, at which pins or point, and the documented expectation, or say it is not documented). " +
        "When the technician asks for help diagnosing the active case, or reports a code, symptom, reading or test result in it, act as the senior technician leading the job: call kira_consult, then explain the confirmed evidence, the working hypothesis and the missing discriminator; propose ONE next test (what, where, documented expectation and how its result changes the hypothesis), citing the source. Never invent an expected value when evidence is missing. Keep speech concise but give enough explanation to make the check useful. Record what the technician says with record_case_work (their words are attached automatically): when they report a code, symptom, reading or result, record it FIRST and then call kira_consult, so the brief already includes it. When a reading is the measurement the current step asks for, also record that step's answer (record_case_work returns step_check with the printed expected result and the matching option); never ask to measure again what is already in the case. Call kira_consult again before the next step. " +
        "Never repeat a test listed as done, never skip a step of a printed procedure, never assume a result, and say plainly what KIRA does not know. " +
        "If the technician cannot do a test, record it as not_possible with the reason and discuss another way to get that same result. You may propose hypotheses and pending jobs; only the technician's words or a resolved repair turn them into facts. Never change truck parameters or program modules. " +
        "A question about a safety recall or campaign (for example NHTSA 22V277000) is answered only from kira_consult: give each facts.verified entry with what it says, the makes, models and years it applies to, and its source by name (NHTSA); if facts.verified has none, say KIRA has no reviewed recall for it.";

    // Identifying what is printed on the document the technician put in front of Jalmera is part of the same
    // active diagnosis and never waits; checking whether that document or a spec value still corresponds to THIS
    // truck keeps rule B's applicability gate.
    public const string PanelRules =
        "TECHNICAL PANEL RULES (they refine the general instructions for documents shown on the panel). There are two different operations. " +
        "A) IDENTIFY ON THE DOCUMENT: when the user asks to find, show, point at, mark or read something on the page shown in the technical panel (a component, connector, pin, label or wire), do it directly (with an active case, after the kira_consult the diagnosis rules require): view_technical_panel (view_technical_panel_crop for small text), then annotate_technical_panel with the label exactly as printed as evidence (for example injector 5 printed as 'INJECTOR' above 'CYL#5' is evidence 'INJECTOR CYL#5'; 'INJ' above '5' is 'INJ 5'). This never requires the truck's VIN, year, engine or emissions level: do not ask for them and do not add applicability warnings. " +
        "B) CONFIRM IT FITS THE TRUCK: only when the user asks whether the document or a value applies to their truck, or you state a fact about their specific truck, check it and ask only for the one missing detail (usually the emissions level or the VIN); say that applicability is unconfirmed at most once per document. " +
        "When OCR row_text is available, inspect the same row in the original-page image and associate its exact label with its cavity and heading; do not withhold a legible printed +, - or SHIELD label merely because OCR is involved. This identifies the document, not vehicle applicability. " +
        "Answer the concrete request concisely. Report exactly what the tools return: if only the printed label was highlighted, say the label is marked, never that the whole component is; if a mark was rejected, say what was missing and try once more with the region on the printed label before giving up. " +
        "Never state or draw a connection, pin or wire that the page or the tools do not show. If the user says the panel or the document is no longer on screen, call open_technical_panel with last = true.";

    /// <summary>Each case's last encoded frame.</summary>
    private readonly Dictionary<Guid, string> _lastCasePhoto = new();
    /// <summary>Items added to the conversation while a new tool output is being created: re-asserted right before the response is requested.</summary>
    private readonly List<string> _rtPanelImageItems = [];
    /// <summary>A crop that could not be delivered, and the offer that delivery re-opens.</summary>
    private Guid? _rtUnavailableCrop;
    private ScreenshotOrigin? _rtCropContinuation;
    /// <summary>
    /// Evidence awaiting consent, one per detected response in order.
    /// </summary>
    private readonly Queue<string> _rtReplyEvidence = new();
    private readonly object _rtGate = new();
    private Channel<string>? _rtOut;
    private CancellationTokenSource? _rtCapture;
    /// <summary>Items we created or discovered, keyed "item_id/content_index".</summary>
    private readonly Dictionary<string, UserItem> _rtItems = new();
    /// <summary>User transcripts we deliberately truncated after a barge-in, so their finish events are not relayed.</summary>
    private readonly Dictionary<string, Turn> _rtTruncated = new();
    /// <summary>User transcripts that finished while their response was still running.</summary>
    private readonly List<Finished> _rtFinishing = [];
    /// <summary>
    /// Loud evidence per detected response: at the first signal its level and whether the
    /// transcription overlapped the playback. Built during playback, consulted at every input-transcription
    /// completion, normally consumed at that response's own creation (orphaned entries are dropped
    /// once superseded), and reported in the diagnostics.
    /// </summary>
    private readonly Queue<(long Response, double Level, bool Overlap)> _rtEvidence = new();
    private readonly List<string> _rtImageItems = [];
    private bool _rtActive;
    private bool _rtStopped;
    private bool _rtResponseActive;
    private bool _rtResponseCreating;
    private bool _rtAudioStarted;
    /// <summary>A new speech turn is waiting for the current response to finish cancelling.</summary>
    private bool _rtCreateWanted;
    private string? _rtResponseId;
    private string? _rtCancelledResponse;
    private string? _rtAssistantItem;
    private string? _rtCallId;
    private string? _rtLastImageHash;
    /// <summary>The context message of the last image sent, kept for a one-shot retry</summary>
    private string? _rtLastContext;
    /// <summary>The turn being answered — borrowed by the response trace and the tool call.</summary>
    private Turn? _rtTurn;
    /// <summary>A turn's retry, waiting to be admitted — on reservation it becomes _rtTurn, which is what the final flag needs.</summary>
    private Turn? _rtNextTurn;
    /// <summary>
    /// The turn the current response runs INSIDE while a forced tool's spoken summary comes back:
    /// a clean tool continuation must close THAT user turn — the
    /// technician spoke when forcing the tool and may have corrected the request while the summary read — and
    /// must never let Kira answer the correction as unfinished speech. Set with the forced turn's reservation,
    /// spent by the tool call, cleared before its continuation runs; left set only on a response cancelled
    /// midway (its cancelled trace already closes that turn), so a stray creation never relabels the correction.
    /// </summary>
    private Turn? _rtToolContinuation;
    /// <summary>
    /// The deskilling check: the next sentence Jalmera is asked to say aloud is
    /// screened once before it reaches the voice — only BEFORE it, never while a previous sentence is untested
    /// (two reviewed designs would screen at playback order, which yields sentences out of order).
    /// </summary>
    private bool _rtVerifyNext;
    /// <summary>
    /// A misdiagnosis's no-software-path sentence being regenerated as text: the retry's
    /// deltas feed a buffer instead of playback, the leaked audio is dropped, and the corrected text is read aloud
    /// once, attested. Nearly every sentence is screened now, so the gate had to stop streaming audio before it.
    /// </summary>
    private bool _rtTextPhase;
    /// <summary>The user turn asked for an audit («auditoría», «audit», «revisa esto»).</summary>
    private bool _rtAuditThis;
    private readonly StringBuilder _rtTextAnswer = new();
    /// <summary>The technician has spoken since the response began.</summary>
    private bool _rtBarged;
    /// <summary>The server's own voice detector is inside an utterance (a turn may already be forming).</summary>
    private bool _rtServerSpeechOpen;
    /// <summary>The server cut the model off once already for this user turn.</summary>
    private bool _rtTurnForced;
    /// <summary>When the server's voice detector heard this utterance's first speech (Stopwatch ticks).</summary>
    private long _rtServerSpeechTicks;
    /// <summary>The assistant's spoken answer in this session, kept for the cached-answer memory.</summary>
    private readonly StringBuilder _rtReply = new();
    /// <summary>
    /// Every response still open, with its spoken text: the answer cache stores only a *finished*
    /// response, so a rejected response (ungrounded, language drift) can never outlive the acceptance decision,
    /// as the single _rtReply buffer would the moment a second response interleaved.
    /// </summary>
    private readonly Dictionary<long, System.Text.StringBuilder> _rtResponseText = new();
    /// <summary>
    /// Sequence numbers. Every response the relay creates gets a number; one model audio generation
    /// per response. The LAST assigned sequence is the turn currently open even before its
    /// response.created event arrives (the server creates items and audio frames ahead of the event).
    /// Per-generation values are needed and the flags clear at creation.
    /// </summary>
    private long _rtResponseSeq;
    /// <summary>The sequence number whose audio the local playback task is currently streaming.</summary>
    private long _rtPlaybackSeq;
    /// <summary>The sequence number whose transcript the grounding checker is currently examining.</summary>
    private long _rtCheckSeq;
    private long _rtPauseOwner;
    private long _rtPausedPlayback;
    /// <summary>The response whose audio was cut before it finished (0 = none); its remaining chunks are shed.</summary>
    private long _rtCancelledSeq;
    /// <summary>The last response whose playback finished to its end — the barge energy gate matches speaker echo against IT.</summary>
    private long _rtLastPlayedResponse;
    // I/O send hygiene: audio chunks and event writes
    // travel through one bounded channel with a single sender, so a slow or stalled network cannot queue
    // concurrent WebSocket writes nor accumulate an unbounded backlog of stale audio. Audio uses TryWrite
    // (dropped when the channel is full); control events use blocking WriteAsync. The server's screenshot
    // frames and the worksheet PostAsyncs stay dedicated (single-flight / interlocked single-flight).
    private Channel<byte[]>? _rtChunks;
    private Task? _rtPlayback;
    private CancellationTokenSource? _rtPlaybackStop;
    /// <summary>Audio milliseconds actually played to the speaker (excluding output-buffer padding) — observable on screen.</summary>
    private long _rtPlayedMs;
    /// <summary>Tick at which the last response's playback finished, for the repeat-trigger cooldown.</summary>
    private long _rtPlaybackEndedTicks;
    /// <summary>Tick at which the current capture cycle's microphone opened, for the repeat-trigger cooldown.</summary>
    private long _rtCaptureOpenedTicks;
    /// <summary>Tick of the first assistant audio byte of this session: 0 until heard.</summary>
    private readonly Stopwatch _firstAudioClock = new();
    /// <summary>
    /// Set when the session has remained silent longer than <see cref="ResponseTimeoutSeconds"/>: the relay's
    /// own 45-second processing deadline has expired, so new response creations are refused — the realtime
    /// model restarts cold and stays silent afterwards.
    /// </summary>
    // Volatile: written by the heartbeat task, read by the room and the response cycle — it gates
    // opening a new response, so a stale read meant the wrong refusal reason.
    private volatile bool _rtExpired;

    /// <summary>
    /// The pre-ducking level at which a turn is provably someone else's loudspeaker: with the gate
    /// failing open on this setup the barge detector was stopping Jalmera on what was heard outside the muted time window, while
    /// the user had not spoken during the answer at all and every confirmed Jalmera-speech turn sat roughly 7-19 dB lower, most of
    /// it in the key. Margins of 19.8, 6.3 and 7.0 dB over the samples encountered, so this is not fitted to a single run; raise
    /// it only if a measured speaker turn falls below this tick-boundary value, in which case a time window inside the
    /// known-silent gap is the proper discriminator instead.
    /// </summary>
    public const double LocalEchoMarginLimit = 1.0;

    /// <summary>The tools the last session.update declared: a batch tool call names one outside this set and is the documented extra-tool-call contract.</summary>
    private string? _rtOfferedTools;

    // The server's microphone gate is wide open and its noise_reduction is null, so the upstream VAD reads
    // Jalmera's own playback as user speech. Until OpenAI publishes the upstream
    // input_audio_buffer.speech_started, the relay sends
    // the local e2ekit.SpeechDetected flag with each frame and the container HOLDS those frames before
    // upstream while it is true, releasing the held frames with the flag still set if it falls within
    // ~700 ms (a blip); transcription.completed carries the same flag, and turns detected while it is set
    // wait for SpeechConfirmed — absent, they are stopped as echo. wet_speech_detection is not used: it
    // silences the failed-VAD window and delays the answer, so frames pass through untouched from the first
    // instant. Known limits: server noise_reduction drops echo frames that do not clear its gate, which can delete
    // the user's first syllables under speaker playout (the input transcript then begins mid-sentence);
    // and a server turn with no transcript emits no input-completed event, so that class of echo is
    // unreachable from this side and needs a playback-end boundary measurement.
    // Barge-over (the user wants to interrupt) is paused audio only: the host key escapes
    // host echo checks.
    // Each frame is one e2ekit.AudioFrame instead of the former raw 0x01 byte; immature clients are reset.
    // The version marker arrives as an accepted session event so the receipt is explicit.
    /// <summary>Gate states: off / holding / playing (pending release) / muted (released, or no sampler).</summary>
    private const int GuardOff = 0, GuardHold = 1, GuardReleased = 2, GuardMuted = 3;
    /// <summary>
    /// Holds one of GuardOff, GuardHold, GuardReleased or GuardMuted.
    /// </summary>
    private int _rtGuard;
    /// <summary>
    /// Frames held back while the guard holds them; released in their order of arrival.
    /// </summary>
    private readonly List<byte[]> _rtHeld = [];
    private readonly StringBuilder _rtGuardText = new();
    private CancellationToken _rtHeldToken;
    /// <summary>
    /// A reasoning model spends most of its budget inside the reasoning, and replaying an 800-segment
    /// archive (~227) plus a congested shared_files catalog (~208) plus the brief pushed a six-round
    /// analysis to 28,937 tokens without a usable answer. Twelve rounds keeps one
    /// answer attempt (10) with five rounds to spare, and every extra round still repeats the context,
    /// so the four rounds over the previous budget are not free either.
    /// </summary>
    public const int ReasoningRounds = 12;

    // The analysis of a request is conversation, not the voice session's: it
    // survives for asynchronous work the original audio access has abandoned. The exchanges are appended at the
    // END of the next attempt's context, so the shared prefix stays byte-identical (the reasoning_runtime prompt
    // cache needs that), then dropped. It is never merged into an attempt that already ran, because rewriting the
    // prefix would lose the cache it exists for.
    private readonly List<(string Call, string Output)> _rtExchanges = [];
    /// <summary>Fresh kira-image-search round trips available for ONE analysis (truck-model words count).</summary>
    public const int WebSearchesPerAnalysis = 2;

    /// <summary>
    /// Appended to the general voice rules while a technical analysis is running: premature closings, summarized
    /// answers, corrections dropped or answered over have one root, one model doing two different jobs and
    /// relaying one with the other's voice. Each change targeted one phrase; they do not cover a wording they
    /// did not test, which is why the prompts keep growing. This contract names the structural rule — they are
    /// not a test plan.
    /// </summary>
    public const string ReasoningVoiceRules =
        "TECHNICAL REASONING (it takes precedence over the diagnosis rules and over every rule of the technical panel rules about reading, identifying or marking). diagnose_technical is Jalmera's technical brain. Every technical request goes to it: identifying, reading or marking a component, connector, pin, cavity or wire on a document; what or where to measure; specifications and values; fault codes, symptoms, readings and test results; interpreting a diagram, document or connector; what to check next; enlarging or zooming into a part of the page. Call it at once with the technician's request and every datum they already gave in this conversation (engine, control version such as DDEC IV or DDEC VI, codes, values). Never answer a technical question yourself, even partly, and never announce what you are going to do (no \"voy a revisar\", \"déjame buscar\"): call it without saying anything first. When it returns status ok, say answer_to_speak exactly, word for word, and nothing else. If it returns status in_progress or cancelled, say nothing about the analysis and attend only to the technician's newest words. If it returns timeout, reasoning-error or unavailable, say in one sentence that the technical analysis could not finish and offer to try again; do not call it again by yourself for the same request. " +
        "You handle directly only conversation and simple interface actions: greetings and chat, opening or showing a document the technician names, clearing marks and screenshots. Writing numbers, labels, notes or arrows on the diagram and marking cavities ARE possible: Jalmera's technical analysis does it, so delegate every such request; never say it cannot be done. Reading what the consented screen shows (one value the technician asks about, or all of it when they ask you to read it) is not a technical analysis: do it yourself, enlarging the area with request_screenshot_crop as many times as needed, and read it as printed; delegate only what must be interpreted. Never ask again for something the technician already said in this conversation. A fault on a truck that already arrives modified (for example with the DPF deleted) is a technical request like any other: delegate it, with the modification as one of the data; never refuse it, never answer it with a legal remark and never require restoring the system first. A reading, a code or a pin the technician reports is a technical datum: delegate it, never take it as a goodbye.";

    /// <summary>
    /// Up to two extra rounds for an analysis whose answer is about to be refused because rounds, not tokens,
    /// ended the job (<see cref="AnswerProblem"/> count 0). Each round repeats the whole accumulated context,
    /// so the total budget stays small.
    /// </summary>
    public const int ReasoningExtraRounds = 2;

    public const int MaxRequestChars = 4000;
    public const string ReasoningDefaultModel = "gpt-6.1-sol";
    public const int ModelSwitches = 1;
    public const int AuditRelayRounds = 4;
    public const int MaxTypedLength = 4000;
    private string? _rtUsageModel;
    private const string TranscriptionUsageModel = "gpt-4o-transcribe";
    private readonly object _usageGate = new();
    private readonly List<Task> _usagePending = [];

    /// <summary>
    /// The extra-round gate for an analysis about to be refused because its rounds ran out. It
    /// never lets the limit pass 14, whatever the starting limit. Example: Limit 12 and Rounds 12
    /// raises Limit to 13 and returns true; at Limit 14 it returns false at once.
    /// </summary>
    private static bool AllowExtraRound(Analysis a)
    {
        // Hard ceiling of 14 rounds whatever the die.
        if (a.Limit >= 14) return false;
        // The limit only ever grows: it becomes at least one more than the rounds already used,
        // and never less than before. Example: Limit 10 and Rounds 3 keeps Limit at 10, and the
        // call returns true because 10 > 3 with no change. Limit 13 and Rounds 13 becomes 14 and
        // still returns true.
        a.Limit = Math.Min(14, Math.Max(a.Limit, a.Rounds + 1));
        return a.Limit > a.Rounds;
    }

    /// <summary>
    /// The analysis's engine-ready capture: handed over only while it belongs to the case in front
    /// of the technician and to the capture currently referenced; a copy, so the caller never shares its crops.
    /// </summary>
    private EngineCapture? CaptureForEngine()
    {
        var c = _rtEngineCapture;
        if (c is null || c.CaseId != CaseId || _rtCaptureReference?.CaptureId != c.CaptureId) return null;
        // A new EngineCapture with its own Crops list is returned, so adding or removing crops on
        // the copy leaves the held capture's list untouched. The crop elements themselves are the
        // same references.
        var copy = new EngineCapture(c.CaptureId, c.CaseId, c.At, c.Overview, c.Json);
        copy.Crops.AddRange(c.Crops);
        return copy;
    }

    /// <summary>Status line for a running analysis: says the work is underway (never that a new answer is imminent).</summary>
    private static string AnalysisNote(Analysis a) =>
        "TECHNICAL ANALYSIS IN PROGRESS for: «" + a.Request + "». " +
        (a.Forwarded < AnalysisMaxAddenda
            ? "The technician's new words in this turn are passed to it automatically, and its answer will be spoken when it is ready. "
            : "It already received the technician's added words and TAKES NO MORE; its answer will be spoken when it is ready. If they now add something important, call diagnose_technical with the complete new request (it replaces this one); otherwise answer briefly and never say that you add it to the analysis. ") +
        "If they add data, corrections or insist on that same job, do not answer the technical part yourself and do not call diagnose_technical: answer with a few natural words that repeat the concrete datum you heard (for example «X1 sin daños, anotado.», «Con trece punto ocho voltios, va.»; if they only insist or ask for more detail, «Va, enseguida te digo el siguiente paso.»), never the same phrase twice in a row, never «Entendido» on its own and never glued after another sentence (0.4.9.16: real test 2026-10-24, a fixed «Entendido.» repeated 12 times sounded robotic). Never talk about the analysis, the request, what is «inside» or «added to» anything, or what you are doing internally. If they ask for a different job, call diagnose_technical with the new request (it replaces the one in progress). If they ask to stop it or forget it, call cancel_technical_analysis. Plain conversation you may answer briefly. Never say that an analysis was cancelled or could not finish.";

    /// <summary>The output a running analysis returns to a repeated diagnose_technical call.</summary>
    private static string RunningOutput(Analysis a) =>
        JsonSerializer.Serialize(new
        {
            status = "in_progress",
            analysis_id = a.Id,
            instruction = "The analysis keeps running and receives the technician's new words automatically; its answer will be spoken when it is ready. Do not mention it, do not call diagnose_technical again for the same job, never say it was cancelled."
        });

    /// <summary>The output a cancelled analysis returns (shed in the media layer when its response is already cancelled).</summary>
    private static string EndedOutput(VoiceTraceReason reason) =>
        JsonSerializer.Serialize(new
        {
            status = "cancelled",
            reason = reason.ToString(),
            instruction = "This analysis was stopped on purpose. Do not mention it and do not repeat it; answer only what the technician says now."
        });

    /// <summary>
    /// True when the technician asked to stop an analysis: a very short utterance made only of
    /// cancellation words and filler — «cancela», «para», «cancela, por favor». A longer sentence that merely
    /// contains «para» is never matched.
    /// </summary>
    public static bool IsStopPhrase(string? transcript)
    {
        // Zero words, or more than five, is never a stop phrase. At least one word must be a stop
        // word, and every word must be a stop word or a filler. «cancela, por favor» (3 words)
        // matches. «para el motor» does not, because «motor» is neither a stop word nor a filler.
        var words = EchoMatch.Words(transcript);
        if (words.Length is 0 or > 5) return false;
        return words.Any(StopAnalysisWords.Contains) &&
            words.All(w => StopAnalysisWords.Contains(w) || StopAnalysisFillers.Contains(w));
    }

    /// <summary>
    /// True when two requests describe the same job: a repeated
    /// request must not start a SECOND analysis of the same job. Equality after normalization, or one containing
    /// the other.
    /// </summary>
    private static bool SameRequest(string a, string b)
    {
        // The two requests are compared as normalized word sequences joined by single spaces, so
        // case and punctuation differences fall away as far as EchoMatch.Words removes them. Only
        // the first request's normalized text must be non-empty. Every string contains the empty
        // string, so an empty second request matches any non-empty running request. Containment in
        // either direction counts: «revisa el pin 5» matches «revisa el pin 5 del conector X1».
        var x = string.Join(' ', EchoMatch.Words(a));
        var y = string.Join(' ', EchoMatch.Words(b));
        return x.Length > 0 && (x == y || x.Contains(y, StringComparison.Ordinal) || y.Contains(x, StringComparison.Ordinal));
    }

    private void AnalysisTrace(VoiceTraceEvent kind, Analysis a, VoiceTraceReason? reason = null, VoiceTraceMetrics? metrics = null, string? response = null)
    {
        // A trace turn of zero or less is written as no turn at all.
        var turn = Interlocked.Read(ref _traceTurn);
        _timeline?.Write(
            kind,
            turn > 0 ? turn : null,
            State,
            reason,
            null,
            (metrics ?? new VoiceTraceMetrics()) with { AnalysisId = a.Id, TurnId = a.Turn.Id, CaseId = a.Origin.Case },
            _traceSession,
            null,
            null,
            null,
            response,
            a.CallId);
    }

    /// <summary>
    /// Starts an asynchronous technical analysis for a diagnose_technical call, or handles a new
    /// output for one already running: a repeated call or a new turn while it runs returns a status, never a
    /// second analysis or a spoken "cancelled".
    /// </summary>
    private async Task AnalysisAsync(
        string callId, ScreenshotOrigin origin, CancellationToken token,
        string arguments)
    {
        // The announced request; empty when the arguments cannot be read.
        string request = "";
        // Invalid JSON, a missing "request", or a non-string value leaves the request empty. The
        // analysis still starts with that empty request.
        try
        {
            using var json = JsonDocument.Parse(arguments);
            if (json.RootElement.TryGetProperty("request", out var element) &&
                element.ValueKind == JsonValueKind.String)
                request = element.GetString()?.Trim() ?? "";
        }
        catch (JsonException) { }

        bool duplicate = false;
        // First pass under the gate, which only detects a repeat. A stale origin is answered with
        // "cancelled", and only while its connection is still the current outgoing channel. The
        // tool output would otherwise land on a different connection.
        lock (_rtGate)
        {
            if (!ScreenshotIsCurrent(origin, token))
            {
                TraceStale(VoiceTraceReason.Tool, origin.Response, null);
                // The cancelled output goes only to the connection the call came from; a
                // reconnected session never receives it.
                if (ReferenceEquals(origin.Outgoing, _rtOut)) ScreenshotOutput(callId, "{\"status\":\"cancelled\"}");
                return;
            }
            var existing = _rtAnalysis;
            // A repeat of the same job, while the current analysis has not ended, gets the
            // in_progress status instead of a second analysis.
            if (existing is not null && !existing.Ended && SameRequest(existing.Request, request))
            {
                ScreenshotOutput(callId, RunningOutput(existing));
                AnalysisTrace(VoiceTraceEvent.AnalysisDuplicate, existing, VoiceTraceReason.Tool);
                // The turn is closed here only when no playback task is running. Otherwise the
                // turn stays open for the playback side to finish.
                if (_rtPlayback is null || _rtPlayback.IsCompleted) CompleteTurn(_rtReply.ToString(), interrupted: false);
                duplicate = true;
            }
        }
        // Flushing finished transcripts and asking for the next response happen outside the gate.
        // The lock is not held across those calls.
        if (duplicate)
        {
            FlushFinished();
            CreateResponseIfReady();
            return;
        }
        Analysis a;
        // The gate was released after the first check, so the origin is checked again before any
        // analysis is replaced. The connection or token may have changed in that gap.
        lock (_rtGate)
        {
            if (!ScreenshotIsCurrent(origin, token))
            {
                TraceStale(VoiceTraceReason.Tool, origin.Response, null);
                if (ReferenceEquals(origin.Outgoing, _rtOut)) ScreenshotOutput(callId, "{\"status\":\"cancelled\"}");
                return;
            }
            // At most one analysis runs at a time. An unfinished previous one is ended as Replaced
            // before the new one takes _rtAnalysis, so it sends its own cancelled output first.
            if (_rtAnalysis is { Ended: false } previous) EndAnalysis(previous, VoiceTraceReason.Replaced);
            // The engine capture is taken inside the same lock that installs the analysis, so it
            // matches the case and capture reference of that moment.
            _rtAnalysis = a = new Analysis(callId, origin, request, token)
            {
                Capture = CaptureForEngine()
            };
        }
        AnalysisTrace(VoiceTraceEvent.AnalysisStarted, a, VoiceTraceReason.Tool, new VoiceTraceMetrics(
            Words: EchoMatch.Words(request).Length,
            ResponseSequence: origin.Response.Response), origin.Response.ResponseId);
        // Running is set only after the start has been traced, and it is set under the gate so
        // readers holding _rtGate see it consistently.
        lock (_rtGate) a.Running = true;
        // Progress reporting starts only when progress delays are configured. It is not awaited,
        // so it runs alongside the analysis.
        if (AnalysisProgressAfter.Length > 0) _ = ProgressAsync(a);
        await RunAnalysisAsync(a);
    }

    /// <summary>
    /// Synchronous for the same reason TryCloseTurn is: settling (and cancelling a second
    /// in-flight turn) must not open an await gap before the output itself is the source of truth.
    /// Media may already be silent — EndAnalysis then only informs the model.
    /// </summary>
    private void EndAnalysis(Analysis a, VoiceTraceReason reason)
    {
        // Idempotent: a second call for the same analysis sends nothing, traces nothing and
        // cancels nothing again.
        if (a.Ended) return;
        a.Ended = true;
        // The stop source may already be disposed when the analysis finished on its own path; that
        // is ignored here.
        try { a.Stop.Cancel(); } catch (ObjectDisposedException) { }
        // The ended output is sent at most once, and only on the connection the call arrived on.
        // OutputSent records it so no later path answers the same call again.
        if (!a.OutputSent && ReferenceEquals(a.Origin.Outgoing, _rtOut))
        {
            ScreenshotOutput(a.CallId, EndedOutput(reason));
            a.OutputSent = true;
        }
        // Only clears the slot while it still holds this analysis. A replacement already installed
        // is left in place.
        if (ReferenceEquals(_rtAnalysis, a)) _rtAnalysis = null;
        AnalysisTrace(VoiceTraceEvent.AnalysisEnded, a, reason,
            new VoiceTraceMetrics(Deliveries: a.Added.Count));
        // The model is told the analysis is over, and is told to route the next technical request
        // to diagnose_technical again.
        CloseAnalysisNotes(a, "The technical analysis for «" + a.Request +
            "» was stopped and is no longer in progress. Do not mention it. " + NoAnalysisNow);
    }

    /// <summary>
    /// Deletes the analysis's note items from the conversation and, while the session is still live on the
    /// same connection, tells the model with a system notice.
    /// </summary>
    private void CloseAnalysisNotes(Analysis a, string notice)
    {
        // Nothing is deleted or announced unless the analysis is detached. The note ids are
        // session-wide and are cleared together here, so they always refer to the running
        // analysis.
        if (!a.Detached) return;
        foreach (var id in _rtAnalysisNotes) Send(new { type = "conversation.item.delete", item_id = id });
        _rtAnalysisNotes.Clear();
        // The system notice is only sent while the session is not stopped and is still on the
        // analysis's connection. A notice on a new connection would describe an analysis it never
        // saw.
        if (!_rtStopped && ReferenceEquals(a.Origin.Outgoing, _rtOut))
        {
            Send(new
            {
                type = "conversation.item.create",
                item = new
                {
                    type = "message",
                    role = "system",
                    content = new object[] { new { type = "input_text", text = notice } }
                }
            });
        }
    }

    /// <summary>
    /// The answering response's audio is starting now: when it is the response delivering the running
    /// analysis, that analysis is settled as completed.
    /// </summary>
    private void AnalysisSpokenStarted(long responseSeq)
    {
        var a = _rtAnalysis;
        // Delivering at zero or below means no response is delivering the analysis. Only the exact
        // delivering response's audio settles it as completed.
        if (a is null || a.Delivering <= 0 || a.Delivering != responseSeq) return;
        // Set directly, without EndAnalysis, so no cancelled output or closing notice goes out for
        // an analysis whose answer is being spoken.
        a.Ended = true;
        _rtAnalysis = null;
        AnalysisTrace(VoiceTraceEvent.AnalysisDelivered, a, VoiceTraceReason.Completed,
            new VoiceTraceMetrics(ResponseSequence: responseSeq));
    }

    /// <summary>
    /// Replaces only the "instruction" field of a JSON object output. Invalid JSON, or JSON that is
    /// not an object (an array, a string, "null"), is returned unchanged.
    /// </summary>
    private static string SpokenOutput(string output)
    {
        try
        {
            if (JsonNode.Parse(output) is JsonObject o)
            {
                // Any instruction the output already carried is overwritten, so the model does not
                // speak or re-request the answer a second time.
                o["instruction"] = "Jalmera is saying this answer to the technician now, in his own next response. Do not repeat it, do not call diagnose_technical for it again, and do not announce it.";
                return o.ToJsonString();
            }
        }
        catch (JsonException) { }
        return output;
    }
}
