namespace FileSync.Sync.Data;

/// <summary>
/// Tally of what a folder change did to the index: live rows deleted under removed folders,
/// deleted rows restored under added ones.
/// </summary>
public readonly record struct ShareFolderPurgeResult(
    int FileEntriesDeleted,
    int FileEntriesRestored);
