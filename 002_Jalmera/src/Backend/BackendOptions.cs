using System;

namespace Jalmera.Backend;

/// <summary>
/// What the backend's start hands to the host and the provider. The defaults are the values the
/// client expects: port 59421, and a reasoning model from OpenAiConversationProvider.ReasoningModels
/// that matches the client's ReasoningDefaultModel.
/// </summary>
public sealed class BackendOptions
{
    /// <summary>Compared byte for byte with X-Jalmera-Client; at least 32 characters.</summary>
    public string ClientToken { get; set; } = "";
    public int Port { get; set; } = 59421;
    /// <summary>KIRA's model relay; when set, provider calls go below it with the KIRA bearer.</summary>
    public Uri? RelayBase { get; set; }
    /// <summary>The provider's own base address, used when no relay is set.</summary>
    public Uri ProviderBase { get; set; } = new("https://api.openai.com/v1/");
    public bool ProviderEnabled { get; set; }
    public string ProviderKey { get; set; } = "";
    /// <summary>The stored key's last write time in ticks, or 1 in relay mode; 0 when there is none.</summary>
    public long CredentialVersion { get; set; }
    /// <summary>key-missing, key-unreadable or key-format when the stored key could not be used.</summary>
    public string? ConfigurationError { get; set; }
    /// <summary>The client labels transcription usage with this same name.</summary>
    public string TranscriptionModel { get; set; } = "gpt-4o-transcribe";
    public string ResponseModel { get; set; } = "gpt-6-luna";
    public string SpeechModel { get; set; } = "gpt-4o-mini-tts";
    public string RealtimeModel { get; set; } = "gpt-realtime";
    public string RealtimeVoice { get; set; } = "cedar";
    public string ReasoningModel { get; set; } = "gpt-6.1-sol";
}
