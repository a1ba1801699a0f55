using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jalmera.Services.Kira;
using Xunit;

namespace Jalmera.Tests.Kira;

/// <summary>The voice tools and panels that read KIRA: library, knowledge, consult and owner mode.</summary>
public sealed class KiraSyncToolsTests(KiraStandIn kira) : IClassFixture<KiraStandIn>
{
    /// <summary>
    /// Shorthand so every tool call can end in ", None)".
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Created once per class load and built into the seeded document ids, so search hits and
    /// document lookups can be compared by Guid.
    /// </summary>
    private static readonly Guid Manual = Guid.NewGuid(), Licensed = Guid.NewGuid(), Isx = Guid.NewGuid();

    /// <summary>
    /// The triple-dollar raw literal keeps the JSON's own braces literal, and only {{{…}}} is
    /// replaced by the Guids. The detroit host is detected and gated with two documents. The
    /// cummins library is only in the catalogue, so Isx sits outside the workshop's hosts.
    /// Procedure 84-02 has two steps: in step 1, OK leads to step 2, and its expected range is 4.5
    /// to 5.5 V.
    /// </summary>
    private static readonly JsonObject Library = JsonNode.Parse($$$"""
    {
      "hosts": [{"status":"detected","role":"searchable_reference","slug":"detroit","provider":"epatech","gated":true,"gated_rank":1,"documents":2}],
      "catalogue": [{"slug":"cummins","provider":"epatech"}],
      "profile": {"plans":["basic"],"brands":["freightliner"]},
      "documents": [
        {"id":"{{{Manual}}}","title":"DDEC VI Troubleshooting","host":"detroit","pages":["Intro","Fuel pressure sensor: supply 5 V, signal to MCM pin 12"],"pdf":"JVBERi0xLjQK",
         "traces":{"A1":{"status":"ok","routes":[],"tables":[{"connector":"MCM","pos":"12","color":"BL","evidence":"confirmed"}]} }},
        {"id":"{{{Licensed}}}","title":"OEM wiring","host":"detroit","ai_restricted":true,"pages":["Licensed harness page"],"source_url":"https://oem.example/wiring"},
        {"id":"{{{Isx}}}","title":"ISX manual","host":"cummins","pages":["Turbo actuator calibration"]}
      ],
      "connectors": [{"name":"MCM INJ 5","cavities":[{"cavity":"3","circuit":"INJ5 high","status":"confirmed"}]}],
      "procedures": {"84-02": {"document":"DDEC VI Troubleshooting, p. 2","steps":[
        {"number":1,"quote":"Measure the sensor supply.","expected":"4.5 to 5.5 V","options":[{"label":"OK","next":2},{"label":"Not OK","end":"Repair the 5 V supply"}]},
        {"number":2,"quote":"Check the sensor connector.","options":[{"label":"OK","end":"Replace the sensor"},{"label":"Not OK","end":"Repair the connector"}]}]}}
    }
    """)!.AsObject();

    /// <summary>
    /// A null library seeds the shared Library. The caller owns the returned desk and must dispose
    /// it.
    /// </summary>
    private async Task<(KiraDesk Desk, Guid Workshop)> DeskAsync(JsonObject? library = null)
    {
        // The account is opened with access, and its library is posted before the desk signs in.
        var (email, password, workshop) = await kira.AccountAsync(open: true);
        await kira.Test.PostAsJsonAsync($"test/library/{workshop}", library ?? Library);
        var desk = new KiraDesk(kira);
        await desk.SignInAsync(email, password);
        return (desk, workshop);
    }

    /// <summary>
    /// The null-forgiving operator and AsObject mean a tool reply that is not a JSON object throws
    /// here and fails the test.
    /// </summary>
    private static JsonObject Json(string text) => JsonNode.Parse(text)!.AsObject();

    [Fact]
    public async Task VoiceSearchReadsPagesWithholdsLicensedTextAndReportsGaps()
    {
        // Disposed when the test ends.
        var (desk, workshop) = await DeskAsync();
        using var _ = desk;

        LibrarySearchOutcome? shown = null;
        // Captures the published outcome so the typed hits can be checked next to the JSON reply.
        desk.Kira.LibrarySearched += outcome => shown = outcome;
        // Of the seeded documents, "fuel pressure" matches only Manual's second page.
        var found = Json(await desk.Kira.SearchLibraryAsync("fuel pressure", None));
        Assert.Equal("ok", found["status"]!.GetValue<string>());
        Assert.Equal(Manual, Assert.Single(shown!.Hits).DocumentId);
        Assert.Equal("DDEC VI Troubleshooting", found["results"]![0]!["document"]!.GetValue<string>());
        Assert.True(found["jalmera_next"]!["allowed"]!.GetValue<bool>());
        // Reads by the number of a result in the latest search: 1 is the single hit, and 2 is past
        // the end, so it gives invalid-result.
        Assert.Contains("MCM pin 12", Json(await desk.Kira.ReadLibraryPageAsync(1, null, None))["text"]!.GetValue<string>());
        Assert.Equal("invalid-result", Json(await desk.Kira.ReadLibraryPageAsync(2, null, None))["status"]!.GetValue<string>());

        // This search hits the ai_restricted document, so reading its result 1 is refused as
        // restricted.
        await desk.Kira.SearchLibraryAsync("licensed harness", None);
        Assert.Equal("restricted", Json(await desk.Kira.ReadLibraryPageAsync(1, null, None))["status"]!.GetValue<string>());

        // Nothing in the workshop's hosts: the other library that has it is offered and, with the
        // voice side's own evidence, the gap reaches KIRA.
        var missing = Json(await desk.Kira.SearchLibraryAsync("turbo actuator", None));
        // The phrase appears only in Isx, whose library the workshop lacks, so cummins is offered
        // instead.
        Assert.Equal("no_results", missing["status"]!.GetValue<string>());
        Assert.Equal("cummins", missing["jalmera_next"]!["offered_libraries"]![0]!.GetValue<string>());
        // The evidence object carries the voice side's own search outcome.
        await desk.Kira.ReportLibraryGapAsync("turbo actuator", new JsonObject { ["status"] = "no_results", ["results"] = 0, ["opened"] = false }, null, None);
        var stored = await kira.Test.GetFromJsonAsync<JsonObject>($"test/library/{workshop}");
        Assert.Equal("turbo actuator", stored!["gaps"]![0]!["detail"]!["query"]!.GetValue<string>());
        // A refused report is dropped: it never surfaces over the answer.
        await kira.Test.PostAsJsonAsync($"test/access/{workshop}", new { open = false });
        await desk.Kira.ReportLibraryGapAsync("turbo actuator", new JsonObject { ["status"] = "no_results" }, null, None);
    }

    [Theory]
    [InlineData("[]", "library_not_bought")]
    [InlineData("""[{"status":"detected","role":"searchable_reference","slug":"detroit","provider":"epatech","gated":false}]""", "library_not_ready")]
    [InlineData("""[{"status":"pending","role":"searchable_reference","slug":"detroit","provider":"epatech","gated":true}]""", "library_not_bought")]
    public async Task OnlyReadyGatedLibrariesAreSearched(string hosts, string status)
    {
        // A deep clone keeps the static Library unchanged for the other tests.
        var library = (JsonObject)Library.DeepClone();
        library["hosts"] = JsonNode.Parse(hosts);
        var (desk, _) = await DeskAsync(library);
        using var _d = desk;
        // Searching and opening a document report the same status for each host setup.
        Assert.Equal(status, Json(await desk.Kira.SearchLibraryAsync("fuel pressure", None))["status"]!.GetValue<string>());
        Assert.Equal(status, (await desk.Kira.LibraryDocumentAsync(Manual, None)).Status);
    }

    [Fact]
    public async Task TheTechdataColleaguesProseIsGivenOnlyAsDerivedText()
    {
        var library = (JsonObject)Library.DeepClone();
        // Only a techdata host is present, so no epatech library is searchable here.
        library["hosts"] = JsonNode.Parse("""[{"status":"detected","role":"searchable_reference","slug":"trucks","provider":"techdata","gated":true,"documents":40}]""");
        library["techdata"] = JsonNode.Parse("""[{"make":"freightliner","claimed":false,"procedures":[{"system":"Fuel system","text":"Check the filter restriction first."}]}]""");
        var (desk, workshop) = await DeskAsync(library);
        using var _d = desk;
        // A Freightliner vehicle matches the techdata make and the profile's brand.
        var cascadia = KiraSync.Vehicle(new Jalmera.Services.TruckData { MakeModel = "Freightliner Cascadia" });

        // This overload passes the vehicle, and that is what lets the techdata slice apply.
        var outcome = Json(await desk.Kira.SearchLibraryAsync("fuel system", cascadia, None));

        Assert.Equal("routed", outcome["status"]!.GetValue<string>());
        Assert.Equal("Check the filter restriction first.", outcome["results"]![0]!["text"]!.GetValue<string>());
        Assert.Equal(("techdata_derived", "techdata_exclusion"), (outcome["licences"]![0]!["reason"]!.GetValue<string>(),
            outcome["jalmera_next"]!["reason"]!.GetValue<string>()));
        // Without a vehicle of a brand the workshop has, the colleague covers nothing.
        Assert.Equal("no_results", Json(await desk.Kira.SearchLibraryAsync("fuel system", None))["status"]!.GetValue<string>());
        // A slice sharing only some of the words still carries its text; with no slices at all the colleague is still named.
        Assert.Equal("Check the filter restriction first.", Json(await desk.Kira.SearchLibraryAsync("fuel filter", cascadia, None))["results"]![0]!["text"]?.GetValue<string>());
        // The slice is replaced by one with no procedures.
        await kira.Test.PostAsJsonAsync($"test/library/{workshop}", new { techdata = new[] { new { make = "freightliner", claimed = false, procedures = Array.Empty<object>() } } });
        // The colleague is still routed with nothing to quote.
        Assert.Equal("routed", Json(await desk.Kira.SearchLibraryAsync("fuel system", cascadia, None))["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task PanelSearchPublishesHitsAndReadsPageText()
    {
        var (desk, _) = await DeskAsync();
        using var _d = desk;
        LibrarySearchOutcome? published = null;
        desk.Kira.LibrarySearched += outcome => published = outcome;

        // "sensor" appears on page 2 of Manual only. Page 1 is "Intro", and the licensed page has
        // no such word.
        var outcome = await desk.Kira.SearchLibraryHitsAsync("sensor", 8);

        var hit = Assert.Single(outcome.Hits);
        Assert.Same(outcome, published);
        // Page numbers count from 1 within the document's pages array.
        Assert.Equal((Manual, 2), (hit.DocumentId, hit.Page));
        Assert.Contains("MCM pin 12", await desk.Kira.LibraryPageTextAsync(hit.DocumentId, hit.Page));
        // The trace id must exist under the document's traces. A1 does, and B7 does not.
        Assert.Equal("ok", (await desk.Kira.DiagramTraceAsync(Manual, 2, "A1"))["status"]!.GetValue<string>());
        Assert.Equal("not_found", (await desk.Kira.DiagramTraceAsync(Manual, 2, "B7"))["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task PanelOpensALibraryDocumentsPdfOrItsSource()
    {
        var (desk, workshop) = await DeskAsync();
        using var _d = desk;

        var manual = await desk.Kira.LibraryDocumentAsync(Manual, None);
        // The PDF bytes come from the seeded pdf field. The page count matches the two seeded
        // pages.
        Assert.Equal(("ok", "%PDF-1.4\n", 2), (manual.Status, System.Text.Encoding.ASCII.GetString(manual.Document!.Pdf!), manual.Document.PageCount));
        var licensed = await desk.Kira.LibraryDocumentAsync(Licensed, None);
        // The restricted document has no PDF, but its source_url is passed through for opening
        // outside.
        Assert.Equal((null, true, "https://oem.example/wiring"), (licensed.Document!.Pdf, licensed.Document.AiRestricted, licensed.SourceUrl));
        // A document of a library the workshop has not bought, and any document once access closes, stays shut.
        Assert.Equal("error", (await desk.Kira.LibraryDocumentAsync(Isx, None)).Status);
        // Closing access shuts even the document that opened above.
        await kira.Test.PostAsJsonAsync($"test/access/{workshop}", new { open = false });
        Assert.Equal("error", (await desk.Kira.LibraryDocumentAsync(Manual, None)).Status);
    }

    [Fact]
    public async Task KnowledgeToolsAnswerFromReviewedKnowledge()
    {
        var (desk, _) = await DeskAsync();
        using var _d = desk;

        // The query matches the connector named "MCM INJ 5".
        var connector = Json(await desk.Kira.KnowledgeAsync("kira_connector", """{"query":"MCM INJ"}""", None));
        Assert.Equal("3", connector["connectors"]![0]!["cavities"]![0]!["cavity"]!.GetValue<string>());
        // Answering OK to step 1 follows that option's next, which is 2.
        var step = Json(await desk.Kira.KnowledgeAsync("kira_procedure_next", """{"code":"84-02","answers":["OK"]}""", None));
        Assert.Equal(("step", 2), (step["status"]!.GetValue<string>(), step["step"]!["number"]!.GetValue<int>()));
    }

    [Fact]
    public async Task ConsultGuidesAProcedureThatRecordedAnswersAdvance()
    {
        var (desk, _) = await DeskAsync();
        using var _d = desk;
        // Opens a case file whose description carries the trouble code.
        var file = desk.Case("Código 84-02 activo");
        string Status(string outcome) => Json(outcome)["status"]!.GetValue<string>();
        // Recording the code links procedure 84-02 to the case.
        Assert.Equal("recorded", Status(await desk.Kira.RecordAndAdvanceAsync(file.Id,
            """{"kind":"code","status":"recorded","detail":"Código 84-02 activo","fields":{"code":"84-02"}}""", "tiene el código 84-02", null, None)));
        await desk.Kira.SyncAsync(None);
        await desk.Kira.RefreshConversationAsync(file.Id, None);
        // After a sync and refresh, there is still a single case file and its description is
        // unchanged.
        Assert.Equal(file.Description, Assert.Single(desk.Kira.State.CaseFiles).Description);

        // Step 1's answer is written in lowercase "ok". The stored work is expected later as "OK",
        // the option's label.
        const string answer = """{"kind":"test","status":"done","detail":"Paso 1 bien","fields":{"procedure":"84-02","step":1,"answer":"ok"}}""";
        // A procedure answer is refused until the case has been consulted.
        Assert.Equal("consult-first", Status(await desk.Kira.RecordAndAdvanceAsync(file.Id, answer, "salió OK", null, None)));
        var brief = Json(await desk.Kira.ConsultAsync("Estado del caso", file.Id, null, None));
        // The consult shows the procedure still at step 1.
        Assert.Equal(1, brief["procedures"]![0]!["result"]!["step"]!["number"]!.GetValue<int>());

        // A reading inside the printed range points at the step's OK option.
        var reading = Json(await desk.Kira.RecordAndAdvanceAsync(file.Id,
            """{"kind":"measurement","status":"recorded","detail":"5 V en el sensor","fields":{"value":"5","unit":"V","at":"sensor"}}""", "tengo 5 voltios", null, None));
        // 5 V lies inside step 1's 4.5 to 5.5 V, so the check points at OK.
        Assert.Equal("OK", reading["step_check"]!["matching_option"]!.GetValue<string>());

        // Consulting first lets the same answer that was refused above be recorded.
        await desk.Kira.ConsultAsync("Estado del caso", file.Id, null, None);
        var recorded = Json(await desk.Kira.RecordAndAdvanceAsync(file.Id, answer, "salió OK", null, None));
        // Recording it advances to step 2.
        Assert.Equal(2, recorded["next"]!["step"]!["number"]!.GetValue<int>());
        Assert.Contains(desk.Kira.CaseWork(file.Id), w => w.Kind == "test" && w.DetailObject()["answer"]!.GetValue<string>() == "OK");
    }

    [Fact]
    public async Task OwnerModeCarriesOwnerToolsAndClosesOnSignOut()
    {
        var (desk, workshop) = await DeskAsync();
        using var _d = desk;
        await kira.Test.PostAsJsonAsync($"test/owner/{workshop}", new { password = "dueño-1" });
        // The suffix counts the tries left before a lock.
        Assert.Equal("wrong-password:4", await desk.Kira.OwnerLoginAsync("otra"));
        // The right password opens owner mode and resets the count.
        Assert.Equal("ok", await desk.Kira.OwnerLoginAsync("dueño-1"));

        // Proposals from a turn wait for the owner's decision at KIRA.
        desk.Kira.ProposeFromTurn(desk.Case("Frenos"), "Cambié las balatas delanteras. Ajusté el freno de estacionamiento.", "");
        await desk.Kira.SyncAsync(None);
        // Limit 1 with one memory item gives exactly one id to decide.
        var pending = Json(await desk.Kira.OwnerAsync("owner_pending", """{"kind":"memory","limit":1}""", null, None));
        var item = Assert.Single(pending["items"]!.AsArray())!["id"]!.GetValue<string>();
        Assert.Equal("approved", Json(await desk.Kira.OwnerAsync("owner_decide",
            $$"""{"kind":"memory","item":"{{item}}","decision":"approved"}""", null, None))["review_status"]!.GetValue<string>());

        // An owner order returns a task id, and that id is used to cancel it.
        var order = Json(await desk.Kira.OwnerAsync("owner_order", """{"kind":"lab","args":{"goal":"probar"}}""", "pruébalo", None));
        Assert.Equal("received", order["state"]!.GetValue<string>());
        Assert.Single(Json(await desk.Kira.OwnerAsync("owner_orders", "{}", null, None))["orders"]!.AsArray());
        Assert.Equal("cancelled", Json(await desk.Kira.OwnerAsync("owner_order_cancel",
            $$"""{"task":"{{order["task"]}}"}""", null, None))["state"]!.GetValue<string>());
        // Owner words that are only whitespace are refused.
        Assert.Equal("no-owner-words", Json(await desk.Kira.OwnerAsync("owner_spend_grant", """{"goal":"x"}""", " ", None))["status"]!.GetValue<string>());
        Assert.Equal("open", Json(await desk.Kira.OwnerStatusAsync(None))["jalmera_owner_mode"]!.GetValue<string>());
        // A teaching is tied to Manual's page 2, and then read back for that page.
        Assert.Equal("ok", (await desk.Kira.TeachingProposeAsync("rule", "El pin 12 es la señal del sensor", "apúntalo", Manual, 2,
            null, false, null, new JsonObject(), None))["status"]!.GetValue<string>());
        Assert.Single((await desk.Kira.TeachingsForAsync(Manual, 2, null, None))!.AsArray());

        // The right password reset the count; five wrong ones in a row lock even the right one out.
        foreach (var left in new[] { 4, 3, 2, 1 })
            Assert.Equal($"wrong-password:{left}", await desk.Kira.OwnerLoginAsync("otra"));
        // The fifth wrong try in a row locks the account.
        Assert.StartsWith("locked:", await desk.Kira.OwnerLoginAsync("otra"));
        // The lock holds even for the right password.
        Assert.StartsWith("locked:", await desk.Kira.OwnerLoginAsync("dueño-1"));
        // The lock's end time shows in the owner status.
        Assert.NotNull(Json(await desk.Kira.OwnerStatusAsync(None))["kira_account"]!["locked_until"]);

        await desk.Kira.SignOutAsync();
        // Signing out ends both the owner session and the sign-in.
        Assert.False(desk.Kira.OwnerActive || desk.Kira.SignedIn);
        // After sign-out, owner tools answer with a status instead of throwing.
        Assert.Equal("owner-session-closed", Json(await desk.Kira.OwnerAsync("owner_orders", "{}", null, None))["status"]!.GetValue<string>());
    }
}
