/*
 * Exercises KiraClient against a KIRA server that KiraStandIn starts in-process, once per test
 * class through IClassFixture, and shares across that class's tests. KiraStandIn boots the server
 * on a free loopback port with its test routes on and builds the KiraConfig that points at it. Its
 * AccountAsync creates a fresh account and workshop through those routes and can open the
 * workshop's access. Each test builds its own KiraClient from that config and signs in. It then
 * checks sign-in, refresh and sign-out, emailed codes, rows and RPCs, storage, closed access and
 * the offline case by the Code and Status pair each KiraException carries.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jalmera.Services.Kira;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Jalmera.Tests.Kira;

/// <summary>The KIRA stand-in on a free loopback port, with its test-only routes.</summary>
public sealed class KiraStandIn : IAsyncLifetime
{
    /// <summary>
    /// Holds the running server so DisposeAsync can shut it down; it stays null until
    /// InitializeAsync has run.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// A plain HttpClient on the server's root, used outside KiraClient for the test routes that
    /// create accounts, open access and read emailed codes.
    /// </summary>
    public HttpClient Test { get; private set; } = null!;
    public KiraConfig Config { get; private set; } = null!;

    /// <summary>
    /// xUnit calls this once before the first test that uses the fixture; the port is chosen first
    /// because the server and Config must both carry it.
    /// </summary>
    public async Task InitializeAsync()
    {
        var port = Loopback.FreePort();
        // testRoutes: true enables the test/... routes that AccountAsync and the tests post to.
        _app = Jalmera.Stubs.Kira.Program.Create(port, testRoutes: true);
        await _app.StartAsync();
        Config = KiraConfig.Create($"http://127.0.0.1:{port}", "sb_publishable_TestKey0123456789abc");
        // BaseAddress is Config.Url, so relative paths such as test/accounts resolve against the
        // server root.
        Test = new HttpClient { BaseAddress = Config.Url };
    }


    /// <summary>A new account with its own workshop; returns its e-mail, password and workshop id.</summary>
    public async Task<(string Email, string Password, Guid Workshop)> AccountAsync(bool open)
    {
        // A new GUID in the address makes every account distinct, so tests sharing one server
        // never collide on an e-mail.
        var email = $"t{Guid.NewGuid():N}@taller.test";
        var reply = await Test.PostAsJsonAsync("test/accounts", new { email, password = "secreto-1", workshop = "Taller" });
        // The reply's workshop_id is read as a Guid; if the field is missing, the test throws here
        // instead of failing later.
        var workshop = (await reply.Content.ReadFromJsonAsync<JsonObject>())!["workshop_id"]!.GetValue<Guid>();
        // Access is opened only when open is true; otherwise the workshop stays closed, which the
        // closed-access tests depend on.
        if (open) await Test.PostAsJsonAsync($"test/access/{workshop}", new { open = true });
        return (email, "secreto-1", workshop);
    }

    /// <summary>
    /// Disposes the test client before the server; _app is set once InitializeAsync has succeeded.
    /// </summary>
    public async Task DisposeAsync()
    {
        Test.Dispose();
        await _app!.DisposeAsync();
    }
}

/// <summary>
/// The primary-constructor parameter receives the shared KiraStandIn, so every test here talks to
/// one server while creating its own account.
/// </summary>
public sealed class KiraClientTests(KiraStandIn kira) : IClassFixture<KiraStandIn>
{
    /// <summary>
    /// Shorthand so each client call passes a token that never cancels.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task SignsInRefreshesAndSignsOut()
    {
        // Access stays closed: sign-in, refresh and sign-out work without any workshop access.
        var (email, password, _) = await kira.AccountAsync(open: false);
        using var client = new KiraClient(kira.Config, null);
        var session = await client.SignInAsync(email, password, None);
        Assert.Equal(email, session.Email);
        Assert.True(session.ExpiresAt > DateTimeOffset.UtcNow);

        // Refreshing with the first session's token yields a session for the same user.
        var next = await client.RefreshAsync(session.RefreshToken, None);
        Assert.Equal(session.UserId, next.UserId);
        // A refresh token is used once; the legacy GoTrue error body gives the code.
        var reused = await Assert.ThrowsAsync<KiraException>(() => client.RefreshAsync(session.RefreshToken, None));
        Assert.Equal(("invalid_grant", 400), (reused.Code, reused.Status));

        // After sign-out, the old access token is refused: the select answers 401, which the
        // client raises as a KiraException.
        await client.SignOutAsync(next.AccessToken, None);
        var after = await Assert.ThrowsAsync<KiraException>(() => client.SelectAsync("vehicles?select=id", next.AccessToken, None));
        Assert.Equal(401, after.Status);
        // A wrong password is reported as invalid_credentials.
        var wrong = await Assert.ThrowsAsync<KiraException>(() => client.SignInAsync(email, "otra", None));
        Assert.Equal("invalid_credentials", wrong.Code);
    }

    [Fact]
    public async Task SignsInWithAnEmailedCode()
    {
        var (email, _, _) = await kira.AccountAsync(open: false);
        using var client = new KiraClient(kira.Config, null);
        // The code is never returned to the client; the test reads it from the server's test/codes
        // route by e-mail.
        await client.SendCodeAsync(email, None);
        var code = (await kira.Test.GetFromJsonAsync<JsonObject>($"test/codes/{email}"))!["code"]!.GetValue<string>();

        Assert.Equal(email, (await client.VerifyCodeAsync(email, code, None)).Email);
        // The code is consumed on its first use, so verifying it again fails with otp_expired and
        // 403.
        var again = await Assert.ThrowsAsync<KiraException>(() => client.VerifyCodeAsync(email, code, None));
        Assert.Equal(("otp_expired", 403), (again.Code, again.Status));
    }

    [Fact]
    public async Task RowsAndRpcsRoundTrip()
    {
        // Access is opened because the rows and RPCs below need it; the account owns exactly one
        // workshop, and WorkshopsAsync must return only that one.
        var (email, password, workshop) = await kira.AccountAsync(open: true);
        using var client = new KiraClient(kira.Config, null);
        var session = await client.SignInAsync(email, password, None);
        var access = session.AccessToken;
        Assert.Equal(workshop, Assert.Single(await client.WorkshopsAsync(access, None)).Id);

        // sync_vehicle answers the vehicle's id, the same for the same VIN.
        var vehicle = new JsonObject { ["p_workshop_id"] = workshop, ["p_vin"] = "1FUJA6CK47LY12345", ["p_plate"] = "AB-123" };
        // RpcAsync returns the RPC's JSON result, which here is a string id.
        var id = (await client.RpcAsync("sync_vehicle", vehicle, access, None))!.GetValue<string>();
        // Only the plate changes, yet the second call must return the same id, so the vehicle is
        // matched by VIN and not by plate.
        vehicle["p_plate"] = "AB-124";
        Assert.Equal(id, (await client.RpcAsync("sync_vehicle", vehicle, access, None))!.GetValue<string>());
        // The select returns just the requested columns, and a single row for the VIN.
        var vehicles = (await client.SelectAsync($"vehicles?workshop_id=eq.{workshop}&select=id,vin", access, None)).AsArray();
        // The expected text is built by replacement, so the comparison checks exact JSON shape and
        // column order.
        Assert.Equal("""[{"id":"ID","vin":"1FUJA6CK47LY12345"}]""".Replace("ID", id), vehicles.ToJsonString());

        // Upserting the same id twice inserts once; a patch changes only the row it filters.
        var memory = client.StableId("kira/test/memory");
        Assert.Equal(memory, client.StableId("kira/test/memory"));
        // Local builder for a memory row; every field except id and content is fixed, so equal
        // arguments describe the same row.
        JsonObject Memory(Guid key, string content) => new()
        {
            ["id"] = key, ["workshop_id"] = workshop, ["scope"] = "workshop", ["user_id"] = session.UserId,
            ["content"] = content, ["certainty"] = "fact", ["source"] = "user",
        };
        await client.UpsertIgnoreAsync("memories", Memory(memory, "Fusible F12 quemado"), access, None);
        // The second identical upsert must neither throw nor add a row; Assert.Single below
        // confirms there is one row.
        await client.UpsertIgnoreAsync("memories", Memory(memory, "Fusible F12 quemado"), access, None);
        // The id=eq. filter limits the patch to that one row, and only certainty is sent.
        await client.PatchAsync($"memories?id=eq.{memory}", new JsonObject { ["certainty"] = "hypothesis" }, access, None);
        var rows = (await client.SelectAsync($"memories?workshop_id=eq.{workshop}&select=id,certainty,updated_at", access, None)).AsArray();
        var row = Assert.Single(rows)!;
        Assert.Equal(("hypothesis", memory), (row["certainty"]!.GetValue<string>(), row["id"]!.GetValue<Guid>()));
        // updated_at must be present on the row after the patch.
        Assert.NotNull(row["updated_at"]);

        // A natural-key duplicate under another id keeps PostgREST's code.
        var duplicate = await Assert.ThrowsAsync<KiraException>(() => client.UpsertIgnoreAsync("memories", Memory(Guid.NewGuid(), "Fusible F12 quemado"), access, None));
        Assert.Equal(("23505", 409), (duplicate.Code, duplicate.Status));
    }

    [Fact]
    public async Task UploadsAndDownloadsAPhoto()
    {
        var (email, password, workshop) = await kira.AccountAsync(open: true);
        using var client = new KiraClient(kira.Config, null);
        var access = (await client.SignInAsync(email, password, None)).AccessToken;
        // The path starts with the workshop id and adds two random segments, so no run reuses
        // another's object.
        var path = $"{workshop}/{Guid.NewGuid()}/{Guid.NewGuid()}.png";
        byte[] bytes = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

        await client.UploadAsync(path, bytes, "image/png", access, None);
        // A second upload to the same path must not throw.
        await client.UploadAsync(path, bytes, "image/png", access, None);
        // The downloaded bytes must equal the bytes sent.
        Assert.Equal(bytes, await client.DownloadAsync(path, access, None));
        // An object that does not exist is reported as not_found with 404.
        var missing = await Assert.ThrowsAsync<KiraException>(() => client.DownloadAsync(workshop + "/none.png", access, None));
        Assert.Equal(("not_found", 404), (missing.Code, missing.Status));
    }

    [Fact]
    public async Task ClosedAccessRaisesAccessChangedUntilAWriteIsAccepted()
    {
        // Access starts closed so the client's AccessChanged event can be observed as it opens.
        var (email, password, workshop) = await kira.AccountAsync(open: false);
        using var client = new KiraClient(kira.Config, null);
        var changes = new List<string?>();
        // Each value the event raises is recorded in order; the event passes a nullable string.
        client.AccessChanged += changes.Add;
        var session = await client.SignInAsync(email, password, None);

        // With access closed, listing workshops fails with kira-access-none and 400, and this
        // refusal raises "none".
        var refused = await Assert.ThrowsAsync<KiraException>(() => client.WorkshopsAsync(session.AccessToken, None));
        Assert.Equal(("kira-access-none", 400), (refused.Code, refused.Status));
        // Billing status still answers while access is closed and reports access.open false.
        var billing = await client.BillingAsync("status", new JsonObject(), session.AccessToken, None);
        Assert.False(billing["access"]!["open"]!.GetValue<bool>());
        // Checkout fails with billing-not-configured, since billing is not set up on this server.
        var checkout = await Assert.ThrowsAsync<KiraException>(() => client.BillingAsync("checkout", new JsonObject(), session.AccessToken, None));
        Assert.Equal("billing-not-configured", checkout.Code);

        await kira.Test.PostAsJsonAsync($"test/access/{workshop}", new { open = true });
        // Access is now open on the server, yet this RPC raises nothing new: changes still holds
        // only the "none" from the refused call.
        await client.RpcAsync("my_notices", new JsonObject(), session.AccessToken, None);
        Assert.Equal(["none"], changes);
        // The accepted write raises AccessChanged with null, which clears the closed state the
        // test name refers to.
        await client.UpsertIgnoreAsync("conversations", new JsonObject { ["id"] = Guid.NewGuid(), ["workshop_id"] = workshop }, session.AccessToken, None);
        Assert.Equal(["none", null], changes);
        // A write into a workshop that isn't the user's keeps PostgREST's code.
        var foreign = await Assert.ThrowsAsync<KiraException>(() => client.RpcAsync("sync_diagnostic",
            new JsonObject { ["p_id"] = Guid.NewGuid(), ["p_workshop_id"] = Guid.NewGuid() }, session.AccessToken, None));
        Assert.Equal(("42501", 403), (foreign.Code, foreign.Status));
    }

    [Fact]
    public async Task NoServerIsOffline()
    {
        // A free port with nothing listening: the connection fails, and with no HTTP status the
        // client reports offline and 0.
        var config = KiraConfig.Create($"http://127.0.0.1:{Loopback.FreePort()}", "sb_publishable_TestKey0123456789abc");
        using var client = new KiraClient(config, null);
        var error = await Assert.ThrowsAsync<KiraException>(() => client.SignInAsync("a@b.c", "x", None));
        Assert.Equal(("offline", 0), (error.Code, error.Status));
    }
}
