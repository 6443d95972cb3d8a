using Microsoft.Extensions.Logging;

namespace FileSync.Sync.Services;

/// <summary>
/// The timestamp-preserving file write: a downloaded temp file is moved into
/// place and gets the peer's creation/modification time stamped on. The local change-watcher is
/// expected to be paused (or its events suppressed) around this — that's the caller's job; this class
/// is only about the disk write.
/// </summary>
internal static class SyncFileWriter
{
    /// <summary>
    /// Moves the already-written temp file into <paramref name="dest"/> and stamps the peer's
    /// creation/modification time onto it. A failure to set the creation time is only
    /// logged as a warning. Creates the destination's directory first. Returns
    /// <see langword="false"/> on I/O failure (logged) — leaving the temp file in place is harmless,
    /// the next full sync pass retries.
    /// </summary>
    public static bool MoveIntoPlace(string tmp, string dest, DateTime createdUtc, DateTime modifiedUtc, ILogger logger)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // An existing file at the destination is replaced, because the peer's copy is the one
            // being synced.
            File.Move(tmp, dest, overwrite: true);
            try
            {
                // A creation-time failure is only a warning, so the file still counts as written.
                File.SetCreationTimeUtc(dest, createdUtc);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "could not set creation time on '{Dest}'", dest);
            }
            // The modification time is set last so no later step changes it, and a failure here
            // fails the whole write.
            File.SetLastWriteTimeUtc(dest, modifiedUtc);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "failed to write '{Dest}'", dest);
            return false;
        }
    }

    /// <summary>
    /// Resolves <paramref name="relativePath"/> against <paramref name="syncFolder"/> and confirms the
    /// result is still inside it — a hostile/corrupt server can't smuggle a <c>../..</c> in. Returns
    /// <see langword="false"/> (logged) if it's an escape attempt; the caller skips the file.
    /// </summary>
    public static bool TryResolveDest(string syncFolder, string relativePath, ILogger logger, out string dest)
    {
        var root = Path.GetFullPath(syncFolder);
        // Synced paths use forward slashes and are converted to the local separator before
        // combining.
        var combined = relativePath.Replace('/', Path.DirectorySeparatorChar);
        // GetFullPath collapses ".." segments, so the escape check below sees the real target.
        dest = Path.GetFullPath(Path.Combine(root, combined));
        // A trailing separator keeps a sibling such as "/sync2" from passing as inside "/sync",
        // and the root alone never passes.
        var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // The ordinal comparison is case-sensitive, so a path differing from the root only in
        // letter case is refused.
        if (!dest.StartsWith(rootWithSep, StringComparison.Ordinal))
        {
            logger.LogWarning("rejected traversal path '{RelativePath}'", relativePath);
            return false;
        }
        return true;
    }
}
