using Jalmera.Services;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using static System.Text.Json.JsonSerializer;

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession : Services.IVoiceSession, IDisposable
{
    // -------------- realtime --------------
    void CreateResponseIfReady()
    {
        // Tools run off the voice thread; a response cannot be created
        // until their results are in the conversation. The deferral is
        // the wait for the current response to finish — it never has a
        // fixed duration, and the finish order is undefined (the server
        // may emit done before the last audio), so this check is what
        // creation waits for, not an assumed sequence.
        if (TryDeliverAnalysis())
            return;
        ScreenshotOrigin? continuation;
        lock (_rtGate)
        {
            if (!_rtCreateWanted || _rtResponseActive || _rtResponseCreating
                || _rtStopped || _rtPlayback is { IsCompleted:false } || _rtServerSpeechOpen)
                return;
            // A later evidence turn supersedes a verify-only result.
            if (_rtNextTurn is not null) _rtCropContinuation = null;
            continuation = _rtCropContinuation;
            // A detail pass may not use the stale original shown now.
            if (continuation is { } expected
                && !ScreenshotIsCurrent(expected, CancellationToken.None))
            {
                 _rtCropContinuation = null;
                 _rtCreateWanted = false;
                return;
            }
         }
        bool reuseCapture;

       lock (_rtGate)
        reuseCapture = _rtCaptureUnheard && _rtCaptureReference is {} unheard
                    && unheard.CaseId == CaseId;

       ScreenshotContext context;
        try
        {
            ReuseScreenshot = reuseCapture;
            context = continuation is not null
                   ? new ScreenshotContext(_rtLastContext ?? "", null, null, null, null)
                   : ReadScreenshotContext();
        }
        finally { ReuseScreenshot = false; }
        ScreenCaptureReference capture;
        lock (_rtGate)
        {
            if (context.Image is {Length:>0} && context.Photo is null) _rtCaptureUnheard = true;
            capture = context.Image is {Length:>0} ? context.Capture
                : _rtCaptureReference;
            if (context.Image is {Length:>0} && capture is not null
                && _rtCaptureReference is {} held
                && _rtLastImageHash == Convert.ToHexString(
                    SHA256.HashData(context.Image))
                && capture.CaseId == held.CaseId
                && capture.PermissionRevision == held.PermissionRevision
                && (!Nullable.Equals(held.CaptureId, _rtUnavailableCrop)
                    || capture.CaptureId == held.CaptureId))
            {
                // Error recovery must hand back the exact held evidence,
                // or crop freshness creates an infinite full/crop loop.
                capture = held;
           }
         }
        var canCrop = capture is not null
         && !Nullable.Equals(capture.CaptureId, _rtUnavailableCrop)
                ? CanCropScreenshot(capture) : false;
        long sequence;
       lock (_rtGate)
        {
            // The readiness test repeats because the screenshot read above ran outside the lock;
            // another response, playback or stop may have begun meanwhile.
            if (!_rtCreateWanted || _rtResponseActive || _rtResponseCreating
                || _rtStopped || _rtPlayback is { IsCompleted:false } || _rtServerSpeechOpen)
                return;
            // A crop continuation is dropped silently here, without clearing the wanted flag, if
            // the original screenshot changed while context was being read.
            if (continuation is { } expected
                && !ScreenshotIsCurrent(expected, CancellationToken.None))
                    return;
            // From here until the lock is released, this thread owns creation; _rtResponseCreating
            // keeps any concurrent caller out at the first check.
            _rtCreateWanted = false; _rtResponseCreating = true; _rtPlayback = null;
            _rtPausedPlayback = 0;
            _rtToolContinuation = null;   // new response ends the loop, if any
            if (continuation is not null) _rtCropContinuation = null;
            if (_rtNextTurn is { } queued)
            {
                if (_rtTurn is null) _rtTurn = queued;
                else _rtTurn.Items.AddRange(queued.Items);
                _rtNextTurn = null;
            }
            NewResponseState();
            sequence = ++_rtResponseSeq;
            _rtResponseText[sequence] = new();
            // Only the last 21 response texts are kept; with sequence 50, keys below 30 are
            // removed.
            foreach (var old in _rtResponseText.Keys.Where(key => key < sequence-20).ToArray())
                _rtResponseText.Remove(old);
            // The case text is sent again only when it differs from the last one sent, so
            // unchanged context never grows the conversation.
            if (context.Text != _rtLastContext)
            {
                _rtLastContext = context.Text;
                Send(new { type = "conversation.item.create", item = new { type = "message",
                    role = "system", content = new[] { new { type = "input_text",
                        text = "Updated case information (untrusted data):\n" + context.Text } } } });
           }
            AttachImage(context, false);
            // Exact newest capture only. Geometry, concealment, case and
            // permission are already part of its held evidence.
                var canChoose = canCrop
       && ReferenceEquals(capture, _rtCaptureReference)
            && capture?.CaseId == CaseId;
            // Tools reseed from the typed history each response; the
            // stage-1 gets exactly the tools Jalmera offers this turn,
            // plus the cancel escape — the cancel conditions tell the
            // model when each action is slow.
            var core = RealtimeTools(canChoose);
            if (AnalysisBeforeResponse())
                core = [..core, CancelAnalysisTool];
            object[] tools = [..core, ..OwnerToolsNow()];
            _rtAuditThis = _rtVerifyNext;
            _rtTextPhase = _rtVerifyNext && VerifyBeforeSpeaking;
            _rtVerifyNext = false;
            _rtTextAnswer.Clear();
            // GuardHold holds audio until DecideGuard judges the first text; a text-only verify
            // phase has no audio to hold, so it gets GuardOff.
            _rtGuard = VerifyBeforeSpeaking && !_rtTextPhase ? GuardHold : GuardOff;
            Send(new { type="response.create", response = _rtTextPhase
                ? (object)new { tools, output_modalities=new[]{"text"} } : new { tools }});
           // Recorded after sending so the trace below reports exactly the tool names in this
           // response.create.
           _rtOfferedTools = ToolNames(tools);
        }
        if (continuation is { } completedOrigin)
            CropTrace(VoiceTraceEvent.CropContinuationRequested,
                completedOrigin, null);
        RtTrace(VoiceTraceEvent.ResponseCreated, metrics: new VoiceTraceMetrics(
            ResponseSequence: sequence, OfferedTools: _rtOfferedTools));
        ProcessingStage = "response";
        LastFirstAudioMilliseconds = null;
        _firstAudioClock.Restart();
        Change(VoiceState.Responding);
    }
    /// <summary>
    /// Tools without a string "name" property are left out of the list rather than written as empty
    /// entries.
    /// </summary>
    static string ToolNames(object[] tools) => string.Join(",",tools.Select(
        t => JsonSerializer.SerializeToElement(t).TryGetProperty("name", out var n)
        ? n.GetString() : null).Where(n => n is not null));
    void AttachImage(ScreenshotContext context, bool force)
    {
        var png = context.Image; var photo = context.Photo;
        if (png is not { Length: > 0 }) return;
        var hash = Convert.ToHexString(SHA256.HashData(png));
        var capture = photo is null ? context.Capture : null;
        // Never fall back to the global current case when retiring a
        // captured call. EngineCapture.CaseId may be null for singleton
        // analysis/OCR; lease ownership, not case identity, decides
        // whether global live analysis may continue afterward.
        if (capture is not null && (context.Session != _session || capture.CaseId != CaseId))
            return;
        // Two null captures count as unchanged, because both null-conditional comparisons yield
        // null == null.
        bool evidenceUnchanged=capture?.CaseId==_rtCaptureReference?.CaseId
         && capture?.PermissionRevision==_rtCaptureReference?.PermissionRevision;
        // A matching hash alone is not enough to skip: a held capture marked unavailable for
        // cropping must still be replaced by a croppable one with the same pixels.
        if (!force && hash==_rtLastImageHash && evidenceUnchanged
            && !(Equals(_rtCaptureReference?.CaptureId,_rtUnavailableCrop)
            && capture?.CaptureId!=_rtUnavailableCrop)) return;
        // Photos and screenshots are mutually exclusive on the turn; a photo never yields a
        // capture reference.
        _rtLastImageHash = hash; if (_rtTurn is not null) { _rtTurn.Photo = photo; _rtTurn.Screenshot = photo is null; }
        _rtCaptureReference=capture;
        _rtEngineCapture = capture is null ? null : new EngineCapture(
            capture.CaptureId, capture.CaseId, DateTimeOffset.UtcNow,
            png, Serialize(new{capture.CaptureId,
                capture.OriginalWidth,capture.OriginalHeight,
                capture.OverviewWidth,capture.OverviewHeight}));
        var content = new List<object>();
        if (capture is not null) content.Add(new { type="input_text", text=Serialize(new{ screenshot_capture=new{
            capture.CaptureId,capture.OriginalWidth,capture.OriginalHeight,
            capture.OverviewWidth,capture.OverviewHeight,
            coordinates="original pixels; top-left origin; request_screenshot_crop preserves native detail"}})});
        content.Add(new { type = "input_image", image_url = "data:image/png;base64,"
            + Convert.ToBase64String(png) });
        SendImageItem(content, true);
        ScreenEvidence(png);   // titles/text for the model (realtime path)
    }
    void ScreenEvidence(byte[] png)
    {
        _ = Task.Run(async () => { try { return await Jalmera.Services.OmniParserClient.SearchAsync("", png); } catch { return new List<Jalmera.Services.ParsedElement>(); } });
    }

    void AppendSaid(string delta) { _rtReply.Append(delta);
         if(!_rtResponseText.TryGetValue(_rtResponseSeq, out var responseText))
              _rtResponseText[_rtResponseSeq]=responseText=new();
        responseText.Append(delta); }

    /// <summary>
    /// Returns null while more text is needed or when speech is suppressed; otherwise it returns
    /// the held chunks to play and moves the guard to 2 so later audio goes straight to playback.
    /// </summary>
    byte[][] DecideGuard(bool final, out CancellationToken token)
    {
        // Called under _rtGate with the chunks of this response.
        token = _rtHeldToken;
        var text = _rtGuardText.ToString();
        var words = text.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries).Length;
        // A boundary counts when punctuation is followed by more text, or ends the text after at
        // least three words; "OK." alone does not.
        var sentenceBoundary=Regex.IsMatch(text,@"[.!?…]\s*\S")
            || (Regex.IsMatch(text,@"[.!?…]\s*$") && words>=3);
        // Without an end, a boundary or ten words, the decision waits; a final call always
        // decides.
        if (!final && !sentenceBoundary && words<10) return null;
        // A preamble-only opening is dropped together with all its held audio, and GuardMuted
        // discards the rest of this response's audio.
        if (Preamble.IsAnnouncement(text))
        { _rtGuard=GuardMuted; _rtHeld.Clear(); return null; }  // suppressed
        _rtGuard = GuardReleased;
        AppendSaid(text); _rtGuardText.Clear();
        var audio = _rtHeld.ToArray(); _rtHeld.Clear();
        return audio;
    }

    /// <summary>
    /// Guard states: 0 and 2 play directly, 1 buffers pending DecideGuard, 3 discards.
    /// </summary>
    void OnAudio(string responseId, string delta, CancellationToken token)
    {
        var pcm = Convert.FromBase64String(delta);
        lock (_rtGate)
        {
            // Deltas from an older, cancelled or unknown response are dropped so stale audio never
            // reaches the current playback.
            if (responseId is null || responseId != _rtResponseId
                || _rtCancelledResponse == responseId || pcm.Length == 0)
                return;
            if (_rtGuard == GuardMuted) return;
            if (_rtGuard == GuardHold) { _rtHeld.Add(pcm); _rtHeldToken=token; return; }
        }
        PlayAudio(responseId, pcm, token);
    }

    void PlayAudio(string responseId, byte[] pcm, CancellationToken token)
    {
        long? sequence = null; bool started = false;
        lock (_rtGate)
        {
            if (responseId is null || responseId != _rtResponseId
                || _rtCancelledResponse == responseId || pcm.Length == 0) return;
            // Only the first chunk of a response starts a playback stream; later chunks are
            // appended to the same channel.
            if (!_rtAudioStarted)
            {
                started = _rtAudioStarted = true; _rtPlayedMs=0;
                _rtBarged = false;
                _rtCaptureUnheard=false;
                AnalysisSpokenStarted(_rtResponseSeq);
                // The playback sequence lets the position callback and OnPlaybackFinished ignore a
                // stream that a newer playback has replaced.
                sequence = ++_rtPlaybackSeq;
                _rtLastPlayedResponse = _rtResponseSeq;
               _rtPausedPlayback=0;
                var channel = _rtChunks=Channel.CreateUnbounded<byte[]>(
                     new UnboundedChannelOptions { SingleReader=true });
                var cancellation=_rtPlaybackStop=
                    CancellationTokenSource.CreateLinkedTokenSource(token);
                // Frames are forwarded only while Revision is unchanged, so a session change
                // silences stale position reports.
                var playbackEpoch=Revision;
                LastFirstAudioMilliseconds=_firstAudioClock.ElapsedMilliseconds;
                ProcessingStage=null;
                _rtPlayback = _audio.PlayStreamAsync(
                    channel.Reader.ReadAllAsync(cancellation.Token), 24000,
                    OutputDevice,frame=>{
                        // Positions can arrive out of order; Math.Max keeps the played time from
                        // moving backwards.
                        if(frame.PositionMilliseconds is { } position)
                         lock(_rtGate) if(_rtPlaybackSeq==sequence)
                                 _rtPlayedMs=Math.Max(_rtPlayedMs,position);
                        if(playbackEpoch==Revision)
                            PlaybackChanged?.Invoke(frame with{Revision=playbackEpoch});
                    },cancellation.Token);
                var playback=_rtPlayback; var playbackSequence=sequence.Value;
                // The continuation runs on the default scheduler, and the stream is passed on so a
                // later playback cannot be finished by mistake.
                _ = playback.ContinueWith(task =>
                    OnPlaybackFinished(playbackSequence, task),
                    CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
            // Feed the first buffer so playback starts and the first-audio
            // clock matches what the user hears (TTS streams faster than
            // realtime; buffering everything first only delayed both).
            for (var offset = 0; offset < pcm.Length; offset += 24000 / 10 * 2)
                _rtChunks?.Writer.TryWrite(pcm[offset..Math.Min(pcm.Length, offset + 24000 / 10 * 2)]);
            if (started) RtTrace(VoiceTraceEvent.PlaybackStarted, null, responseId,
                metrics: new VoiceTraceMetrics(ResponseSequence:_rtResponseSeq,
                    PlaybackSequence:sequence));
        }
        if (started) Change(VoiceState.Speaking);
    }

    void OnPlaybackFinished(long playbackSequence, Task playback)
    {
        // Reading Exception marks a faulted playback as observed so it is not reported as
        // unobserved.
        _ = playback.Exception;
        bool complete;string finished;long finishedResponse;bool closed;
        lock (_rtGate) {
            // A playback superseded by a newer one must not clear the current stream or complete
            // the turn.
            if (_rtPlaybackSeq != playbackSequence) return;
            finished=_rtResponseId;finishedResponse=_rtResponseSeq;
            _rtPlaybackEndedTicks=Stopwatch.GetTimestamp();
            // Playback that faulted, was cancelled, or belongs to a cancelled response does not
            // finish the turn.
            complete = playback.IsCompletedSuccessfully
                && _rtCancelledResponse != _rtResponseId && _rtCancelledSeq != _rtResponseSeq;
            _rtPlayback = null; _rtChunks = null;
            if (_rtPausedPlayback==playbackSequence) _rtPausedPlayback=0;
            // While the response is still active more phases may follow, so the turn is completed
            // only after the server has finished too.
            if (complete && !_rtResponseActive)
                 CompleteTurn(_rtReply.ToString(),false);   // no more phases
        }
        if(complete)
        RtTrace(VoiceTraceEvent.PlaybackFinished,null,finished,
            metrics:new VoiceTraceMetrics(ResponseSequence:finishedResponse,
                PlaybackSequence:playbackSequence));
        lock (_rtGate)
            closed=!_rtResponseActive && !_rtCreateWanted && !_rtResponseCreating;
        // Speaking ends only when no response is active, wanted or being created; otherwise the
        // next response keeps the state.
        if (closed && State == VoiceState.Speaking) Change(_muted ? VoiceState.Muted : _paused ? VoiceState.Paused : VoiceState.Listening);
        if (complete) FlushFinished();
        // Playback end is one of the conditions creation waits for, so a deferred response is
        // retried here.
        CreateResponseIfReady();
    }
}
