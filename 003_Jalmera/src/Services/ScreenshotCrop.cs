using System.Text.Json;
using Jalmera.Voice;

namespace Jalmera.Services;

/// <summary>
/// What a voice question carries: the case text, the image sent with it (screenshot overview or
/// chosen photo), the photo, the reference of the screenshot capture and the voice session.
/// </summary>
public sealed record ScreenshotContext(string Text, byte[]? Image, VoicePhoto? Photo, ScreenCaptureReference? Capture, Guid? Session);

/// <summary>Outcome of a crop: "ok" with the PNG, or a status such as "invalid-region" without it.</summary>
public sealed record ScreenCropResult(string Status, byte[]? Png);

public sealed record ScreenCaptureReference(Guid CaptureId, Guid CaseId, long PermissionRevision, int OriginalWidth, int OriginalHeight, int OverviewWidth, int OverviewHeight, string OriginalSha256);
public sealed record ScreenCropRequest(Guid CaptureId, int X, int Y, int Width, int Height);

/// <summary>
/// The screenshot tools of the voice model: the consent request for a screenshot and, while a
/// croppable capture is held, the crop of a region of its original at native resolution.
/// </summary>
public static class ScreenshotCrop
{
    /// <summary>The session sends an image only up to this size, so a larger crop asks for a smaller region.</summary>
    private const int MaxPng = 2_000_000;

    public static readonly object RequestTool = new
    {
        type = "function",
        name = "request_screenshot",
        description = "Ask the desktop for permission to inspect the selected screen when needed to answer the user's current question or guide their next step. Never implies permission was granted. mode \"once\" asks for one screenshot for this question; \"session\" asks for automatic screenshots during this voice session.",
        parameters = new
        {
            type = "object",
            properties = new { mode = new { type = "string", @enum = new[] { "once", "session" } } },
            required = new[] { "mode" },
        },
    };

    public static readonly object CropTool = new
    {
        type = "function",
        name = "request_screenshot_crop",
        description = "Crop a region of the attached screenshot from its original capture at native resolution, to read small text, codes, values or graphs. Coordinates are original pixels with a top-left origin (OriginalWidth × OriginalHeight of screenshot_capture).",
        parameters = new
        {
            type = "object",
            properties = new
            {
                capture_id = new { type = "string", description = "CaptureId of the screenshot_capture." },
                x = new { type = "integer" },
                y = new { type = "integer" },
                width = new { type = "integer" },
                height = new { type = "integer" },
            },
            required = new[] { "capture_id", "x", "y", "width", "height" },
        },
    };

    /// <summary>The crop tool is offered only while a croppable capture is held.</summary>
    public static IEnumerable<object> AvailableTools(bool crop) => crop ? [RequestTool, CropTool] : [RequestTool];

    /// <summary>
    /// Reads the crop tool's arguments; null when they are not a JSON object with a capture id and
    /// whole-number coordinates, a non-negative origin and a positive size.
    /// </summary>
    public static ScreenCropRequest? Parse(string arguments)
    {
        try
        {
            using var json = JsonDocument.Parse(arguments);
            var root = json.RootElement;
            int? Number(string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n : null;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("capture_id", out var id)
                || id.ValueKind != JsonValueKind.String || !Guid.TryParse(id.GetString(), out var capture)
                || Number("x") is not { } x || Number("y") is not { } y
                || Number("width") is not { } width || Number("height") is not { } height
                || x < 0 || y < 0 || width <= 0 || height <= 0)
                return null;
            return new ScreenCropRequest(capture, x, y, width, height);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Cuts the region from the saved original of the capture. The file must still hash to the
    /// capture's SHA-256 and have its size; the region must lie inside it.
    /// </summary>
    public static ScreenCropResult Create(string path, ScreenCaptureReference source, ScreenCropRequest region, CancellationToken token)
    {
        if (region.CaptureId != source.CaptureId) return new ScreenCropResult("capture-not-current", null);
        if ((long)region.X + region.Width > source.OriginalWidth || (long)region.Y + region.Height > source.OriginalHeight)
            return new ScreenCropResult("invalid-region", null);
        if (new FileInfo(path).Length > ImageFiles.MaxBytes) return new ScreenCropResult("original-too-large", null);
        var bytes = File.ReadAllBytes(path);
        if (!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)),
                source.OriginalSha256, StringComparison.OrdinalIgnoreCase))
            return new ScreenCropResult("original-changed", null);
        token.ThrowIfCancellationRequested();
        using var stream = new MemoryStream(bytes);
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        if (frame.PixelWidth != source.OriginalWidth || frame.PixelHeight != source.OriginalHeight)
            return new ScreenCropResult("original-changed", null);
        var crop = new System.Windows.Media.Imaging.CroppedBitmap(frame,
            new System.Windows.Int32Rect(region.X, region.Y, region.Width, region.Height));
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(crop));
        using var output = new MemoryStream();
        encoder.Save(output);
        token.ThrowIfCancellationRequested();
        return output.Length > MaxPng
            ? new ScreenCropResult("region-too-large-request-smaller-region", null)
            : new ScreenCropResult("ok", output.ToArray());
    }
}
