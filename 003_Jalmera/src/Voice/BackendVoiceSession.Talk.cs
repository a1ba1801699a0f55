/*
 * Runs a microphone loop that records one spoken turn at a time and writes each usable recording
 * to a channel as a question, and handles the talk and stop commands. Each loop pass publishes its
 * linked token source in _capture and its pending recording in _recording, and clears them only if
 * they still belong to that pass. Speech heard while an answer plays interrupts that answer under
 * _responseGate, unless the capture is stale or the speech began before the response did.
 * TalkAsync and StopResponseAsync take a realtime or non-realtime path depending on _rtActive.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Automation;
using Jalmera.Services;
using Jalmera.Voice;

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession
    : IVoiceSession, IDisposable
{
    private async Task CaptureQuestionsAsync(
        System.Threading.Channels.ChannelWriter<(byte[] Sound, long Epoch, long TurnId)> questions,
        CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // While paused, muted or _ready, the loop stops listening and polls every 30 ms
                // instead of recording.
                if (_paused || _muted || _ready)
                {
                    await _audio.StopListeningAsync();
                    await Task.Delay(30, token);
                    continue;
                }
                // The linked source lets one turn be cancelled without ending the loop, while the
                // loop token still cancels every turn.
                using var capture = CancellationTokenSource.CreateLinkedTokenSource(token);
                _capture = capture;
                // Epoch snapshot: if _captureEpoch changes during recording, the result is dropped
                // at the check after the recording completes.
                var epoch = Interlocked.Read(ref _captureEpoch);
                var captureTurn = Interlocked.Increment(ref _nextTraceTurn);
                // Set to 0 in finally and read with Volatile, so a speech-start callback that runs
                // late can tell its capture has closed.
                int captureOpen = 1;
                var captureClock = Stopwatch.StartNew();
                CaptureSignal? signal = null;
                Trace(VoiceTraceEvent.CaptureStarted, captureTurn, metrics: new VoiceTraceMetrics(InputDevice: InputDevice, OutputDevice: OutputDevice));
                try
                {
                    // The first callback runs at speech start. The second receives detector events
                    // and keeps the latest SpeechDetected signal for the speech-start trace.
                    _recording = _audio.RecordTurnAsync(InputDevice, () =>
                    {
                        var timing = signal is null ? null : new VoiceTraceMetrics(
                            Rms: signal.Rms,
                            CandidateMilliseconds: signal.CandidateMilliseconds,
                            CaptureMilliseconds: signal.CaptureMilliseconds,
                            ClassifiedSpeech: signal.ClassifiedSpeech,
                            SpeechStartedTicks: signal.SpeechStartedTicks,
                            NoiseFloor: signal.NoiseFloor,
                            Gate: signal.Gate,
                            PlayedLevel: signal.PlayedLevel);
                        Trace(VoiceTraceEvent.SpeechStartDetected, captureTurn, metrics: timing);
                        lock (_responseGate)
                        {
                            var captureCurrent = Volatile.Read(ref captureOpen) != 0 && ReferenceEquals(_capture, capture) && !capture.IsCancellationRequested;
                            var speechStarted = signal?.SpeechStartedTicks ?? Stopwatch.GetTimestamp();
                            // Barge-in is refused when the capture is no longer current, when its
                            // turn number is not newer than _traceTurn, or when speech started at
                            // or before the response start. For example, speech at tick 900
                            // against a response started at tick 1000 is ignored. The reason is
                            // RaceFence if the capture is still current, otherwise StaleCapture.
                            if (!captureCurrent || captureTurn <= Interlocked.Read(ref _traceTurn) || speechStarted <= _responseStartedTicks)
                            {
                                Trace(VoiceTraceEvent.BargeInIgnored, captureTurn,
                                    captureCurrent ? VoiceTraceReason.RaceFence : VoiceTraceReason.StaleCapture,
                                    metrics: new VoiceTraceMetrics(
                                    SpeechStartedTicks: speechStarted, ResponseStartedTicks: _responseStartedTicks));
                                return;
                            }
                            // stopCapture is false, so this recording keeps running and the new
                            // question is still captured after the answer is cut off.
                            if (!_paused && !_muted && !_ready && epoch == Interlocked.Read(ref _captureEpoch) && IsAnswering && _turnId is not null)
                            {
                                Trace(VoiceTraceEvent.BargeInRequested, null, null, null, null, null, captureTurn);
                                InterruptResponse(ready: false, stopCapture: false, "speech-start", captureTurn);
                            }
                        }
                    }, value =>
                    {
                        // SpeechDetected is stored rather than traced, so the speech-start
                        // callback can attach its metrics.
                        if (value.Event == VoiceTraceEvent.SpeechDetected) { signal = value; return; }
                        Trace(value.Event, captureTurn, metrics: new VoiceTraceMetrics(
                            Rms: value.Rms, CandidateMilliseconds: value.CandidateMilliseconds,
                            CaptureMilliseconds: value.CaptureMilliseconds,
                            ClassifiedSpeech: value.ClassifiedSpeech,
                            InputDevice: InputDevice, OutputDevice: OutputDevice,
                            InputEndpoint: value.InputEndpoint, OutputEndpoint: value.OutputEndpoint,
                            EchoSuppression: value.EchoSuppression,
                            NoiseFloor: value.NoiseFloor, Gate: value.Gate,
                            PlayedLevel: value.PlayedLevel));
                    }, capture.Token);
                    var sound = await _recording;
                    Trace(VoiceTraceEvent.CaptureEnded, captureTurn, metrics: new VoiceTraceMetrics(CaptureMilliseconds: captureClock.ElapsedMilliseconds, AudioBytes: sound.Length));
                    // Empty recordings, cancelled captures and captures from an older epoch are
                    // dropped without being queued.
                    if (sound.Length > 0 && !capture.IsCancellationRequested && epoch == Interlocked.Read(ref _captureEpoch))
                    {
                        lock (_responseGate)
                        {
                            // A finished question that arrives while an older turn is still being
                            // answered interrupts that answer before the question is queued.
                            if (IsAnswering && captureTurn > Interlocked.Read(ref _traceTurn))
                            {
                                InterruptResponse(ready: false, stopCapture: false, "new-question", captureTurn);
                            }
                        }
                        // TryWrite does not wait. If the channel refuses the item, the recording
                        // is lost and traced as rejected.
                        var queued = questions.TryWrite((sound, epoch, captureTurn));
                        Trace(queued ? VoiceTraceEvent.CaptureQueued : VoiceTraceEvent.CaptureQueueRejected, captureTurn);
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // Only this turn's source was cancelled, so the loop goes on to the next
                    // capture.
                    Trace(VoiceTraceEvent.CaptureCancelled, captureTurn);
                }
                finally
                {
                    Interlocked.Exchange(ref captureOpen, 0);
                    // A newer pass may already own the shared fields, so they are cleared only if
                    // they still refer to this pass's source.
                    if (ReferenceEquals(_capture, capture))
                    {
                        _capture = null;
                        _recording = null;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Any other failure stores the error, sets the Error state, completes the channel with
            // that error and cancels the session lifetime.
            Trace(VoiceTraceEvent.Error);
            LastError = error;
            Change(VoiceState.Error);
            questions.TryComplete(error);
            TryCancel(_lifetime);
            return;
        }
        // Normal shutdown completes the channel without an error.
        questions.TryComplete();
    }
    /// <summary>
    /// If the session is not running, this starts it; while paused, it does nothing. Otherwise it
    /// stops an answer in progress, unmutes, or ends the turn being recorded. The realtime path
    /// ends a turn only in the Listening state.
    /// </summary>
    public Task TalkAsync(CancellationToken cancellationToken)
    {
        if (!IsRunning)
        {
            return StartAsync(cancellationToken);
        }
        if (_paused)
        {
            return Task.CompletedTask;
        }
        if (_rtActive)
        {
            if (IsAnswering)
            {
                return StopResponseAsync();
            }
            if (_muted)
            {
                return SetMicrophoneMutedAsync(false, cancellationToken);
            }
            if (State != VoiceState.Listening)
            {
                return Task.CompletedTask;
            }
            return FinishRealtimeTurnAsync();
        }
        if (IsAnswering)
        {
            return StopResponseAsync();
        }
        // Clearing _ready lets the capture loop resume recording on the non-realtime path.
        _ready = false;
        if (_muted)
        {
            return SetMicrophoneMutedAsync(false, cancellationToken);
        }
        if (State == VoiceState.Listening)
        {
            _audio.FinishTurn();
        }
        return Task.CompletedTask;
    }
    public Task StopResponseAsync()
    {
        if (!IsRunning)
        {
            return Task.CompletedTask;
        }
        if (_rtActive)
        {
            // The stop reason is "pause" while paused, otherwise "manual-stop".
            return StopRealtimeResponseAsync(_paused ? "pause" : "manual-stop");
        }
        // Unlike barge-in, a manual stop passes ready: true and stopCapture: true.
        InterruptResponse(ready: true, stopCapture: true, _paused ? "pause" : "manual-stop");
        return Task.CompletedTask;
    }
}
