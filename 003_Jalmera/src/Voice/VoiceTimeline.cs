using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Jalmera.Voice;

/// <summary>The identifier and sanitized metadata schema for one timeline event.</summary>
/// <remarks>Created by <see cref="VoiceTimeline.Write"/>; schema version 2 carries the
/// Realtime item, response and call identifiers.</remarks>
public sealed record VoiceTraceEntry(int Schema, Guid Run, long Sequence, DateTimeOffset Utc,
    long ElapsedMilliseconds, long? Turn, VoiceTraceEvent Event, VoiceState? State,
    VoiceTraceReason? Reason, VoiceTraceStage? Stage, VoiceTraceMetrics Metrics,
    long DroppedEvents, Guid? Session, Guid? Response, long? RelatedTurn,
    string? RealtimeItem = null, string? RealtimeResponse = null, string? RealtimeCall = null);

/// <summary>The bounded assistant-private timing and fallback recorder.</summary>
/// <remarks>Owns one JSON Lines file and one background writer. It records no raw media,
/// secrets, tone, or transcript.</remarks>
public sealed class VoiceTimeline : IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// The 1024 capacity bounds memory. The writer is the only reader.
    /// </summary>
    private readonly Channel<Work> _pending = Channel.CreateBounded<Work>(1024);
    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Guid _run = Guid.NewGuid();
    private readonly Task _writer;
    private readonly long _maxBytes;
    private long _sequence, _dropped;
    private volatile bool _failed;
    private volatile bool _disposed;
    /// <summary>The complete UTF-8 JSON Lines file path.</summary>
    public string FilePath { get; }
    /// <summary><c>true</c> after a complete entry has reached the OS write API.</summary>
    public bool Active { get; private set; }

    /// <summary>Create a recorder and write its start entry.</summary>
    /// <param name="path">The destination file.</param>
    /// <param name="maxBytes">The byte count that triggers one previous-generation rotation.</param>
    public VoiceTimeline(string path, long maxBytes = 2 * 1024 * 1024)
    {
        FilePath = Path.GetFullPath(path);
        // Values under 1024 bytes are raised to 1024.
        _maxBytes = Math.Max(1024, maxBytes);
        _writer = Task.Run(WriteAsync);
        // The start entry is always sequence 1 of this run.
        Write(VoiceTraceEvent.RecorderStarted);
    }

    /// <summary>Queue one global timeline entry without waiting on disk.</summary>
    /// <param name="kind">The fixed event identifier.</param><param name="stage">The optional latency stage.</param>
    /// <param name="metrics">Optional bounded numeric/enum telemetry; corresponding identifiers are sanitized.</param>
    /// <remarks>Never blocks; drops one event when the bounded queue is full.</remarks>
    public void Write(VoiceTraceEvent kind, long? turn = null, VoiceState? state = null,
        VoiceTraceReason? reason = null, VoiceTraceStage? stage = null,
        VoiceTraceMetrics? metrics = null, Guid? session = null, Guid? response = null,
        long? relatedTurn = null, string? realtimeItem = null,
        string? realtimeResponse = null, string? realtimeCall = null)
    {
        // Sequence assignment and enqueue share the lock, so queue order matches sequence order
        // and no entry is queued after Dispose completes the channel.
        lock (_gate)
        {
            if (_disposed || _failed) return;
            if (metrics is { Tool: not null } or { ToolStatus: not null })
                metrics = metrics with { Tool = Identifier(metrics.Tool), ToolStatus = Identifier(metrics.ToolStatus) };
            if (metrics is { Tools: not null } or { Document: not null } or { ViewId: not null })
                metrics = metrics with { Tools = ToolList(metrics.Tools), Document = Identifier(metrics.Document), ViewId = Identifier(metrics.ViewId) };
            VoiceTraceEntry entry = new(2, _run, ++_sequence, DateTimeOffset.UtcNow,
                _clock.ElapsedMilliseconds, turn, kind, state, reason, stage, metrics,
                _dropped, session, response, relatedTurn, Identifier(realtimeItem),
                Identifier(realtimeResponse), Identifier(realtimeCall));
            // A full queue rejects the entry instead of waiting. The next accepted entry carries
            // the running drop count, so readers can see that a gap exists.
            if (!_pending.Writer.TryWrite(new Work(entry))) _dropped++;
        }
    }

    /// <summary>
    /// Keeps a value only if it is 1 to 80 letters, digits, underscores or hyphens and lacks the
    /// "ek_" and "sk-" prefixes; anything else becomes null instead of being written.
    /// </summary>
    private static string? Identifier(string? value) => value != null && System.Text.RegularExpressions.Regex.IsMatch(value, "^[A-Za-z0-9_-]{1,80}$")
        && !value.StartsWith("ek_") && !value.StartsWith("sk-") ? value : null;

    /// <summary>
    /// The whole list is dropped when it is empty, longer than 400 characters, or any
    /// comma-separated part fails Identifier; an empty part from a doubled comma also fails.
    /// </summary>
    private static string? ToolList(string? value) => value is { Length: > 0 and <= 400 } && value.Split(',').All(v => Identifier(v) != null) ? value : null;

    /// <summary>Convert application input to a safe URL/timeline identifier.</summary>
    /// <param name="value">The possibly user-controlled value.</param><returns>A 1-80 code-unit identifier or <see langword="null"/>.</returns>
    public static string? Slug(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Runs of disallowed characters collapse to one underscore, then the ends are trimmed, so
        // "  a b!!" becomes "a_b". Input made only of disallowed characters yields null.
        string slug = System.Text.RegularExpressions.Regex.Replace(value.Trim(), "[^A-Za-z0-9_-]+", "_").Trim('_');
        return slug.Length == 0 ? null : slug[..Math.Min(80, slug.Length)];
    }

    /// <summary>Wait for previously accepted entries to reach or fail at disk.</summary>
    /// <returns>The asynchronous barrier.</returns>
    /// <remarks>A disposed or failed recorder returns at once.</remarks>
    public async Task FlushAsync()
    {
        if (_disposed || _failed) return;
        TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The barrier goes through the same queue, so it completes only after every entry queued
        // ahead of it. ChannelClosedException means disposal or failure happened first.
        try { await _pending.Writer.WriteAsync(new Work(null, done)); await done.Task; }
        catch (ChannelClosedException) { }
    }

    private async Task WriteAsync()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await foreach (Work work in _pending.Reader.ReadAllAsync())
            {
                if (work.Entry != null)
                {
                    byte[] line = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(work.Entry, Json) + "\n");
                    // Rotates before the write that would push the file past the limit, so with a
                    // 2 MiB limit a 300-byte line arriving at 2,097,000 bytes starts a fresh file.
                    // Only one previous generation is kept, since the move overwrites it.
                    if (File.Exists(FilePath) && new FileInfo(FilePath).Length + line.Length > _maxBytes)
                        File.Move(FilePath, FilePath + ".previous", overwrite: true);
                    await using FileStream file = new(FilePath, FileMode.Append, FileAccess.Write,
                        FileShare.Read, 4096, FileOptions.Asynchronous);
                    await file.WriteAsync(line);
                    await file.FlushAsync();
                    Active = true;
                }
                // Barriers are released after the write attempt, and also for entry-less items.
                work.Barrier?.TrySetResult();
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Any file access failure stops recording for good. Later Write and FlushAsync calls
            // return at once.
            _failed = true;
            Active = false;
            _pending.Writer.TryComplete();
            while (_pending.Reader.TryRead(out Work unwritten)) unwritten.Barrier?.TrySetResult();
        }
    }

    /// <summary>Stop accepting entries and wait for the queued writes to finish.</summary>
    /// <remarks>Safe to call during shutdown; file access failures were already absorbed by the writer.</remarks>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _pending.Writer.TryComplete();
        }
        // Blocks until the writer has drained the completed channel. Call it off the UI thread if
        // the disk can be slow.
        _writer.GetAwaiter().GetResult();
    }
    private sealed record Work(VoiceTraceEntry? Entry, TaskCompletionSource? Barrier = null);
}
