/*
 * Streams microphone frames to the realtime backend as base64 appends while playback echo is held
 * back and local barge-in is decided on the client. Each outer pass opens one capture session with
 * a linked cancellation source published in _rtCapture, and per-session noise, echo and pre-roll
 * state. Each frame is measured for RMS and logged to the shared _rtEvidence queue. While playback
 * may still be audible, the frame is replaced by silence unless a timed local check finds the user
 * speaking. Capture ends on pause, mute, end of stream or linked cancellation, and the server
 * input buffer is then cleared before the loop reopens it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jalmera.Services;

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable
{
    private async Task RunRealtimeCaptureAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // While paused or muted, the device is stopped and the state is polled every 30 ms, so
            // capture resumes within about one poll after both flags clear.
            if (_paused || _muted)
            {
                await _audio.StopListeningAsync();
                await Task.Delay(30, token);
                continue;
            }

            // The linked source lets capture be cancelled on its own and restarted by this loop,
            // while outer cancellation still stops everything.
            using (var capture = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                _rtCapture = capture;
                var resampler = new PcmResampler16To24();
                using (var pending = new MemoryStream())
                {
                    var firstFrameTraced = false;
                    // Noise floor, echo ratio and pre-roll are declared inside the loop, so every
                    // new capture session starts learning them again from scratch.
                    var noiseFloor = new NoiseFloor();
                    SpeechTurnBoundary echoTurn = null;
                    var preRoll = new Queue<byte[]>();
                    var preRollBytes = 0;
                    long quietSince = 0L;
                    LocalCheck check = null;
                    var echoRatio = 0.15;
                    // The limit is in bytes of converted audio, at 48000 bytes per second; & -2
                    // rounds it down to an even count, so 0.25 s of BargePreRoll gives 12000.
                    var preRollLimit = (int)(BargePreRoll.TotalSeconds * 48000.0) & -2;
                    var stuckQuietTicks = (long)(StuckTurnQuiet.TotalSeconds * Stopwatch.Frequency);
                    Interlocked.Exchange(ref _rtCaptureOpenedTicks, Stopwatch.GetTimestamp());
                    Trace(VoiceTraceEvent.CaptureOpened, null, null, null,
                        new VoiceTraceMetrics(null, null, null, null, null, null, null, InputDevice, OutputDevice),
                        null, null);

                    try
                    {
                        try
                        {
                            await foreach (var frame in _audio.CaptureFramesAsync(InputDevice, capture.Token).WithCancellation(capture.Token))
                            {
                                var sum = 0.0;
                                var samples = frame.Pcm.Length / 2;
                                // Samples are read as 16-bit values scaled to [-1, 1); the i + 1
                                // bound skips a trailing odd byte, and Max(1, samples) makes an
                                // empty frame give RMS 0 instead of dividing by zero.
                                for (var i = 0; i + 1 < frame.Pcm.Length; i += 2)
                                {
                                    var sample = BitConverter.ToInt16(frame.Pcm, i) / 32768.0;
                                    sum += sample * sample;
                                }

                                var rms = Math.Sqrt(sum / Math.Max(1, samples));
                                var now = frame.CapturedAtTicks != 0L
                                    ? frame.CapturedAtTicks
                                    : Stopwatch.GetTimestamp();
                                // _rtEvidence keeps only the latest 400 frames and is shared, so
                                // it is locked for each update.
                                lock (_rtEvidence)
                                {
                                    _rtEvidence.Enqueue((now, rms, frame.IsSpeech));
                                    while (_rtEvidence.Count > 400)
                                    {
                                        _rtEvidence.Dequeue();
                                    }
                                }

                                // Traced once per capture session, on the first frame that
                                // arrives, whatever its level.
                                if (!firstFrameTraced)
                                {
                                    firstFrameTraced = true;
                                    Trace(VoiceTraceEvent.FirstVoicedFrame, null, null, null,
                                        new VoiceTraceMetrics(rms, null, null, null, null, null, null, InputDevice, OutputDevice),
                                        null, null);
                                }

                                // Breaking out ends the frame stream; the finally block and buffer
                                // clear run, and the next outer pass then stops the device.
                                if (_paused || _muted)
                                {
                                    break;
                                }

                                noiseFloor.Add(rms);
                                // The threshold is the larger of 0.0015 and six times the noise
                                // floor; with a floor of 0.001, a speech frame needs RMS above
                                // 0.006.
                                var voiced = frame.IsSpeech && rms > Math.Max(0.0015, noiseFloor.Level * 6.0);
                                var suppress = false;
                                var playbackAudible = false;
                                if (!VoiceBargeIn)
                                {
                                    lock (_rtGate)
                                    {
                                        playbackAudible = PlaybackAudible && !_rtBarged;
                                        // Input is suppressed while playback is audible or within
                                        // EchoGuard after it ended, unless a barge-in already
                                        // happened; with VoiceBargeIn on, nothing is suppressed
                                        // here.
                                        suppress = !_rtBarged && (PlaybackAudible || (_rtPlaybackEndedTicks != 0L && now - _rtPlaybackEndedTicks < (long)(EchoGuard.TotalSeconds * Stopwatch.Frequency)));
                                    }
                                }

                                var converted = resampler.Convert(frame.Pcm);
                                if (suppress && LocalBargeIn)
                                {
                                    // The pre-roll keeps recent suppressed audio up to
                                    // preRollLimit bytes, but always at least one chunk, so speech
                                    // starting just before detection can be replayed.
                                    preRoll.Enqueue(converted);
                                    preRollBytes += converted.Length;
                                    while (preRollBytes > preRollLimit && preRoll.Count > 1)
                                    {
                                        preRollBytes -= preRoll.Dequeue().Length;
                                    }

                                    if (check != null)
                                    {
                                        check.Held.Add(converted);
                                        // Only frames after EchoTail and up to the end of the
                                        // window are counted, so the tail of the echo does not
                                        // vote.
                                        if (now > check.From && now <= check.To)
                                        {
                                            check.Frames++;
                                            if (frame.IsSpeech && rms > Math.Max(EchoCheckLevel, noiseFloor.Level * 6.0))
                                            {
                                                check.Voiced++;
                                            }
                                        }

                                        if (now > check.To)
                                        {
                                            var ratio = check.Frames == 0
                                                ? 0.0
                                                : (double)check.Voiced / check.Frames;
                                            // The user counts as speaking when at least half the
                                            // window is voiced; 6 of 10 frames gives 0.6 and
                                            // passes, 4 of 10 fails.
                                            var userSpeaking = check.Frames > 0 && ratio >= 0.5;
                                            RtTrace(VoiceTraceEvent.LocalBargeCheck, null, check.Scope.ResponseId,
                                                userSpeaking ? VoiceTraceReason.LocalVoicedFrames : VoiceTraceReason.LocalEchoRejected,
                                                new VoiceTraceMetrics(check.Rms,
                                                    null, null, null, null, null, null, null, null, null, null,
                                                    null, null, null, null, null, null, null, null, null, null,
                                                    check.Played, ratio, null, null,
                                                    check.Scope.Response, check.Scope.Playback, check.Scope.Check));
                                            if (userSpeaking && LocalBarge(check.Rms, check.Played, check.Scope))
                                            {
                                                foreach (var held in check.Held)
                                                {
                                                    // Held audio is written ahead of the current frame,
                                                    // which is skipped here because clearing suppress
                                                    // lets the normal write below send it in order.
                                                    if (!ReferenceEquals(held, converted))
                                                    {
                                                        pending.Write(held);
                                                    }
                                                }

                                                suppress = false;
                                            }
                                            else
                                            {
                                                if (!userSpeaking)
                                                {
                                                    // A rejected echo raises the ratio to 1.25 times the
                                                    // measured mic-to-playback level, capped at 1 and
                                                    // never lowered; RMS 0.05 against playback 0.2 gives
                                                    // 0.3125.
                                                    echoRatio = Math.Min(1.0, Math.Max(echoRatio, check.Rms / Math.Max(check.Played, 1E-06) * 1.25));
                                                    RtTrace(VoiceTraceEvent.EchoRatioRaised, null, check.Scope.ResponseId, null, null);
                                                }

                                                ResumeIfStillValid(check.Scope);
                                            }

                                            // After any verdict, the check, pre-roll and echo
                                            // detector are reset, so the next detection starts
                                            // from fresh audio.
                                            check = null;
                                            preRoll.Clear();
                                            preRollBytes = 0;
                                            echoTurn = null;
                                        }
                                    }
                                    else if (playbackAudible)
                                    {
                                        if (echoTurn == null)
                                        {
                                            echoTurn = new SpeechTurnBoundary(2500, false, 6.0);
                                        }

                                        var played = _audio.RecentPlaybackLevel(now);
                                        // NaN, infinite, zero or negative playback levels become
                                        // 0.
                                        played = double.IsFinite(played) && played > 0.0 ? played : 0.0;
                                        // The echo reference is scaled relative to the starting
                                        // ratio 0.15, so it passes through unchanged until a
                                        // rejected echo raises echoRatio; at 0.3 it doubles.
                                        echoTurn.Push(rms, Math.Max(1, frame.Pcm.Length / 2), frame.IsSpeech, noiseFloor.Level, played * echoRatio / 0.15);
                                        if (echoTurn.HasSpeech)
                                        {
                                            var scope = StartLocalCheck(now);
                                            if (scope.HasValue)
                                            {
                                                // The check window starts EchoTail after detection
                                                // and lasts EchoWindow, both turned into Stopwatch
                                                // ticks.
                                                var from = now + (long)(EchoTail.TotalSeconds * Stopwatch.Frequency);
                                                var to = now + (long)((EchoTail + EchoWindow).TotalSeconds * Stopwatch.Frequency);
                                                // The pre-roll is copied into a separate list
                                                // because the queue keeps dropping its oldest chunks
                                                // while the check runs.
                                                var held = new List<byte[]>(preRoll.Count);
                                                foreach (var chunk in preRoll)
                                                {
                                                    held.Add(chunk);
                                                }

                                                check = new LocalCheck(scope.Value, from, to, rms, played, held);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // During the guard period after playback ends, no new
                                        // check is started and the echo detector is dropped.
                                        echoTurn = null;
                                    }
                                }
                                else
                                {
                                    // Once input is no longer suppressed locally, any pending
                                    // check and pre-roll are discarded.
                                    check = null;
                                    echoTurn = null;
                                    preRoll.Clear();
                                    preRollBytes = 0;
                                }

                                // Suppressed frames are sent as zeros of the same length, so the
                                // stream keeps its timing while the echo is kept out.
                                pending.Write(suppress ? new byte[converted.Length] : converted);
                                if (!suppress)
                                {
                                    // quietSince carries the stuck-turn timer from frame to frame;
                                    // suppressed frames reset it to 0.
                                    quietSince = CloseStuckTurn(voiced, now, quietSince, stuckQuietTicks);
                                }
                                else
                                {
                                    quietSince = 0L;
                                }

                                // Audio is flushed once 4800 bytes accumulate; GetBuffer with
                                // Length avoids a copy, and SetLength(0) reuses the stream.
                                if (pending.Length >= 4800)
                                {
                                    Send(new { type = "input_audio_buffer.append", audio = Convert.ToBase64String(pending.GetBuffer(), 0, (int)pending.Length) });
                                    pending.SetLength(0L);
                                }
                            }
                        }
                        catch (OperationCanceledException) when (!token.IsCancellationRequested)
                        {
                            Trace(VoiceTraceEvent.CaptureCanceled, null, null, null, null, null, null);
                        }
                    }
                    finally
                    {
                        // _rtCapture is cleared only if it still refers to this session, so a
                        // source published by a later session is kept.
                        if (_rtCapture == capture)
                        {
                            _rtCapture = null;
                        }
                    }

                    // The server buffer is cleared after each capture session ends without outer
                    // cancellation, so partial audio is not carried into the next one.
                    Send(new { type = "input_audio_buffer.clear" });
                }
            }
        }
    }
}
