/*
 * Immutable records carrying realtime session start data, provider request parameters, and one
 * recorded voice exchange.
 */
using System;

namespace Jalmera.Voice;

public sealed record RealtimeStartResponse(string ClientSecret, DateTimeOffset ExpiresAt, string Model, string Voice);
public sealed record ProviderRealtimeRequest(string Language, string Instructions);
public sealed record RealtimeExchange(Guid CaseId, Guid TurnId, string Transcript, string Reply, bool Interrupted);
