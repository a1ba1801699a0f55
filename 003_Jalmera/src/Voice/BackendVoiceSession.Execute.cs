/*
 * Runs the voice session's turn loop. A capture task writes recorded questions into a one-slot
 * channel. The loop reads each question, sends it to the backend with the current context and
 * plays the streamed reply, and it handles a screen-consent round trip when the backend asks for
 * one. Each turn gets its own linked cancellation source, published in _turn, and a fresh revision
 * number. ContextValid checks the case, revision and cancellation before a turn changes state, so
 * a superseded turn stays silent. On exit, capture is cancelled, the capture task awaited,
 * listening stopped, DeleteSessionAsync awaited and the state set to Off unless an error was
 * recorded.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Jalmera.Services;

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable
{
    public async Task ExecuteAsync(Guid caseId, CancellationToken cancellationToken)
    {
        // With capacity one and DropOldest, a newer question displaces an unread older one, and
        // the drop callback raises Rolled with the displaced WAV and its epoch.
        Channel<(byte[] samples, long epoch, long traceTurn)> questions = Channel.CreateBounded<(byte[] samples, long epoch, long traceTurn)>(
            new BoundedChannelOptions(1)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true,
            },
            item => Rolled?.Invoke(item.samples, item.epoch));
        using CancellationTokenSource capture = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Capture runs on its own linked source so teardown can stop it without cancelling the
        // caller's token.
        Task producer = CaptureQuestionsAsync(questions.Writer, capture.Token);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The loop ends when CaseId moves to another case.
                if (CaseId != caseId)
                    break;

                // No question is read while paused, ready or muted; the loop polls every 50 ms and
                // reports one state, with Paused taking precedence over Ready and Ready over
                // Muted.
                if (_paused || _ready || _muted)
                {
                    var pausedState = _paused ? VoiceState.Paused : _ready ? VoiceState.Ready : VoiceState.Muted;
                    if (State != pausedState) Change(pausedState);
                    await Task.Delay(50, cancellationToken);
                    continue;
                }

                // Publishing turnLifetime in _turn lets other code cancel just this turn.
                // Incrementing _revision makes replies to earlier turns fail ContextValid once
                // Revision moves past their number.
                using var turnLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _turn = turnLifetime;
                var revision = Interlocked.Increment(ref _revision);
                SensitivePermission? permission = null;

                bool ContextValid() => CaseId == caseId && Revision == revision && !turnLifetime.IsCancellationRequested;

                // A metadata event that needs a screenshot opens the consent prompt at most once
                // per turn (??=), while the reply is still streaming; the answer is awaited after
                // the stream ends.
                void OnTurnResponse(VoiceTurnResponse partial)
                {
                    if (partial.NeedsScreenshot && ContextValid())
                        permission ??= RequestScreenshotPermission(turnLifetime.Token);
                }

                try
                {
                    // Listening is shown only when no answer is in progress.
                    if (!IsAnswering) Change(VoiceState.Listening);
                    var (samples, epoch, traceTurn) = await questions.Reader.ReadAsync(turnLifetime.Token);
                    // A question is dropped if the session was muted, paused or readied meanwhile,
                    // if its epoch is older than _captureEpoch, if the turn is no longer valid, or
                    // if it is empty.
                    if (_muted || _paused || _ready || epoch != Interlocked.Read(ref _captureEpoch) || !ContextValid() || samples.Length == 0)
                    {
                        Trace(VoiceTraceEvent.StaleTurnSuppressed, traceTurn);
                        continue;
                    }
                    // _traceTurn tags traces with the captured question this turn answers; the
                    // finally block resets it to zero.
                    Interlocked.Exchange(ref _traceTurn, traceTurn);
                    // The turn waits on _cancellation before sending, and the explicit check stops
                    // a turn cancelled during that wait.
                    await _cancellation.WaitAsync(turnLifetime.Token);
                    turnLifetime.Token.ThrowIfCancellationRequested();

                    // Exchange takes and clears the carried audio in one step, so it is joined
                    // into one turn only.
                    var carry = Interlocked.Exchange(ref _carry, null);
                    if (carry is not null)
                    {
                        samples = JoinWav(carry, samples);
                        Trace(VoiceTraceEvent.VoiceCarryJoined, traceTurn, metrics: new VoiceTraceMetrics(AudioBytes: samples.Length));
                    }
                    // The per-turn fields are set under _responseGate, the same lock the finally
                    // block uses to clear them.
                    lock (_responseGate)
                    {
                        _turnId = Guid.NewGuid();
                        _responseStartedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                        _answeringWav = samples;
                        _responseAudible = false;
                    }
                    Change(VoiceState.Responding);
                    var (text, pcm16, photo) = Context();
                    var response = await SendTurnAsync(new VoiceTurnRequest(caseId, _turnId!.Value, samples, text, pcm16, photo), revision, ContextValid, OnTurnResponse, turnLifetime.Token);
                    // A no-speech reply raises TurnCompleted here because SendTurnAsync skips it,
                    // and the loop goes back to listening.
                    if (response.NoSpeech && ContextValid())
                    {
                        Trace(VoiceTraceEvent.NoSpeechDiscarded);
                        TurnCompleted?.Invoke(response, revision);
                        Change(_muted ? VoiceState.Muted : VoiceState.Listening);
                        continue;
                    }
                    // After consent, a follow-up turn is sent with a new id, no audio and the
                    // previous turn id. The screen data goes along only if the user allowed it. A
                    // metadata-less screenshot request leaves permission null and fails as a
                    // protocol error.
                    if (response.NeedsScreenshot && ContextValid())
                    {
                        var allowed = await (permission ?? throw new InvalidOperationException("voice-protocol")).WaitAsync(turnLifetime.Token);
                        if (!ContextValid()) continue;
                        var previousTurn = _turnId;
                        _turnId = Guid.NewGuid();
                        (text, pcm16, photo) = Context();
                        // Context is rechecked after gathering, before the prompt is closed and
                        // the follow-up sent.
                        if (!ContextValid()) continue;
                        FinishScreenshotPermission(turnLifetime.Token, true);
                        Change(VoiceState.Responding);
                        response = await SendTurnAsync(new VoiceTurnRequest(caseId, _turnId.Value, Array.Empty<byte>(), text, allowed ? pcm16 : null, allowed ? photo : null, previousTurn), revision, ContextValid, OnTurnResponse, turnLifetime.Token);
                        // A second screenshot request in the follow-up is a protocol error.
                        if (response.NeedsScreenshot)
                            throw new InvalidOperationException("voice-protocol");
                    }
                    if (ContextValid()) Trace(VoiceTraceEvent.TurnCompleted);
                    if (ContextValid()) Change(_muted ? VoiceState.Muted : VoiceState.Listening);
                }
                catch (OperationCanceledException) when (turnLifetime.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    // Only a turn cancelled through its own source while the session continues is
                    // swallowed; the loop then starts the next turn.
                    Trace(VoiceTraceEvent.SupersededTurnAborted);
                }
                finally
                {
                    // Any consent prompt still open is closed with false.
                    if (permission is not null) FinishScreenshotPermission(turnLifetime.Token, false);
                    lock (_responseGate)
                    {
                        // The shared fields are cleared only if _turn still points at this turn,
                        // so a newer turn's values are not wiped.
                        if (ReferenceEquals(_turn, turnLifetime))
                        {
                            _turn = null;
                            _turnId = null;
                            _answeringWav = null;
                            _ = Interlocked.Exchange(ref _traceTurn, 0L);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception captureFailure)
        {
            Trace(VoiceTraceEvent.Exception);
            // ReadAsync reports a writer completed with an error as ChannelClosedException, so
            // that inner cause is unwrapped to record the capture failure itself.
            LastError = captureFailure is ChannelClosedException { InnerException: { } inner } ? inner : captureFailure;
            Change(VoiceState.Error);
        }
        finally
        {
            // Capture is cancelled and awaited before the audio is stopped, so the task no longer
            // writes once teardown proceeds.
            capture.Cancel();
            try { await producer; } catch (OperationCanceledException) { }
            await _audio.StopListeningAsync();
            // An empty frame marked not playing tells listeners that playback is over.
            PlaybackChanged?.Invoke(new PlaybackFrame(false, Array.Empty<float>(), Revision));
            await DeleteSessionAsync();
            _ready = _paused = false;
            // An Error state is kept so LastError stays visible; Changed still notifies listeners
            // of the teardown.
            if (State != VoiceState.Error) Change(VoiceState.Off);
            else Changed?.Invoke();
            Trace(VoiceTraceEvent.SessionStopped);
        }
    }

    /// <summary>A recorded question displaced by a newer one before it was answered: its WAV and capture epoch.</summary>
    public event Action<byte[], long>? Rolled;

    /// <summary>Asks the user to let Jalmera see the screen for this turn; the answer is awaited later.</summary>
    private SensitivePermission RequestScreenshotPermission(CancellationToken token)
    {
        // The state shows AwaitingVisual while the user is asked.
        Change(VoiceState.AwaitingVisual);
        return new SensitivePermission(RequestScreenshot(token));
    }

    /// <summary>
    /// Sends one turn to the backend and reads its NDJSON events: stages, the partial turn, the
    /// reply audio (played as it arrives while the turn is still valid) and the final turn, which
    /// is returned once its audio has played.
    /// </summary>
    private async Task<VoiceTurnResponse> SendTurnAsync(VoiceTurnRequest turn, long revision, Func<bool> contextValid,
        Action<VoiceTurnResponse> onPartial, CancellationToken token)
    {
        using var request = Request(HttpMethod.Post, $"sessions/{_session}/turns");
        request.Headers.Accept.ParseAdd("application/x-ndjson");
        request.Content = JsonContent.Create(turn);
        // ResponseHeadersRead returns after the headers, so the NDJSON body can be consumed as it
        // arrives.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode)
        {
            // Only a 502 body is parsed as a VoiceFailure; any other status becomes a generic
            // failure carrying the status code.
            var failure = (int)response.StatusCode == 502
                ? await response.Content.ReadFromJsonAsync<VoiceFailure>(token)
                : null;
            throw new VoiceServiceException(failure ?? new VoiceFailure("backend-error", "turn", (int)response.StatusCode));
        }
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Channel<byte[]>? audio = null;
        Task? playing = null;
        VoiceTurnResponse? done = null;
        _firstAudioClock.Restart();
        try
        {
            using var lines = new StreamReader(await response.Content.ReadAsStreamAsync(token));
            // Reading stops at the first done event; anything after it is left unread.
            while (done is null && await lines.ReadLineAsync(token) is { } line)
            {
                if (line.Length == 0) continue;
                // Blank lines are skipped, and a line that parses to null is a protocol error.
                var item = JsonSerializer.Deserialize<VoiceStreamEvent>(line, web) ?? throw new InvalidOperationException("voice-protocol");
                switch (item.Type)
                {
                    case "stage":
                        ProcessingStage = item.Stage;
                        Trace(VoiceTraceEvent.ProcessingStage, stage: item.Stage switch
                        {
                            "transcription" => VoiceTraceStage.Transcription,
                            "response" => VoiceTraceStage.Response,
                            "speech" => VoiceTraceStage.Speech,
                            _ => VoiceTraceStage.Other,
                        });
                        Changed?.Invoke();
                        break;
                    case "metadata" when item.Turn is not null:
                        onPartial(item.Turn);
                        break;
                    // Empty chunks and chunks for a turn that is no longer valid are not played.
                    case "audio" when item.Pcm is { Length: > 0 } pcm && contextValid():
                        if (audio is null)
                        {
                            // The first chunk opens the playback stream; later chunks join it.
                            audio = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
                            // The time to first audio is measured from the restart of
                            // _firstAudioClock when the stream began.
                            LastFirstAudioMilliseconds = _firstAudioClock.ElapsedMilliseconds;
                            ProcessingStage = null;
                            // Playback reads the channel at 24000 Hz, and its frames are forwarded
                            // only while this turn's revision is current.
                            playing = _audio.PlayStreamAsync(audio.Reader.ReadAllAsync(token), 24000, OutputDevice,
                                frame => { if (revision == Revision) PlaybackChanged?.Invoke(frame with { Revision = revision }); }, token);
                            Change(VoiceState.Speaking);
                        }
                        // An unbounded channel accepts every chunk, so the network read never
                        // waits on playback.
                        audio.Writer.TryWrite(pcm);
                        break;
                    case "done" when item.Turn is not null:
                        done = item.Turn;
                        break;
                    case "error":
                        throw new VoiceServiceException(item.Failure ?? new VoiceFailure("backend-error", "turn"));
                }
            }
        }
        finally { audio?.Writer.TryComplete(); }
        // A stream that ends without its final event was cut off by the backend.
        if (done is null) throw new InvalidOperationException("voice-protocol");
        // Playback is awaited only after the writer was completed, so the reply finishes playing
        // before the final turn is returned.
        if (playing is not null) await playing;
        // Only regular replies raise TurnCompleted here; no-speech replies are reported by the
        // caller and screenshot requests lead to a follow-up turn.
        if (!done.NoSpeech && !done.NeedsScreenshot && contextValid()) TurnCompleted?.Invoke(done, revision);
        return done;
    }
}

/// <summary>A pending screen-consent question for one turn; the user's yes or no is awaited.</summary>
public sealed class SensitivePermission(Task<bool> answer)
{
    /// <summary>
    /// Cancelling the token stops this wait only; the answer task itself is left as it is.
    /// </summary>
    public Task<bool> WaitAsync(CancellationToken token) => answer.WaitAsync(token);
}
