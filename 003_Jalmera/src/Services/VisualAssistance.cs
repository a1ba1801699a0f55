using Jalmera.Platform;

namespace Jalmera.Services;

/// <summary>
/// The screen permission of the current case: once (one screenshot for the question being
/// asked) or automatic (screenshots whenever a question needs one, until paused or stopped), the
/// chosen screen and how many screenshots were taken. Revision changes with every change of the
/// permission, so a capture taken under an older one can no longer be cropped.
/// </summary>
public sealed class VisualAssistance
{
    /// <summary>A once permission covers the question it was asked for, not a later one.</summary>
    public static readonly TimeSpan OnceWindow = TimeSpan.FromMinutes(2);

    private Guid? _case;
    private DateTimeOffset _since;
    private bool _spent;

    public DesktopScreen? Screen { get; private set; }
    public bool Once { get; private set; }
    public bool Paused { get; private set; }
    public long Revision { get; private set; }
    public int Count { get; private set; }

    /// <summary>A permission is held (paused or not); a once permission ends with its question.</summary>
    public bool Active => _case != null && !(Once && _spent);
    public bool Automatic => _case != null && !Once;

    /// <summary>Captures already taken for the case may be used (cropped) while the permission stands unpaused.</summary>
    public bool CanUse(Guid? caseId) => _case != null && _case == caseId && !Paused;

    /// <summary>A new screenshot may be taken for the case now.</summary>
    public bool CanCapture(Guid? caseId, DateTimeOffset now) =>
        CanUse(caseId) && (!Once || (!_spent && now - _since <= OnceWindow));

    public void Authorize(Guid caseId, DesktopScreen screen, DateTimeOffset now) => Authorize(caseId, screen, now, false);

    internal void Authorize(Guid caseId, DesktopScreen screen, DateTimeOffset now, bool once)
    {
        _case = caseId;
        Screen = screen;
        Once = once;
        _since = now;
        _spent = false;
        Paused = false;
        Count = 0;
        Revision++;
    }

    public void Captured() => Count++;

    public void Pause()
    {
        if (_case == null || Paused) return;
        Paused = true;
        Revision++;
    }

    public void Resume(Guid caseId, DateTimeOffset now)
    {
        if (_case != caseId || !Paused) return;
        Paused = false;
        _since = now;
        Revision++;
    }

    public void Stop()
    {
        if (_case == null) return;
        _case = null;
        Screen = null;
        Once = false;
        Paused = false;
        Revision++;
    }

    /// <summary>
    /// The question a once permission was given for is over: no further screenshot. A valid
    /// finish keeps the one taken usable for crops; otherwise the permission ends. A permission
    /// given since (another revision) is left alone.
    /// </summary>
    internal void Spend(long revision, bool valid)
    {
        if (!Once || revision != Revision) return;
        _spent = true;
        if (!valid) Stop();
    }
}

/// <summary>
/// One request of the voice model to see the screen, answered on the bar: approved with a
/// screen, declined or cancelled. Answer completes with the decision (cancelled when the request
/// is cancelled or its token is); Invalidated is raised once when the request is withdrawn.
/// </summary>
public sealed class VisualConsentRequest
{
    private readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private (VisualAssistance Visual, long Revision)? _approved;
    private int _invalidated;

    public VisualConsentRequest(Guid caseId, CancellationToken token, bool once)
    {
        CaseId = caseId;
        Token = token;
        Once = once;
        token.Register(Cancel);
    }

    public event Action? Invalidated;
    public Guid Id { get; } = Guid.NewGuid();
    public Guid CaseId { get; }
    public CancellationToken Token { get; }
    public bool Once { get; }
    public Task<bool> Answer => _answer.Task;
    public bool Pending => !_answer.Task.IsCompleted;

    /// <summary>Grants the permission for this request's case and mode; false when it is no longer pending or for another case.</summary>
    public bool Approve(Guid caseId, DesktopScreen screen, VisualAssistance visual)
    {
        if (!Pending || caseId != CaseId || Token.IsCancellationRequested) return false;
        visual.Authorize(caseId, screen, DateTimeOffset.UtcNow, Once);
        _approved = (visual, visual.Revision);
        return _answer.TrySetResult(true);
    }

    public void Decline()
    {
        if (_answer.TrySetResult(false)) Invalidate();
    }

    public void Cancel()
    {
        if (_answer.TrySetCanceled()) Invalidate();
    }

    /// <summary>The voice session is done with the request; a once approval ends here (see VisualAssistance.Spend).</summary>
    public void Finish(bool valid)
    {
        _answer.TrySetResult(false);
        if (_approved is { } approved) approved.Visual.Spend(approved.Revision, valid);
    }

    private void Invalidate()
    {
        if (Interlocked.Exchange(ref _invalidated, 1) == 0) Invalidated?.Invoke();
    }
}
