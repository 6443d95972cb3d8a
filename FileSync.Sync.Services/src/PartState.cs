namespace FileSync.Sync.Services;

/// <summary>The sidecar of a partial download: see <see cref="PartFile"/>.</summary>
public sealed record PartState(string Hash, long PartLength, int CompletedBlocks);
