using System.Globalization;
using FileSync.Dto;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using SkiaSharp;

namespace FileSync.Sync.Services.Media;

/// <summary>
/// Reads a photo for the image library: its EXIF facts (date, place, camera, orientation) and
/// two WebP previews, both drawn the right way up.
/// </summary>
public static class MediaExtractor
{
    /// <summary>Camera RAW files; Skia cannot read them, but most carry a JPEG preview.</summary>
    private static readonly HashSet<string> RawExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".cr2", ".cr3", ".nef", ".arw", ".dng", ".orf", ".rw2", ".raf", ".pef", ".srw" };

    /// <returns>The photo's facts and previews, or null with the reason it could not be read.</returns>
    public static ExtractedPhoto? Extract(byte[] bytes, string relativePath, DateTime capturedUtc, out string? reason)
    {
        try
        {
            using var large = DecodeOriented(bytes, relativePath, MediaProtocol.LargeThumbnailEdge, out var width, out var height, out var origin);
            using var small = Fit(large, MediaProtocol.SmallThumbnailEdge);
            var metadata = ReadMetadata(bytes, capturedUtc) with { Width = width, Height = height, Orientation = (int)origin };
            reason = null;
            return new ExtractedPhoto(metadata,
                EncodeWebp(small, MediaProtocol.MaxSmallThumbnailBytes),
                EncodeWebp(large, MediaProtocol.MaxLargeThumbnailBytes));
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IOException)
        {
            reason = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Decodes the photo turned upright by its EXIF orientation, its long edge at most
    /// <paramref name="maxEdge"/>.
    /// </summary>
    /// <exception cref="InvalidDataException">Nothing in the file can be decoded as an image.</exception>
    public static SKBitmap DecodeOriented(byte[] bytes, string relativePath, int maxEdge)
        => DecodeOriented(bytes, relativePath, maxEdge, out _, out _, out _);

    private static SKBitmap DecodeOriented(byte[] bytes, string relativePath, int maxEdge,
        out int uprightWidth, out int uprightHeight, out SKEncodedOrigin origin)
    {
        using var codec = OpenCodec(bytes, relativePath)
            ?? throw new InvalidDataException($"'{Path.GetFileName(relativePath)}' is not an image this client can read.");
        origin = codec.EncodedOrigin;
        var (w, h) = (codec.Info.Width, codec.Info.Height);
        var turned = origin >= SKEncodedOrigin.LeftTop;
        (uprightWidth, uprightHeight) = turned ? (h, w) : (w, h);

        // The codec decodes straight to a smaller size where it can (JPEG: in eighths, to the
        // nearest), so it is asked for the eighth at or above the scale, never below maxEdge.
        var scale = Math.Min(1f, (float)maxEdge / Math.Max(w, h));
        var decodedSize = codec.GetScaledDimensions(MathF.Ceiling(scale * 8) / 8);
        using var decoded = SKBitmap.Decode(codec, new SKImageInfo(decodedSize.Width, decodedSize.Height, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidDataException($"'{Path.GetFileName(relativePath)}' could not be decoded.");
        using var fitted = Fit(decoded, maxEdge);
        return Orient(fitted, origin);
    }

    /// <summary>The file's own codec, or for a RAW file the largest JPEG preview inside it.</summary>
    private static SKCodec? OpenCodec(byte[] bytes, string relativePath)
    {
        if (SKCodec.Create(new SKMemoryStream(bytes)) is { } codec)
            return codec;
        if (!RawExtensions.Contains(Path.GetExtension(relativePath)))
            return null;

        SKCodec? best = null;
        for (var at = 0; at < bytes.Length - 3; at++)
        {
            if (bytes[at] != 0xFF || bytes[at + 1] != 0xD8 || bytes[at + 2] != 0xFF)
                continue;
            var preview = SKCodec.Create(new SKMemoryStream(bytes[at..]));
            if (preview is not null && (best is null || preview.Info.Width * (long)preview.Info.Height > best.Info.Width * (long)best.Info.Height))
                (best, preview) = (preview, best);
            preview?.Dispose();
        }
        return best;
    }

    /// <summary>A copy whose long edge is at most <paramref name="maxEdge"/>.</summary>
    private static SKBitmap Fit(SKBitmap source, int maxEdge)
    {
        var scale = Math.Min(1f, (float)maxEdge / Math.Max(source.Width, source.Height));
        var info = new SKImageInfo(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)),
            SKColorType.Rgba8888, SKAlphaType.Premul);
        return source.Resize(info, SKFilterQuality.High) ?? throw new InvalidDataException("The image could not be scaled.");
    }

    /// <summary>Draws the bitmap upright: the EXIF orientation as an affine map of its pixels.</summary>
    internal static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
    {
        float w = source.Width, h = source.Height;
        // x' = ScaleX·x + SkewX·y + TransX, y' = SkewY·x + ScaleY·y + TransY.
        SKMatrix map = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
            SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
            _ => SKMatrix.Identity,
        };
        var turned = origin >= SKEncodedOrigin.LeftTop;
        var upright = new SKBitmap(new SKImageInfo(turned ? source.Height : source.Width, turned ? source.Width : source.Height,
            SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(upright);
        canvas.SetMatrix(map);
        canvas.DrawBitmap(source, 0, 0);
        canvas.Flush();
        return upright;
    }

    /// <summary>WebP at the best quality that still fits <paramref name="maxBytes"/>.</summary>
    private static byte[] EncodeWebp(SKBitmap bitmap, int maxBytes)
    {
        using var image = SKImage.FromBitmap(bitmap);
        for (var quality = 85; quality >= 5; quality -= 10)
        {
            using var data = image.Encode(SKEncodedImageFormat.Webp, quality);
            if (data is not null && data.Size <= maxBytes)
                return data.ToArray();
        }
        throw new InvalidDataException("The preview does not fit its size limit.");
    }

    /// <summary>
    /// The EXIF facts. The capture date is DateTimeOriginal: with its offset it gives the UTC
    /// time, else the GPS clock does; a photo without it is dated by its file time.
    /// </summary>
    internal static MediaExtractResult ReadMetadata(byte[] bytes, DateTime capturedUtc)
    {
        IReadOnlyList<MetadataExtractor.Directory> directories;
        try
        {
            directories = ImageMetadataReader.ReadMetadata(new MemoryStream(bytes));
        }
        catch (ImageProcessingException)
        {
            directories = [];
        }
        var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
        var sub = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
        var gps = directories.OfType<GpsDirectory>().FirstOrDefault();

        var location = gps?.GetGeoLocation();
        double? altitude = gps is not null && gps.TryGetRational(GpsDirectory.TagAltitude, out var alt)
            ? alt.ToDouble() * (gps.TryGetInt32(GpsDirectory.TagAltitudeRef, out var below) && below == 1 ? -1 : 1)
            : null;
        DateTime? gpsUtc = gps is not null && gps.TryGetGpsDate(out var gpsDate) ? DateTime.SpecifyKind(gpsDate, DateTimeKind.Utc) : null;

        var result = new MediaExtractResult(
            Latitude: location?.Latitude,
            Longitude: location?.Longitude,
            Altitude: altitude,
            CameraMake: ifd0?.GetString(ExifDirectoryBase.TagMake)?.Trim(),
            CameraModel: ifd0?.GetString(ExifDirectoryBase.TagModel)?.Trim());

        if (sub is null || !sub.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var original))
            return result with { TakenUtc = DateTime.SpecifyKind(capturedUtc, DateTimeKind.Utc), DateSource = "file" };

        var local = DateTime.SpecifyKind(original, DateTimeKind.Unspecified);
        if (TryParseOffset(sub.GetString(ExifDirectoryBase.TagTimeZoneOriginal), out var offset))
            return result with { TakenLocal = local, TakenUtc = DateTime.SpecifyKind(local - offset, DateTimeKind.Utc), OffsetMinutes = (int)offset.TotalMinutes, DateSource = "exif-offset" };
        if (gpsUtc is { } utc)
        {
            // The zone is the local clock's distance from the GPS clock, to the quarter hour.
            var minutes = (int)Math.Round((local - utc).TotalMinutes / 15) * 15;
            return result with { TakenLocal = local, TakenUtc = utc, OffsetMinutes = minutes, DateSource = "exif-gps" };
        }
        return result with { TakenLocal = local, DateSource = "exif-local" };
    }

    private static bool TryParseOffset(string? text, out TimeSpan offset)
    {
        offset = default;
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Length != 6)
            return false;
        var sign = text.Trim()[0] switch { '+' => 1, '-' => -1, _ => 0 };
        if (sign == 0 || !TimeSpan.TryParseExact(text.Trim()[1..], @"hh\:mm", CultureInfo.InvariantCulture, out var span))
            return false;
        offset = sign * span;
        return true;
    }
}
