using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmera.Services.Kira;

/// <summary>
/// Background loop that keeps KIRA fresh. Three triggers feed it: an explicit
/// request (your own writes), the idle tick (other peers' writes), and
/// network arrival (a flush is worth trying now).
///
/// The contract is this: <c>Request()</c> costs at most one <c>minGap</c> of
/// delay. A save that lands mid-sync schedules one more sync rather than
/// being lost — the flag is reset before the run starts, so work that
/// arrives while we're pushing is seen by the next iteration.
///
/// Nothing here knows about the transport. The caller passes a delegate so
/// it stays swappable and this stays unit-testable without a network.
/// </summary>
public sealed class KiraAutoSync : IDisposable
	{
	/// <summary>
	/// What happened on the last pass. <c>Retry</c> climbs the backoff
	/// ladder; anything else resets it.
	/// </summary>
	public enum Outcome
		{
		Done,
		Retry,
		Idle,
		}

	public static readonly TimeSpan[] DefaultBackoff =
		[
		TimeSpan.FromSeconds(15),
		TimeSpan.FromSeconds(30),
		TimeSpan.FromMinutes(1),
		TimeSpan.FromMinutes(2),
		TimeSpan.FromMinutes(5),
		];

	private readonly Func<CancellationToken, Task<Outcome>> _run;
	private readonly TimeSpan[] _backoff;
	private readonly TimeSpan _idle;
	private readonly TimeSpan _minGap;
	private readonly Func<DateTimeOffset> _clock;

	private readonly object _gate = new();
	private readonly CancellationTokenSource _stop = new();
	private TaskCompletionSource _signal =
		new(TaskCreationOptions.RunContinuationsAsynchronously);
	private bool _requested;
	private Task _loop;

	public KiraAutoSync(
		Func<CancellationToken, Task<Outcome>> run,
		TimeSpan? idle = null,
		TimeSpan[] backoff = null,
		TimeSpan? minGap = null,
		Func<DateTimeOffset> clock = null )
		{
		_run = run;
		_idle = idle ?? TimeSpan.FromMinutes( 5 );
		// A null or empty ladder falls back to the default, so the indexing after a failed pass
		// always has at least one rung.
		_backoff = backoff is { Length: > 0 } ? backoff : DefaultBackoff;
		_minGap = minGap ?? TimeSpan.FromSeconds( 10 );
		_clock = clock ?? ( () => DateTimeOffset.UtcNow );
		}

	/// <summary>
	/// Fires on every observable state change. Runs on whatever thread the
	/// loop finished on — subscribers marshal themselves.
	/// </summary>
	public event Action Changed;

	public bool Running { get; private set; }
	public int Failures { get; private set; }
	public int Runs { get; private set; }
	public DateTimeOffset? LastStarted { get; private set; }
	public DateTimeOffset? NextRun { get; private set; }

	/// <summary>
	/// Start the loop. Idempotent — calling it twice does not spawn two.
	/// </summary>
	public void Start()
		{
		lock ( _gate )
			{
			if ( _loop != null )
				return;
			// Setting the flag makes the first pass skip waiting for a signal; the zero initial
			// wait does the rest.
			_requested = true;   // run once immediately
			_loop = LoopAsync();
			}
		}

	/// <summary>
	/// Resolves when the loop is no longer running. For shutdown paths that
	/// need to wait for an in-flight flush rather than race it.
	/// </summary>
	public Task Stopped => _loop ?? Task.CompletedTask;

	/// <summary>
	/// Wake the loop early. Cheap enough to call on every keystroke — it
	/// only schedules, it never blocks the caller.
	/// </summary>
	public void Request()
		{
		lock ( _gate )
			{
			_requested = true;
			_signal.TrySetResult();
			}
		}

	/// <summary>
	/// Network is back. Reset backoff — the rung we were on was earned while
	/// offline, not by this attempt failing.
	/// </summary>
	public void NetworkAvailable()
		{
		lock ( _gate )
			{
			Failures = 0;
			_requested = true;
			_signal.TrySetResult();
			}
		}

	private async Task LoopAsync()
		{
		var ct = _stop.Token;
		var wait = TimeSpan.Zero;   // first pass is immediate

		while ( !ct.IsCancellationRequested )
			{
			Task wake;
			lock ( _gate )
				wake = _requested ? Task.CompletedTask : _signal.Task;

			NextRun = _clock() + wait;
			Changed?.Invoke();

			try
				{
				await Task.WhenAny( wake, Task.Delay( wait, ct ) );
				}
			catch (OperationCanceledException)
				{
				break;
				}

			if ( ct.IsCancellationRequested )
				break;

			// Coalesce. A burst of saves should not be a burst of round trips.
			if ( LastStarted is { } last )
				{
				// Spaces runs at least minGap apart, measured from the last start. With minGap 10
				// s and a start 4 s ago, this waits 6 s more.
				var since = _clock() - last;
				if (since < _minGap)
					try
						{
						await Task.Delay( _minGap - since, ct );
						}
					catch (OperationCanceledException)
						{
						break;
						}
				}

			// Clear BEFORE running, not after. A save that lands mid-sync
			// sets the flag again, the loop sees it on the next pass, and
			// that change still gets pushed. Clearing after would drop it.
			lock ( _gate )
				{
				_requested = false;
				// A fresh source is needed because a completed one stays completed and would wake
				// every later pass at once.
				_signal = new TaskCompletionSource(
					TaskCreationOptions.RunContinuationsAsynchronously );
				}

			Running = true;
			LastStarted = _clock();
			Runs++;
			NextRun = null;
			Changed?.Invoke();

			Outcome outcome;
			try
				{
				outcome = await _run( ct );
				}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
				{
				break;
				}
			catch (Exception ex)
				{
				// Count an escaping exception as a failure rather than
				// letting it kill the loop.
				Trace.TraceError( "KIRA auto-sync: {0}", ex.GetType().Name );
				// Treated as Retry, so an unexpected exception climbs the backoff ladder like a
				// reported failure.
				outcome = Outcome.Retry;
				}
			finally
				{
				Running = false;
				}

			// Retry lengthens the next wait; Done and Idle both reset to the idle tick.
			if (outcome == Outcome.Retry)
				{
				lock ( _gate )
					{
					Failures++;
					// Failures 1 maps to rung 0 (15 s), and anything from 5 upward stays on the last
					// rung (5 min). With Failures 7, the index is min(7, 5) - 1 = 4.
					wait = _backoff[ Math.Min( Failures, _backoff.Length ) - 1 ];
					}
				}
			else
				{
				Failures = 0;
				wait = _idle;
				}
			}

		// Reached only on cancellation, so subscribers see one final state with nothing running or
		// scheduled.
		Running = false;
		NextRun = null;
		Changed?.Invoke();
		}

	/// <summary>
	/// Only signals cancellation. Awaiting Stopped lets an in-flight run finish or observe the
	/// token.
	/// </summary>
	public void Dispose() => _stop.Cancel();
	}
