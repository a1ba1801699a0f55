/*
 * Tests KiraSync, which keeps a computer's cases, photos, turns and memories in step with KIRA,
 * against the shared KiraStandIn server. KiraDesk models one computer: a temporary data folder
 * holding a saved KiraConfig, a CaseStore, and a KiraSync whose clock reads the desk's settable
 * Now, so retry back-off can expire without waiting. Tests sign in through KiraDesk, create local
 * cases and photos, and call SyncAsync. They then check the returned counts and also the rows KIRA
 * holds, which RowsAsync reads through a separate KiraClient. Two desks signed into one account
 * show a second computer pulling what the first sent.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jalmera.Services;
using Jalmera.Services.Kira;
using Xunit;

namespace Jalmera.Tests.Kira;

/// <summary>A computer running Jalmera against the KIRA stand-in: its data folder, cases and KiraSync.</summary>
public sealed class KiraDesk : IDisposable
{
    /// <summary>
    /// Each desk has its own temp folder, so two desks in one test keep separate local state.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("kira-sync-").FullName;
    public CaseStore Cases { get; }
    public KiraSync Kira { get; }
    /// <summary>
    /// A settable clock that KiraSync reads through the lambda below; moving it forward ends a
    /// back-off at once.
    /// </summary>
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

    public KiraDesk(KiraStandIn standIn)
    {
        // The config is written into the root before the CaseStore and KiraSync are built on that
        // root.
        KiraConfig.Save(Root, standIn.Config);
        Cases = new CaseStore(Root);
        Kira = new KiraSync(Root, Cases, null, () => Now);
    }

    /// <summary>DPAPI keeps the session file only on Windows; elsewhere the session stays in memory
    /// and a placeholder marks it stored. False when the sign-in stopped there.</summary>
    public async Task<bool> StoredAsync(Func<Task> signIn)
    {
        // Returns true when the sign-in finished. Off Windows, a PlatformNotSupportedException is
        // caught and an empty session file is written instead; on Windows the exception is not
        // caught and fails the test.
        try { await signIn(); return true; }
        catch (PlatformNotSupportedException) when (!OperatingSystem.IsWindows()) { }
        // An empty file at the session path marks the session as stored.
        File.WriteAllText(Path.Combine(Root, "Secrets", "kira-session.dpapi"), "");
        return false;
    }

    /// <summary>Signs in as the window does; where DPAPI stopped it, the workshop is chosen as the workshop page does.</summary>
    public async Task SignInAsync(string email, string password)
    {
        // A complete sign-in returns at once; otherwise the workshop is picked by hand, which
        // requires the account to have exactly one.
        if (await StoredAsync(() => Kira.SignInAsync(email, password))) return;
        // A closed account's workshop list fails with a kira-access- code, which is swallowed so
        // closed-access tests can still sign in.
        try { Kira.SelectWorkshop(Assert.Single(await Kira.WorkshopsAsync())); }
        catch (KiraException e) when (e.Code.StartsWith("kira-access-")) { }
    }

    /// <summary>
    /// Creates a case and saves its truck details with the given VIN, empty by default.
    /// </summary>
    public CaseFile Case(string description, string vin = "")
    {
        var file = Cases.Create(description);
        return Cases.SaveDetails(file.Id, description, new TruckData { Vin = vin, MakeModel = "Freightliner Cascadia", Year = "2019" }, "");
    }

    /// <summary>A photo received into the case, its original on disk; the hash recorded is the bytes' own unless given.</summary>
    public CaseAsset Photo(CaseFile file, string name, byte[] bytes, string? sha256 = null)
    {
        // The originals folder is created before the photo's bytes are written into it.
        Directory.CreateDirectory(Path.Combine(Cases.CaseDirectory(file.Id), "originals"));
        var photo = new CaseAsset { CaseId = file.Id, FileName = name, OriginalName = name,
            Sha256 = sha256 ?? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) };
        File.WriteAllBytes(Cases.OriginalPath(photo), bytes);
        file.Assets.Add(photo);
        // case.json is rewritten so the store sees the asset just added.
        LocalJson.Save(Path.Combine(Cases.CaseDirectory(file.Id), "case.json"), file);
        return photo;
    }

    public void Dispose()
    {
        // KiraSync is disposed before its folder is deleted.
        Kira.Dispose();
        Directory.Delete(Root, true);
    }
}

public sealed class KiraSyncTests(KiraStandIn kira) : IClassFixture<KiraStandIn>
{
    /// <summary>
    /// Reads KIRA's rows with a fresh client and session, independent of the desk under test.
    /// </summary>
    private async Task<JsonArray> RowsAsync(string email, string password, string query)
    {
        using var client = new KiraClient(kira.Config, null);
        var session = await client.SignInAsync(email, password, CancellationToken.None);
        return (await client.SelectAsync(query, session.AccessToken, CancellationToken.None)).AsArray();
    }

    [Fact]
    public async Task RelayAccessHandlerCarriesTheKiraAccessTokenToTheBackend()
    {
        var (email, password, _) = await kira.AccountAsync(open: true);
        using var desk = new KiraDesk(kira);
        // A raw loopback listener acts as the backend so the request's headers can be inspected.
        using var backend = Loopback.Listen(out var address);
        using var http = new HttpClient(new RelayAccessHandler(desk.Kira));
        // Starts the GET before waiting for the listener's context so both sides can proceed, then
        // returns the X-Kira-Access header, or null when it is absent.
        async Task<string?> SentAsync()
        {
            var sending = http.GetAsync(address);
            var context = await backend.GetContextAsync();
            var header = context.Request.Headers["X-Kira-Access"];
            context.Response.Close();
            (await sending).Dispose();
            return header;
        }

        // Before sign-in, the handler adds no header.
        Assert.Null(await SentAsync());
        await desk.SignInAsync(email, password);
        // After sign-in, the header equals the desk's current access token.
        Assert.Equal(await desk.Kira.AccessTokenAsync(CancellationToken.None), await SentAsync());
    }

    [Fact]
    public async Task SyncSendsCasesPhotosAndTurnsAndAnotherComputerPullsTheCase()
    {
        var (email, password, workshop) = await kira.AccountAsync(open: true);
        using var desk = new KiraDesk(kira);
        await desk.SignInAsync(email, password);
        var file = desk.Case("No arranca en frío", "1FUJA6CK47LY12345");
        // One turn holds a question and a reply; the sync counts it as one message, while KIRA
        // ends up with two rows, user then assistant.
        desk.Kira.EnqueueTurn(file.Id, "es", "¿Qué reviso primero?", "Revisa la batería.", null, false);
        desk.Kira.Remember("workshop", null, "El scanner vive en la oficina", "fact");
        // Records a symptom step for the case; the other computer later sees it as the case's only
        // work item.
        await desk.Kira.RecordAndAdvanceAsync(file.Id, """{"kind":"symptom","status":"recorded","detail":"No arranca en frío"}""",
            "no arranca en frío", null, CancellationToken.None);

        var result = await desk.Kira.SyncAsync(CancellationToken.None);

        // One case, one turn and no errors.
        Assert.Equal((1, 1, 0), (result.Cases, result.Messages, result.Errors));
        Assert.Equal("ok", desk.Kira.State.LastResult);
        // Connection reports ok, and nothing is left pending.
        Assert.Equal(("ok", 0), (desk.Kira.Connection().Item1, desk.Kira.Pending()));
        var messages = await RowsAsync(email, password, $"messages?workshop_id=eq.{workshop}&select=role,content");
        Assert.Equal(["user", "assistant"], messages.Select(m => m!["role"]!.GetValue<string>()));
        // The case's VIN produced exactly one vehicle row.
        Assert.Single(await RowsAsync(email, password, $"vehicles?workshop_id=eq.{workshop}&select=id"));

        // A second desk, with an empty folder, signs into the same account.
        using var other = new KiraDesk(kira);
        await other.SignInAsync(email, password);
        var pulled = await other.Kira.SyncAsync(CancellationToken.None);
        // It pulls the one case and sends none, having created none itself.
        Assert.Equal((1, 0), (pulled.PulledCases, pulled.Cases));
        Assert.Equal("No arranca en frío", other.Cases.Read(file.Id).Description);
        Assert.Equal(0, other.Kira.Pending());
        // The work item and the workshop memory come down with the pulled case.
        Assert.Equal("symptom", Assert.Single(other.Kira.CaseWork(file.Id)).Kind);
        Assert.Contains(other.Kira.Memories(), m => m.Content == "El scanner vive en la oficina");
        other.Kira.EnqueueTurn(file.Id, "es", "¿Y el relevador?", "Revisa el relevador de arranque.", null, false);
        // Its own new turn goes up on the next sync and leaves nothing pending.
        Assert.Equal((1, 0), ((await other.Kira.SyncAsync(CancellationToken.None)).Messages, other.Kira.Pending()));
    }

    [Fact]
    public async Task ChangingWorkshopSendsTheCasesThereAndWebSearchesHideItsName()
    {
        var (email, password, first) = await kira.AccountAsync(open: true);
        using var desk = new KiraDesk(kira);
        await desk.SignInAsync(email, password);
        desk.Case("Frena de un lado");
        // A turn for a case this computer lacks stays queued, so it is still in the outbox after
        // the workshop change.
        desk.Kira.EnqueueTurn(Guid.NewGuid(), "es", "Hola", "Hola", null, false);
        await desk.Kira.SyncAsync(CancellationToken.None);
        // A second workshop is added to the same account through a test route, and its access is
        // opened.
        var added = await kira.Test.PostAsJsonAsync($"test/accounts/{email}/workshops", new { name = "Taller Sur" });
        var second = (await added.Content.ReadFromJsonAsync<JsonObject>())!["workshop_id"]!.GetValue<Guid>();
        await kira.Test.PostAsJsonAsync($"test/access/{second}", new { open = true });

        // As the account page does: the list, then the one picked.
        var workshops = await desk.Kira.WorkshopsAsync();
        // The list comes back in creation order: first, then second.
        Assert.Equal([first, second], workshops.Select(w => w.Id));
        desk.Kira.SelectWorkshop(workshops[1]);
        // Selecting a workshop updates its id and name in State, while the outbox keeps its one
        // unsent turn.
        Assert.Equal((second, "Taller Sur", 1), (desk.Kira.State.WorkshopId, desk.Kira.State.WorkshopName, desk.Kira.State.Outbox.Count));
        Assert.Equal(2, desk.Kira.Pending()); // the case again, and the turn still unsent
        // The case is sent again, this time into the second workshop, where one diagnostic row
        // appears.
        Assert.Equal(1, (await desk.Kira.SyncAsync(CancellationToken.None)).Cases);
        Assert.Single(await RowsAsync(email, password, $"diagnostics?workshop_id=eq.{second}&select=id"));

        // The window hands the workshop name and e-mail to web searches as private terms.
        var clean = Jalmera.Voice.WebQueryFilter.Clean($"Taller Sur {email} fuel pressure sensor", [desk.Kira.State.WorkshopName!, desk.Kira.Email!]);
        Assert.Equal("fuel pressure sensor", clean.Query);
        Assert.Equal(["email", "private"], clean.Removed);
        // A name behind a capitalized role word goes too.
        Assert.Equal("Cliente dice que el sensor de presión falla", Jalmera.Voice.WebQueryFilter.Clean("Cliente Juan Pérez dice que el sensor de presión falla").Query);
    }

    [Fact]
    public async Task AnAccessRequestGoesToKiraAndWaitsForApproval()
    {
        // No account exists beforehand: the request itself is what reaches KIRA.
        using var desk = new KiraDesk(kira);
        // A malformed e-mail is refused locally as invalid:email, so nothing is pending:
        // CheckRequestAsync answers none and PendingRequest is null.
        Assert.Equal("invalid:email", await desk.Kira.RequestAccessAsync("ana", "secreto-1", "Taller Sur", "", CancellationToken.None));
        Assert.Equal("none", await desk.Kira.CheckRequestAsync());
        Assert.Null(desk.Kira.PendingRequest());
        // KIRA took the request; only DPAPI (Windows) keeps its token and password on this computer.
        try { Assert.Equal("pending", await desk.Kira.RequestAccessAsync("ana@taller.test", "secreto-1", "Taller Sur", "555 0100", CancellationToken.None)); }
        catch (PlatformNotSupportedException) when (!OperatingSystem.IsWindows()) { return; }
        // Off Windows the test has already returned above; here Connection reports waiting and the
        // stored request keeps the workshop name.
        Assert.Equal(("waiting", "Taller Sur"), (desk.Kira.Connection().Item1, desk.Kira.PendingRequest()!.Workshop));
        Assert.Equal("pending", await desk.Kira.CheckRequestAsync());
        // Forgetting the request brings Connection back to none.
        desk.Kira.ForgetRequest();
        Assert.Equal("none", desk.Kira.Connection().Item1);
    }

    [Fact]
    public async Task AutoSyncGoesIdleWhileKiraRefusesAccess()
    {
        var (email, password, _) = await kira.AccountAsync(open: false);
        using var desk = new KiraDesk(kira);
        await desk.SignInAsync(email, password);
        var waiting = new TaskCompletionSource();
        // The callback maps each run to an outcome: refused access gives Idle, which waits the
        // one-hour idle span, and anything else gives Retry.
        using var auto = new KiraAutoSync(async token =>
        {
            await desk.Kira.SyncAsync(token);
            // As the window maps it: refused access waits for a new request, anything unfinished retries.
            return desk.Kira.Connection().Item1 == "access" ? KiraAutoSync.Outcome.Idle : KiraAutoSync.Outcome.Retry;
        }, idle: TimeSpan.FromHours(1));
        // The source completes once the first run has finished and a next run is scheduled.
        auto.Changed += () => { if (auto is { Runs: 1, Running: false, NextRun: not null }) waiting.TrySetResult(); };
        auto.Start();
        // The wait is bounded, so a stuck loop fails the test instead of hanging it.
        await waiting.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, auto.Failures);
        // NextRun lies more than half an hour away, which the one-hour idle span gives, and
        // Failures stays 0, so Idle does not count as a failure.
        Assert.True(auto.NextRun > DateTimeOffset.UtcNow.AddMinutes(30));
    }

    [Fact]
    public async Task RegistersAndSignsInWithAnEmailedCode()
    {
        using var desk = new KiraDesk(kira);
        var email = $"r{Guid.NewGuid():N}@taller.test";
        // A blank workshop name is refused locally as invalid:workshop.
        Assert.Equal("invalid:workshop", await desk.Kira.RegisterAsync(email, " ", "es"));
        // Registering signs the desk in; StoredAsync covers platforms without DPAPI.
        await desk.StoredAsync(() => desk.Kira.RegisterAsync(email, "Taller Norte", "es"));
        Assert.Equal((email, true), (desk.Kira.StoredEmail(), desk.Kira.SignedIn));
        // Registering the same e-mail again answers exists.
        Assert.Equal("exists", await desk.Kira.RegisterAsync(email, "", "es"));

        // A new desk signs in as that account with an emailed code, read from the test route.
        using var other = new KiraDesk(kira);
        await other.Kira.SendCodeAsync(email);
        var code = (await kira.Test.GetFromJsonAsync<JsonObject>($"test/codes/{email}"))!["code"]!.GetValue<string>();
        await other.StoredAsync(() => other.Kira.VerifyCodeAsync(email, code));
        Assert.Equal((email, true), (other.Kira.StoredEmail(), other.Kira.SignedIn));
    }

    [Fact]
    public async Task NoticesAreReadAndMarkedSeen()
    {
        var (email, password, workshop) = await kira.AccountAsync(open: false);
        // A notice with id 7 is posted to a workshop whose access stays closed, and the desk still
        // reads it below.
        await kira.Test.PostAsJsonAsync($"test/notices/{workshop}", new { id = 7, text = "Mantenimiento el sábado" });
        using var desk = new KiraDesk(kira);
        await desk.SignInAsync(email, password);

        // Only the first two parts of the notice tuple are checked.
        var (id, text, _) = Assert.Single(await desk.Kira.NoticesAsync());
        Assert.Equal((7L, "Mantenimiento el sábado"), (id, text));
        // Once the notice is marked seen, the list comes back empty.
        await desk.Kira.NoticeSeenAsync(id);
        Assert.Empty(await desk.Kira.NoticesAsync());
    }

    [Fact]
    public async Task AFailingPhotoIsCountedAndBacksOffWhileTheRestSyncs()
    {
        var (email, password, _) = await kira.AccountAsync(open: true);
        using var desk = new KiraDesk(kira);
        await desk.SignInAsync(email, password);
        var file = desk.Case("Luz de motor");
        // b.png records its true hash and syncs; a.png records "00" and fails.
        desk.Photo(file, "b.png", [4, 5, 6]);
        // The original no longer matches its recorded hash: the photo must not be published.
        var asset = desk.Photo(file, "a.png", [1, 2, 3], "00");
        desk.Kira.EnqueueTurn(file.Id, "es", "La luz sigue encendida.", "", null, false);
        // A case folder holding another case's record does not read, and is left out.
        var damaged = desk.Cases.CaseDirectory(Guid.NewGuid());
        Directory.CreateDirectory(damaged);
        File.Copy(Path.Combine(desk.Cases.CaseDirectory(file.Id), "case.json"), Path.Combine(damaged, "case.json"));

        var first = await desk.Kira.SyncAsync(CancellationToken.None);
        // One case, one photo (b.png), one message, and one error (a.png).
        Assert.Equal((1, 1, 1, 1), (first.Cases, first.Photos, first.Messages, first.Errors));
        Assert.Equal("errors:1", desk.Kira.State.LastResult);
        // Retries are keyed by "photo:" plus the asset id, and the error text names the local-hash
        // check.
        var retry = desk.Kira.State.Retries["photo:" + asset.Id];
        Assert.Equal(1, retry.Attempts);
        Assert.Contains("local-hash", retry.Error);

        // Still backing off: skipped, neither tried nor counted.
        Assert.Equal(0, (await desk.Kira.SyncAsync(CancellationToken.None)).Errors);
        // The attempt count has not changed, confirming the photo was not tried.
        Assert.Equal(1, desk.Kira.State.Retries["photo:" + asset.Id].Attempts);
        // Setting the clock one second past Next ends the back-off, so the next sync tries the
        // photo, fails again and raises Attempts to 2.
        desk.Now = retry.Next.AddSeconds(1);
        Assert.Equal(1, (await desk.Kira.SyncAsync(CancellationToken.None)).Errors);
        Assert.Equal(2, desk.Kira.State.Retries["photo:" + asset.Id].Attempts);
    }

    [Fact]
    public async Task ATurnWaitsUntilItsCaseIsOnKira()
    {
        var (email, password, workshop) = await kira.AccountAsync(open: true);
        using var desk = new KiraDesk(kira);
        await desk.SignInAsync(email, password);
        // A turn for a case this computer does not have: its case never reaches KIRA.
        desk.Kira.EnqueueTurn(Guid.NewGuid(), "es", "Hola", "Hola", null, false);

        // The turn's case id matches no local case, so no case is sent and the turn waits.
        var result = await desk.Kira.SyncAsync(CancellationToken.None);

        // Nothing is sent and no error is counted: waiting is not a failure, and the turn stays in
        // the outbox.
        Assert.Equal((0, 0), (result.Messages, result.Errors));
        Assert.Single(desk.Kira.State.Outbox);
        Assert.Empty(await RowsAsync(email, password, $"messages?workshop_id=eq.{workshop}&select=id"));
    }

    [Fact]
    public async Task AccessOpensAndClosesOnlyWhenKiraSaysSo()
    {
        var (email, password, workshop) = await kira.AccountAsync(open: false);
        using var desk = new KiraDesk(kira);
        await desk.SignInAsync(email, password);

        // A sync on a closed account sets AccessState to none and Connection to access.
        await desk.Kira.SyncAsync(CancellationToken.None);
        Assert.Equal("none", desk.Kira.AccessState);
        Assert.Equal("access", desk.Kira.Connection().Item1);
        // Status on a closed account reports neither open nor exempt and leaves AccessState
        // unchanged.
        var unpaid = await desk.Kira.SubscriptionAsync();
        Assert.False(unpaid.AccessOpen || unpaid.Exempt);
        Assert.Equal("none", desk.Kira.AccessState);

        // Only the test's own call opens it; KIRA's status then says so.
        await kira.Test.PostAsJsonAsync($"test/access/{workshop}", new { open = true });
        // Opening access on the server alone leaves AccessState as it was; only a status call
        // brings the change in.
        Assert.Equal("none", desk.Kira.AccessState);
        Assert.True((await desk.Kira.SubscriptionAsync()).AccessOpen);
        // AccessState becomes null once the status reports access open.
        Assert.Null(desk.Kira.AccessState);
        // Error is null on success, so the expression falls back to LastResult, which must be ok.
        Assert.Equal("ok", (await desk.Kira.SyncAsync(CancellationToken.None)).Error ?? desk.Kira.State.LastResult);
        Assert.Equal(workshop, desk.Kira.State.WorkshopId);

        await kira.Test.PostAsJsonAsync($"test/access/{workshop}", new { open = false });
        // Closing access is also seen through the status call, which sets AccessState back to
        // none.
        Assert.False((await desk.Kira.SubscriptionAsync()).AccessOpen);
        Assert.Equal("none", desk.Kira.AccessState);
        // A refused library search is incomplete retrieval, not an empty library.
        Assert.False(JsonNode.Parse(await desk.Kira.SearchLibraryAsync("fuel", CancellationToken.None))!["found"]!.GetValue<bool>());
    }

    [Fact]
    public async Task BillingAnswersAreTheServersOwn()
    {
        var (email, password, _) = await kira.AccountAsync(open: false);
        using var desk = new KiraDesk(kira);
        await desk.SignInAsync(email, password);

        // With the second argument false, checkout answers terms-required and gives no URL.
        Assert.Equal<(string, string?)>(("terms-required", null), await desk.Kira.CheckoutAsync(true, false, CancellationToken.None));
        // The stand-in answers unpaid: no payment page from any route.
        foreach (var billed in new Func<Task>[] { () => desk.Kira.CheckoutAsync(true, true, CancellationToken.None),
                     () => desk.Kira.PortalAsync(updatePayment: true, CancellationToken.None), () => desk.Kira.RetryPaymentAsync(CancellationToken.None) })
            Assert.Equal("billing-not-configured", (await Assert.ThrowsAsync<KiraException>(billed)).Code);
        // Cancelling with no subscription returns no-subscription and no date.
        Assert.Equal<(string, DateTimeOffset?)>(("no-subscription", null), await desk.Kira.CancelAsync(email));
    }

    [Fact]
    public async Task MemoriesAreRememberedReviewedAndUsedOnceApproved()
    {
        var (email, password, workshop) = await kira.AccountAsync(open: true);
        using var desk = new KiraDesk(kira);
        await desk.SignInAsync(email, password);
        var file = desk.Case("Pierde potencia");
        desk.Kira.Remember("workshop", null, "El banco de pruebas está en la bahía 3", "fact");
        // ProposeFromTurn yields one memory from the turn's text, pending review and with
        // certainty fact.
        var proposed = Assert.Single(desk.Kira.ProposeFromTurn(file,
            "Cambié el filtro de combustible y sigue igual.", "Revisa la presión de riel."));
        Assert.Equal(("pending", "fact"), (proposed.Review, proposed.Certainty));
        // A memory that is still pending is kept out of the voice context.
        Assert.DoesNotContain("filtro", desk.Kira.VoiceCaseContext(file));

        await desk.Kira.SyncAsync(CancellationToken.None);
        // Approval also sets the certainty to hypothesis, and the server row shows this after the
        // next sync.
        desk.Kira.ReviewMemory(proposed.Id, approved: true, certainty: "hypothesis");
        var note = desk.Kira.Memories().Single(m => m.Scope == "workshop");
        // Editing the workshop note replaces its content, and the next sync pushes the new text.
        desk.Kira.EditMemory(note.Id, "El banco de pruebas está en la bahía 4", "fact");
        await desk.Kira.SyncAsync(CancellationToken.None);

        var rows = await RowsAsync(email, password, $"memories?workshop_id=eq.{workshop}&select=id,content,review_status,certainty");
        Assert.Contains(rows, r => r!["content"]!.GetValue<string>().Contains("bahía 4"));
        Assert.Contains(rows, r => r!["id"]!.GetValue<Guid>() == proposed.Id && r["review_status"]!.GetValue<string>() == "approved"
            && r["certainty"]!.GetValue<string>() == "hypothesis");
        // Once approved, the memory appears in the voice context and the review queue is empty.
        Assert.Contains("filtro", desk.Kira.VoiceCaseContext(file));
        Assert.Empty(desk.Kira.PendingReview());

        // Archiving drops the memory from the voice context and, after a sync, sets archived_at on
        // its server row.
        desk.Kira.ArchiveMemory(proposed.Id);
        await desk.Kira.SyncAsync(CancellationToken.None);
        Assert.DoesNotContain("filtro", desk.Kira.VoiceCaseContext(file));
        Assert.NotNull((await RowsAsync(email, password, $"memories?id=eq.{proposed.Id}&select=archived_at")).Single()!["archived_at"]);
    }
}
