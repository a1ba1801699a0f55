// STAND-IN, not a model: one Realtime WebSocket conversation of the provider stand-in
// (ProviderStandIn.cs). It keeps the conversation's items and answers the client's events in the
// order the client needs them: commit -> committed -> transcription; response.create ->
// response.created -> transcript and audio deltas -> done, or a function call -> arguments -> done;
// response.cancel -> done(cancelled); truncate and retrieve. Transcripts say how much audio came,
// replies are built from the newest user words (or the tool outputs given since), a tool of the
// response is called when those words name it, and audio is as long as its text.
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
        // Only the event types below get an answer. A session.update, which the Realtime API
        // answers with session.updated, gets nothing back here. Input audio is always counted as
        // 24 kHz PCM16, whatever format the session names.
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
        // An out-of-band response answers its own input; otherwise the conversation's newest user
        // words, or the tool outputs given since them.
        var input = options["input"] ?? new JsonArray(_items.Select(i => i.DeepClone()).ToArray());
        var (texts, images) = ProviderStandIn.Read(input);
        var items = input as JsonArray ?? [];
        var results = items.Skip(items.Select(i => i?["role"]?.GetValue<string>()).ToList().LastIndexOf("user") + 1)
            .Where(i => i?["type"]?.GetValue<string>() == "function_call_output").Select(i => i!["output"]!.ToString()).ToList();
        var question = ProviderStandIn.Question(texts);
        // As on the responses path, a function tool the newest words name is called once: the
        // response carries the call, and the client's output for it is answered by the next one.
        var call = results.Count > 0 || options["tool_choice"]?.ToString() == "none" ? null
            : ProviderStandIn.Call(options["tools"] as JsonArray ?? [], question.ToLowerInvariant(), question);
        var reply = ProviderStandIn.Reply(question, images, results);
        var audio = call is null && (options["output_modalities"] is not JsonArray modes || modes.Any(m => m?.GetValue<string>() == "audio"));
        var item = call ?? new JsonObject { ["id"] = ProviderStandIn.Id("item"), ["type"] = "message", ["role"] = "assistant" };
        if (options["conversation"]?.GetValue<string>() != "none") _items.Add(item);
        await SendAsync(new JsonObject { ["type"] = "response.output_item.added", ["response_id"] = responseId, ["output_index"] = 0, ["item"] = item.DeepClone() });
        if (call is not null)
        {
            await SendAsync(new JsonObject
            {
                ["type"] = "response.function_call_arguments.done", ["response_id"] = responseId, ["item_id"] = call["id"]!.DeepClone(), ["output_index"] = 0,
                ["call_id"] = call["call_id"]!.DeepClone(), ["name"] = call["name"]!.DeepClone(), ["arguments"] = call["arguments"]!.DeepClone(),
            });
            await DoneAsync(responseId, "completed", call, string.Join(" ", texts).Length, call["arguments"]!.ToString().Length);
            return;
        }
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
        await DoneAsync(responseId, status, item, string.Join(" ", texts).Length, sent.Length);
    }

    private Task DoneAsync(string responseId, string status, JsonObject item, int inputChars, int outputChars) => SendAsync(new JsonObject
    {
        ["type"] = "response.done",
        ["response"] = new JsonObject { ["id"] = responseId, ["status"] = status, ["output"] = new JsonArray(item.DeepClone()), ["usage"] = ProviderStandIn.Usage(inputChars, outputChars) },
    });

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
