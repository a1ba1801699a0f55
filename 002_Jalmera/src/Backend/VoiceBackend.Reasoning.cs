using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Jalmera.Voice;
using Microsoft.AspNetCore.Http;

namespace Jalmera.Backend;

public static partial class VoiceBackend
{
  private sealed partial class Host
  {
    internal async Task<IResult> ReasonAsync(Guid id, HttpContext context, CancellationToken token)
    {
      if(!sessions.TryGetValue(id,out Session? session)||session.Expires<=DateTimeOffset.UtcNow) return Results.StatusCode(410);
      JsonObject? body=await ReadObjectAsync(context,token);
      // The body is {input, tools, model?}: the caller keeps the whole input of the analysis and
      // resends it each round, and names a model only to leave the configured default.
      if(body?["input"] is not JsonArray input||body["tools"] is not JsonArray tools) return Results.BadRequest();
      string? model=null;
      if(body["model"] is JsonNode named&&(named is not JsonValue value||!value.TryGetValue(out model))) return Results.BadRequest();
      string instructions=OpenAiConversationProvider.ReasoningRules+"\nThe user's language: "+(session.Language=="en"?"English.":"Spanish.");
      try
      {
        // The arrays are detached from the body so the provider can place them in its request.
        body.Remove("input");
        body.Remove("tools");
        return Results.Json(await provider.ReasonAsync(instructions,input,tools,model,token));
      }
      catch(VoiceServiceException service)
      {
        return Results.Json(service.Failure,statusCode:502);
      }
      catch(NotSupportedException)
      {
        return Results.Json(new VoiceFailure("reasoning-unavailable","reasoning",null,null),statusCode:501);
      }
      catch(InvalidDataException e)when(e.Message=="reasoning-model")
      {
        // A model outside the allow-list, or an answer from another model than the one asked.
        return Results.Json(new VoiceFailure("reasoning-model","reasoning",null,null),statusCode:400);
      }
      catch(Exception e)when(e is HttpRequestException or InvalidDataException or JsonException||e is TaskCanceledException&&!token.IsCancellationRequested)
      {
        return Results.Json(new VoiceFailure("provider-error","reasoning",null,null),statusCode:502);
      }
    }

    internal async Task<IResult> UsageAsync(Guid id, HttpContext context, CancellationToken token)
    {
      if(!sessions.TryGetValue(id,out Session? session)||session.Expires<=DateTimeOffset.UtcNow) return Results.StatusCode(410);
      JsonObject? body=await ReadObjectAsync(context,token);
      if(body?["items"] is not JsonArray {Count:>0} items) return Results.BadRequest();
      body.Remove("items");
      try
      {
        // Realtime audio goes from the client to the provider directly, so its usage reaches the
        // relay only through this report; direct mode records nothing.
        await provider.ReportUsageAsync(items,token);
        return Results.NoContent();
      }
      catch(VoiceServiceException service)
      {
        return Results.Json(service.Failure,statusCode:502);
      }
      catch(Exception e)when(e is HttpRequestException||e is TaskCanceledException&&!token.IsCancellationRequested)
      {
        return Results.Json(new VoiceFailure("provider-error","usage",null,null),statusCode:502);
      }
    }

    // A body that is not a JSON object reads as null, which the routes answer with 400.
    private static async Task<JsonObject?> ReadObjectAsync(HttpContext context, CancellationToken token)
    {
      try
      {
        return await JsonNode.ParseAsync(context.Request.Body,cancellationToken:token) as JsonObject;
      }
      catch(Exception e)when(e is JsonException or Microsoft.AspNetCore.Http.BadHttpRequestException)
      {
        return null;
      }
    }
  }
}
