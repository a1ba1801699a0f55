/*
 * Tests KiraConfig creation, saving and loading, together with KiraSync.Configure. Each test gets
 * its own temporary data root and shares the KiraStandIn server for live calls. Configure must
 * take effect on the very next call and be saved. Create trims keys and refuses any key that is
 * not publishable. Load returns null when there is no file and throws on a broken one.
 */
using System.Text.Json;
using Jalmera.Services;
using Jalmera.Services.Kira;
using Xunit;

namespace Jalmera.Tests.Kira;

public sealed class KiraConfigTests(KiraStandIn kira) : IClassFixture<KiraStandIn>, IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test starts with an empty folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("kira-config").FullName;

    [Fact]
    public async Task TheKiraPageConfiguresKiraAndTheNextCallGoesThere()
    {
        using var sync = new KiraSync(_root, new CaseStore(_root));
        Assert.False(sync.Configured);
        sync.Configure(KiraConfig.Create($"http://127.0.0.1:{Loopback.FreePort()}", kira.Config.PublishableKey));
        // No server listens on the first address, so the call fails as offline, which shows the
        // configured address is the one used.
        Assert.Equal("offline", (await Assert.ThrowsAsync<KiraException>(() => sync.SendCodeAsync("ana@taller.test"))).Code);

        // Saved again, the next call goes to the new address.
        var (email, _, _) = await kira.AccountAsync(open: false);
        sync.Configure(KiraConfig.Create(kira.Config.Url.ToString(), kira.Config.PublishableKey));
        // Configure also saves the config: Load from the root returns the new URL.
        Assert.Equal(kira.Config.Url, KiraConfig.Load(_root)!.Url);
        await sync.SendCodeAsync(email);
    }

    [Fact]
    public void SavedConfigurationLoadsBack()
    {
        Assert.Null(KiraConfig.Load(_root));
        // The key is padded with spaces and the host has no trailing slash; the loaded values show
        // that the key is trimmed and the URL gains "/".
        KiraConfig.Save(_root, KiraConfig.Create("https://kira.taller.test", " sb_publishable_AbCdEf0123456789xyz "));

        var loaded = KiraConfig.Load(_root)!;
        Assert.Equal(("https://kira.taller.test/", "sb_publishable_AbCdEf0123456789xyz"), (loaded.Url.ToString(), loaded.PublishableKey));
        Assert.Contains("\"publishableKey\"", File.ReadAllText(Path.Combine(_root, KiraConfig.FileName)));
    }

    [Theory]
    [InlineData("sb_secret_AbCdEf0123456789xyz", "kira-admin-key")]
    // A legacy JWT key whose role is service_role: {"role":"service_role"}.
    [InlineData("eyJhbGciOiJIUzI1NiJ9.eyJyb2xlIjoic2VydmljZV9yb2xlIn0.c2ln", "kira-admin-key")]
    [InlineData("not-a-key", "kira-key")]
    public void RefusesKeysThatAreNotPublishable(string key, string error)
        => Assert.Equal(error, Assert.Throws<InvalidDataException>(() => KiraConfig.Create("https://kira.taller.test", key)).Message);

    [Theory]
    [InlineData("{\"url\":", typeof(JsonException))]
    [InlineData("{\"url\":\"http://kira.taller.test\",\"publishableKey\":\"sb_publishable_AbCdEf0123456789xyz\"}", typeof(InvalidDataException))]
    public void ABadFileThrows(string text, Type error)
    {
        // The first text is cut-off JSON and fails while parsing; the second is complete JSON that
        // Load's own checks still refuse.
        File.WriteAllText(Path.Combine(_root, KiraConfig.FileName), text);
        Assert.Throws(error, () => KiraConfig.Load(_root));
    }

    public void Dispose() => Directory.Delete(_root, true);
}
