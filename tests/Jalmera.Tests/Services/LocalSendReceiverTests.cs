/*
 * Runs a LocalSendReceiver for a new case on a free loopback port and posts the same two-file
 * offer twice to its prepare-upload route. The approval callback answers from a queue and records
 * each offer it is asked about. Only the JPEG reaches the callback and the session reply, and an
 * upload with a wrong token is refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jalmera.Services;
using Xunit;

namespace Jalmera.Tests.Services;

public class LocalSendReceiverTests
{
    [Fact]
    public async Task OfferIsAskedAboutThenAcceptedOrDeclined()
    {
        var cases = new CaseStore(Directory.CreateTempSubdirectory().FullName);
        var caseId = cases.Create("Freightliner sin arranque").Id;
        // The queue fixes the answers in order: the first prepare-upload is refused with Forbidden
        // and the second accepted with OK; a third request would find the queue empty and Dequeue
        // would throw.
        var answers = new Queue<bool>([false, true]);
        var asked = new List<IncomingOffer>();
        var port = Loopback.FreePort();
        await using var receiver = new LocalSendReceiver(cases, caseId, (offer, _) =>
        {
            asked.Add(offer);
            return Task.FromResult(answers.Dequeue());
        });
        await receiver.StartAsync(port, false, CancellationToken.None, true);
        Assert.True(receiver.Running);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/localsend/v2/") };
        var offer = new StringContent("""
            {"info":{"alias":"Pixel de Ana","version":"2.0","deviceType":"mobile","fingerprint":"f"},
             "files":{"a1":{"id":"a1","fileName":"tablero.jpg","size":2048,"fileType":"image/jpeg"},
                      "b2":{"id":"b2","fileName":"notas.pdf","size":100,"fileType":"application/pdf"}}}
            """, System.Text.Encoding.UTF8, "application/json");

        var declined = await http.PostAsync("prepare-upload", offer);
        Assert.Equal(HttpStatusCode.Forbidden, declined.StatusCode);

        var accepted = await http.PostAsync("prepare-upload", offer);
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        var session = await accepted.Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(["a1"], session!["files"]!.AsObject().Select(f => f.Key));
        // Every recorded offer lists tablero.jpg alone, so the PDF is dropped before the callback
        // is asked.
        Assert.All(asked, o => Assert.Equal(("Pixel de Ana", caseId, "tablero.jpg"), (o.Sender, o.CaseId, o.Files.Single().FileName)));

        var wrongToken = await http.PostAsync($"upload?sessionId={session["sessionId"]}&fileId=a1&token=nope", new ByteArrayContent([1, 2]));
        Assert.Equal(HttpStatusCode.Forbidden, wrongToken.StatusCode);
    }
}
