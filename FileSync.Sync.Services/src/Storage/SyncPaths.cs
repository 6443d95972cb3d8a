namespace FileSync.Sync.Services.Storage;

/// <summary>The folders a share keeps for the sync itself, which are never synced.</summary>
public static class SyncPaths
{
    public const string TempFolder = ".filesync.tmp";
    public const string DeletedFolder = ".filesync.deleted";

    /// <summary>Whether any segment of the path is one of the reserved folders (any case).</summary>
    public static bool IsReserved(string relativePath)
        => relativePath.Split('/', '\\').Any(segment =>
            segment.Equals(TempFolder, StringComparison.OrdinalIgnoreCase)
            || segment.Equals(DeletedFolder, StringComparison.OrdinalIgnoreCase));
}
