using Microsoft.Extensions.Logging;

namespace FileSync.Client.Services;

/// <summary>
/// Reconciliation's non-destructive policy: a removal missed while offline is
/// kept by moving the file into the hidden <c>.filesync.deleted/</c> bin rather than deleted
/// on guesswork.
/// </summary>
internal static class DeletedFileStore
{
    private const string StampFormat = "yyyyMMdd'T'HHmmss'Z'";

    /// <summary>
    /// Moves the live file at <paramref name="relativePath"/> into the bin under
    /// a timestamped name; returns false and leaves the file in place on any failure.
    /// </summary>
    public static bool TryKeep(string syncFolder, string relativePath, ILogger logger,
        Func<DateTime>? utcNow = null)
    {
        // Both the live path and the bin path go through the same resolver. A relative path that
        // escapes either folder is refused before anything moves.
        if (!SyncFileWriter.TryResolveDest(syncFolder, relativePath, logger, out var dest))
            return false;
        if (!SyncFileWriter.TryResolveDest(
            Path.Combine(syncFolder, ".filesync.deleted"), relativePath, logger, out var keep))
            return false;
        try
        {
            // A missing source returns true without touching the bin.
            if (!File.Exists(dest))
                return true; // already absent: the desired end state
            Directory.CreateDirectory(Path.GetDirectoryName(keep)!);
            // An existing bin entry is never overwritten; a timestamped name is chosen instead.
            keep = Unused(keep, utcNow ?? (() => DateTime.UtcNow));
            // Move does not overwrite. If the target appears in the meantime, it throws and the
            // method returns false.
            File.Move(dest, keep);
            logger.LogInformation(
                "reconcile: kept '{RelativePath}' in {KeptDir} (removed on a peer)",
                relativePath, ".filesync.deleted");
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "reconcile: failed to keep '{RelativePath}'", relativePath);
            return false;
        }
    }

    // "name.ext" -> "name.20260614T091500Z.ext", "-2", "-3", … on a rare second collision.
    private static string Unused(string dest, Func<DateTime> utcNow)
    {
        if (!File.Exists(dest))
            return dest;
        string dir = Path.GetDirectoryName(dest)!;
        string name = Path.GetFileNameWithoutExtension(dest);
        string ext = Path.GetExtension(dest);
        // The stamp is taken once, so every numbered candidate shares it.
        string stamp = utcNow().ToString(StampFormat);
        string candidate = Path.Combine(dir, $"{name}.{stamp}{ext}");
        for (int n = 2; File.Exists(candidate); n++)
            candidate = Path.Combine(dir, $"{name}.{stamp}-{n}{ext}");
        return candidate;
    }
}
