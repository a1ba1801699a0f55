/*
 * Plays and records 16-bit mono PCM on Windows through the winmm waveIn/waveOut API, and cuts
 * captured audio into speech turns. Recording either reads frames from a shared WindowsEchoCapture
 * session or polls raw waveIn buffers. Each frame's RMS level goes to a SpeechTurnBoundary, and
 * the turn comes back as a 16 kHz WAV, or as an empty array if no speech was found. Playback
 * either writes one 24 kHz clip or streams chunks through a small queue of driver buffers. While
 * playback runs, its handle is published in _outputHandle under _outputGate, so pause, resume,
 * stop and volume calls act on it, and its level goes to PlayedLevel, which the echo-based
 * recorder reads. FinishTurn and cancellation end a turn from outside.
 */
using Jalmera.Services;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace Jalmera.Voice;

public sealed class WindowsAudio : IAudioDeviceEngine
{
    /// <summary>
    /// Set by FinishTurn from another thread and polled by both recording loops; each recording
    /// clears it when it begins.
    /// </summary>
    private volatile bool _finish;
    /// <summary>
    /// Guards _outputHandle, the stored volume and the pause state, and makes each
    /// open/prepare/write sequence atomic with respect to pause, resume, stop and volume calls.
    /// </summary>
    private readonly object _outputGate = new();
    /// <summary>
    /// Guards _inputHandle so the cancellation callback StopMicrophone cannot act on a device that
    /// is half opened or being closed.
    /// </summary>
    private readonly object _inputGate = new();
    /// <summary>
    /// Clamped to 1000–5000 by ConfigureListening. Each recording reads it when the turn starts, so
    /// a change during a turn only affects the next one.
    /// </summary>
    private int _silenceMilliseconds = 2500;
    /// <summary>
    /// Zero means no playback is open. The diagnostics factory is invoked once per playback call,
    /// on the caller's thread.
    /// </summary>
    private nint _outputHandle; private Func<Action<VoiceTraceEvent, VoiceTraceMetrics>>? _diagnostics;
    /// <summary>
    /// The trace delegate of the playback that last opened the output, so pause, resume and stop
    /// report into that playback's trace.
    /// </summary>
    private Action<VoiceTraceEvent, VoiceTraceMetrics>? _outputDiagnostics;
    private nint _inputHandle;
    private bool _manualFinish;
    /// <summary>
    /// One capture session shared by every echo-based recording and by CaptureFramesAsync. It is
    /// created lazily and kept across turns until StopListeningAsync detaches it.
    /// </summary>
    private WindowsEchoCapture? _echo;
    /// <summary>
    /// Becomes true only when waveOutPause succeeds. It is cleared by a successful restart or when
    /// the owning playback releases its handle. Playback loops read it to stop their timeout and
    /// stall clocks.
    /// </summary>
    private volatile bool _outputPaused;
    /// <summary>
    /// Passed to WindowsEchoCapture when a session is created, so ConfigureOutput reaches capture
    /// only once the current session has been stopped.
    /// </summary>
    private int _renderDevice = -1;
    private double _outputVolume = 1;
    /// <summary>
    /// Replaced together with each new echo session, so the noise estimate starts fresh for every
    /// session.
    /// </summary>
    private NoiseFloor _floor = new();
    public PlaybackLevel PlayedLevel { get; } = new();
    public void ConfigureDiagnostics(Func<Action<VoiceTraceEvent, VoiceTraceMetrics>>? factory) =>
        _diagnostics = factory;
    /// <summary>
    /// waveOutReset stops output and hands pending buffers back as done, which lets polling loops
    /// finish and lets headers be unprepared. The trace gets one event before the call and one
    /// after it with the native result. Callers hold _outputGate.
    /// </summary>
    private static void ResetOutput(nint handle, Action<VoiceTraceEvent, VoiceTraceMetrics>? diagnostic) { diagnostic?.Invoke(VoiceTraceEvent.OutputAbortRequested, new(HandlePresent: handle != 0)); var value = Native.waveOutReset(handle); diagnostic?.Invoke(VoiceTraceEvent.OutputResetReturned, new(NativeResult: value, HandlePresent: handle != 0)); }
    /// <summary>
    /// Registered as the cancellation callback of the raw recorder. The reset returns queued
    /// buffers, so the polling loop stops receiving audio while the cancellation check ends it.
    /// </summary>
    private void StopMicrophone()
    {
        lock (_inputGate)
            if (_inputHandle != 0)
            {
                Native.waveInStop(_inputHandle);
                Native.waveInReset(_inputHandle);
            }
    }
    public void ConfigureOutput(int device) => _renderDevice = device;
    public void SetOutputVolume(double level)
    {
        lock (_outputGate)
        {
            // NaN or infinity falls back to full volume, and finite values are clamped, e.g. 1.7 →
            // 1 and -0.2 → 0. The value is stored even with no device open, and each later open
            // applies it.
            _outputVolume = double.IsFinite(level) ? Math.Clamp(level, 0, 1) : 1;
            if (_outputHandle != 0) ApplyOutputVolume(_outputHandle);
        }
    }
    public double? CurrentOutputVolume()
    {
        lock (_outputGate)
        {
            // Returns null when nothing is playing or the query fails. Only the low word is read,
            // e.g. 0x8000 gives 32768 / 65535 ≈ 0.5.
            return _outputHandle != 0 &&
                   Native.waveOutGetVolume(_outputHandle, out var volume) == 0
                ? (volume & 0xffff) / 65535d
                : null;
        }
    }
    private void ApplyOutputVolume(nint handle)
    {
        // Scales 0–1 to 0–65535 and writes the same value into the low and high words, e.g. 0.5 →
        // 32768 → 0x80008000. Callers hold _outputGate. The native result is ignored.
        var channel = (uint)Math.Round(_outputVolume * 65535);
        Native.waveOutSetVolume(handle, channel | (channel << 16));
    }

    public double RecentPlaybackLevel(long ticks) => PlayedLevel.Recent(ticks, 800);

    public async Task StopListeningAsync()
    {
        // The exchange detaches the session atomically, so only one caller disposes it. The next
        // recording then builds a new session and a new noise floor.
        var echo = Interlocked.Exchange(ref _echo, null);
        if (echo is not null) await echo.DisposeAsync();
    }
    public Task<byte[]> RecordTurnAsync(int device, Action? speechStarted, CancellationToken token) =>
        RecordTurnAsync(device, speechStarted, _ => { }, token);
    public async Task<byte[]> RecordTurnAsync(int device, Action? speechStarted, Action<CaptureSignal> diagnostic, CancellationToken token)
    {
        // Clears any FinishTurn left over from an earlier turn.
        _finish = false;
        if (_echo is null) { _echo = new WindowsEchoCapture(device, _renderDevice, 1, 0); _floor = new(); }
        var echo = _echo; using var buffer = new MemoryStream();
        var boundary = new SpeechTurnBoundary(_silenceMilliseconds, _manualFinish, 6);
        // sampled starts at -4000 so the very first frame already passes the 4000-sample test and
        // emits a summary. lowSample makes the tap-started event fire once per turn.
        var started = false; var lowSample = false; long samples = 0, sampled = -4000, speechSample = 0;
        while (!_finish)
        {
            EchoAudioFrame frame;
            try { frame = await echo.ReadFrameAsync(token); }
            catch (System.Threading.Channels.ChannelClosedException closed) { throw new InvalidOperationException("voice-aec", closed.InnerException ?? closed); }
            var pcm = frame.Pcm; buffer.Write(pcm);
            double sumSquares = 0;
            // Frames are read as signed 16-bit samples scaled to [-1, 1). A trailing odd byte is
            // ignored.
            for (var index = 0; index + 1 < pcm.Length; index += 2)
            {
                var value = BitConverter.ToInt16(pcm, index) / 32768d;
                sumSquares += value * value;
            }
            // Math.Max keeps an empty frame from dividing by zero, so its RMS is 0. samples counts
            // 16-bit samples across the whole turn.
            var rms = Math.Sqrt(sumSquares / Math.Max(1, pcm.Length / 2)); samples += pcm.Length / 2;
            var wasStarted = boundary.Started; _floor.Add(rms);
            // Output level is taken at the frame's capture time, or at now when the frame has
            // none, so speech can be judged against what was being played then.
            var recentOutput = PlayedLevel.Recent(frame.CapturedAtTicks != 0 ? frame.CapturedAtTicks : Stopwatch.GetTimestamp(), 800);
            var end = boundary.Push(rms, pcm.Length / 2, frame.IsSpeech, _floor.Level, recentOutput);
            // Marks speech onset as the start of the frame that began it, backing off the frame's
            // length at 16 kHz in Stopwatch ticks. E.g. 320 samples at a 10 MHz Stopwatch gives
            // 320 × 10,000,000 / 16000 = 200,000 ticks, which is 20 ms.
            if (!wasStarted && boundary.Started) speechSample = frame.CapturedAtTicks - (pcm.Length / 2) * Stopwatch.Frequency / 16000;
            // Forgets the onset while the boundary is not started, so a candidate reported later
            // carries its own onset.
            if (!boundary.Started) speechSample = 0;
            if (!lowSample)
            {
                lowSample = true;
                diagnostic(new(rms, boundary.CandidateMilliseconds, samples / 16, frame.IsSpeech, VoiceTraceEvent.SignalTapStarted, echo.InputEndpoint, echo.OutputEndpoint, null, echo.EchoSuppression, null, null, null));
            }
            // 4000 samples is 250 ms at 16 kHz, so summaries come about four times a second.
            // samples / 16 is the turn's elapsed milliseconds.
            if (samples - sampled >= 4000)
            {
                sampled = samples;
                diagnostic(new(rms, boundary.CandidateMilliseconds, samples / 16, frame.IsSpeech, VoiceTraceEvent.SignalSldFrameSummary, null, null, null, null, WindowsAudio.FiniteOrNull(_floor.Level), WindowsAudio.FiniteOrNull(boundary.Gate), recentOutput));
            }
            // speechStarted fires at most once per turn, on the first frame where the boundary
            // reports speech.
            if (boundary.HasSpeech && !started)
            {
                started = true;
                diagnostic(new(rms, boundary.CandidateMilliseconds, samples / 16, frame.IsSpeech, VoiceTraceEvent.SignalSpeechCandidateStarted, null, null, speechSample, null, WindowsAudio.FiniteOrNull(_floor.Level), WindowsAudio.FiniteOrNull(boundary.Gate), recentOutput));
                speechStarted?.Invoke();
            }
            // The loop leaves before the trim below, so the final frame's audio stays in the
            // buffer.
            if (end) break;
            // Before speech starts, only the newest 400 × 32 = 12,800 bytes are kept, which is 400
            // ms at 16 kHz. This keeps memory bounded while still holding audio just before the
            // onset. The tail moves to the front, and Position is set to the end so the next Write
            // appends.
            if (!boundary.Started && buffer.Length > 400 * 32)
            {
                var bytes = buffer.GetBuffer(); System.Buffer.BlockCopy(bytes, (int)buffer.Length - 400 * 32, bytes, 0, 400 * 32);
                buffer.SetLength(400 * 32); buffer.Position = 400 * 32;
            }
        }
        // A turn that ended by boundary or FinishTurn while cancellation was requested still
        // throws instead of returning audio.
        token.ThrowIfCancellationRequested();
        return boundary.HasSpeech ? Wav(buffer.ToArray(), 16000) : [];
    }

    /// <summary>
    /// Yields frames from the same shared session until the token cancels or the channel closes. It
    /// does not buffer audio, run turn detection or look at _finish.
    /// </summary>
    public async IAsyncEnumerable<EchoAudioFrame> CaptureFramesAsync(int device, [global::System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
    {
        if (_echo is null)
        {
            _echo = new WindowsEchoCapture(device, _renderDevice, 1, 0); _floor = new();
        }
        var echo = _echo;
        while (true)
        {
            EchoAudioFrame frame;
            try { frame = await echo!.ReadFrameAsync(token); }
            catch (System.Threading.Channels.ChannelClosedException closed) { throw new InvalidOperationException("voice-aec", closed.InnerException ?? closed); }
            yield return frame;
        }
    }

    /// <summary>
    /// Returns false when nothing is open or output is already paused. The trace gets 1 or 0 as a
    /// success flag, not the native error code.
    /// </summary>
    public bool PausePlayback()
    {
        lock (_outputGate)
        {
            if (_outputHandle == 0 || _outputPaused) return false;
            _outputPaused = Native.waveOutPause(_outputHandle) == 0;
            _outputDiagnostics?.Invoke(VoiceTraceEvent.OutputPauseReturned, new(NativeResult: _outputPaused ? 0u : 1u));
            return _outputPaused;
        }
    }

    /// <summary>
    /// Mirror of PausePlayback. _outputPaused is cleared only if the restart succeeds, so a failed
    /// restart leaves playback counted as paused.
    /// </summary>
    public bool ResumePlayback()
    {
        lock (_outputGate)
        {
            if (_outputHandle == 0 || !_outputPaused) return false;
            var resumed = Native.waveOutRestart(_outputHandle) == 0;
            if (resumed) _outputPaused = false;
            _outputDiagnostics?.Invoke(VoiceTraceEvent.OutputResumeReturned, new(NativeResult: resumed ? 0u : 1u));
            return resumed;
        }
    }

    public void ConfigureListening(int silenceMilliseconds, bool manualFinish)
    {
        // E.g. 500 → 1000 and 8000 → 5000. Recordings read both values when a turn starts.
        _silenceMilliseconds = Math.Clamp(silenceMilliseconds, 1000, 5000);
        _manualFinish = manualFinish;
    }
    /// <summary>
    /// The cancellation callback of both playback methods. Resetting marks the pending buffers
    /// done, so their polling loops stop waiting. With no handle open, it still emits the event
    /// pair with HandlePresent false.
    /// </summary>
    public void StopPlayback()
    {
        lock (_outputGate)
        {
            if (_outputHandle != 0) { ResetOutput(_outputHandle, _outputDiagnostics); return; }
            _outputDiagnostics?.Invoke(VoiceTraceEvent.OutputAbortRequested, new(HandlePresent: false));
            _outputDiagnostics?.Invoke(VoiceTraceEvent.OutputResetReturned, new(HandlePresent: false));
        }
    }
    public static IReadOnlyList<AudioDevice> Inputs() => Enumerate(true);
    public static IReadOnlyList<AudioDevice> Outputs() => Enumerate(false);
    /// <summary>
    /// Device ids are positions 0..count-1. Any device whose caps query fails is skipped, so the
    /// returned ids can have gaps.
    /// </summary>
    private static IReadOnlyList<AudioDevice> Enumerate(bool input)
    {
        var devices = new List<AudioDevice>();
        var count = input ? Native.waveInGetNumDevs() : Native.waveOutGetNumDevs();
        for (uint i = 0; i < count; ++i)
        {
            var result = input
                ? Native.waveInGetDevCaps(i, out var caps, (uint)Marshal.SizeOf<Native.Caps>())
                : Native.waveOutGetDevCaps(i, out caps, (uint)Marshal.SizeOf<Native.Caps>());
            if (result == 0) devices.Add(new((int)i, caps.Name));
        }
        return devices;
    }
    public void FinishTurn() => _finish = true;

    /// <summary>
    /// A raw path with no echo session. It opens waveIn at 16 kHz, queues four 3200-byte buffers of
    /// 100 ms each, and polls them every 20 ms. Speech is judged by RMS alone.
    /// </summary>
    public Task<byte[]> RecordTurnAsync(int device, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            _finish = false;
            var format = Native.Format.Pcm(16000);
            nint handle = 0;
            var headers = new List<Buffer>();
            using var buffer = new MemoryStream();
            // Settings are captured once so ConfigureListening during the turn cannot change this
            // turn.
            var silenceMilliseconds = _silenceMilliseconds;
            var manualFinish = _manualFinish;
            var boundary = new SpeechTurnBoundary(silenceMilliseconds, manualFinish, 6);
            // The registration is disposed after the finally block. The finally block clears
            // _inputHandle under _inputGate first, so a late callback finds no handle.
            using var stopRegistration = cancellationToken.Register(StopMicrophone);
            try
            {
                // Cancellation is checked under the lock before opening and before starting, so
                // StopMicrophone cannot slip in between.
                lock (_inputGate)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Check(Native.waveInOpen(out handle, (uint)device, ref format, 0, 0, 0));
                    _inputHandle = handle;
                    for (var i = 0; i < 4; ++i)
                    {
                        var header = new Buffer(new byte[3200]);
                        headers.Add(header);
                        Check(Native.waveInPrepareHeader(handle, header.Header, Buffer.HeaderSize));
                        // Set straight after a successful prepare, so cleanup unprepares exactly
                        // the headers that were prepared.
                        header.Prepared = true;
                        Check(Native.waveInAddBuffer(handle, header.Header, Buffer.HeaderSize));
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    Check(Native.waveInStart(handle));
                }
                // A turn is cut off as a device failure after 80 seconds.
                var started = DateTimeOffset.UtcNow;
                // Stays false until the boundary ends the turn or FinishTurn is seen.
                var done = false;
                while (!done)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (DateTimeOffset.UtcNow - started > TimeSpan.FromSeconds(80)) throw new InvalidOperationException("voice-device");
                    foreach (var header in headers)
                    {
                        // The driver writes into the unmanaged header, so it is read back each
                        // poll. Bit 1 is the done flag, and buffers without it are still being
                        // filled.
                        var value = Marshal.PtrToStructure<Native.Header>(header.Header);
                        if ((value.Flags & 1) == 0) continue;
                        var pcm = new byte[(int)value.BytesRecorded];
                        Marshal.Copy(header.Data, pcm, 0, pcm.Length);
                        buffer.Write(pcm);
                        double sumSquares = 0;
                        for (var offset = 0; offset + 1 < pcm.Length; offset += 2)
                        {
                            var sample = BitConverter.ToInt16(pcm, offset) / 32768d;
                            sumSquares += sample * sample;
                        }
                        // No speech flag, floor or playback level exists on this path, so the
                        // boundary gets null and zeros. _finish also ends the turn after the
                        // current buffer.
                        if (boundary.Push(Math.Sqrt(sumSquares / Math.Max(1, pcm.Length / 2)), pcm.Length / 2, null, 0, 0) || _finish)
                        {
                            done = true; break;
                        }
                        // Same 400 ms pre-roll trim as the echo path.
                        if (!boundary.Started && buffer.Length > 400 * 32)
                        {
                            var bytes = buffer.GetBuffer();
                            System.Buffer.BlockCopy(bytes, (int)buffer.Length - 400 * 32, bytes, 0, 400 * 32);
                            buffer.SetLength(400 * 32);
                            buffer.Position = 400 * 32;
                        }
                        // Hands the consumed buffer back to the driver so four stay in rotation.
                        Check(Native.waveInAddBuffer(handle, header.Header, Buffer.HeaderSize));
                    }
                    // Checked again so FinishTurn ends the turn within one 20 ms poll even when no
                    // buffer completed.
                    if (_finish) done = true;
                    if (!done) await Task.Delay(20, cancellationToken);
                }
                return boundary.HasSpeech ? Wav(buffer.ToArray(), 16000) : [];
            }
            finally
            {
                // Cleanup clears the shared handle only if it is still this call's, then stops,
                // resets, unprepares and closes under the lock. Unmanaged memory is freed after
                // the device no longer owns it.
                if (handle != 0)
                {
                    lock (_inputGate)
                    {
                        if (_inputHandle == handle) _inputHandle = 0;
                        Native.waveInStop(handle); Native.waveInReset(handle);
                        foreach (var header in headers)
                            if (header.Prepared) Native.waveInUnprepareHeader(handle, header.Header, Buffer.HeaderSize);
                        Native.waveInClose(handle);
                    }
                }
                foreach (var item in headers) item.Dispose();
            }
        }, cancellationToken);
    }
    /// <summary>
    /// Plays one whole clip from a single driver buffer and polls its position every 40 ms to
    /// report frames and level.
    /// </summary>
    public Task PlayAsync(byte[] pcm, int sampleRate, int device, Action<PlaybackFrame> frame, CancellationToken cancellationToken)
    {
        var diagnostic = _diagnostics?.Invoke();
        return Task.Run(async () =>
        {
            // Only 24 kHz, non-empty clips of at most 8,000,000 bytes with an even length are
            // accepted.
            if (sampleRate != 24000 || pcm.Length is 0 or > 8_000_000 || pcm.Length % 2 != 0)
                throw new InvalidOperationException("voice-protocol");
            var device_handle = nint.Zero;
            var format = Native.Format.Pcm(sampleRate);
            // Copies the clip into unmanaged memory. It is freed when the lambda ends, after the
            // finally block has unprepared it.
            using var buffer = new Buffer(pcm);
            using var stopRegistration = cancellationToken.Register(StopPlayback);
            try
            {
                // Open, volume, prepare and write happen under the lock, and the handle is
                // published so pause, stop and volume reach this playback.
                lock (_outputGate)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Check(Native.waveOutOpen(out device_handle, (uint)device, ref format, 0, 0, 0));
                    _outputHandle = device_handle;
                    _outputDiagnostics = diagnostic;
                    ApplyOutputVolume(device_handle);
                    diagnostic?.Invoke(VoiceTraceEvent.OutputRenderOpened, new(OutputDevice: device));
                    Check(Native.waveOutPrepareHeader(device_handle, buffer.Header, Buffer.HeaderSize));
                    buffer.Prepared = true;
                    Check(Native.waveOutWrite(device_handle, buffer.Header, Buffer.HeaderSize));
                }
                // The clock runs only while output is not paused. The limit is the clip length
                // plus 5 s: 24 kHz × 2 bytes is 48,000 bytes a second, so 480,000 bytes gives 10 +
                // 5 = 15 s.
                var playing = Stopwatch.StartNew();
                while ((Marshal.PtrToStructure<Native.Header>(buffer.Header).Flags & 1) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (_outputPaused) playing.Stop(); else playing.Start();
                    if (playing.Elapsed > TimeSpan.FromSeconds(pcm.Length / 48000.0 + 5)) throw new InvalidOperationException("voice-device");
                    // Requests a byte position (type 4). The answer is used only if the driver
                    // kept that type.
                    var mm = new Native.MmTime { Type = 4 };
                    if (Native.waveOutGetPosition(device_handle, ref mm,
                        (uint)Marshal.SizeOf<Native.MmTime>()) == 0 && mm.Type == 4)
                    {
                        // The position is rounded down to a whole sample and capped at the clip
                        // length. position / 48 is milliseconds, e.g. byte 96,000 → 2000 ms. Up to
                        // 128 samples from there go to the frame, and none at the end.
                        var position = Math.Min(mm.Value & 0xfffffffeU, (uint)pcm.Length);
                        var samples = new float[Math.Min(128, (pcm.Length - (int)position) / 2)];
                        for (var i = 0; i < samples.Length; ++i)
                            samples[i] = BitConverter.ToInt16(pcm, (int)position + i * 2) / 32768f;
                        PlayedLevel.Report(PlaybackLevel.Rms(pcm, (int)position, 80 * 48));
                        frame(new(true, samples, 0, 1, position / 48));
                    }
                    await Task.Delay(40, cancellationToken);
                }
            }
            finally
            {
                // Runs on success, failure or cancellation. The shared handle and pause state are
                // cleared only if this call still owns them.
                if (device_handle != 0)
                {
                    lock (_outputGate)
                    {
                        if (_outputHandle == device_handle) { _outputHandle = 0; _outputPaused = false; }
                        ResetOutput(device_handle, diagnostic);
                        if (buffer.Prepared) Native.waveOutUnprepareHeader(device_handle, buffer.Header, Buffer.HeaderSize);
                        Native.waveOutClose(device_handle);
                        diagnostic?.Invoke(VoiceTraceEvent.OutputRenderClosed, new(PendingBuffers: 0, AudioBytes: pcm.Length));
                    }
                }
                // A final empty frame is always sent, even when the device never opened.
                frame(new(false, [], 0, 0));
            }
        }, cancellationToken);
    }
    /// <summary>
    /// Builds the 44-byte header for mono 16-bit PCM with little-endian fields. The RIFF size is 36
    /// + data and the byte rate is rate × 2. E.g. 32,000 bytes at 16 kHz gives RIFF size 32,036,
    /// one second of audio.
    /// </summary>
    public static byte[] Wav(byte[] pcm, int sampleRate)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + pcm.Length);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(pcm.Length);
        writer.Write(pcm);
        return stream.ToArray();
    }
    /// <summary>
    /// Keeps a 24 kHz output open that plays 4800 zero bytes (100 ms) in a loop until disposed. It
    /// never touches _outputHandle, so pause, stop and volume do not reach it.
    /// </summary>
    internal static IDisposable KeepRenderActive(int device) => new SilentRender(device);
    private sealed class SilentRender : IDisposable
    {
        private nint _handle;
        private readonly Buffer _buffer = new(new byte[4800]);
        public SilentRender(int device)
        {
            try
            {
                var format = Native.Format.Pcm(24000);
                Check(Native.waveOutOpen(out _handle, (uint)device, ref format, 0, 0, 0));
                var header = Marshal.PtrToStructure<Native.Header>(_buffer.Header);
                // 0x8 | 0x4 marks the buffer as both start and end of a loop, and Loops =
                // uint.MaxValue repeats it.
                header.Flags = 0x8 | 0x4; header.Loops = uint.MaxValue;
                Marshal.StructureToPtr(header, _buffer.Header, false);
                Check(Native.waveOutPrepareHeader(_handle, _buffer.Header, Buffer.HeaderSize));
                _buffer.Prepared = true;
                Check(Native.waveOutWrite(_handle, _buffer.Header, Buffer.HeaderSize));
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// The reset comes before unprepare because a buffer still held by the driver cannot be
        /// unprepared.
        /// </summary>
        public void Dispose()
        {
            if (_handle != 0)
            {
                Native.waveOutReset(_handle);
                if (_buffer.Prepared) Native.waveOutUnprepareHeader(_handle, _buffer.Header, Buffer.HeaderSize);
                Native.waveOutClose(_handle); _handle = 0;
            }
            _buffer.Dispose();
        }
    }
    /// <summary>
    /// Maps any nonzero winmm result to one "voice-device" failure.
    /// </summary>
    private static void Check(uint result)
    {
        if (result != 0) throw new InvalidOperationException("voice-device");
    }
    /// <summary>
    /// A producer/consumer player. Reader pumps validated chunks into a bounded channel. The loop
    /// polls every 15 ms, retires finished buffers, keeps up to four chunks with the driver, and
    /// opens the device only when the first chunk arrives.
    /// </summary>
    public Task PlayStreamAsync(IAsyncEnumerable<byte[]> chunks, int sampleRate, int device,
        Action<PlaybackFrame> frame, CancellationToken cancellationToken)
    {
        var diagnostic = _diagnostics?.Invoke();
        return Task.Run(async () =>
        {
            if (sampleRate != 24000) throw new InvalidOperationException("voice-protocol");
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Capacity 8 pushes back on the source when playback falls behind.
            var incoming = Channel.CreateBounded<byte[]>(8);
            async Task Reader()
            {
                try
                {
                    await foreach (var value in chunks.WithCancellation(lifetime.Token))
                    {
                        // Each chunk must be 2–8192 bytes with an even length.
                        if (value.Length > 8192 || value.Length == 0 || value.Length % 2 != 0)
                            throw new InvalidOperationException("voice-protocol");
                        await incoming.Writer.WriteAsync(value, lifetime.Token);
                    }
                    // Normal completion lets the loop drain and exit. On error the channel
                    // completes with it and the task faults, so the loop can surface it.
                    incoming.Writer.TryComplete();
                }
                catch (Exception error) { incoming.Writer.TryComplete(error); throw; }
            }
            var reader = Reader();
            // Start is the chunk's byte offset in the whole stream, matching the driver's byte
            // position since chunks go to one handle in order. E.g. chunks of 4000 and 4000 start
            // at 0 and 4000.
            var queued = new Queue<(Buffer Buffer, byte[] Bytes, long Start)>();
            long suppliedBytes = 0;
            nint device_handle = 0;
            var format = Native.Format.Pcm(sampleRate);
            using var stopRegistration = cancellationToken.Register(StopPlayback);
            Exception? failure = null;
            var stalled = Stopwatch.StartNew();
            long previousPosition = -1;
            try
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Rethrows the reader's error without waiting for the queue to drain.
                    if (reader.IsFaulted) await reader;
                    // Only the front is retired, in write order, and each header is unprepared
                    // before its memory is freed.
                    while (queued.TryPeek(out var done)
                           && (Marshal.PtrToStructure<Native.Header>(done.Buffer.Header).Flags & 1) != 0)
                    {
                        Check(Native.waveOutUnprepareHeader(device_handle, done.Buffer.Header, Buffer.HeaderSize));
                        queued.Dequeue().Buffer.Dispose();
                    }
                    // At most four buffers are with the driver. Extra chunks wait in the channel.
                    while (queued.Count < 4 && incoming.Reader.TryRead(out var bytes))
                    {
                        suppliedBytes += bytes.Length;
                        // The 8,000,000-byte cap applies to the running total of the stream.
                        if (suppliedBytes > 8_000_000)
                            throw new InvalidOperationException("voice-protocol");
                        var buffer = new Buffer(bytes);
                        queued.Enqueue((buffer, bytes, suppliedBytes - bytes.Length));
                        lock (_outputGate)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (device_handle == 0)
                            {
                                Check(Native.waveOutOpen(out device_handle, (uint)device, ref format, 0, 0, 0));
                                _outputHandle = device_handle;
                                _outputDiagnostics = diagnostic;
                                ApplyOutputVolume(device_handle);
                                diagnostic?.Invoke(VoiceTraceEvent.OutputRenderOpened, new(OutputDevice: device));
                            }
                            Check(Native.waveOutPrepareHeader(device_handle, buffer.Header, Buffer.HeaderSize));
                            buffer.Prepared = true;
                            Check(Native.waveOutWrite(device_handle, buffer.Header, Buffer.HeaderSize));
                        }
                    }
                    if (device_handle != 0)
                    {
                        var mm = new Native.MmTime { Type = 4 };
                        if (Native.waveOutGetPosition(device_handle, ref mm,
                            (uint)Marshal.SizeOf<Native.MmTime>()) == 0 && mm.Type == 4)
                        {
                            long position = mm.Value & 0xfffffffeU;
                            // The stall clock restarts whenever the position moves, nothing is
                            // queued, or output is paused. Otherwise 5 s at the same position
                            // counts as a device failure.
                            if (position != previousPosition || queued.Count == 0 || _outputPaused)
                            {
                                stalled.Restart(); previousPosition = position;
                            }
                            else if (stalled.Elapsed > TimeSpan.FromSeconds(5)) throw new InvalidOperationException("voice-device");
                            // Finds the queued chunk holding the play position. If none holds it,
                            // the frame carries no samples.
                            var current = queued.FirstOrDefault(p =>
                                position >= p.Start && position < p.Start + p.Bytes.Length);
                            if (current.Bytes is not null)
                            {
                                var offset = (int)(position - current.Start);
                                var samples = new float[Math.Min(128, (current.Bytes.Length - offset) / 2)];
                                for (var i = 0; i < samples.Length; ++i)
                                    samples[i] = BitConverter.ToInt16(current.Bytes, offset + i * 2) / 32768f;
                                PlayedLevel.Report(PlaybackLevel.Rms(current.Bytes, offset, 40 * 48));
                                frame(new(true, samples, 0, queued.Count, position / 48));
                            }
                            else frame(new(false, [], 0, queued.Count, position / 48));
                        }
                    }
                    // Completion is done only once the writer is complete and the channel is
                    // empty, so exit waits for every chunk to be played and retired. Awaiting
                    // reader surfaces a reader fault.
                    if (queued.Count == 0 && incoming.Reader.Completion.IsCompleted)
                    {
                        await reader;
                        break;
                    }
                    await Task.Delay(15, cancellationToken);
                }
            }
            catch (Exception error) { failure = error; }
            finally
            {
                // Stops the reader's enumeration and any write blocked on the full channel.
                lifetime.Cancel();
                lock (_outputGate)
                {
                    if (_outputHandle == device_handle) { _outputHandle = 0; _outputPaused = false; }
                    if (device_handle != 0)
                    {
                        // The reset returns every queued buffer, so all can be unprepared before
                        // close.
                        ResetOutput(device_handle, diagnostic);
                        foreach (var pair in queued)
                            if (pair.Buffer.Prepared) Native.waveOutUnprepareHeader(device_handle, pair.Buffer.Header, Buffer.HeaderSize);
                        Native.waveOutClose(device_handle);
                    }
                }
                foreach (var pair in queued) pair.Buffer.Dispose();
                // Counts chunks accepted but never played.
                if (incoming.Reader.Count > 0) diagnostic?.Invoke(VoiceTraceEvent.OutputResetInitiated, new(null, null, null, null, null, null, null, null, null, null, null, null, null, incoming.Reader.Count));
                diagnostic?.Invoke(VoiceTraceEvent.OutputRenderClosed, new(null, null, null, null, 0, null, (int)suppliedBytes, null, null, null, null, null, null, incoming.Reader.Count));
                // Reader errors are ignored here because the loop already surfaced any that
                // mattered.
                try { await reader; } catch (Exception) { }
                frame(new(false, [], 0, 0));
                if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }, cancellationToken);
    }
    /// <summary>
    /// winmm entry points. Every one returns a result code where 0 means success, which Check
    /// relies on.
    /// </summary>
    private static class Native
    {
        [DllImport("winmm.dll")] public static extern uint waveInGetNumDevs();
        [DllImport("winmm.dll")] public static extern uint waveOutGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        public static extern uint waveInGetDevCaps(nuint id, out Caps caps, uint size);
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        public static extern uint waveOutGetDevCaps(nuint id, out Caps caps, uint size);
        [DllImport("winmm.dll")] public static extern uint waveInOpen(out nint handle, uint id,
            ref Format format, nint callback, nint instance, uint flags);
        [DllImport("winmm.dll")] public static extern uint waveInPrepareHeader(nint handle, nint header, uint size);
        [DllImport("winmm.dll")] public static extern uint waveInUnprepareHeader(nint handle, nint header, uint size);
        [DllImport("winmm.dll")] public static extern uint waveInAddBuffer(nint handle, nint header, uint size);
        [DllImport("winmm.dll")] public static extern uint waveInStart(nint handle);
        [DllImport("winmm.dll")] public static extern uint waveInStop(nint handle);
        [DllImport("winmm.dll")] public static extern uint waveInReset(nint handle);
        [DllImport("winmm.dll")] public static extern uint waveInClose(nint handle);
        [DllImport("winmm.dll")] public static extern uint waveOutOpen(out nint handle, uint id,
            ref Format format, nint callback, nint instance, uint flags);
        [DllImport("winmm.dll")] public static extern uint waveOutPrepareHeader(nint handle, nint header, uint size);
        [DllImport("winmm.dll")] public static extern uint waveOutUnprepareHeader(nint handle, nint header, uint size);
        [DllImport("winmm.dll")] public static extern uint waveOutWrite(nint handle, nint header, uint size);
        [DllImport("winmm.dll")] public static extern uint waveOutGetPosition(nint handle, ref MmTime time, uint size);
        [DllImport("winmm.dll")] public static extern uint waveOutReset(nint handle);
        [DllImport("winmm.dll")] public static extern uint waveOutSetVolume(nint handle, uint volume);
        [DllImport("winmm.dll")] public static extern uint waveOutGetVolume(nint handle, out uint volume);
        [DllImport("winmm.dll")] public static extern uint waveOutPause(nint handle);
        [DllImport("winmm.dll")] public static extern uint waveOutRestart(nint handle);
        [DllImport("winmm.dll")] public static extern uint waveOutClose(nint handle);
        /// <summary>
        /// Pack = 2 gives the 18-byte native layout. Pcm(16000) gives 32,000 bytes a second with a
        /// 2-byte block, and Extra stays 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)] public struct Format
        {
            public ushort Tag, Channels; public uint Samples, BytesPerSecond;
            public ushort Block, Bits, Extra;
            public static Format Pcm(int rate) => new()
            { Tag=1, Channels=1, Samples=(uint)rate, BytesPerSecond=(uint)(rate*2), Block=2, Bits=16 };
        }
        /// <summary>
        /// The device name is held in a fixed 32-character UTF-16 field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] public struct Caps
        { public ushort Manufacturer, Product; public uint Version;
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)] public string Name;
          public uint Formats; public ushort Channels, Reserved; public uint Support; }
        /// <summary>
        /// Mirrors the native buffer header. Flags carries the done bit and the loop bits.
        /// </summary>
        public struct Header { public nint Data; public uint BufferLength, BytesRecorded;
            public nuint User; public uint Flags, Loops; public nint Next; public nuint Reserved; }
        /// <summary>
        /// Only the type word and the first 32-bit value of the native time union are mapped,
        /// within its 12-byte size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 12)] public struct MmTime
        { [FieldOffset(0)] public uint Type; [FieldOffset(4)] public uint Value; }
    }
    /// <summary>
    /// Owns an unmanaged copy of the audio and a header pointing at it. Prepared records whether
    /// the header must be unprepared before Dispose frees both blocks.
    /// </summary>
    private sealed class Buffer : IDisposable
    {
        public nint Data { get; }
        public nint Header { get; }
        public bool Prepared { get; set; }
        public static uint HeaderSize => (uint)Marshal.SizeOf<Native.Header>();
        public Buffer(byte[] data)
        {
            Data = Marshal.AllocHGlobal(data.Length);
            Header = Marshal.AllocHGlobal((int)HeaderSize);
            Marshal.Copy(data, 0, Data, data.Length);
            Marshal.StructureToPtr(new Native.Header { Data = Data, BufferLength = (uint)data.Length }, Header, false);
        }
        public void Dispose() { Marshal.FreeHGlobal(Header); Marshal.FreeHGlobal(Data); }
    }
    /// <summary>
    /// Turns NaN or infinity into null so diagnostics never carry non-finite levels.
    /// </summary>
    internal static double? FiniteOrNull(double value) => double.IsFinite(value) ? value : null;
}
