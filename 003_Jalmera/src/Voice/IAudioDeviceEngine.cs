/*
 * Declares how an audio engine records one spoken turn and plays PCM audio. Only the basic
 * RecordTurnAsync, FinishTurn and PlayAsync lack defaults; other members forward to simpler
 * overloads, return neutral values or do nothing.
 */
using Jalmera.Services;

namespace Jalmera.Voice;

/// <summary>Shared capture/playback contract for audio device engines.</summary>
public interface IAudioDeviceEngine
{
	Task<byte[]> RecordTurnAsync(int device, CancellationToken cancellationToken);
	/// <summary>
	/// By default the speechStarted callback is dropped, so it is never invoked unless an engine
	/// overrides this overload.
	/// </summary>
	Task<byte[]> RecordTurnAsync(int device, Action speechStarted, CancellationToken cancellationToken)
		=> RecordTurnAsync(device, cancellationToken);
	/// <summary>
	/// The diagnostic callback is ignored by default, and the call falls through both overloads to
	/// the basic recording.
	/// </summary>
	Task<byte[]> RecordTurnAsync(int device, Action speechStarted, Action<CaptureSignal>? diagnostic, CancellationToken cancellationToken)
		=> RecordTurnAsync(device, speechStarted, cancellationToken);
	void ConfigureOutput(int device) { }
	void SetOutputVolume(double level) { }
	double RecentPlaybackLevel(long ticks) => 0;
	void ConfigureDiagnostics(Func<Action<VoiceTraceEvent, VoiceTraceMetrics>>? factory) { }
	Task StopListeningAsync() => Task.CompletedTask;
	void StopPlayback() { }
	void ConfigureListening(int silenceMilliseconds, bool manualFinish) { }
	/// <summary>
	/// Callers must only request frames from engines that override this default.
	/// </summary>
	IAsyncEnumerable<EchoAudioFrame> CaptureFramesAsync(int device, CancellationToken cancellationToken) => throw new NotSupportedException();
	bool PausePlayback() => false;
	bool ResumePlayback() => false;
	void FinishTurn();
	/// <summary>Plays streamed audio chunks one after another, awaiting each chunk before the next; engines may override this.</summary>
	async Task PlayStreamAsync(IAsyncEnumerable<byte[]> chunks, int sampleRate, int device, Action<PlaybackFrame>? frame, CancellationToken cancellationToken)
	{
		// WaitAsync ends the wait on cancellation even if PlayAsync ignores the token.
		await foreach (var chunk in chunks.WithCancellation(cancellationToken))
			await PlayAsync(chunk, sampleRate, device, frame, cancellationToken).WaitAsync(cancellationToken);
	}
	Task PlayAsync(byte[] pcm, int sampleRate, int device, Action<PlaybackFrame>? frame, CancellationToken cancellationToken);
}
