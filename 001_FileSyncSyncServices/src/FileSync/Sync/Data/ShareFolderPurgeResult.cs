namespace FileSync.Sync.Data;

/// <summary>
/// Tally of what was removed when a shared folder was purged.
/// </summary>
public readonly record struct ShareFolderPurgeResult(
    int FileAcksDeleted,
    int FileEntriesDeleted);
