/*
 * Keeps all local data as JSON files under a root directory: user settings in settings.json, and
 * each case in cases/<32-hex id>/case.json with its image bytes in an originals folder beside it.
 * Every metadata write goes through LocalJson.Save, which writes a uniquely named temporary file
 * and then moves it over the target, so the target is replaced by a complete file rather than
 * written in place. CaseStore runs its operations under one lock and follows a read, modify, save
 * pattern. Each change re-reads case.json through Read, which rejects mismatched or incomplete
 * records, then edits that copy and saves it whole. Images pass ImageFiles.Load's size and pixel
 * checks before they are recorded. Exports and PNG saves refuse destinations inside the data root
 * or equal to a path some asset was imported from.
 */
namespace Jalmera.Services;

/// <summary>Owns local JSON reads and writes.</summary>
public static class LocalJson
{
    /// <summary>
    /// Settings, case metadata and FromJson all share these options. Case-insensitive matching lets
    /// property names that differ only in case bind, and indentation keeps the files readable.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Writes UTF-8 without BOM, flushes, and performs an atomic replacement.</summary>
    public static void Save<T>(string path, T value)
    {
        // Creates the parent folder first, so the first save into a new case directory succeeds.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // The random 32-hex suffix keeps concurrent saves of the same path from sharing a
        // temporary file. CreateNew below fails rather than reuse a file that already exists.
        var temporary = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // WriteThrough and Flush(true) push the bytes to disk before the rename makes them
            // visible. The stream is closed before the move because its FileShare.None handle
            // would block it.
            using (var stream = new System.IO.FileStream(
                temporary, System.IO.FileMode.CreateNew,
                System.IO.FileAccess.Write, System.IO.FileShare.None,
                4096, System.IO.FileOptions.WriteThrough))
            {
                System.Text.Json.JsonSerializer.Serialize(stream, value, Options);
                stream.Flush(flushToDisk: true);
            }
            // Attempts 0 to 4 sleep 25, 50, 100, 200 and 400 ms (775 ms in total). On attempt 5
            // the filter is false, the exception propagates and the finally block removes the
            // temporary file.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    System.IO.File.Move(temporary, path, overwrite: true);
                    return;
                }
                // Windows reports contention from live backup readers as an
                // unauthorised replacement; a short retry avoids losing the write.
                catch (Exception e) when (
                    (e is System.UnauthorizedAccessException || e is System.IO.IOException) &&
                    attempt < 5)
                {
                    System.Threading.Thread.Sleep(25 << attempt);
                }
            }
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this only removes
            // leftovers from a failed serialize or move.
            if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary);
        }
    }
}

/// <summary>
/// Reads and writes settings.json directly under Root. A missing or unreadable file yields default
/// UserSettings instead of an exception.
/// </summary>
public sealed class SettingsStore(string root)
{
    /// <summary>
    /// The JALMERA_DATA_DIR environment variable takes precedence over the per-user local
    /// application data folder.
    /// </summary>
    public static string DefaultRoot =>
        System.Environment.GetEnvironmentVariable("JALMERA_DATA_DIR") ??
        System.IO.Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData), Deployment.Current.DataFolder);

    /// <summary>
    /// Resolved to an absolute path once, against the current directory at construction time.
    /// </summary>
    public string Root { get; } = System.IO.Path.GetFullPath(root);

    /// <summary>Set when the file existed but could not be read.</summary>
    public string? LoadError { get; private set; }

    /// <summary>
    /// A missing file returns defaults without setting LoadError, and a document that deserializes
    /// to null also returns defaults. Exceptions other than the three listed propagate.
    /// </summary>
    public UserSettings Load()
    {
        var path = System.IO.Path.Combine(Root, "settings.json");
        if (!System.IO.File.Exists(path)) return new UserSettings();
        try { return System.Text.Json.JsonSerializer.Deserialize<UserSettings>(
            System.IO.File.ReadAllText(path), LocalJson.Options) ?? new UserSettings(); }
        catch (Exception e) when (e is System.IO.IOException || e is System.Text.Json.JsonException ||
                                  e is UnauthorizedAccessException)
        {
            // Holds only the exception type name, for example JsonException for malformed text.
            // The defaults are not written back, so the damaged file stays on disk until the next
            // Save.
            LoadError = e.GetType().Name;
            return new UserSettings();
        }
    }

    public void Save(UserSettings value) => LocalJson.Save(
        System.IO.Path.Combine(Root, "settings.json"), value);
}

/// <summary>
/// Every field is a string with an empty default, so year and mileage are kept as entered text.
/// ToString joins the fields with spaces, and that text is what Search matches and what the export
/// summary prints.
/// </summary>
public sealed class TruckData
{
    public string Vin { get; set; } = "";
    public string Plate { get; set; } = "";
    public string MakeModel { get; set; } = "";
    public string Year { get; set; } = "";
    public string Engine { get; set; } = "";
    public string Mileage { get; set; } = "";

    public override string ToString() => $"{Vin} {Plate} {MakeModel} {Year} {Engine} {Mileage}";
}

/// <summary>
/// The document stored as case.json. Read accepts it only with SchemaVersion 1, an Id equal to its
/// folder name, and non-null members.
/// </summary>
public sealed class CaseFile
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// The new Guid applies only when the JSON has no Id; deserialization overwrites it otherwise.
    /// </summary>
    public System.Guid Id { get; set; } = System.Guid.NewGuid();
    public string Description { get; set; } = "";
    public TruckData Truck { get; set; } = new();
    public string Notes { get; set; } = "";
    public System.DateTimeOffset? ClosedAt { get; set; }
    public System.DateTimeOffset CreatedAt { get; set; } = System.DateTimeOffset.UtcNow;
    public System.DateTimeOffset ModifiedAt { get; set; } = System.DateTimeOffset.UtcNow;
    public System.Collections.Generic.List<CaseAsset> Assets { get; set; } = [];

    /// <summary>
    /// Example: an Id whose "N" form starts 3f2a9c1e, Description "Brake noise\nfront left" and
    /// Plate "AB 123" give "3f2a9c1e · Brake noise · AB 123".
    /// </summary>
    public override string ToString() =>
        $"{Id.ToString("N")[..8]} · {Description.Split('\n')[0]} · {Truck.Plate}";

    /// <summary>A case as KIRA sends it; null when the element is not an object.</summary>
    public static CaseFile? FromJson(System.Text.Json.JsonElement json) =>
        json.ValueKind == System.Text.Json.JsonValueKind.Object
            ? System.Text.Json.JsonSerializer.Deserialize<CaseFile>(json, LocalJson.Options) : null;
}

/// <summary>
/// One image record. FileName is the stored name under originals, OriginalName is for display, and
/// Removed marks a soft delete.
/// </summary>
public sealed class CaseAsset
{
    public System.Guid Id { get; set; } = System.Guid.NewGuid();
    public System.Guid CaseId { get; set; }
    /// <summary>
    /// Built as the asset id in "N" form plus the lowercase extension. OriginalPath rejects any
    /// value containing directory parts.
    /// </summary>
    public string FileName { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public string Kind { get; set; } = "photo";
    /// <summary>
    /// Uppercase hex as produced by Convert.ToHexString; AdoptAsset uppercases received hashes to
    /// match.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public System.DateTimeOffset ReceivedAt { get; set; } = System.DateTimeOffset.UtcNow;
    /// <summary>
    /// Absolute source path set by Import. It is null for adopted assets and cleared in exports;
    /// SaveAs and Export compare destinations against it.
    /// </summary>
    public string? ImportedFrom { get; set; }
    /// <summary>Degrees of display rotation; the stored original is never rewritten.</summary>
    public int Rotation { get; set; }
    /// <summary>
    /// Set by Remove. The file itself stays in originals and is only left out of exports.
    /// </summary>
    public bool Removed { get; set; }

    public override string ToString() => OriginalName;
}

/// <summary>
/// Limits are 25 × 1024 × 1024 = 26,214,400 bytes per file and 50,000,000 pixels per frame.
/// </summary>
public static class ImageFiles
{
    /// <summary>
    /// Lowercase with a leading dot, compared against ToLowerInvariant extensions, so ".JPG" is
    /// accepted.
    /// </summary>
    public static readonly string[] Extensions =
        [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];
    public const long MaxBytes = 25 * 1024 * 1024;

    /// <summary>Rotation of 0/90/180/270 degrees onto a decoded frame.</summary>
    public static System.Windows.Media.Imaging.BitmapSource Load(string path, int maxWidth = 0, int rotation = 0)
    {
        // FileShare.Read lets others read the file but not write it while it is being decoded.
        using var stream = new System.IO.FileStream(path,
            System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        if (stream.Length > MaxBytes) throw new System.IO.InvalidDataException("image-size");
        // DelayCreation reads only enough to report the frame's dimensions, so oversized images
        // are rejected before their pixels are decoded.
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
            stream, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
            System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
        // The long cast matters: 60,000 × 60,000 = 3.6 billion would overflow int. In long
        // arithmetic it correctly exceeds the 50 million limit.
        if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 ||
            (long)frame.PixelWidth * frame.PixelHeight > 50_000_000)
            throw new System.IO.InvalidDataException("image-dimensions");
        // Rewinds the stream, which the first decoder has already read from.
        stream.Position = 0;
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes during EndInit, so the bitmap no longer needs the stream that the using
        // declaration disposes on return.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        // Min prevents upscaling: maxWidth 160 on a 100 px wide image decodes at 100. Zero keeps
        // full size, and height follows the aspect ratio.
        if (maxWidth > 0) bitmap.DecodePixelWidth = System.Math.Min(maxWidth, frame.PixelWidth);
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // A frozen bitmap is immutable and can be used from other threads.
        bitmap.Freeze();
        // True for 0, 360 and -360, which return the unrotated bitmap.
        if (rotation % 360 == 0) return bitmap;
        var turned = new System.Windows.Media.Imaging.TransformedBitmap(
            bitmap, new System.Windows.Media.RotateTransform(rotation));
        turned.Freeze();
        return turned;
    }

    /// <summary>
    /// FileMode.Create overwrites an existing file. The single frame is encoded and flushed to disk
    /// before the stream closes.
    /// </summary>
    public static void SavePng(System.Windows.Media.Imaging.BitmapSource image, string destination)
    {
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        using var stream = new System.IO.FileStream(
            destination, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
        encoder.Save(stream);
        stream.Flush(flushToDisk: true);
    }
}

/// <summary>
/// Case folders live at Root/cases/&lt;id&gt;. All public mutations and reads take _gate, and
/// Monitor locks are re-entrant, so nested Read and Search calls inside locked methods do not
/// deadlock.
/// </summary>
public sealed class CaseStore
{
    private readonly object _gate = new();
    public string Root { get; }

    /// <summary>Case directories that failed to parse during the last search;
    /// callers can surface them instead of silently dropping the case.</summary>
    public System.Collections.Generic.List<string> ReadErrors { get; } = [];

    /// <summary>
    /// Creating the cases folder up front lets Search enumerate it on a fresh root.
    /// </summary>
    public CaseStore(string root)
    {
        Root = System.IO.Path.GetFullPath(root);
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Root, "cases"));
    }

    /// <summary>
    /// The "N" form is 32 hex digits without hyphens. Search parses these folder names back with
    /// Guid.TryParse.
    /// </summary>
    public string CaseDirectory(System.Guid id) =>
        System.IO.Path.Combine(Root, "cases", id.ToString("N"));
    /// <summary>
    /// Only computes the path; nothing here creates the folder.
    /// </summary>
    public string Inbox(System.Guid id) =>
        System.IO.Path.Combine(Root, "LocalSendInbox", id.ToString("N"));

    private string Metadata(System.Guid id) =>
        System.IO.Path.Combine(CaseDirectory(id), "case.json");

    /// <summary>
    /// A missing file surfaces as an IOException subtype, and a JSON null becomes case-invalid.
    /// Search catches both.
    /// </summary>
    public CaseFile Read(System.Guid id)
    {
        lock (_gate)
        {
            var value = System.Text.Json.JsonSerializer.Deserialize<CaseFile>(
                System.IO.File.ReadAllText(Metadata(id)), LocalJson.Options)
                ?? throw new System.IO.InvalidDataException("case-invalid");
            // Rejects a case.json copied into another folder (Id mismatch), any other schema
            // version, members set to JSON null, and assets belonging to another case.
            if (value.Id != id || value.SchemaVersion != 1 || value.Assets == null ||
                value.Truck == null || value.Description == null || value.Notes == null ||
                value.Assets.Any(a => a == null || a.CaseId != id))
                throw new System.IO.InvalidDataException("case-invalid");
            return value;
        }
    }

    public System.Collections.Generic.IReadOnlyList<CaseFile> Search(string text)
    {
        lock (_gate)
        {
            // ReadErrors reflects only the most recent search, holding ids in hyphenated "D" form.
            ReadErrors.Clear();
            var result = new System.Collections.Generic.List<CaseFile>();
            foreach (var directory in System.IO.Directory.EnumerateDirectories(
                System.IO.Path.Combine(Root, "cases")))
            {
                // Folders whose names are not Guids are skipped without being reported.
                if (!System.Guid.TryParse(System.IO.Path.GetFileName(directory), out var id)) continue;
                try
                {
                    var value = Read(id);
                    // The matched text includes the hyphenated Id and the truck fields. Empty text
                    // matches every readable case because Contains("") is true, which SaveAs and
                    // Export rely on.
                    if ($"{value.Id} {value.Description} {value.Truck} {value.Notes}"
                        .Contains(text, System.StringComparison.OrdinalIgnoreCase)) result.Add(value);
                }
                // A damaged file must not hide every other case; it is skipped
                // rather than treated as a match for the search text.
                catch (Exception e) when (
                    e is System.IO.IOException || e is System.Text.Json.JsonException ||
                    e is System.UnauthorizedAccessException || e is System.IO.InvalidDataException)
                {
                    ReadErrors.Add(id.ToString());
                }
            }
            // Newest first by ModifiedAt, returned as a new collection.
            return [.. result.OrderByDescending(c => c.ModifiedAt)];
        }
    }

    public CaseFile Create(string description)
    {
        // Blank descriptions are rejected before taking the lock. LocalJson.Save creates the case
        // directory.
        if (string.IsNullOrWhiteSpace(description)) throw new System.IO.InvalidDataException("description-required");
        lock (_gate)
        {
            var value = new CaseFile { Description = description.Trim() };
            LocalJson.Save(Metadata(value.Id), value);
            return value;
        }
    }

    public CaseFile SaveDetails(System.Guid id, string description, TruckData truck, string notes)
    {
        // The whole TruckData object is replaced. The description is trimmed but notes are stored
        // as given; CreatedAt and assets are kept.
        if (string.IsNullOrWhiteSpace(description)) throw new System.IO.InvalidDataException("description-required");
        lock (_gate)
        {
        var value = Read(id);
        value.Description = description.Trim();
        value.Truck = truck;
        value.Notes = notes;
        value.ModifiedAt = System.DateTimeOffset.UtcNow;
        LocalJson.Save(Metadata(id), value);
        return value;
        }
    }

    public void SetClosed(System.Guid id, bool closed)
    {
        lock (_gate)
        {
        var value = Read(id);
        // Reopening clears ClosedAt. Closing an already closed case moves ClosedAt to the current
        // time.
        value.ClosedAt = closed ? System.DateTimeOffset.UtcNow : null;
        value.ModifiedAt = System.DateTimeOffset.UtcNow;
        LocalJson.Save(Metadata(id), value);
        }
    }

    public string OriginalPath(CaseAsset asset)
    {
        // Example: "..\x.png" gives GetFileName "x.png", which differs, so it is rejected. The
        // folder comes from asset.CaseId.
        if (asset.FileName != System.IO.Path.GetFileName(asset.FileName) || string.IsNullOrWhiteSpace(asset.FileName))
            throw new System.IO.InvalidDataException("asset-path");
        return System.IO.Path.Combine(CaseDirectory(asset.CaseId), "originals", asset.FileName);
    }

    public CaseAsset Import(System.Guid caseId, string source, string kind = "photo",
        string? originalName = null)
    {
        lock (_gate)
        {
        // Reading first makes an import into a missing or invalid case fail before anything is
        // copied.
        var value = Read(caseId);
        var extension = System.IO.Path.GetExtension(source).ToLowerInvariant();
        if (!ImageFiles.Extensions.Contains(extension)) throw new System.IO.InvalidDataException("image-format");
        // Probes the source so unreadable or oversized images fail before any file is created.
        ImageFiles.Load(source, maxWidth: 160);
        var asset = new CaseAsset
        {
            CaseId = caseId, OriginalName = System.IO.Path.GetFileName(originalName ?? source),
            Kind = kind, ImportedFrom = System.IO.Path.GetFullPath(source),
        };
        // Naming by the new asset id stops two imports with the same original name from colliding.
        asset.FileName = asset.Id.ToString("N") + extension;
        var destination = OriginalPath(asset);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination)!);
        var partial = destination + ".partial";
        try
        {
            using (var input = System.IO.File.OpenRead(source))
            using (var output = new System.IO.FileStream(partial, System.IO.FileMode.CreateNew,
                System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                // The size is rechecked on the opened handle because the source may have changed
                // since the probe.
                if (input.Length > ImageFiles.MaxBytes) throw new System.IO.InvalidDataException("image-size");
                input.CopyTo(output);
                output.Flush(flushToDisk: true);
            }
            // Decoding and hashing the copy makes the stored hash describe exactly the bytes kept.
            ImageFiles.Load(partial, maxWidth: 160);
            using (var hashStream = System.IO.File.OpenRead(partial))
                asset.Sha256 = System.Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(hashStream));
            // Moves without overwrite, and only after the copy has been validated.
            System.IO.File.Move(partial, destination);
            value.Assets.Add(asset);
            value.ModifiedAt = System.DateTimeOffset.UtcNow;
            // Metadata is saved last. If this save throws, the original file remains on disk
            // without a record.
            LocalJson.Save(Metadata(caseId), value);
            return asset;
        }
        finally { if (System.IO.File.Exists(partial)) System.IO.File.Delete(partial); }
        }
    }

    /// <summary>
    /// Checks only that case.json is present, not that it is valid.
    /// </summary>
    public bool Exists(System.Guid id) => System.IO.File.Exists(Metadata(id));

    /// <summary>Accepts a case record received from a colleague. The identifier
    /// chosen by the sender is preserved; a case that already exists locally
    /// is refused instead of creating a duplicate.</summary>
    public CaseFile Adopt(CaseFile remote)
    {
        if (string.IsNullOrWhiteSpace(remote.Description)) throw new System.IO.InvalidDataException("description-required");
        lock (_gate)
        {
            if (Exists(remote.Id)) throw new System.IO.InvalidDataException("case-exists");
            // Forcing schema 1 lets Read accept the case. Id, timestamps and ClosedAt are kept as
            // sent, and the passed object itself is modified and returned.
            remote.SchemaVersion = 1;
            // Image records always follow their bytes; the metadata list is
            // rebuilt from the asset messages as they arrive.
            remote.Assets = [];
            // Replaces JSON nulls so Read's null checks pass; a null Description was already
            // rejected above.
            remote.Truck ??= new TruckData();
            remote.Notes ??= "";
            LocalJson.Save(Metadata(remote.Id), remote);
            return remote;
        }
    }

    /// <summary>Stores bytes received from a colleague under the sender's
    /// identifier, verifying them against the hash announced in advance.</summary>
    public CaseAsset AdoptAsset(System.Guid caseId, CaseAsset remote, string extension, byte[] bytes)
    {
        // Extension, size and hash are checked before the lock. The hash comparison ignores case.
        extension = extension.ToLowerInvariant();
        if (!ImageFiles.Extensions.Contains(extension)) throw new System.IO.InvalidDataException("image-format");
        if (bytes.Length > ImageFiles.MaxBytes) throw new System.IO.InvalidDataException("image-size");
        if (!string.Equals(System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)),
            remote.Sha256, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("asset-hash");
        lock (_gate)
        {
            var value = Read(caseId);
            // A repeated delivery of the same asset returns the existing record without writing
            // the bytes again.
            var known = value.Assets.FirstOrDefault(a => a.Id == remote.Id);
            if (known != null) return known;
            // The stored name comes from the remote id and the local extension. The remote
            // FileName and ImportedFrom are not used.
            var asset = new CaseAsset
            {
                Id = remote.Id, CaseId = caseId, FileName = remote.Id.ToString("N") + extension,
                OriginalName = remote.OriginalName, Kind = remote.Kind,
                Sha256 = remote.Sha256.ToUpperInvariant(), ReceivedAt = remote.ReceivedAt,
                Rotation = remote.Rotation, Removed = remote.Removed,
            };
            var destination = OriginalPath(asset);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination)!);
            var partial = destination + ".partial";
            try
            {
                // WriteAllBytes replaces any stale partial file, and the decode check runs before
                // the move.
                System.IO.File.WriteAllBytes(partial, bytes);
                ImageFiles.Load(partial, maxWidth: 160);
                System.IO.File.Move(partial, destination);
            }
            finally { if (System.IO.File.Exists(partial)) System.IO.File.Delete(partial); }
            value.Assets.Add(asset);
            LocalJson.Save(Metadata(caseId), value);
            return asset;
        }
    }

    /// <summary>
    /// Example: rotation 90 plus -180 gives -90; -90 % 360 = -90, +360 = 270, % 360 = 270. The
    /// result stays within 0 to 359.
    /// </summary>
    public void Rotate(System.Guid caseId, System.Guid assetId, int degrees) =>
        ChangeAsset(caseId, assetId, a => a.Rotation = ((a.Rotation + degrees) % 360 + 360) % 360);

    public void Remove(System.Guid caseId, System.Guid assetId) =>
        ChangeAsset(caseId, assetId, a => a.Removed = true);

    /// <summary>
    /// Single throws InvalidOperationException when no asset, or more than one, matches.
    /// </summary>
    private void ChangeAsset(System.Guid caseId, System.Guid assetId, System.Action<CaseAsset> change)
    {
        lock (_gate)
        {
            var value = Read(caseId);
            var asset = value.Assets.Single(a => a.Id == assetId && a.CaseId == caseId);
            change(asset);
            value.ModifiedAt = System.DateTimeOffset.UtcNow;
            LocalJson.Save(Metadata(caseId), value);
        }
    }

    /// <summary>Exports the stored image as PNG with its display rotation applied.</summary>
    public void SaveAs(CaseAsset asset, string destination)
    {
        // Refuse targets inside the data directory so an external save can never
        // overwrite case metadata or another case's originals.
        var full = System.IO.Path.GetFullPath(destination);
        // Appending the separator keeps root "D:\Jalmera" from rejecting "D:\Jalmera2\a.png",
        // while "D:\Jalmera\cases\x.png" is still refused. The comparison ignores case.
        if (full.StartsWith(Root.TrimEnd(System.IO.Path.DirectorySeparatorChar) +
                System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("save-outside-data");
        // Search("") loads every readable case and also resets ReadErrors. Cases that fail to read
        // are skipped, so their ImportedFrom paths are not compared.
        if (Search("").SelectMany(c => c.Assets).Any(a => string.Equals(
                a.ImportedFrom, full, System.StringComparison.OrdinalIgnoreCase)))
            throw new System.IO.InvalidDataException("save-original");
        // Always writes PNG with the display rotation applied, overwriting an existing file.
        ImageFiles.SavePng(ImageFiles.Load(OriginalPath(asset), rotation: asset.Rotation), full);
    }

    public void Export(System.Guid caseId, string destination, string summaryHeading)
    {
        lock (_gate)
        {
            // Applies the same two destination checks as SaveAs, here under the lock.
            var fullDestination = System.IO.Path.GetFullPath(destination);
            if (fullDestination.StartsWith(Root.TrimEnd(System.IO.Path.DirectorySeparatorChar) +
                    System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("save-outside-data");
            if (Search("").SelectMany(c => c.Assets).Any(a => string.Equals(
                a.ImportedFrom, fullDestination,
                System.StringComparison.OrdinalIgnoreCase)))
                throw new System.IO.InvalidDataException("save-original");
            // Read returns a freshly deserialized copy, so the removals below affect only the
            // package, never case.json.
            var value = Read(caseId);
            // Removed photos and local origins must not survive into the package.
            value.Assets.RemoveAll(a => a.Removed);
            foreach (var asset in value.Assets) asset.ImportedFrom = null;
            // The temporary zip sits beside the destination, so the final move stays within one
            // folder.
            var temporary = fullDestination + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var archive = System.IO.Compression.ZipFile.Open(
                    temporary, System.IO.Compression.ZipArchiveMode.Create))
                {
                    using (var stream = archive.CreateEntry("case.json").Open())
                        System.Text.Json.JsonSerializer.Serialize(stream, value, LocalJson.Options);
                    // Encoding.UTF8 makes the StreamWriter emit a byte order mark. The lines are
                    // separated by "\n".
                    using (var writer = new System.IO.StreamWriter(
                        archive.CreateEntry("summary.txt").Open(), System.Text.Encoding.UTF8))
                        writer.Write($"{summaryHeading}\n{value.Id}\n{value.Description}\n{value.Truck}\n\n{value.Notes}");
                    // Copies each remaining original under originals/. A missing file throws, and
                    // the finally block then deletes the partial zip.
                    foreach (var asset in value.Assets)
                        System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(
                            archive, OriginalPath(asset), "originals/" + asset.FileName);
                }
                // Replaces an existing package at the destination in one move.
                System.IO.File.Move(temporary, fullDestination, overwrite: true);
            }
            finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
        }
    }
}
