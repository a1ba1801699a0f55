/*
 * Handles one screenshot tool call from the realtime voice model in one of two modes, chosen by
 * whether crop arguments are present: cropping an earlier capture, or asking the user for
 * permission to take a new screenshot. Each call registers a ScreenshotOperation in _rtScreenshots
 * under _rtGate and does its awaited work outside the lock. It then rechecks ScreenshotIsCurrent
 * under the lock before writing any tool output, so results for a superseded response or a
 * cancelled token are dropped. A finished path sets answered, records a continuation and
 * _rtCreateWanted, then calls CreateResponseIfReady outside the lock; the finally block cancels
 * and reports any operation left unanswered.
 */
using System.Text.Json;
using Jalmera.Services;

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession : IVoiceSession
{
    private async Task HandleScreenshot(string? cropArguments, ScreenshotOrigin origin, string callId, CancellationToken token)
    {
        // Parse can yield null. Origin is still stamped, and the null crop later becomes an
        // invalid-region result instead of failing here.
        var crop = cropArguments != null ? ScreenshotCrop.Parse(cropArguments) : null;
        if (cropArguments != null)
        {
            origin = origin with { Capture = crop?.CaptureId, Call = callId };
        }
        // operation.Stop supplies the token that every later await and staleness check uses;
        // finally cancels it when unanswered and always disposes it.
        var operation = new ScreenshotOperation(callId, origin, token) { Consent = cropArguments == null };
        var answered = false;
        var stop = operation.Stop.Token;
        try
        {
            lock (_rtGate)
            {
                if (cropArguments == null) ScreenshotMode = _rtScreenshotMode;
                if (!ScreenshotIsCurrent(origin, stop))
                {
                    TraceStale(VoiceTraceReason.Tool, origin.Response, null);
                    // The cancelled output is written only when origin.Outgoing is the same object
                    // as the current _rtOut.
                    if (ReferenceEquals(origin.Outgoing, _rtOut))
                        ScreenshotOutput(callId, "{\"status\":\"cancelled\"}");
                    return;
                }
                if (cropArguments == null)
                {
                    // Each permission request takes a fresh generation from _rtConsentSeq (4
                    // becomes 5), and any detached operation still pending is marked Quiet.
                    operation.Generation = ++_rtConsentSeq;
                    foreach (var other in _rtScreenshots)
                        if (other.Detached) other.Quiet = true;
                }
                _rtScreenshots.Add(operation);
                if (cropArguments == null) Change(VoiceState.AwaitingVisual);
            }

            if (cropArguments != null)
            {
                CropTrace(VoiceTraceEvent.CropRequested, origin, null);
                ScreenCaptureReference? reference;
                lock (_rtGate) reference = _rtCaptureReference;
                // A null crop gives invalid-region. A missing reference, or one whose case or
                // capture id differs, gives capture-not-current. Only a full match awaits
                // PrepareCropAsync, and that await runs outside the lock.
                var result = crop is null
                    ? new ScreenCropResult("invalid-region", null)
                    : reference is null || reference.CaseId != origin.Case || reference.CaptureId != crop.CaptureId
                        ? new ScreenCropResult("capture-not-current", null)
                        : await PrepareCropAsync(reference, crop, stop);
                lock (_rtGate)
                {
                    // Returning here leaves answered false, so the finally block emits the
                    // cancellation.
                    if (!ScreenshotIsCurrent(origin, stop)) return;
                    CropTrace(VoiceTraceEvent.CropResult, origin, CropResultKind(result.Status));
                    // The status JSON is written for every result, with null coordinates when
                    // parsing failed.
                    ScreenshotOutput(callId, JsonSerializer.Serialize(new
                    {
                        status = result.Status,
                        capture = crop?.CaptureId,
                        x = crop?.X,
                        y = crop?.Y,
                        width = crop?.Width,
                        height = crop?.Height,
                        coordinates = "original, unscaled"
                    }));
                    // An image is attached only for an ok result whose PNG is 1 to 2,000,000
                    // bytes; an empty or larger crop still gets the status output above.
                    if (result.Status == "ok" && result.Png is { Length: > 0 and <= 2_000_000 } png)
                    {
                        SendImageItem(new List<object>(2)
                        {
                            new
                            {
                                type = "input_text",
                                text = JsonSerializer.Serialize(new
                                {
                                    capture = crop!.CaptureId,
                                    x = crop.X,
                                    y = crop.Y,
                                    width = crop.Width,
                                    height = crop.Height,
                                    note = "native screenshot crop; retain overview context"
                                })
                            },
                            new
                            {
                                type = "input_image",
                                image_url = "data:image/png;base64," + Convert.ToBase64String(png)
                            }
                        }, false);
                        if (_rtTurn is { } turn) turn.Screenshot = true;
                        ScreenEvidence(png);
                        if (_rtEngineCapture is { } capture && capture.CaptureId == crop.CaptureId)
                        {
                            // Crops for the matching engine capture are appended and trimmed from
                            // the front, so at most the four newest stay: adding a fifth evicts
                            // the oldest.
                            capture.Crops.Add((JsonSerializer.Serialize(new
                            {
                                capture = crop.CaptureId,
                                x = crop.X,
                                y = crop.Y,
                                width = crop.Width,
                                height = crop.Height,
                                coordinates = "original, unscaled"
                            }), png));
                            while (capture.Crops.Count > 4) capture.Crops.RemoveAt(0);
                        }
                    }
                    answered = true;
                    _rtScreenshots.Remove(operation);
                    _rtCropContinuation = origin;
                    _rtCreateWanted = true;
                    // Only these statuses record the capture id as unavailable, and it is null
                    // when no reference existed; invalid-region and capture-not-current leave
                    // _rtUnavailableCrop unchanged.
                    if (result.Status is "original-unavailable" or "resource-unavailable" or "cancelled"
                        or "not-authorized" or "original-changed" or "original-too-large")
                        _rtUnavailableCrop = reference?.CaptureId;
                }
                CreateResponseIfReady();
                return;
            }

            bool granted;
            // WaitAsync(stop) ends the wait on cancellation even if RequestScreenshot's task does
            // not. Returning here leaves answered false, so finally reports the call as cancelled.
            try { granted = await RequestScreenshot(stop).WaitAsync(stop); }
            catch (OperationCanceledException) { return; }

            bool detached;
            // A detached operation is answered through DetachedConsentAnswered rather than tool
            // output; setting answered keeps finally from emitting a cancellation.
            lock (_rtGate) detached = operation.Detached;
            if (detached)
            {
                answered = true;
                DetachedConsentAnswered(operation, granted);
                return;
            }

            lock (_rtGate)
            {
                if (!ScreenshotIsCurrent(origin, stop))
                {
                    TraceStale(VoiceTraceReason.Tool, origin.Response, null);
                    return;
                }
            }

            // The capture is read outside the lock, between two staleness checks, so a slow read
            // does not hold _rtGate, and a result that went stale meanwhile is discarded.
            var context = granted ? ReadScreenshotContext() : null;
            lock (_rtGate)
            {
                if (!ScreenshotIsCurrent(origin, stop))
                {
                    TraceStale(VoiceTraceReason.Tool, origin.Response, null);
                    return;
                }
                // Permission with an empty or missing image selects the could-not-be-taken message
                // instead of attaching.
                var attached = granted && context!.Image is { Length: > 0 };
                ScreenshotOutput(callId, attached
                    ? ScreenshotMode == "session"
                        ? "Permission granted for automatic screenshots during this voice session; the first screenshot is attached in the next message. Use it only as context for the user's question; do not describe it."
                        : "Permission granted for one screenshot; it is attached in the next message. Use it only as context for the user's question; do not describe it."
                    : granted
                        ? "Permission was granted but the screenshot could not be taken. Say so in one sentence; do not describe the screen."
                        : "Permission denied or no screen available. Continue without viewing the screen.");
                if (attached) AttachImage(context!, true);
                answered = true;
                _rtScreenshots.Remove(operation);
                _rtToolContinuation = origin.Turn;
                // The answered path finishes permission with true; finally passes false for
                // unanswered operations.
                FinishScreenshotPermission(stop, true);
                _rtCreateWanted = true;
            }
            Trace(VoiceTraceEvent.ScreenshotAnswered, null, VoiceTraceReason.Tool, null, null, null, null);
            CreateResponseIfReady();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally
        {
            // Removal runs on every exit and is harmless when the operation was already removed.
            lock (_rtGate)
            {
                _rtScreenshots.Remove(operation);
                if (!answered)
                {
                    operation.Stop.Cancel();
                    FinishScreenshotPermission(stop, false);
                    if (ReferenceEquals(origin.Outgoing, _rtOut))
                        ScreenshotOutput(callId, "{\"status\":\"cancelled\"}");
                    TraceStale(VoiceTraceReason.Tool, origin.Response, null);
                    if (cropArguments != null)
                        CropTrace(VoiceTraceEvent.CropDiscarded, origin, CropTraceResult.Cancelled);
                }
            }
            // Disposal comes last, after the lock, once nothing here still reads stop.
            operation.Stop.Dispose();
        }
    }

    /// <summary>
    /// Stop is the first member, so it is the default value.
    /// </summary>
    private enum RealtimeEnd
    {
        Stop,
        Renew
    }

    /// <summary>
    /// None is the first member, so it is the default value.
    /// </summary>
    private enum Suspicion
    {
        None,
        Playback,
        AfterPlayback,
        Warmup
    }
}
