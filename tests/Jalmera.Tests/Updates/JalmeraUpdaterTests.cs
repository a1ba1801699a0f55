/*
 * Runs JalmeraUpdater at version 1.0 against an in-memory Channel handler, with manifests signed
 * by the class's RSA key and checked by Verify. Each test gets new data and install folders and a
 * 2.0 package built in memory. The tests cover download and unpacking, refusing bad signatures,
 * other channels, older versions, rejected versions and an unreachable manifest, restoring a ready
 * update after a restart, and reading the installer's result.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jalmera.Services.Updates;
using Xunit;

namespace Jalmera.Tests.Updates;

/// <summary>The updater against a channel served in-process, signed with the test's own key.</summary>
public sealed class JalmeraUpdaterTests : IDisposable
{
    /// <summary>
    /// Shared by Envelope, which signs with it, and Verify, which checks against it, so any other
    /// signer fails verification.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly Uri Base = new("http://127.0.0.1/canal/");
    private readonly string _data = Directory.CreateTempSubdirectory("jalmera-data").FullName;
    private readonly string _install = Directory.CreateTempSubdirectory("jalmera-install").FullName;
    private readonly byte[] _zip = Package("2.0");

    public void Dispose()
    {
        Directory.Delete(_data, true);
        Directory.Delete(_install, true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // the first package reply is cut halfway; the retry asks for the rest
    public async Task CheckDownloadsTheSignedVersionAndPreparesIt(bool cut)
    {
        // With cut, the first package reply ends halfway, so the download has to resume.
        var channel = Serve(Envelope("taller", "2.0", _zip), cut ? _zip.Length / 2 : 0);
        using var updater = Updater(channel);

        await updater.CheckAsync(false, CancellationToken.None);

        Assert.Equal((UpdateStage.Ready, new Version(2, 0)), (updater.Stage, updater.Available));
        // Ranges lists each package request's start offset: null for the full request, then half
        // the length for the resuming one.
        Assert.Equal(cut ? new long?[] { null, _zip.Length / 2 } : new long?[] { null }, channel.Ranges);
        // PreparePackage returns a folder holding the zip's entries, so version.txt is read from
        // there.
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(updater.PreparePackage(), "version.txt")));
    }

    [Theory]
    [InlineData("signature", false, UpdateStage.Failed, "update-signature")]
    [InlineData("channel", false, UpdateStage.Failed, "update-signature")]
    [InlineData("older", false, UpdateStage.UpToDate, null)]
    [InlineData("rejected", false, UpdateStage.Failed, "update-rolled-back")]
    [InlineData("rejected", true, UpdateStage.Ready, null)]
    [InlineData("offline", false, UpdateStage.Failed, "update-offline")]
    public async Task CheckRefusesWhatItMayNotInstall(string which, bool manual, UpdateStage stage, string? code)
    {
        // "offline" serves no manifest, so its request gets 404; "rejected" uses a valid envelope.
        var envelope = which switch
        {
            "signature" => Envelope("taller", "2.0", _zip, RSA.Create(2048)),
            "channel" => Envelope("otro", "2.0", _zip),
            "older" => Envelope("taller", "1.0", _zip),
            "offline" => null,
            _ => Envelope("taller", "2.0", _zip),
        };
        // With rechazada.txt naming 2.0, an automatic check fails with update-rolled-back while a
        // manual check still readies 2.0.
        if (which == "rejected")
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_data, "Updates")).FullName, "rechazada.txt"), "2.0");
        using var updater = Updater(Serve(envelope));

        await updater.CheckAsync(manual, CancellationToken.None);

        Assert.Equal((stage, code), (updater.Stage, updater.ErrorCode));
        // 2.0.zip stays in Updates exactly when the stage is Ready, so refused checks leave no
        // download behind.
        Assert.Equal(stage == UpdateStage.Ready, File.Exists(Path.Combine(_data, "Updates", "2.0.zip")));
    }

    [Theory]
    [InlineData(null, UpdateStage.Ready)]
    [InlineData("rechazada.txt", UpdateStage.Idle)]
    [InlineData("2.0.zip", UpdateStage.Idle)]
    [InlineData("2.0.manifest.json", UpdateStage.Idle)]
    public async Task RestoreReadyAfterARestartOnlyForAnIntactAcceptedVersion(string? spoiled, UpdateStage stage)
    {
        // The first updater downloads 2.0 and is disposed, leaving its files in Updates.
        using (var first = Updater(Serve(Envelope("taller", "2.0", _zip))))
            await first.CheckAsync(false, CancellationToken.None);
        // Writing 2.0 over the zip or manifest spoils it, while in rechazada.txt it marks the
        // version; each case leaves the restarted updater Idle.
        if (spoiled != null)
            File.WriteAllText(Path.Combine(_data, "Updates", spoiled), "2.0");
        // This channel serves no manifest, so Ready can come only from files already on disk.
        using var restarted = Updater(Serve(null));

        restarted.RestoreReady();

        Assert.Equal(stage, restarted.Stage);
    }

    [Fact]
    public void ReadResultTakesTheInstallerResultOnceAndClearsOldVersions()
    {
        var updates = Directory.CreateDirectory(Path.Combine(_data, "Updates")).FullName;
        // After reading, resultado.json is renamed with a .leido suffix, so the same result is not
        // taken twice.
        File.WriteAllText(Path.Combine(updates, "resultado.json"), """{"status":"fallida","version":"2.0"}""");
        File.WriteAllText(Path.Combine(updates, "rechazada.txt"), "2.0");
        foreach (var name in new[] { "1.0.zip", "2.0.zip", "3.0.zip" })
            File.WriteAllText(Path.Combine(updates, name), "");
        using var updater = Updater(Serve(null));

        updater.ReadResult();

        Assert.Equal(("fallida", "2.0"), (updater.LastResult, updater.LastResultVersion));
        // Of the packages only 3.0.zip remains, and rechazada.txt is left as it was.
        Assert.Equal(new[] { "3.0.zip", "rechazada.txt", "resultado.json.leido" },
            Directory.GetFiles(updates).Select(Path.GetFileName).Order());
    }

    private JalmeraUpdater Updater(Channel channel) =>
        new(_data, _install, new Version(1, 0), channel, Base, Verify, (_, _) => Task.CompletedTask);

    private Channel Serve(byte[]? envelope, int cut = 0)
    {
        var files = new Dictionary<string, byte[]> { ["/canal/taller/2.0.zip"] = _zip };
        if (envelope != null) files["/canal/taller/manifest.json"] = envelope;
        return new Channel(files, cut);
    }

    private static bool Verify(byte[] payload, byte[] signature) =>
        Key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

    /// <summary>
    /// The payload names channel, version, package path, size and the zip's SHA-256 in hex, and is
    /// signed with RSA-PSS over SHA-256; payload and signature go out as base64 strings in the
    /// outer JSON.
    /// </summary>
    private static byte[] Envelope(string channel, string version, byte[] zip, RSA? signer = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            channel, version, package = $"taller/{version}.zip", size = zip.Length,
            sha256 = Convert.ToHexString(SHA256.HashData(zip)), notes = "",
        });
        var signature = (signer ?? Key).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new { payload, signature });
    }

    private static byte[] Package(string version)
    {
        using var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in new[]
            {
                ("version.txt", version), ("Instalar-Jalmera.ps1", ""),
                ("App/deployment.json", """{"edition":"taller","voice":"kira-relay","dataFolder":"Jalmera-Taller"}"""),
            })
                using (var entry = zip.CreateEntry(name).Open())
                    entry.Write(Encoding.UTF8.GetBytes(text));
        }
        // The archive was disposed at the end of its block, so its central directory is in the
        // stream before ToArray.
        return bytes.ToArray();
    }

    /// <summary>Serves the files by path, with Range; the first package reply can be cut short.</summary>
    private sealed class Channel(Dictionary<string, byte[]> files, int cut) : HttpMessageHandler
    {
        public List<long?> Ranges { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            if (!files.TryGetValue(request.RequestUri!.AbsolutePath, out var body))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            var from = request.Headers.Range?.Ranges.First().From;
            if (request.RequestUri.AbsolutePath.EndsWith(".zip")) Ranges.Add(from);
            // While exactly one package request is recorded and cut is set, the reply holds cut
            // bytes from the start; otherwise it holds the rest from the offset. For a 2,000-byte
            // zip cut at 1,000, the first reply has bytes 0 to 999 and the retry from 1,000 gets
            // the other 1,000.
            var length = cut > 0 && Ranges.Count == 1 ? cut : body.Length - (int)(from ?? 0);
            var reply = new HttpResponseMessage(from is null ? HttpStatusCode.OK : HttpStatusCode.PartialContent)
            {
                Content = new ByteArrayContent(body, (int)(from ?? 0), length),
            };
            // A ranged reply states its span up to the last byte and the full length.
            if (from is not null)
                reply.Content.Headers.ContentRange = new ContentRangeHeaderValue(from.Value, body.Length - 1, body.Length);
            return Task.FromResult(reply);
        }
    }
}
