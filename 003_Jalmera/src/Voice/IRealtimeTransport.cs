/*
 * Contract for a realtime transport: connect with an address and a client secret, send JSON text,
 * receive strings, and dispose asynchronously.
 */
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text.Json;

namespace Jalmera.Voice;

public interface IRealtimeTransport : IAsyncDisposable
{
    Task ConnectAsync(Uri address, string clientSecret, CancellationToken cancellationToken);
    Task SendAsync(string json, CancellationToken cancellationToken);
    Task<string> ReceiveAsync(CancellationToken cancellationToken);
}
