// STAND-IN, not a model: one Realtime WebSocket conversation of the provider stand-in
// (ProviderStandIn.cs). It keeps the conversation's items and answers the client's events in the
// order the client needs them: commit -> committed -> transcription; response.create ->
// response.created -> transcript and audio deltas -> done; response.cancel -> done(cancelled);
// truncate and retrieve. Transcripts say how much audio came, replies are built from the newest
// user words, and their audio is as long as their text.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Jalmera.Stubs.Provider;

internal sealed class RealtimeConversation(WebSocket socket, string language)
{
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly List<JsonObject> _items = [];
    private long _pending;
    private CancellationTokenSource? _response;
    private Task _responding = Task.CompletedTask;

    public async Task RunAsync(CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var frame = await socket.ReceiveAsync(buffer, token);
            if (frame.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, frame.Count);
            if (!frame.EndOfMessage) continue;
            var received = JsonNode.Parse(message.ToArray()) as JsonObject;
            message.SetLength(0);
            if (received is not null) await HandleAsync(received, token);
        }
        _response?.Cancel();
        await _responding;
        if (socket.State == WebSocketState.CloseReceived)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    private async Task HandleAsync(JsonObject received, CancellationToken token)
    {
        var id = received["item_id"]?.GetValue<string>();
        var item = _items.FirstOrDefault(i => i["id"]?.GetValue<string>() == id);
        switch (received["type"]?.GetValue<string>())
        {
            case "input_audio_buffer.append":
                _pending += Convert.FromBase64String(received["audio"]?.GetValue<string>() ?? "").Length;
                break;
            case "input_audio_buffer.clear":
                _pending = 0;
                await SendAsync(new JsonObject { ["type"] = "input_audio_buffer.cleared" });
                break;
            case "input_audio_buffer.commit" when _pending == 0:
                await ErrorAsync("input_audio_buffer_commit_empty");
                break;
            case "input_audio_buffer.commit":
                // 24 kHz PCM16 mono: 48,000 bytes a second.
                var transcript = ProviderStandIn.Said(_pending / 48000.0, language);
                _pending = 0;
                var user = new JsonObject
                {
                    ["id"] = ProviderStandIn.Id("item"), ["type"] = "message", ["role"] = "user",
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "input_audio", ["transcript"] = transcript }),
                };
                _items.Add(user);
                await SendAsync(new JsonObject { ["type"] = "input_audio_buffer.committed", ["item_id"] = user["id"]!.DeepClone() });
                await SendAsync(new JsonObject
                {
                    ["type"] = "conversation.item.input_audio_transcription.completed", ["item_id"] = user["id"]!.DeepClone(),
                    ["content_index"] = 0, ["transcript"] = transcript,
                });
                break;
            case "conversation.item.create" when received["item"] is JsonObject created:
                created = (JsonObject)created.DeepClone();
                created["id"] ??= ProviderStandIn.Id("item");
                _items.Add(created);
                await SendAsync(new JsonObject { ["type"] = "conversation.item.created", ["item"] = created.DeepClone() });
                break;
            case "conversation.item.delete" or "conversation.item.truncate" or "conversation.item.retrieve" when item is null:
                await ErrorAsync("item_not_found");
                break;
            case "conversation.item.delete":
                _items.Remove(item!);
                await SendAsync(new JsonObject { ["type"] = "conversation.item.deleted", ["item_id"] = id });
                break;
            case "conversation.item.truncate":
                // The transcript keeps what the heard audio carried: 60 ms of speech a character.
                var heard = received["audio_end_ms"]?.GetValue<int>() ?? 0;
                if (item!["content"]?[0] is JsonObject content && content["transcript"]?.GetValue<string>() is { } said)
                    content["transcript"] = said[..Math.Min(said.Length, heard / 60)];
                await SendAsync(new JsonObject { ["type"] = "conversation.item.truncated", ["item_id"] = id, ["content_index"] = 0, ["audio_end_ms"] = heard });
                break;
            case "conversation.item.retrieve":
                await SendAsync(new JsonObject { ["type"] = "conversation.item.retrieved", ["item"] = item!.DeepClone() });
                break;
            case "response.create" when !_responding.IsCompleted:
                await ErrorAsync("conversation_already_has_active_response");
                break;
            case "response.create":
                _response = CancellationTokenSource.CreateLinkedTokenSource(token);
                var options = received["response"] as JsonObject ?? [];
                var responseId = ProviderStandIn.Id("resp");
                await SendAsync(new JsonObject { ["type"] = "response.created", ["response"] = new JsonObject { ["id"] = responseId, ["status"] = "in_progress" } });
                _responding = RespondAsync(responseId, options, _response.Token);
                break;
            case "response.cancel" when _responding.IsCompleted:
                await ErrorAsync("response_cancel_not_active");
                break;
            case "response.cancel":
                _response!.Cancel();
                break;
        }
    }

    private async Task RespondAsync(string responseId, JsonObject options, CancellationToken stop)
    {
        // An out-of-band response answers its own input; otherwise the conversation's newest user words.
        var (texts, images) = ProviderStandIn.Read(options["input"] ?? new JsonArray(_items.Select(i => i.DeepClone()).ToArray()));
        var reply = ProviderStandIn.Reply(ProviderStandIn.Question(texts), images, []);
        var audio = options["output_modalities"] is not JsonArray modes || modes.Any(m => m?.GetValue<string>() == "audio");
        var item = new JsonObject { ["id"] = ProviderStandIn.Id("item"), ["type"] = "message", ["role"] = "assistant" };
        if (options["conversation"]?.GetValue<string>() != "none") _items.Add(item);
        await SendAsync(new JsonObject { ["type"] = "response.output_item.added", ["response_id"] = responseId, ["output_index"] = 0, ["item"] = item.DeepClone() });
        var sent = new StringBuilder();
        var status = "completed";
        try
        {
            foreach (var word in reply.Split(' '))
            {
                var delta = sent.Length == 0 ? word : " " + word;
                sent.Append(delta);
                await SendAsync(new JsonObject { ["type"] = audio ? "response.output_audio_transcript.delta" : "response.output_text.delta", ["response_id"] = responseId, ["item_id"] = item["id"]!.DeepClone(), ["delta"] = delta });
            }
            // 100 ms chunks, sent four times faster than they play.
            var pcm = audio ? ProviderStandIn.Speech(reply) : [];
            for (var at = 0; at < pcm.Length; at += 4800)
            {
                await Task.Delay(25, stop);
                await SendAsync(new JsonObject { ["type"] = "response.output_audio.delta", ["response_id"] = responseId, ["item_id"] = item["id"]!.DeepClone(), ["delta"] = Convert.ToBase64String(pcm, at, Math.Min(4800, pcm.Length - at)) });
            }
            if (audio) await SendAsync(new JsonObject { ["type"] = "response.output_audio.done", ["response_id"] = responseId, ["item_id"] = item["id"]!.DeepClone() });
        }
        catch (OperationCanceledException) { status = "cancelled"; }
        item["content"] = new JsonArray(new JsonObject { ["type"] = audio ? "output_audio" : "output_text", [audio ? "transcript" : "text"] = sent.ToString() });
        await SendAsync(new JsonObject
        {
            ["type"] = "response.done",
            ["response"] = new JsonObject { ["id"] = responseId, ["status"] = status, ["output"] = new JsonArray(item.DeepClone()), ["usage"] = ProviderStandIn.Usage(string.Join(" ", texts).Length, sent.Length) },
        });
    }

    private Task ErrorAsync(string code) =>
        SendAsync(new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["code"] = code, ["message"] = code } });

    private async Task SendAsync(JsonObject message)
    {
        await _sending.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally { _sending.Release(); }
    }
}
