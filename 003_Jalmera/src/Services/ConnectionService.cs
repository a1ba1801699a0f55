/*
 * Declares an async connectivity check that returns a ConnectionSnapshot, and the statuses an
 * integration can report.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Jalmera.Services;

public interface IConnectionService
{
    Task<ConnectionSnapshot> CheckAsync(CancellationToken cancellationToken);
}

public enum IntegrationStatus
{
    NotConfigured,
    NotChecked,
    Ready,
    Pending,
    Error
}
