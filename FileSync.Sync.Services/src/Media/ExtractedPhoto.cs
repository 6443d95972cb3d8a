using FileSync.Dto;

namespace FileSync.Sync.Services.Media;

/// <summary>Photo metadata plus small and large thumbnail bytes.</summary>
public sealed record ExtractedPhoto(MediaExtractResult Metadata, byte[] Small, byte[] Large);
