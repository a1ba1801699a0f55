using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jalmera.Voice;

namespace Jalmera.Services;

public sealed record ConversationPhoto(Guid CaseId, Guid AssetId)
{
    /// <summary>
    /// Fails unless the photo belongs to the given case, exists in it and is not removed.
    /// </summary>
    public CaseAsset Resolve(CaseStore store, Guid caseId)
    {
        // El caso debe ser el de la conversación, y la foto debe existir
        // en él y no estar retirada.
        if (caseId != CaseId) throw new InvalidDataException("photo-case");
        // SingleOrDefault also throws if the same asset id appears more than once.
        return store.Read(caseId).Assets.SingleOrDefault(a => a.Id == AssetId
            && a.CaseId == caseId && !a.Removed)
            ?? throw new InvalidDataException("photo-missing");
    }

    /// <summary>Calidad de trabajo, nunca archivo evidencial: PNG a 1600 px
    /// como máximo, tras comprobar que el original no ha cambiado. Lo que
    /// la voz recibe queda descrito.</summary>
    public (byte[] Jpeg, VoicePhoto Describes) Prepare(CaseStore store, Guid caseId)
    {
        var asset = Resolve(store, caseId);
        var path = store.OriginalPath(asset);
        // The stored fingerprint is compared before decoding, so a file changed on disk is refused
        // rather than scaled.
        using (var stream = File.OpenRead(path))
            if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream))
                .Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("photo-changed");
        var source = ImageFiles.Load(path, 1600, asset.Rotation);
        // Starts at the largest scale that keeps the longest side within 1600 px and never
        // enlarges: a 4000 px side gives 0.4, an 800 px side stays at 1.0.
        var scale = Math.Min(1.0, 1600.0 / Math.Max(source.PixelWidth, source.PixelHeight));
        // Up to eight tries, each a quarter smaller; a result over 2,000,000 bytes moves on to the
        // next try.
        for (var step = 0; step < 8; step++, scale *= 0.75)
        {
            var resized = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(resized));
            using var output = new MemoryStream();
            encoder.Save(output);
            if (output.Length > 2_000_000) continue;
            var jpeg = output.ToArray();
            // The description carries both the original's fingerprint and the fingerprint of the
            // bytes actually sent.
            return (jpeg, new VoicePhoto(caseId, asset.Id, asset.OriginalName,
                asset.Sha256, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(jpeg))));
        }
        throw new InvalidDataException("image-size");
    }
}
