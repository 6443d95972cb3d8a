/*
 * Shared records and fixed limits for media handling: the result of extracting image metadata, a
 * model manifest listing each file's size and SHA-256 value, face boxes with age estimates,
 * per-image analysis results, a mapping from estimated age to a band, and protocol constants for
 * work batches, thumbnails, embeddings and leases.
 */
namespace FileSync.Dto;

/// What the agent records from an image.
public sealed record MediaExtractResult(
        bool Failed = false,
        string? Error = null,
        DateTime? TakenLocal = null,
        DateTime? TakenUtc = null,
        int? OffsetMinutes = null,
        string? DateSource = null,
        double? Latitude = null,
        double? Longitude = null,
        double? Altitude = null,
        int? Width = null,
        int? Height = null,
        int? Orientation = null,
        string? CameraMake = null,
        string? CameraModel = null);

/// The model list a client fetches and checks.
public sealed record MediaModelManifest(string Version, IReadOnlyList<MediaModelFile> Files);

public sealed record MediaModelFile(string Name, long Size, string Sha256);

public sealed record MediaFaceResult(
        float X, float Y, float W, float H,
        float AgeEstimate,
        float Confidence);

/// <summary>
/// Only ModelSetVersion is required; the other fields default to not failed, with no error,
/// embedding or faces.
/// </summary>
public sealed record MediaAnalysisResult(
        string ModelSetVersion,
        bool Failed = false,
        string? Error = null,
        string? Embedding = null,
        IReadOnlyList<MediaFaceResult>? Faces = null);

public static class AgeBands
{
    /// <summary>
    /// The checks run in ascending order, so each threshold is an exclusive upper bound: 12.9 gives
    /// Child, 13 gives Teen, 35.99 gives YoungAdult and 60 gives Senior.
    /// </summary>
    public static AgeBand FromAge(float age)
    {
        // (-∞, 13), [13, 20), [20, 36), [36, 60), [60, ∞)
        if (age < 13) return AgeBand.Child;
        if (age < 20) return AgeBand.Teen;
        if (age < 36) return AgeBand.YoungAdult;
        if (age < 60) return AgeBand.Adult;
        return AgeBand.Senior;
    }
}

public static class MediaProtocol
{
    public const int MaxWorkItems = 50;
    public const int MaxFailures = 3;

    public const int SmallThumbnailEdge = 256;
    public const int LargeThumbnailEdge = 640;
    /// <summary>
    /// These byte caps work out to 262,144 bytes for the small thumbnail and 1,048,576 for the
    /// large one.
    /// </summary>
    public const int MaxSmallThumbnailBytes = 256 * 1024;
    public const int MaxLargeThumbnailBytes = 1024 * 1024;
    public const int MaxMetadataBytes = 16 * 1024;

    public const string MetadataPart = "metadata";
    public const string SmallThumbnailPart = "small";
    public const string LargeThumbnailPart = "large";

    public const int EmbeddingDimensions = 512;
    public const int MaxFaces = 64;

    public static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(15);
}
