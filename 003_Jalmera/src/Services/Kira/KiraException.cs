using System;

namespace Jalmera.Services.Kira;

/// <summary>
/// A transport failure with enough shape to tell "retry" from "wrong".
///
/// <c>Transient</c> is the whole point. A 500 or a timeout means the database
/// was busy or the network hiccuped — the same write against the same
/// snapshot will succeed a moment from now. A 400 or a 401 is our bug and no
/// amount of retrying will fix it, so the queue must not loop on those.
/// </summary>
public sealed class KiraException( string code, int status = 0 ) : Exception( code )
	{
	/// <summary>
	/// An RPC error code or HTTP status. PostgREST gives us codes like 42501;
	/// GoTrue gives us strings like "invalid_grant". We keep it verbatim so
	/// the caller can switch on it.
	/// </summary>
	public string Code { get; } = code;

	/// <summary>
	/// 0 means no HTTP status was received, for example a network failure. Transient counts it as
	/// retryable.
	/// </summary>
	public int Status { get; } = status;

	/// <summary>
	/// Worth retrying: the server or the network failed, not us.
	/// </summary>
	public bool Transient => IsTimeout || Status is >= 500 or 0 or 408 or 429;

	/// <summary>
	/// Either a server timeout code or a 408/504 status is enough. Because ToolStatus checks this
	/// first, a timeout that also carries 429 is reported as "timeout" rather than "rate_limited".
	/// </summary>
	public bool IsTimeout => Code is "57014" or "timeout" || Status is 408 or 504;

	/// <summary>
	/// Status value to report to the UI.
	/// </summary>
	public string ToolStatus => IsTimeout   ? "timeout"
	                          : Code == "offline" ? "offline"
	                          : Status == 429 ? "rate_limited"
	                          : "error";
	}
