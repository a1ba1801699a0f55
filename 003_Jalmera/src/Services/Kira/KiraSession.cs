using System;

namespace Jalmera.Services.Kira;

/// <summary>
/// A live KIRA session. Immutable — refresh produces a new one rather than
/// mutating, so the value in flight is never torn.
/// </summary>
public sealed record KiraSession(
	string AccessToken,
	string RefreshToken,
	DateTimeOffset ExpiresAt,
	Guid UserId,
	string Email );
