/*
 * Brings a share's file index in line with a changed folder descriptor. It parses the old and new
 * descriptors, diffs the folder sets, hard-deletes live rows under removed folders and clears the
 * Deleted flag on rows under added folders, all in one transaction. Two folders count as the same
 * only when their prefixes match exactly and their roots resolve to the same full path. It returns
 * how many rows were purged and how many were restored.
 */
using FileSync.Sync.Services.Storage;
using Microsoft.EntityFrameworkCore;

namespace FileSync.Sync.Data;

public static class ShareFolderIndexPurge
{
    public static async Task<ShareFolderPurgeResult> PurgeRemovedAsync(
        IDbContextFactory<FileIndexContext> factory, int shareId,
        string? oldDescriptor, string newDescriptor, CancellationToken ct = default)
    {
        var newFolders = ShareFolderSet.Parse(newDescriptor);
        var oldFolders = ShareFolderSet.Parse(oldDescriptor);

        var removed = oldFolders.Where(old =>
            !newFolders.Any(next => SameFolder(old, next))).ToArray();

        var added = newFolders.Where(next =>
            !oldFolders.Any(old => SameFolder(old, next))).ToArray();

        // Returns before opening a context when the sets hold the same folders, for example when
        // only their order changed.
        if (removed.Length == 0 && added.Length == 0)
            return new ShareFolderPurgeResult(0, 0);

        await using var db = await factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var purged = 0;
        var restored = 0;

        // An empty prefix covers the whole share, so removing such a folder deletes every live row
        // of the share and the other removed prefixes are not consulted.
        if (removed.Any(folder => folder.Prefix.Length == 0))
        {
            purged = await db.Files
                .Where(fi => !fi.Deleted && fi.ShareId == shareId)
                .ExecuteDeleteAsync(ct);
        }
        else if (removed.Length > 0)
        {
            var prefixes = removed.Select(folder => folder.Prefix).ToArray();

            // Matching runs in memory after loading all live paths, so case-insensitive matching
            // does not depend on database collation. With prefix "Docs", "docs" and "DOCS/a.txt"
            // match, but "Docs2/a.txt" does not because of the "/" suffix.
            var paths = (await db.Files
                    .Where(fi => !fi.Deleted && fi.ShareId == shareId)
                    .Select(fi => fi.RelativePath)
                    .ToListAsync(ct))
                .Where(path => prefixes.Any(prefix =>
                    path.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)))
                .ToList();

            if (paths.Count > 0)
            {
                purged = await db.Files
                    .Where(fi => !fi.Deleted && fi.ShareId == shareId && paths.Contains(fi.RelativePath))
                    .ExecuteDeleteAsync(ct);
            }
        }

        // Empty prefixes are skipped, so adding a whole-share folder restores no rows.
        var addedPrefixes = added
            .Where(folder => folder.Prefix.Length > 0)
            .Select(folder => folder.Prefix)
            .ToArray();

        if (addedPrefixes.Length > 0)
        {
            // Only deleted rows under an added prefix are considered for restoring.
            var deletedPaths = (await db.Files
                    .Where(fi => fi.Deleted && fi.ShareId == shareId)
                    .Select(fi => fi.RelativePath)
                    .ToListAsync(ct))
                .Where(path => addedPrefixes.Any(prefix =>
                    path.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)))
                .ToList();

            if (deletedPaths.Count > 0)
            {
                restored = await db.Files
                    .Where(fi => fi.Deleted && fi.ShareId == shareId && deletedPaths.Contains(fi.RelativePath))
                    .ExecuteUpdateAsync(s => s.SetProperty(fi => fi.Deleted, false), ct);
            }
        }

        // If anything before this throws, the transaction is disposed uncommitted and EF Core
        // rolls back the delete and the restore together.
        await tx.CommitAsync(ct);

        return new ShareFolderPurgeResult(purged, restored);
    }

    /// <summary>
    /// Prefixes compare case-sensitively, while roots compare case-insensitively only on Windows.
    /// </summary>
    private static bool SameFolder(ShareFolder first, ShareFolder second)
        => first.Prefix.Equals(second.Prefix, StringComparison.Ordinal)
           && SameRoot(first.Path, second.Path);

    private static bool SameRoot(string first, string second)
        => string.Equals(NormalizeRoot(first), NormalizeRoot(second),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private static string NormalizeRoot(string path)
    {
        // If the full path cannot be resolved, the trimmed raw string is compared instead of
        // throwing.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return path.Trim(); }
    }
}
