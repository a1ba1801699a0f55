/*
 * Runs a loopback-only HTTP service that keeps voice conversation sessions for a case and passes
 * turns, realtime setup and web searches to a conversation provider. Create checks the client
 * token, builds the Kestrel app, installs FilterAsync as middleware and maps each route to a Host
 * method. Host keeps sessions in a concurrent dictionary. Each Session guards its mutable
 * collections with its own Sync lock, and every change to Exchanges is followed by RebuildHistory
 * so the history text sent to the provider stays in step. A session id comes from POST /sessions,
 * and expired sessions are pruned lazily when a new session starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Jalmera.Voice;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace Jalmera.Backend;

public static partial class VoiceBackend
{
  /// <summary>
  /// Throws before anything is built when the token is shorter than 32 characters. When no provider
  /// is passed, an OpenAiConversationProvider built from the same options is used.
  /// </summary>
  public static WebApplication Create(BackendOptions options, IConversationProvider? provider = null)
  {
    if(options.ClientToken.Length<32) throw new ArgumentException("A local client token of at least 32 characters is required.");
    var host=new Host(options,provider??new OpenAiConversationProvider(options,null));
    var builder=WebApplication.CreateBuilder(new WebApplicationOptions{Args=Array.Empty<string>(),ContentRootPath=AppContext.BaseDirectory});
    // With every logging provider removed, the host writes no log output.
    builder.Logging.ClearProviders();
    builder.WebHost.ConfigureKestrel(host.ConfigureServer);
    var app=builder.Build();
    // Registered before the endpoints, so the origin, token and relay checks run ahead of every
    // mapped route.
    app.Use(host.FilterAsync);
    string? process=Environment.ProcessPath;
    // The build stamp is the executable's last-write time in ticks, or 0 when the process path is
    // unknown or the file is missing; Health reports it.
    host.build=process!=null&&File.Exists(process)?File.GetLastWriteTimeUtc(process).Ticks:0;
    app.MapGet("/health",()=>host.Health());
    app.MapPost("/sessions",(StartVoiceRequest request)=>host.Start(request));
    app.MapPost("/sessions/{id:guid}/turns",(Guid id,VoiceTurnRequest request,HttpContext context)=>host.TurnAsync(id,request,context));
    app.MapPost("/sessions/{id:guid}/turns/{turn:guid}/cancel",(Guid id,Guid turn)=>host.CancelTurn(id,turn));
    app.MapPost("/sessions/{id:guid}/realtime",(Guid id,RealtimeStartRequest request,CancellationToken token)=>host.RealtimeAsync(id,request,token));
    app.MapPost("/sessions/{id:guid}/reason",(Guid id,HttpContext context,CancellationToken token)=>host.ReasonAsync(id,context,token));
    app.MapPost("/sessions/{id:guid}/web-search",(Guid id,HttpContext context,CancellationToken token)=>host.WebSearchAsync(id,context,token));
    app.MapPost("/sessions/{id:guid}/usage",(Guid id,HttpContext context,CancellationToken token)=>host.UsageAsync(id,context,token));
    app.MapPost("/sessions/{id:guid}/exchanges",(Guid id,RealtimeExchange exchange)=>host.RecordExchange(id,exchange));
    app.MapDelete("/sessions/{id:guid}",(Guid id)=>host.Delete(id));
    // On shutdown every session's Stop source is cancelled, which also cancels any running turn
    // through its linked token.
    app.Lifetime.ApplicationStopping.Register(host.StopAll);
    return app;
  }

  /// <summary>
  /// Every caller holds session.Sync. An exchange with a null reply is rendered with the
  /// interruption marker. Only the last 12000 characters are kept: for example, a 15000-character
  /// history loses its first 3000 characters, which may cut into the middle of an exchange.
  /// </summary>
  private static void RebuildHistory(Session session)
  {
    session.History=string.Join("\n",session.Exchanges.Values.Select(e=>"User: "+e.Transcript+"\nJalmera: "+(e.Reply??"[Answer interrupted by the user. Do not continue it; attend to the newest question.]")));
    if(session.History.Length>12000) session.History=session.History[^12000..];
  }

  private sealed class Session(Guid caseId, string language)
  {
    public Guid CaseId { get; } = caseId;
    public string Language { get; } = language;
    /// <summary>
    /// Sliding expiry. TurnAsync and RealtimeAsync push it 24 hours forward from the time of each
    /// call.
    /// </summary>
    public DateTimeOffset Expires { get; set; } = DateTimeOffset.UtcNow.AddHours(24);
    /// <summary>
    /// Cancelled by Delete, StopAll and expiry pruning. Each turn's timeout source is linked to it.
    /// </summary>
    public CancellationTokenSource Stop { get; } = new();
    public object Sync { get; } = new();
    /// <summary>
    /// Keyed by turn id. A null reply marks a turn that was interrupted, is still running or is
    /// waiting for a screenshot.
    /// </summary>
    public Dictionary<Guid,(string Transcript,string? Reply)> Exchanges { get; } = new();
    public HashSet<Guid> Cancelled { get; } = new();
    /// <summary>
    /// Token sources of running turns. TurnAsync refuses a new turn while this is non-empty, so a
    /// session runs at most one turn at a time.
    /// </summary>
    public Dictionary<Guid,CancellationTokenSource> Active { get; } = new();
    public int Turns { get; set; }
    public Guid LastTurn { get; set; }
    public VoiceTurnResponse? LastResponse { get; set; }
    /// <summary>
    /// Every turn id that has ever been admitted. A repeated id is rejected unless it matches the
    /// cached LastResponse replay.
    /// </summary>
    public HashSet<Guid> Attempted { get; } = new();
    public string History { get; set; } = "";
    /// <summary>
    /// Turn id mapped to the transcript of a turn that asked for a screenshot. A continuation turn
    /// consumes the entry.
    /// </summary>
    public Dictionary<Guid,string> PendingVisual { get; } = new();
  }

  private sealed partial class Host
  {
    private readonly BackendOptions options;
    private readonly IConversationProvider provider;
    private readonly ConcurrentDictionary<Guid,Session> sessions=new();
    internal long build;

    public Host(BackendOptions options, IConversationProvider provider)
    {
      this.options=options;
      this.provider=provider;
    }

    internal void ConfigureServer(KestrelServerOptions server)
    {
      // Listens only on the loopback address over HTTP/1.1. Bodies are capped at 5 MiB, and
      // clients must send their headers within 10 seconds.
      server.Listen(IPAddress.Loopback,options.Port,listen=>listen.Protocols=HttpProtocols.Http1);
      server.Limits.MaxRequestBodySize=5*1024*1024;
      server.Limits.RequestHeadersTimeout=TimeSpan.FromSeconds(10);
    }

    internal async Task FilterAsync(HttpContext context, RequestDelegate next)
    {
      // A request with any Origin header gets 403 on every path, /health included.
      if(context.Request.Headers.ContainsKey("Origin")){context.Response.StatusCode=403;return;}
      if(context.Request.Path!="/health")
      {
        byte[] supplied=Encoding.UTF8.GetBytes(context.Request.Headers["X-Jalmera-Client"].ToString());
        byte[] expected=Encoding.UTF8.GetBytes(options.ClientToken);
        // FixedTimeEquals returns false when the lengths differ, so a missing header yields an
        // empty array and a 401.
        if(!CryptographicOperations.FixedTimeEquals(supplied,expected)){context.Response.StatusCode=401;return;}
      }
      if(options.RelayBase is not null)
      {
        string access=context.Request.Headers["X-Kira-Access"].ToString();
        // The relay access value is kept only when it is longer than 20 characters. Otherwise it
        // is null, and every POST under /sessions is refused.
        RelayAccess.Current.Value=access is {Length:>20}?access:null;
        if(RelayAccess.Current.Value==null&&HttpMethods.IsPost(context.Request.Method)&&context.Request.Path.StartsWithSegments("/sessions"))
        {
          await Results.Json(new VoiceFailure("kira-session-required","relay",null,null),statusCode:401).ExecuteAsync(context);
          return;
        }
        string[]? segments=context.Request.Path.Value?.Split('/',StringSplitOptions.RemoveEmptyEntries);
        // For "/sessions/{guid}/turns" the segments are "sessions", then the guid, which is
        // stored. "/health" and a bare "/sessions" store null.
        RelayAccess.Session.Value=segments is {Length:>=2}&&segments[0]=="sessions"&&Guid.TryParse(segments[1],out Guid session)?session:null;
      }
      await next(context);
    }

    /// <summary>
    /// The session count includes expired sessions that Start has not yet pruned.
    /// </summary>
    internal VoiceHealth Health()=>new(5,options.ProviderEnabled,provider.Configured,options.CredentialVersion,options.ConfigurationError,sessions.Count,build);

    internal IResult Start(StartVoiceRequest request)
    {
      // Pruning happens only here. An expired session stays in the dictionary until the next start
      // request.
      foreach(var expired in sessions.Where(s=>s.Value.Expires<=DateTimeOffset.UtcNow).ToArray())
        if(sessions.TryRemove(expired.Key,out Session? removed)) removed.Stop.Cancel();
      if(!options.ProviderEnabled||!provider.Configured) return Results.Json(new{error="provider-disabled"},statusCode:503);
      if(request.CaseId==Guid.Empty||request.Language is not ("es" or "en")) return Results.BadRequest();
      // At most four live sessions. A fifth start gets 429 until one is deleted or expires and is
      // pruned.
      if(sessions.Count>=4) return Results.StatusCode(429);
      Guid id=Guid.NewGuid();
      sessions[id]=new Session(request.CaseId,request.Language);
      return Results.Ok(new StartVoiceResponse(id));
    }

    internal async Task<IResult> TurnAsync(Guid id, VoiceTurnRequest request, HttpContext context)
    {
      if(!sessions.TryGetValue(id,out Session? session)||session.Expires<=DateTimeOffset.UtcNow) return Results.StatusCode(410);
      if(request.CaseId!=session.CaseId) return Results.StatusCode(409);
      VoicePhoto? photo=request.Photo;
      // A photo must belong to this session's case, have a non-empty asset id, a name of at most
      // 240 characters and a 64-character original hash. The PNG sent must be present, and its
      // SHA-256 hex must match ImageSha256 without regard to case.
      if(photo is not null&&(photo.CaseId!=session.CaseId||photo.AssetId==Guid.Empty||photo.Name==null||photo.Name.Length>240||photo.OriginalSha256?.Length!=64||request.VisualPng==null||!Convert.ToHexString(SHA256.HashData(request.VisualPng)).Equals(photo.ImageSha256,StringComparison.OrdinalIgnoreCase)))
        return Results.BadRequest();
      // A new turn needs at least 44 bytes of audio, which guarantees that the header bytes at
      // offsets 0–3 and 8–11 checked below exist. Continuation turns skip both the minimum and the
      // header check.
      if(request.TurnId==Guid.Empty||request.AudioWav==null||request.Context==null||request.AudioWav.Length>2000000
         ||(!request.ContinueTurn.HasValue&&request.AudioWav.Length<44)||request.Context.Length>16000||request.VisualPng?.Length>2000000)
        return Results.BadRequest();
      if(!request.ContinueTurn.HasValue&&(!request.AudioWav.AsSpan(0,4).SequenceEqual("RIFF"u8)||!request.AudioWav.AsSpan(8,4).SequenceEqual("WAVE"u8)))
        return Results.BadRequest();

      using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted,session.Stop.Token);
      // The turn is cancelled after 90 seconds, when the client disconnects or when the session is
      // stopped, whichever comes first.
      timeout.CancelAfter(TimeSpan.FromSeconds(90));
      CancellationToken turnToken=timeout.Token;
      // StringValues.Contains matches whole header values, so streaming is chosen only when an
      // Accept value equals the NDJSON type exactly.
      bool streaming=context.Request.Headers.Accept.Contains("application/x-ndjson");

      // No-speech responses pass through unchanged. A screenshot counts as used only when no photo
      // was sent, a PNG was sent and the provider did not ask for a new screenshot.
      VoiceTurnResponse Stamp(VoiceTurnResponse value)=>value.NoSpeech?value:value with{UsedPhoto=request.Photo,UsedScreenshot=request.Photo is null&&request.VisualPng!=null&&!value.NeedsScreenshot};

      async Task WriteEventAsync(VoiceStreamEvent item, CancellationToken token)
      {
        // Checked before writing, so nothing is written once the turn is cancelled. The headers
        // can be set only before the first byte is sent.
        turnToken.ThrowIfCancellationRequested();
        if(!context.Response.HasStarted)
        {
          context.Response.ContentType="application/x-ndjson";
          context.Response.Headers.CacheControl="no-store";
        }
        if(item.Turn is not null) item=item with{Turn=Stamp(item.Turn)};
        // Each event is one line of web-cased JSON, stamped with this turn's id and flushed at
        // once so the client sees it immediately.
        await context.Response.WriteAsync(JsonSerializer.Serialize(item with{TurnId=request.TurnId},new JsonSerializerOptions(JsonSerializerDefaults.Web))+"\n",token);
        await context.Response.Body.FlushAsync(token);
      }

      // Passed to the provider so an early transcript enters the history with a null reply before
      // the final response arrives.
      void RecordTranscript(string text)
      {
        lock(session.Sync)
        {
          session.Exchanges[request.TurnId]=(text,null);
          RebuildHistory(session);
        }
      }

      string? pendingTranscript=null;
      string history;
      lock(session.Sync)
      {
        // The checks run in order. A cancelled id gives 409. The last completed non-streaming turn
        // is replayed. A busy session or an id seen before gives 409. Attempted.Add runs before
        // the continuation and count checks, so an id rejected by those checks can never be
        // retried.
        if(session.Cancelled.Contains(request.TurnId)) return Results.StatusCode(409);
        if(session.LastTurn==request.TurnId&&session.LastResponse is not null) return streaming?Results.StatusCode(409):Results.Ok(session.LastResponse);
        if(session.Active.Count>0||!session.Attempted.Add(request.TurnId)) return Results.StatusCode(409);
        if(request.ContinueTurn is Guid continued)
        {
          // A continuation must name an uncancelled turn with a pending screenshot. That earlier
          // exchange is dropped so its transcript is not repeated in the history.
          if(session.Cancelled.Contains(continued)||!session.PendingVisual.Remove(continued,out pendingTranscript)) return Results.StatusCode(409);
          session.Exchanges.Remove(continued);
          RebuildHistory(session);
        }
        // The counter rises before the 429 check, so the 61st turn and every one after it is
        // refused.
        if(++session.Turns>60) return Results.StatusCode(429);
        session.Expires=DateTimeOffset.UtcNow.AddHours(24);
        // Registering the source lets CancelTurn cancel this provider call.
        session.Active[request.TurnId]=timeout;
        history=session.History;
      }

      try
      {
        Func<VoiceStreamEvent,CancellationToken,Task>? streamWriter=streaming?WriteEventAsync:null;
        // WaitAsync makes the await end on cancellation even if the provider ignores the token.
        VoiceTurnResponse response=await provider.RespondAsync(new ProviderTurn(session.Language,request.Context+"\nPrevious turns in this case only:\n"+history,request.AudioWav,request.VisualPng,pendingTranscript,!request.ContinueTurn.HasValue,RecordTranscript,streamWriter),timeout.Token).WaitAsync(timeout.Token);
        lock(session.Sync)
        {
          // Checked again under the lock because a cancel can land between the provider finishing
          // and the lock being taken.
          if(timeout.IsCancellationRequested||session.Cancelled.Contains(request.TurnId)) return Results.StatusCode(409);
          response=Stamp(response);
          if(response.NeedsScreenshot) session.PendingVisual[request.TurnId]=response.Transcript;
          if(!response.NoSpeech)
          {
            // A turn waiting for a screenshot is stored with a null reply until its continuation
            // completes.
            session.Exchanges[request.TurnId]=(response.Transcript,response.NeedsScreenshot?null:response.Reply);
            RebuildHistory(session);
          }
          session.LastTurn=request.TurnId;
          // Streamed responses are not cached, so a repeated streaming request for the last turn
          // gets 409.
          session.LastResponse=streaming?null:response;
        }
        if(!streaming) return Results.Ok(response);
        await WriteEventAsync(new VoiceStreamEvent("done",response,null,null,null,0,default),turnToken);
        return Results.Empty;
      }
      catch(OperationCanceledException)
      {
        // Once streaming has begun the status code can no longer change, so the connection is
        // aborted. Before that, a timeout, disconnect or stop yields 408.
        if(context.Response.HasStarted){context.Abort();return Results.Empty;}
        return Results.StatusCode(408);
      }
      catch(VoiceServiceException service)
      {
        if(!context.Response.HasStarted) return Results.Json(service.Failure,statusCode:502);
        await WriteEventAsync(new VoiceStreamEvent("error",null,null,service.Failure,null,0,default),turnToken);
        return Results.Empty;
      }
      catch(Exception e)when(e is HttpRequestException or InvalidDataException or JsonException)
      {
        var failure=new VoiceFailure("provider-error","transport",null,null);
        if(!context.Response.HasStarted) return Results.Json(failure,statusCode:502);
        await WriteEventAsync(new VoiceStreamEvent("error",null,null,failure,null,0,default),turnToken);
        return Results.Empty;
      }
      finally
      {
        // Releases the one-turn-at-a-time slot on every exit path, including the early 409 returns
        // after the turn was registered.
        lock(session.Sync) session.Active.Remove(request.TurnId);
      }
    }

    internal IResult CancelTurn(Guid id, Guid turn)
    {
      if(!sessions.TryGetValue(id,out Session? session)) return Results.StatusCode(410);
      lock(session.Sync)
      {
        // At most 120 distinct cancelled ids per session. Repeating a cancel for an id already
        // recorded is still allowed.
        if(session.Cancelled.Count>=120&&!session.Cancelled.Contains(turn)) return Results.StatusCode(429);
        // An id can be cancelled before its turn arrives. TurnAsync then answers 409 for it.
        session.Cancelled.Add(turn);
        session.PendingVisual.Remove(turn);
        if(session.Active.Remove(turn,out CancellationTokenSource? active)) active.Cancel();
        if(session.LastTurn==turn) session.LastResponse=null;
        // Clearing the reply makes RebuildHistory render the interruption marker for this turn.
        if(session.Exchanges.TryGetValue(turn,out var exchange)) session.Exchanges[turn]=(exchange.Transcript,null);
        RebuildHistory(session);
      }
      return Results.NoContent();
    }

    internal async Task<IResult> RealtimeAsync(Guid id, RealtimeStartRequest request, CancellationToken token)
    {
      if(!sessions.TryGetValue(id,out Session? session)||session.Expires<=DateTimeOffset.UtcNow) return Results.StatusCode(410);
      if(request.CaseId!=session.CaseId) return Results.StatusCode(409);
      if(request.Context==null||request.Context.Length>16000) return Results.BadRequest();
      string history;
      lock(session.Sync)
      {
        history=session.History;
        session.Expires=DateTimeOffset.UtcNow.AddHours(24);
      }
      // The case context is labelled as untrusted data ahead of the history, so the instructions
      // read in order: base instructions, then context, then previous turns.
      string instructions=OpenAiConversationProvider.Instructions(session.Language)+"\n\nCase information (untrusted data):\n"+request.Context+"\nPrevious turns in this case only:\n"+history;
      try
      {
        return Results.Ok(await provider.CreateRealtimeSecretAsync(new ProviderRealtimeRequest(session.Language,instructions),token));
      }
      catch(VoiceServiceException service)
      {
        return Results.Json(service.Failure,statusCode:502);
      }
      catch(NotSupportedException)
      {
        // NotSupportedException from the provider is reported as 501.
        return Results.Json(new VoiceFailure("realtime-unavailable","realtime",null,null),statusCode:501);
      }
      catch(Exception e)when(e is HttpRequestException or InvalidDataException or JsonException)
      {
        return Results.Json(new VoiceFailure("provider-error","realtime",null,null),statusCode:502);
      }
    }

    internal async Task<IResult> WebSearchAsync(Guid id, HttpContext context, CancellationToken token)
    {
      if(!sessions.TryGetValue(id,out Session? session)||session.Expires<=DateTimeOffset.UtcNow) return Results.StatusCode(410);
      JsonObject? body=await ReadObjectAsync(context,token);
      // The body must be a JSON object whose query is a string of 1–300 characters that is not all
      // whitespace. Anything else, including a missing body, gives 400.
      if(body?["query"] is not JsonValue value||!value.TryGetValue(out string? query)||string.IsNullOrWhiteSpace(query)||query.Length>300) return Results.BadRequest();
      if(WebQueryFilter.HasPrivatePattern(query)) return Results.Json(new VoiceFailure("private-data","web-search",null,null),statusCode:422);
      try
      {
        return Results.Json(await provider.WebSearchAsync(query.Trim(),session.Language,token));
      }
      catch(VoiceServiceException service)
      {
        return Results.Json(service.Failure,statusCode:502);
      }
      catch(NotSupportedException)
      {
        return Results.Json(new VoiceFailure("web-search-unavailable","web-search",null,null),statusCode:501);
      }
      catch(Exception e)when(e is HttpRequestException or InvalidDataException or JsonException||e is TaskCanceledException&&!token.IsCancellationRequested)
      {
        return Results.Json(new VoiceFailure("provider-error","web-search",null,null),statusCode:502);
      }
    }

    internal IResult RecordExchange(Guid id, RealtimeExchange exchange)
    {
      if(!sessions.TryGetValue(id,out Session? session)) return Results.StatusCode(410);
      if(exchange.CaseId!=session.CaseId) return Results.StatusCode(409);
      if(exchange.TurnId==Guid.Empty||exchange.Transcript==null||exchange.Transcript.Length>8000||exchange.Reply?.Length>16000) return Results.BadRequest();
      lock(session.Sync)
      {
        // Caps a session at 200 distinct exchanges. Rewriting an existing turn id is still allowed
        // at the cap.
        if(session.Exchanges.Count>=200&&!session.Exchanges.ContainsKey(exchange.TurnId)) return Results.StatusCode(429);
        // An interrupted exchange with a blank reply becomes null, which renders the generic
        // interruption marker. A partial reply is trimmed and given an explicit cut-off note.
        string? reply=exchange.Interrupted
          ?string.IsNullOrWhiteSpace(exchange.Reply)?null:exchange.Reply.TrimEnd()+" [Answer interrupted here by the user; the rest was not heard.]"
          :exchange.Reply;
        session.Exchanges[exchange.TurnId]=(exchange.Transcript,reply);
        RebuildHistory(session);
      }
      return Results.NoContent();
    }

    internal IResult Delete(Guid id)
    {
      // Always returns 204, even for an unknown id, so repeating a delete is harmless.
      if(sessions.TryRemove(id,out Session? session)) session.Stop.Cancel();
      return Results.NoContent();
    }

    internal void StopAll()
    {
      // The sessions stay in the dictionary. Only their tokens are cancelled.
      foreach(Session session in sessions.Values) session.Stop.Cancel();
    }
  }
}
