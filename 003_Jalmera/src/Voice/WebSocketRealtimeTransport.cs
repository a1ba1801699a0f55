/*
 * Wraps a ClientWebSocket as a channel of whole text messages. ConnectAsync authenticates with a
 * bearer header, SendAsync writes complete UTF-8 messages, ReceiveAsync reassembles fragments into
 * one string, and DisposeAsync closes and releases the socket. Sends pass through a one-slot
 * semaphore, because a WebSocket allows only one send in flight at a time.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;

namespace Jalmera.Voice;

/// <summary>
/// Realtime voice transport over a client WebSocket carrying text messages.
/// </summary>
public sealed class WebSocketRealtimeTransport : IRealtimeTransport, IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _send = new(1, 1);

    public WebSocketCloseStatus? CloseStatus => _socket.CloseStatus;

    public async Task ConnectAsync(Uri address, string clientSecret, CancellationToken cancellationToken)
    {
        // The header must be set before connecting, because socket options cannot change once the
        // connection starts.
        _socket.Options.SetRequestHeader("Authorization", $"Bearer {clientSecret}");
        await _socket.ConnectAsync(address, cancellationToken);
    }

    public async Task SendAsync(string json, CancellationToken cancellationToken)
    {
        await _send.WaitAsync(cancellationToken);
        try
        {
            await _socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            _send.Release();
        }
    }

    /// <summary>
    /// Reads one whole text message; null when the server closes the socket.
    /// </summary>
    public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
    {
        // Uses a fresh 64 KiB buffer per call. Fragments are appended until EndOfMessage, and a
        // message over 16 MiB throws instead of growing further.
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await _socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame ends reading with null, and any partial data already gathered is
                // discarded.
                return null;
            }

            message.Write(buffer, 0, result.Count);
            if (message.Length > 16 * 1024 * 1024)
            {
                throw new InvalidOperationException("voice-protocol");
            }

            if (result.EndOfMessage)
            {
                // GetBuffer avoids a copy, and the length bound leaves out the stream's unused
                // capacity.
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Attempts the close handshake only while open, capped at 2 s. Socket errors and the
            // timeout are swallowed, so those failures still reach Dispose.
            if (_socket.State == WebSocketState.Open)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "voice off", timeout.Token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }

        _socket.Dispose();
        _send.Dispose();
    }
}
