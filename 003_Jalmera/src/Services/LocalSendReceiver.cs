/*
 * Runs a small hand-written HTTP or HTTPS server beside a UDP multicast responder so that a phone
 * can push images into one case. StartAsync builds the info document and starts two background
 * loops: AcceptAsync hands each connection to ServeAsync, and DiscoverAsync answers announcements.
 * ServeAsync parses one request head and routes it. A prepare-upload request filters the offered
 * files, asks the user through the accept callback and, on yes, stores a session of per-file
 * tokens. Upload requests must present that session, file id and token, and each stored file
 * removes its entry until the session empties. Concurrent connections share _asking and _session
 * under _gate, and DisposeAsync cancels and waits for both loops.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalmera.Services;

/// <summary>
/// Receives photos from a phone on the local network with the LocalSend protocol (v2). It
/// announces itself by multicast as "Jalmera · &lt;first 8 hex digits of the case&gt;", asks the
/// user about each offer and stores the accepted images into the case. One transfer runs at a time.
/// </summary>
public sealed class LocalSendReceiver : IAsyncDisposable
{
    /// <summary>The protocol's multicast group; LocalSend phones listen on it.</summary>
    private static readonly IPAddress Group = IPAddress.Parse("224.0.0.167");
    /// <summary>
    /// This is 1,048,576 bytes. A non-upload request that declares a longer body is dropped without
    /// a reply, because ServeAsync swallows the InvalidDataException.
    /// </summary>
    private const int MaxJson = 1 << 20;

    private readonly CaseStore _cases;
    private readonly Guid _caseId;
    /// <summary>
    /// PrepareAsync awaits this callback outside the lock while _asking is set. The callback
    /// returns whether the user accepted the offer.
    /// </summary>
    private readonly Func<IncomingOffer, CancellationToken, Task<bool>> _accept;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;
    private X509Certificate2? _certificate;
    private Task _loop = Task.CompletedTask;
    private Task _discovery = Task.CompletedTask;
    private JsonObject _info = new();
    /// <summary>
    /// This flag is true while an offer waits on the user, and it blocks other offers with 409.
    /// </summary>
    private bool _asking;
    /// <summary>
    /// This holds the accepted session id and, per file id, its token and file. An entry goes once
    /// that file is stored, and the field is null when no transfer runs. It is read and written
    /// only under _gate.
    /// </summary>
    private (string Id, Dictionary<string, (string Token, IncomingFile File)> Files)? _session;

    public event Action<CaseAsset>? Received;
    public event Action<string>? DiscoveryError;

    /// <summary>True while the receiver listens; it does not mean a phone is connected.</summary>
    public bool Running => _listener != null && !_loop.IsCompleted;

    public LocalSendReceiver(CaseStore cases, Guid caseId, Func<IncomingOffer, CancellationToken, Task<bool>> accept)
    {
        _cases = cases;
        _caseId = caseId;
        _accept = accept;
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so the alias carries the first 8 of them.
    /// </summary>
    private string Alias => "Jalmera · " + _caseId.ToString("N")[..8];

    /// <summary>
    /// Listens on the port over HTTPS, with a self-signed certificate whose SHA-256 is the
    /// fingerprint, or over plain HTTP. With loopbackOnly it listens on 127.0.0.1 and announces
    /// nothing; otherwise it listens on every interface and multicast discovery runs beside it,
    /// its failures reported through DiscoveryError. A busy port throws.
    /// </summary>
    public Task StartAsync(int port, bool https, CancellationToken token, bool loopbackOnly)
    {
        token.ThrowIfCancellationRequested();
        // Cancelling the caller's token cancels _stop, which ends both background loops.
        token.Register(_stop.Cancel);
        string fingerprint;
        if (https)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Jalmera", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            // Loaded back from PFX so Windows' TLS stack can use the private key.
            _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
            // This is the uppercase hex SHA-256 of the certificate's DER bytes, 64 characters.
            // Over HTTP, 16 random bytes give 32 characters instead. DiscoverAsync uses it to
            // recognise this receiver's own announcements.
            fingerprint = Convert.ToHexString(SHA256.HashData(_certificate.RawData));
        }
        else fingerprint = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The info and register routes serve this document, and DiscoverAsync sends clones of it
        // as its multicast payload.
        _info = new JsonObject
        {
            ["alias"] = Alias, ["version"] = "2.0", ["deviceModel"] = "Jalmera", ["deviceType"] = "desktop",
            ["fingerprint"] = fingerprint, ["port"] = port, ["protocol"] = https ? "https" : "http", ["download"] = false,
        };
        // Start throws on a busy port before either loop exists, so nothing is left running.
        _listener = new TcpListener(loopbackOnly ? IPAddress.Loopback : IPAddress.Any, port);
        _listener.Start();
        // Both tasks are kept rather than awaited: Running reads _loop, and DisposeAsync awaits
        // both.
        _loop = AcceptAsync(_listener, _stop.Token);
        if (!loopbackOnly) _discovery = DiscoverAsync(port, fingerprint, _stop.Token);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first and then stopping the listener ends a pending accept. The certificate
        // is disposed only after both loops have finished, so no handshake can still be using it.
        _stop.Cancel();
        _listener?.Stop();
        await Task.WhenAll(_loop, _discovery);
        _certificate?.Dispose();
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken stop)
    {
        var connections = new List<Task>();
        try
        {
            while (true)
            {
                // Pruning finished tasks stops the list from growing over a long session.
                connections.RemoveAll(c => c.IsCompleted);
                // ServeAsync is not awaited here, so connections are served concurrently while
                // accepting goes on.
                connections.Add(ServeAsync(await listener.AcceptTcpClientAsync(stop), stop));
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
        // Once accepting ends, this waits for the connections still in flight, so disposal returns
        // after they finish.
        await Task.WhenAll(connections);
    }

    /// <summary>One request per connection; the reply closes it.</summary>
    private async Task ServeAsync(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        try
        {
            Stream stream = client.GetStream();
            if (_certificate != null)
            {
                var tls = new SslStream(stream);
                // The handshake takes place only when StartAsync created a certificate, and stop
                // can cancel it.
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, stop);
                stream = tls;
            }
            await using (stream)
            {
                var (method, target, length, head) = await ReadHeadAsync(stream, stop);
                var path = target.Split('?')[0];
                // For example, "?sessionId=ab&fileId=1&token=x" gives three entries, and a key
                // without '=' maps to "".
                var query = target.Contains('?')
                    ? target[(target.IndexOf('?') + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "")
                    : new Dictionary<string, string>();
                (int Status, JsonNode? Body) reply;
                // The upload body goes straight to a file. Every other body is buffered in memory
                // under MaxJson.
                if (method == "POST" && path == "/api/localsend/v2/upload")
                    reply = (await UploadAsync(query, stream, head, length, stop), null);
                else
                {
                    using var body = new MemoryStream();
                    if (length > MaxJson) throw new InvalidDataException("body-size");
                    await CopyBodyAsync(stream, head, length, body, stop);
                    // The info and register routes answer with the same document; the register
                    // body is read but not used.
                    reply = (method, path) switch
                    {
                        ("GET", "/api/localsend/v2/info") or ("POST", "/api/localsend/v2/register") => (200, _info),
                        ("POST", "/api/localsend/v2/prepare-upload") => await PrepareAsync(body.ToArray(), stop),
                        ("POST", "/api/localsend/v2/cancel") => (Cancel(query), null),
                        _ => (404, null),
                    };
                }
                var bytes = reply.Body is null ? [] : Encoding.UTF8.GetBytes(reply.Body.ToJsonString());
                // The reason phrase is the enum name, for example 409 gives "Conflict".
                // "Connection: close" matches the one-request-per-connection rule.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {reply.Status} {(HttpStatusCode)reply.Status}\r\n" +
                    $"Content-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"), stop);
                await stream.WriteAsync(bytes, stop);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or AuthenticationException
            or OperationCanceledException or InvalidDataException or FormatException) { }
    }

    /// <summary>
    /// Only the image formats a case keeps, within their size limit, are offered to the user; an
    /// offer with none of them, or one the user declines, is rejected (403). While another offer
    /// is asked about or a transfer runs, a new one is blocked (409).
    /// </summary>
    private async Task<(int, JsonNode?)> PrepareAsync(byte[] body, CancellationToken stop)
    {
        JsonNode? json;
        try { json = JsonNode.Parse(body); }
        catch (JsonException) { return (400, null); }
        // An unparsable body, or one without a "files" object, gets 400.
        if (json?["files"] is not JsonObject files) return (400, null);
        var offered = new List<IncomingFile>();
        foreach (var (id, file) in files)
        {
            // This returns "" for a field that is missing or not a string.
            string Text(string name) => file?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
            // A missing or non-integer size becomes -1, which fails the size check below.
            var size = file?["size"] is JsonValue n && n.TryGetValue<long>(out var bytes) ? bytes : -1;
            // The extension is lowercased, so "IMG_1.JPG" matches ".jpg". Unsupported or oversized
            // files are dropped silently, and only an offer left with none is refused.
            if (ImageFiles.Extensions.Contains(Path.GetExtension(Text("fileName")).ToLowerInvariant())
                && size is >= 0 and <= ImageFiles.MaxBytes)
                offered.Add(new IncomingFile(id, Text("fileName"), size, Text("fileType"), Text("sha256")));
        }
        if (offered.Count == 0) return (403, null);
        // Checking and setting under one lock keeps two concurrent offers from both reaching the
        // user; the second one gets 409.
        lock (_gate)
        {
            if (_asking || _session != null) return (409, null);
            _asking = true;
        }
        var sender = json["info"]?["alias"] is JsonValue alias && alias.TryGetValue<string>(out var name) ? name : "LocalSend";
        var accepted = false;
        // Each file gets a 32-hex-digit random token, which the phone must echo on upload.
        var tokens = offered.ToDictionary(f => f.Id, f => (Token: Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), File: f));
        var session = Guid.NewGuid().ToString("N");
        // The finally block clears _asking even if the callback throws or is cancelled. A session
        // is stored only on acceptance; _session was null at the check, and _asking kept other
        // offers out in the meantime.
        try { accepted = await _accept(new IncomingOffer(_caseId, sender, offered), stop); }
        finally
        {
            lock (_gate)
            {
                _asking = false;
                if (accepted) _session = (session, tokens);
            }
        }
        if (!accepted) return (403, null);
        return (200, new JsonObject
        {
            ["sessionId"] = session,
            ["files"] = new JsonObject(tokens.Select(t => KeyValuePair.Create(t.Key, (JsonNode?)t.Value.Token))),
        });
    }

    /// <summary>
    /// Stores one accepted file: written to the case's LocalSend inbox, checked against the
    /// announced SHA-256, then imported into the case and reported through Received.
    /// </summary>
    private async Task<int> UploadAsync(Dictionary<string, string> query, Stream stream, byte[] head, long length, CancellationToken stop)
    {
        // A request missing any of the three parameters gets 400.
        if (!query.TryGetValue("sessionId", out var sessionId) || !query.TryGetValue("fileId", out var fileId)
            || !query.TryGetValue("token", out var token))
            return 400;
        IncomingFile file;
        lock (_gate)
        {
            // No session gives 403 and a different session gives 409. An unknown file id or a
            // wrong token gives 403. The file is copied out while still under the lock.
            if (_session is not { } session) return 403;
            if (session.Id != sessionId) return 409;
            if (!session.Files.TryGetValue(fileId, out var entry) || entry.Token != token) return 403;
            file = entry.File;
        }
        // The declared body length is checked here on its own, apart from the size announced in
        // the offer.
        if (length > ImageFiles.MaxBytes) return 400;
        var inbox = _cases.Inbox(_caseId);
        Directory.CreateDirectory(inbox);
        // A random name with CreateNew keeps uploads from overwriting each other. The finally
        // block deletes this inbox copy whether the import succeeded or not.
        var path = Path.Combine(inbox, Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName).ToLowerInvariant());
        try
        {
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await CopyBodyAsync(stream, head, length, output, stop);
            // The check is skipped when the offer gave no SHA-256. On a mismatch the reply is 500
            // and the file is deleted.
            if (file.Sha256.Length > 0 && !string.Equals(Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path, stop))),
                    file.Sha256, StringComparison.OrdinalIgnoreCase))
                return 500;
            var asset = _cases.Import(_caseId, path, "phone", file.FileName);
            // Removing the entry means a token can be used only once. When the last file arrives
            // the session clears, and new offers are accepted again.
            lock (_gate)
                if (_session is { } current && current.Id == sessionId && current.Files.Remove(fileId) && current.Files.Count == 0)
                    _session = null;
            Received?.Invoke(asset);
            return 200;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException
            or NotSupportedException or FormatException)
        {
            return 500;
        }
        finally { if (File.Exists(path)) File.Delete(path); }
    }

    /// <summary>
    /// Only a matching session id clears the session; the reply is 200 either way.
    /// </summary>
    private int Cancel(Dictionary<string, string> query)
    {
        lock (_gate)
            if (_session is { } session && query.GetValueOrDefault("sessionId") == session.Id) _session = null;
        return 200;
    }

    /// <summary>Announces this receiver, then answers every other member's announcement by multicast.</summary>
    private async Task DiscoverAsync(int port, string fingerprint, CancellationToken stop)
    {
        try
        {
            using var udp = new UdpClient();
            // The address is reused before Bind, so this socket can share the UDP port, which is
            // the same number as the TCP port.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            udp.JoinMulticastGroup(Group);
            var group = new IPEndPoint(Group, port);
            byte[] Announcement(bool announce)
            {
                var message = _info.DeepClone();
                message["announce"] = announce;
                return Encoding.UTF8.GetBytes(message.ToJsonString());
            }
            // One announcement with announce=true is sent at start.
            await udp.SendAsync(Announcement(true), group, stop);
            while (true)
            {
                var received = await udp.ReceiveAsync(stop);
                JsonNode? other;
                try { other = JsonNode.Parse(received.Buffer); }
                catch (JsonException) { continue; }
                // Datagrams that are not JSON are skipped. Only announcements from another
                // fingerprint are answered, so this receiver's own echo is ignored. Replies carry
                // announce=false, so they do not set off further replies.
                if (other?["announce"] is JsonValue a && a.TryGetValue<bool>(out var announce) && announce
                    && other["fingerprint"]?.ToString() != fingerprint)
                    await udp.SendAsync(Announcement(false), group, stop);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { }
        catch (SocketException e) { DiscoveryError?.Invoke(e.Message); }
    }

    private static async Task<(string Method, string Target, long Length, byte[] Head)> ReadHeadAsync(Stream stream, CancellationToken stop)
    {
        // The request head must fit in 16,384 bytes, or the request is refused with head-size; a
        // stream that ends before the blank line throws "closed".
        var buffer = new byte[16384];
        var filled = 0;
        int end;
        while ((end = buffer.AsSpan(0, filled).IndexOf("\r\n\r\n"u8)) < 0)
        {
            if (filled == buffer.Length) throw new InvalidDataException("head-size");
            var read = await stream.ReadAsync(buffer.AsMemory(filled), stop);
            if (read == 0) throw new IOException("closed");
            filled += read;
        }
        var lines = Encoding.ASCII.GetString(buffer, 0, end).Split("\r\n");
        var request = lines[0].Split(' ');
        if (request.Length < 3) throw new InvalidDataException("request-line");
        // A missing header gives length 0. The slice [15..] skips the 15 characters of
        // "Content-Length:", and a non-numeric value throws FormatException, which ServeAsync
        // catches.
        var length = lines.Skip(1).Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            .Select(l => long.Parse(l[15..].Trim())).FirstOrDefault();
        // The returned bytes came after the blank line in the same read, so they already belong to
        // the body.
        return (request[0], request[1], length, buffer[(end + 4)..filled]);
    }

    /// <summary>Copies the body: the bytes read with the head first, then the rest from the stream.</summary>
    private static async Task CopyBodyAsync(Stream stream, byte[] head, long length, Stream destination, CancellationToken stop)
    {
        // For example, with 100 bytes read ahead and a length of 10,000, those 100 bytes are
        // written first and 9,900 are read. With a length of 40, only 40 of the 100 are used.
        var first = (int)Math.Min(head.Length, length);
        await destination.WriteAsync(head.AsMemory(0, first), stop);
        var buffer = new byte[81920];
        for (var left = length - first; left > 0;)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), stop);
            // A stream that ends before the declared length throws body-cut, and a partial upload
            // is then deleted.
            if (read == 0) throw new IOException("body-cut");
            await destination.WriteAsync(buffer.AsMemory(0, read), stop);
            left -= read;
        }
    }
}
