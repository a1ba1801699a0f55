/*
 * Declares three immutable records with value equality that carry realtime voice data: a session
 * start response, a provider request and one transcript-and-reply exchange.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalmera.Voice;

public sealed record RealtimeStartResponse(string ClientSecret, DateTimeOffset ExpiresAt, string Model, string Voice);

public sealed record ProviderRealtimeRequest(string Language, string Instructions);

public sealed record RealtimeExchange(Guid CaseId, Guid TurnId, string Transcript, string Reply, bool Interrupted);
