/*
 * Runs one realtime voice connection for a case. It resets the shared turn state under _rtGate,
 * asks the backend to start a realtime session, connects the transport with the returned model and
 * client secret, then loops handing server messages to HandleServerEvent. Outgoing messages pass
 * through an unbounded channel drained by one sender task while a capture task runs alongside, and
 * if either of them finishes the connection is treated as closed. The loop returns Renew when the
 * connection is old enough and quiet or expired, otherwise Stop, and the finally block tears
 * everything down.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using Jalmera.Services;

namespace Jalmera.Voice;

/// <summary>
/// Backend-backed realtime voice session.
/// </summary>
public sealed partial class BackendVoiceSession : IVoiceSession
{
    private async Task<RealtimeEnd> RealtimeLoopAsync(Guid caseId, CancellationToken cancellationToken, bool first)
    {
        await using var transport = RealtimeTransportFactory();
        var stopwatch = Stopwatch.StartNew();
        // Cleared so an expiry seen on the previous connection cannot trigger an immediate renew
        // on this one.
        _rtExpired = false;
        Task<string?>? receive = null;
        Task? renew = null;
        // Linked so the finally block can stop the sender and capture tasks without cancelling the
        // caller's token.
        using var running = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // SingleReader holds because SendOutgoingAsync is the only consumer.
        var outgoing = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        Task? sending = null, capturing = null;
        // Fields are reset under the gate because event handlers read them, and any analysis left
        // from the previous connection is ended as SessionEnded.
        lock (_rtGate)
        {
            var oldTurn = _rtAnalysis;
            if (oldTurn is not null) EndAnalysis(oldTurn, VoiceTraceReason.SessionEnded);
            CancelScreenshots();
            _rtScreenshotOutputs.Clear();
            _rtReplyEvidence.Clear();
            _rtExchanges.Clear();
            _rtCaptureReference = null;
            _rtUnavailableCrop = null;
            _rtEngineCapture = null;
            _rtActive = true;
            _rtStopped = false;
            _rtOut = outgoing;
            _rtItems.Clear();
            _rtTruncated.Clear();
            _rtFinishing.Clear();
            _rtTurn = _rtNextTurn = null; _rtToolContinuation = null;
            _rtBarged = _rtServerSpeechOpen = _rtTurnForced = _rtVerifyNext = _rtTextPhase = false;
            _rtCreateWanted = _rtResponseCreating = false;
            NewResponseState();
            _rtLastImageHash = null;
            _rtImageItems.Clear();
            _rtPanelImageItems.Clear();
            _rtAnalysisNotes.Clear();
            _rtPlaybackEndedTicks = 0;
            _rtResponseText.Clear();
            _rtPauseOwner = _rtPausedPlayback = _rtCancelledSeq = _rtLastPlayedResponse = 0;
        }
        lock (_rtEvidence) _rtEvidence.Clear();
        try
        {
            try
            {
                var context = Context();
                _rtLastContext = context.Summary;
                using var request = Request(HttpMethod.Post, $"sessions/{_session}/realtime");
                request.Content = JsonContent.Create(new RealtimeStartRequest(caseId, context.Summary));
                using var response = await _http.SendAsync(request, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    // Only 501 and 502 bodies are parsed as a VoiceFailure; any other status, such
                    // as 500, becomes VoiceFailure("backend-error", "realtime", 500).
                    var failure = (int)response.StatusCode is 501 or 502
                        ? await response.Content.ReadFromJsonAsync<VoiceFailure>(cancellationToken)
                        : null;
                    throw new VoiceServiceException(failure ?? new VoiceFailure("backend-error", "realtime", (int)response.StatusCode));
                }
                var start = await response.Content.ReadFromJsonAsync<RealtimeStartResponse>(cancellationToken) ?? throw new InvalidOperationException("voice-protocol");
                _rtUsageModel = start.Model;
                await transport.ConnectAsync(new Uri($"{RealtimeAddress}?model={Uri.EscapeDataString(start.Model)}"), start.ClientSecret, cancellationToken);
                Trace(VoiceTraceEvent.ConnectionOpen);
                sending = Task.Run(() => SendOutgoingAsync(transport, outgoing.Reader, running.Token), running.Token);
                capturing = RunRealtimeCaptureAsync(running.Token);
                // Paused takes priority over Muted, and Listening applies only when neither is
                // set.
                Change(_paused ? VoiceState.Paused : _muted ? VoiceState.Muted : VoiceState.Listening);
                SendPanelRules();
                SendDiagnosisRules();
                SendReasoningRules();
                if (first) Greet();
                // A case change ends the loop and falls through to return Stop.
                while (!cancellationToken.IsCancellationRequested && CaseId == caseId)
                {
                    // The ??= keeps a pending receive and timer across iterations, so a timer tick
                    // never starts a second concurrent receive.
                    receive ??= transport.ReceiveAsync(cancellationToken);
                    renew ??= Task.Delay(RealtimeRenewCheck, cancellationToken);
                    var finished = await Task.WhenAny(receive, sending, capturing, renew);
                    if (finished == renew)
                    {
                        renew = null;
                        // Both conditions are required; otherwise the timer is cleared and
                        // restarted next iteration, re-checking every RealtimeRenewCheck.
                        if (stopwatch.Elapsed >= RealtimeRenewAfter && RealtimeQuiet()) return RealtimeEnd.Renew;
                        continue;
                    }
                    // Awaiting the finished task rethrows its fault; if it ended normally, the
                    // closed error is thrown instead.
                    if (finished != receive) { await finished; throw new InvalidOperationException("voice-realtime-closed"); }
                    var message = await receive;
                    receive = null;
                    // A null message means the socket closed, which counts as a renew only when
                    // the session had expired and lived past RealtimeRenewMinimum.
                    if (message is null)
                    {
                        if (_rtExpired && stopwatch.Elapsed >= RealtimeRenewMinimum) return RealtimeEnd.Renew;
                        Trace(VoiceTraceEvent.ConnectionClosed);
                        throw new InvalidOperationException(_rtExpired ? "voice-realtime-expired" : "voice-realtime-closed");
                    }
                    HandleServerEvent(message, cancellationToken);
                    // Checked again because handling the event can set _rtExpired.
                    if (_rtExpired && stopwatch.Elapsed >= RealtimeRenewMinimum) return RealtimeEnd.Renew;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
            catch (Exception failed) { Trace(VoiceTraceEvent.VoiceError); LastError = failed; Change(VoiceState.Error); }
        }
        finally
        {
            // The writer is completed and _rtOut cleared under the gate so nothing further can be
            // queued before the background tasks are cancelled and awaited with their errors
            // swallowed.
            lock (_rtGate)
            {
                var turn = _rtAnalysis;
                if (turn is not null) EndAnalysis(turn, VoiceTraceReason.SessionEnded);
                CancelScreenshots();
                _rtStopped = true; _rtActive = false;
                outgoing.Writer.TryComplete(); _rtOut = null;
            }
            running.Cancel();
            TryCancel(_rtCapture);
            StopRealtimePlayback();
            Task?[] background = [sending, capturing];
            foreach (var job in background)
            {
                if (job is null) continue;
                try { await job; } catch { }
            }
            await _audio.StopListeningAsync();
            PlaybackChanged?.Invoke(new PlaybackFrame(false, Array.Empty<float>(), Revision, null, null));
            await FlushUsageAsync();
            // Observes the exception of a receive left pending, so a later fault does not go
            // unobserved.
            receive?.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
        // Reached after caller cancellation, a caught error or a case change.
        return RealtimeEnd.Stop;
    }

    /// <summary>
    /// The connection's single sender: writes the queued messages to the socket in order until the
    /// channel is completed or the connection is cancelled.
    /// </summary>
    private static async Task SendOutgoingAsync(IRealtimeTransport transport, ChannelReader<string> outgoing, CancellationToken token)
    {
        // Ends when the writer is completed in the teardown, or throws on cancellation, which the
        // teardown's await swallows.
        await foreach (var json in outgoing.ReadAllAsync(token))
            await transport.SendAsync(json, token);
    }
}
