/*
 * Handles realtime server events for response creation, speech start and input commit, and decides
 * whether detected user speech is real or likely echo of the assistant's own playback. When speech
 * starts while playback is audible, playback is paused and an asynchronous echo check inspects
 * microphone evidence recorded after the pause; loud input counts as the user speaking, otherwise
 * playback resumes. Shared turn state is read and written under _rtGate. Sequence numbers carried
 * in RtScope let a late check notice that the response or playback it concerned has been
 * superseded.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession
{
    /// <summary>
    /// If a cancel was recorded for the current sequence before the server confirmed creation, the
    /// new response is cancelled at once, and a fresh response is attempted after the lock is
    /// released.
    /// </summary>
    private void OnResponseCreated(string responseId)
    {
        long seq;
        bool cancelled;
        lock (_rtGate)
        {
            _rtResponseCreating = false;
            _rtResponseActive = true;
            _rtResponseId = responseId;
            seq = _rtResponseSeq;
            // For example, with both _rtCancelledSeq and _rtResponseSeq at 4, the response just
            // created belongs to a cancelled turn.
            cancelled = _rtCancelledSeq == _rtResponseSeq;
            if (cancelled)
            {
                _rtCancelledResponse = responseId;
                _rtResponseActive = false;
                Send(new { type = "response.cancel", response_id = responseId });
            }
        }
        RtTrace(VoiceTraceEvent.ResponseCreated, response: responseId,
            reason: cancelled ? VoiceTraceReason.Cancelled : null,
            metrics: new VoiceTraceMetrics(ResponseSequence: seq));
        if (cancelled) CreateResponseIfReady();
    }

    /// <summary>
    /// Sorts the new item into one of five cases. During audible playback it is suspect and gets an
    /// echo check. While a response is pending but its audio has not started, it is real and
    /// interrupts. Shortly after playback ended, or within the warmup after capture opened, it is
    /// only marked suspect. Otherwise it is real.
    /// </summary>
    private void OnSpeechStarted(string itemId, CancellationToken token)
    {
        UserItem user;
        bool verify = false, real = false;
        RtScope scope = default;
        lock (_rtGate)
        {
            long now = Stopwatch.GetTimestamp();
            _rtServerSpeechOpen = true;
            _rtServerSpeechTicks = now;
            _rtTurnForced = false;
            user = Item(itemId);
            if (PlaybackAudible)
            {
                user.Suspicion = Suspicion.Playback;
                verify = true;
                // Each check gets a new id, and _rtPauseOwner records which check paused playback,
                // so only that check may resume it.
                scope = CurrentScope(++_rtCheckSeq);
                user.HeardDuring = scope;
                _rtPauseOwner = scope.Check;
            }
            else if ((_rtResponseActive || _rtResponseCreating) && !_rtAudioStarted)
            {
                user.Real = true;
                real = true;
                scope = new RtScope(_rtResponseSeq, 0, _rtResponseId, 0);
                user.HeardDuring = scope;
            }
            else if (_rtPlaybackEndedTicks != 0 && now - _rtPlaybackEndedTicks < AfterPlaybackTicks)
            {
                user.Suspicion = Suspicion.AfterPlayback;
                user.HeardDuring = new RtScope(_rtLastPlayedResponse, 0, null, 0);
            }
            else if (now - Interlocked.Read(ref _rtCaptureOpenedTicks) < WarmupTicks)
            {
                user.Suspicion = Suspicion.Warmup;
            }
            else user.Real = true;
        }
        RtTrace(VoiceTraceEvent.SpeechStarted, item: itemId, response: scope.ResponseId,
            metrics: !verify ? null : new VoiceTraceMetrics(
                ResponseSequence: scope.Response, PlaybackSequence: scope.Playback, CheckId: scope.Check));
        if (verify)
        {
            if (_audio.PausePlayback())
                lock (_rtGate) if (_rtPlaybackSeq == scope.Playback) _rtPausedPlayback = scope.Playback;
            _ = EchoCheckAsync(itemId, user, scope, token);
        }
        else if (real) InterruptRealtime("continued", scope);
    }

    private UserItem Item(string itemId)
        => _rtItems.TryGetValue(itemId, out var u) ? u : _rtItems[itemId] = new UserItem();
    private bool IsCurrent(RtScope scope)
        => !_rtStopped && scope.Response == _rtResponseSeq && scope.Playback == _rtPlaybackSeq &&
           _rtCancelledSeq != scope.Response && _rtPlayback is { IsCompleted: false };

    private async Task EchoCheckAsync(string itemId, UserItem user, RtScope scope, CancellationToken token)
    {
        try
        {
            long pausedAt = Stopwatch.GetTimestamp(); // observation clock
            // A cancelled token ends the check through the OperationCanceledException caught
            // below.
            await Task.Delay(EchoTail + EchoWindow, token);
            // Samples count when their tick falls after pausedAt+EchoTail and at or before that
            // plus EchoWindow, measured from when the check began.
            long deviceStart = pausedAt + (long)(EchoTail.TotalSeconds * Stopwatch.Frequency);
            long fixedEnd = deviceStart + (long)(EchoWindow.TotalSeconds * Stopwatch.Frequency);
            int inWindow = 0, loud = 0;
            lock (_rtEvidence) foreach (var (tick, level, afterPause) in _rtEvidence)
                if (tick > deviceStart && tick <= fixedEnd)
                { inWindow++; if (afterPause && level > EchoCheckLevel) loud++; }
            double loudFraction = inWindow == 0 ? 0 : (double)loud / inWindow;
            // For example, 6 loud of 10 samples gives 0.6, so input is still loud; with no samples
            // it is never loud.
            bool inputStillLoud = inWindow > 0 && loudFraction >= 0.5;
            RtTrace(VoiceTraceEvent.PostDeliveryEvidence, itemId, response: scope.ResponseId,
                reason: inputStillLoud ? VoiceTraceReason.StillLoudAfterPause : VoiceTraceReason.MicrophoneDropped,
                metrics: new VoiceTraceMetrics(
                    ResponseSequence: scope.Response, PlaybackSequence: scope.Playback,
                    CheckId: scope.Check, SpeechFraction: loudFraction));
            bool confirmed, current, owner;
            lock (_rtGate) { confirmed = user.Rejected || user.Real; current = IsCurrent(scope); owner = _rtPauseOwner == scope.Check; }
            // Input stayed loud and nothing has decided yet, so it waits for the transcript. A
            // finished backchannel transcript rejects the item, deleting it if already committed.
            // A committed item without a transcript is left to OnCommitted. Anything else becomes
            // real.
            if (inputStillLoud && !confirmed)
            {
                await Task.Delay(BackchannelWindow, token);
                bool backchannel = false;
                lock (_rtGate)
                {
                    confirmed = user.Rejected || user.Real;
                    if (!confirmed)
                    {
                        if (user.TranscriptDone) backchannel = EchoMatch.IsBackchannel(user.Transcript ?? "");
                        else if (user.Committed) confirmed = true; // handler owns commit transitions
                        if (backchannel)
                        {
                            user.Rejected = true;
                            if (user.Committed) Send(new { type = "conversation.item.delete", item_id = itemId });
                        }
                        else if (!confirmed) user.Real = true;
                    }
                    current = IsCurrent(scope); owner = _rtPauseOwner == scope.Check;
                }
                if (confirmed) return;
                if (backchannel)
                {
                    RtTrace(VoiceTraceEvent.EchoRejected, itemId, response: scope.ResponseId);
                    if (current && owner) ResumeIfStillValid(scope);
                    return;
                }
                // Even when the scope is stale or the interrupt fails, the item is still answered.
                if (!current || !InterruptRealtime("speech-start", scope))
                    TraceStale(VoiceTraceReason.Voice, scope, itemId);
                TryAnswer(user, itemId);
                return;
            }
            // Input dropped after the pause, so it was echo; playback resumes only if this check
            // still owns the pause.
            if (current && owner) ResumeIfStillValid(scope);
            else TraceStale(VoiceTraceReason.Echo, scope, itemId);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Resuming requires a current scope, a pause by this playback and this check, no cancelled
    /// response, and neither _paused nor _muted. _rtPausedPlayback is cleared only when the resume
    /// succeeds.
    /// </summary>
    private void ResumeIfStillValid(RtScope scope)
    {
        bool valid;
        lock (_rtGate) valid = IsCurrent(scope) && _rtPausedPlayback == scope.Playback &&
            _rtPauseOwner == scope.Check && _rtCancelledResponse is null && !_paused && !_muted;
        if (valid && _audio.ResumePlayback())
        {
            lock (_rtGate) if (_rtPausedPlayback == scope.Playback) _rtPausedPlayback = 0;
        }
        else RtTrace(VoiceTraceEvent.ResumeRejected, response: scope.ResponseId,
            reason: VoiceTraceReason.Cancelled, metrics: new VoiceTraceMetrics(
                ResponseSequence: scope.Response, PlaybackSequence: scope.Playback, CheckId: scope.Check));
    }

    /// <summary>
    /// Items first seen at commit default to real. A rejected item is deleted on the server, and
    /// then a new response is attempted.
    /// </summary>
    private void OnCommitted(string itemId)
    {
        RtTrace(VoiceTraceEvent.InputCommitted, itemId);
        UserItem user; bool reject;
        lock (_rtGate)
        {
            user = _rtItems.TryGetValue(itemId,
                out var existingUser) ? existingUser : _rtItems[itemId] =
                new UserItem { Real = true };
            user.Committed = true;
            _rtServerSpeechOpen = false;
            if (reject = user.Rejected)
                Send(new { type = "conversation.item.delete", item_id = itemId });
        }
        TryAnswer(user, itemId);
        if (reject) CreateResponseIfReady();
    }
}
