
/*
 * Contract for a voice session: start, talk, mute, and three separate teardown steps, with
 * playback changes pushed through an event.
 */
namespace Jalmera.Services;

public interface IVoiceSession
{
    bool IsConfigured { get; }

    event Action<PlaybackFrame> PlaybackChanged;

    Task StartAsync(CancellationToken cancellationToken);
    Task TalkAsync(CancellationToken cancellationToken);
    Task SetMicrophoneMutedAsync(bool muted, CancellationToken cancellationToken);
    Task StopCaptureAsync();
    Task CloseSessionAsync();
    Task ReleaseMicrophoneAsync();
}
