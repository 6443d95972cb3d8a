using Microsoft.Extensions.Logging;

namespace FileSync.Sync.Services;

/// <summary>
/// Where a deleted file's local copy goes under the "Delete Policy = Keep" setting:
/// instead of being deleted from disk, it's moved into the <c>.filesync.deleted</c> folder — inside
/// the sync folder — preserving its relative path.
///
/// Slots next to <see cref="SyncFileWriter"/> because it needs the same inside-the-sync-folder path
/// resolution. Not a replacement for it — <see cref="SyncFileWriter.MoveIntoPlace"/> still owns the
/// download path; this service only handles the "we already have a local copy, move it" case.
/// </summary>
internal static class DeletedFileStore
{
    /// <summary>
    /// Moves the local file at <paramref name="relativePath"/> (inside <paramref name="syncFolder"/>)
    /// into the deleted-files folder, preserving its relative path. A file that's already gone is
    /// treated as a success — there's nothing left to keep. If a file already exists at the
    /// destination, the incoming is disambiguated with a timestamp rather than overwriting what was
    /// already safely kept. Returns <see langword="false"/> only for a path that tries to escape the
    /// sync folder, or a real I/O failure the caller should log.
    /// </summary>
    /// <param name="syncFolder">The absolute sync folder.</param>
    /// <param name="relativePath">The synced, sync-folder-relative path of the file to keep.</param>
    /// <param name="logger">Logger for anything unexpected.</param>
    /// <param name="utcNow">
    /// Injectable clock for the timestamp fallback, defaulting to <see cref="DateTime.UtcNow"/> — the
    /// only thing here whose determinism a test really needs, so it parameterizes rather than fighting
    /// an <c>internal</c>-accessibility-versus-<c>public</c>-parameter warning.
    /// </param>
    /// <returns><see langword="true"/> when the file was kept or there was nothing to keep.</returns>
    public static bool TryKeep(string syncFolder, string relativePath, ILogger logger, Func<DateTime>? utcNow = null)
    {
        // The source is checked first so a traversal path is refused before anything touches the
        // kept folder.
        if (!SyncFileWriter.TryResolveDest(syncFolder, relativePath, logger, out var localPath))
            return false;

        // The destination is resolved against the kept folder itself, so a path like "../x" that
        // stays in the sync folder but leaves the kept folder is refused too.
        if (!SyncFileWriter.TryResolveDest(Path.Combine(syncFolder, ".filesync.deleted"), relativePath, logger, out var dest))
            return false;

        try
        {
            // A file that's already missing counts as success, since there is nothing left to
            // keep.
            if (!File.Exists(localPath))
                return true; // already gone — nothing to keep

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The default clock is only called when the destination name is taken, so a free path
            // never reads the time.
            dest = Unused(dest, utcNow ?? (() => DateTime.UtcNow));
            // File.Move has no overwrite here; if another writer takes the chosen name first, the
            // move throws and is logged rather than replacing a kept file.
            File.Move(localPath, dest);
            logger.LogInformation("reconcile: kept '{RelativePath}' in {KeptDir} (removed on a peer)", relativePath, ".filesync.deleted");
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "reconcile: failed to keep '{RelativePath}'", relativePath);
            return false;
        }
    }

    /// <summary>Timestamp layout for the collision-disambiguation name — <c>yyyyMMdd'T'HHmmss'Z'</c>.</summary>
    private const string StampFormat = "yyyyMMdd'T'HHmmss'Z'";

    /// <summary>
    /// Returns <paramref name="dest"/> if nothing's there yet, otherwise an unused
    /// <c>name.YYYYMMdd'T'HHmmss'Z'.ext</c> — with a further <c>-2</c>, <c>-3</c>... suffix in the
    /// near-impossible case that one's already taken too. Never overwrites what's already kept.
    /// </summary>
    private static string Unused(string dest, Func<DateTime> utcNow)
    {
        if (!File.Exists(dest)) return dest;

        var dir = Path.GetDirectoryName(dest)!;
        // One stamp is reused for every retry, so "a.txt" at 12:00:05 UTC on 1 March 2024 becomes
        // "a.20240301T120005Z.txt", then "a.20240301T120005Z-2.txt".
        var stamp = utcNow().ToString(StampFormat);
        var candidate = Path.Combine(dir, Path.GetFileNameWithoutExtension(dest) + "." + stamp + Path.GetExtension(dest));
        // Numbering starts at 2 because the unnumbered stamped name counts as the first variant.
        for (var i = 2; File.Exists(candidate); i++)
            candidate = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(dest)}.{stamp}-{i}{Path.GetExtension(dest)}");
        return candidate;
    }
}
