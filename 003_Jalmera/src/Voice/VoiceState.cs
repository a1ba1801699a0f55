/*
 * States a voice session can be in, from Off through listening and speaking to Error.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Headers;

namespace Jalmera.Voice;

public enum VoiceState
{
    Off,
    Checking,
    Listening,
    Responding,
    Speaking,
    AwaitingVisual,
    Ready,
    Paused,
    Muted,
    Error
}
