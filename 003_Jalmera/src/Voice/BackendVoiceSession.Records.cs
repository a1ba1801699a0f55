/*
 * Declares the private nested types that BackendVoiceSession keeps state in: screenshot requests
 * and their cancellation, flags for user speech items, a turn's lists and timer, finished replies
 * and held audio frames.
 */
namespace Jalmera.Voice;

using Jalmera.Services;

using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Collections.Generic;

public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable {
    private readonly partial record struct RtScope;
    /// <summary>
    /// Capture and Call are optional and default to null, so callers may pass only the first five
    /// values.
    /// </summary>
    private readonly record struct ScreenshotOrigin(
        Guid? Session,
        Guid? Case,
        Turn Turn,
        RtScope Response,
        System.Threading.Channels.Channel<string> Outgoing,
        Guid? Capture = null,
        string? Call = null);
    private sealed class ScreenshotOperation(string call, ScreenshotOrigin origin, CancellationToken token) {
        public string Call { get; } = call;
        public ScreenshotOrigin Origin { get; } = origin;
        /// <summary>
        /// Linked to the token given at construction: cancelling that token also cancels Stop,
        /// while cancelling Stop leaves the caller's token untouched.
        /// </summary>
        public CancellationTokenSource Stop { get; } = CancellationTokenSource.CreateLinkedTokenSource(token);
        public bool Consent { get; init; }
        public long Generation { get; set; }
        public bool Detached { get; set; }
        public bool Quiet { get; set; }
    }
    private sealed class UserItem {
        public Suspicion Suspicion;
        public bool Committed;
        public bool Real;
        public bool Rejected;
        public bool Answered;
        public bool TranscriptDone;
        public bool HeldForConsent;
        public long ConsentFor;
        public string? Transcript;
        public RtScope? HeardDuring;
        public long? AudioStartMs;
        public long? AudioEndMs;
    }
    private sealed class Turn {
        /// <summary>
        /// Id and Clock are set when the Turn is constructed, so Clock reports the time elapsed
        /// since creation.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public List<string> Items { get; } = [];
        public List<string> Evidence { get; } = [];
        public List<JsonObject> Tools { get; } = [];
        public Stopwatch Clock { get; } = Stopwatch.StartNew();
        public VoicePhoto? Photo;
        public bool Screenshot;
    }
    private sealed record Finished(Turn Turn, string? Reply, bool Interrupted);
    /// <summary>
    /// Frames and Voiced are mutable counters declared in the body and start at zero, unlike the
    /// positional values, which are fixed at construction.
    /// </summary>
    private sealed record LocalCheck(RtScope Scope, long From, long To, double Rms, double Played,
        List<byte[]> Held) {
        public int Frames, Voiced;
    }
}
