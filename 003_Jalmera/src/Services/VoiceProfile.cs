namespace Jalmera.Services;

/// <summary>Single Jalmera voice profile: one male Spanish/English voice.</summary>
public sealed record VoiceProfile(string Gender,
    IReadOnlyList<string> Languages);

/// <summary>Turns voice off in a fixed order: stop capture first, then
/// close the session, then release the microphone. The try/finally chain
/// means a failure or cancellation in an earlier step still reaches the
/// later releases, so the microphone is never left held.</summary>
public static class VoiceLifecycle
{
    /// <summary>
    /// The gender label and language codes are the values the voice is configured with; changing
    /// them changes the one voice every session uses.
    /// </summary>
    public static VoiceProfile Profile { get; } = new("Masculina", ["es", "en"]);

    /// <summary>
    /// Each release runs even if the step before it throws, and only the first exception thrown is
    /// lost if a later step also throws.
    /// </summary>
    public static async System.Threading.Tasks.Task TurnOffAsync(IVoiceSession session)
    {
        try { await session.StopCaptureAsync(); }
        finally
        {
            try { await session.CloseSessionAsync(); }
            finally
            {
                await session.ReleaseMicrophoneAsync();
            }
        }
    }
}
