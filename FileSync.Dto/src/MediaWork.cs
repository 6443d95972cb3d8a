namespace FileSync.Dto;

public enum AgeBand
{
    Child,
    Teen,
    YoungAdult,
    Adult,
    Senior,
}

/// The two queues of GET /api/media/work; sent lower-cased as its kind.
public enum MediaWorkKind
{
    Extract,
    Analyze,
}

public sealed record MediaWorkResponse(IReadOnlyList<MediaWorkItem> Items, string? ModelSetVersion = null);

public sealed record MediaWorkItem(string RelativePath, string Hash);
