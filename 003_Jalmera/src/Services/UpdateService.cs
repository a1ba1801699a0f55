/*
 * Contract for checking and applying updates, where both calls return an UpdateSnapshot and
 * ApplyWhenIdleAsync is told whether assistance is active.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace Jalmera.Services;

public interface IUpdateService
{
    Task<UpdateSnapshot> CheckAsync(CancellationToken cancellationToken);
    Task<UpdateSnapshot> ApplyWhenIdleAsync(bool assistanceActive, CancellationToken cancellationToken);
}

public enum UpdateStatus
{
    NotConfigured,
    NotChecked,
    Available,
    WaitingForSessionEnd,
    Applying,
    Error
}
