/*
 * Maps relative, forward-slash sync paths onto a local directory and lists, stats, reads, promotes
 * verified temp files, deletes and sets aside removed files. Every path-taking operation first
 * goes through TryResolve, which refuses any path that normalizes to somewhere outside the root.
 * Promote checks the temp file's hash before moving it into place and stamping its times.
 * MoveToDeleted mirrors the relative path under .filesync.deleted and picks an unused, UTC-stamped
 * name when that spot is taken. LocalRangeReader and LocalRange give positional reads over a raw
 * file handle.
 */
using FileSync.Dto;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace FileSync.Sync.Services.Storage;

/// <summary>
/// <see cref="ISyncFileStore"/> over the local disk: the synced folder as a plain directory.
/// </summary>
public sealed class LocalFileStore : ISyncFileStore
{
    private readonly string _root;

    // Filename-safe per ISO 8601 basic format: colons are illegal in filenames on
    // Windows, NTFS alternate-data-stream syntax disguised as a name is a hazard,
    // and the basic-format string sorts lexically in chronological order.
    private const string StampFormat = "yyyyMMdd'T'HHmmss'Z'";

    /// <summary>
    /// GetFullPath makes a relative root absolute against the current directory at construction, so
    /// later changes of the current directory do not move the store.
    /// </summary>
    public LocalFileStore(string root) => _root = Path.GetFullPath(root);

    public string Descriptor => _root;

    public bool Exists => Directory.Exists(_root);

    public string ScratchDirectory => Path.Combine(_root, ".filesync.tmp");

    public long? FreeBytes
    {
        get
        {
            try
            {
                return new DriveInfo(DiskSpaceGuard.VolumeNameFor(_root)).AvailableFreeSpace;
            }
            catch
            {
                // The volume cannot be queried: no space figure.
                return null;
            }
        }
    }

    /// <summary>
    /// The local disk keeps no stored hash, so no path ever has a known hash here.
    /// </summary>
    public string? TryGetKnownHash(string relativePath) => null;

    public IEnumerable<StoredFileInfo> Enumerate()
    {
        if (!Directory.Exists(_root))
        {
            yield break;
        }

        // Reparse points such as symbolic links and junctions are skipped rather than followed,
        // and folders that cannot be opened are passed over instead of ending the walk.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        foreach (var full in Directory.EnumerateFiles(_root, "*", options))
        {
            // Reported paths use forward slashes on every platform, so a\b.txt becomes a/b.txt;
            // TryResolve turns them back into the platform separator.
            var relative = Path.GetRelativePath(_root, full).Replace('\\', '/');
            if (SyncPaths.IsReserved(relative))
            {
                continue;
            }

            StoredFileInfo info;
            try
            {
                var fileInfo = new FileInfo(full);
                info = new StoredFileInfo(
                    relative,
                    fileInfo.Length,
                    fileInfo.CreationTimeUtc,
                    fileInfo.LastWriteTimeUtc);
            }
            catch (IOException)
            {
                // Raced a delete between enumeration and stat; skip, next pass settles it.
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                // A file whose metadata cannot be read is skipped, the same as a raced delete.
                continue;
            }

            yield return info;
        }
    }

    public StoredFileInfo? Stat(string relativePath)
    {
        if (!TryResolve(relativePath, out var full))
        {
            return null;
        }

        try
        {
            var info = new FileInfo(full);
            return info.Exists
                ? new StoredFileInfo(
                    relativePath,
                    info.Length,
                    info.CreationTimeUtc,
                    info.LastWriteTimeUtc)
                : null;
        }
        catch
        {
            // A path the OS cannot even parse (name too long, a character the host encoding
            // rejects, drive missing): it cannot exist as far as the store is concerned.
            return null;
        }
    }

    public Task<IRangeReader?> OpenReadAsync(string relativePath, CancellationToken ct = default)
    {
        if (!TryResolve(relativePath, out var full) || !File.Exists(full))
        {
            return Task.FromResult<IRangeReader?>(null);
        }

        // File.OpenHandle with only a mode opens for read and lets others read; the returned
        // reader owns the handle and closes it on Dispose.
        return Task.FromResult<IRangeReader?>(new LocalRangeReader(File.OpenHandle(full, FileMode.Open)));
    }

    public Task<Stream?> OpenSequentialReadAsync(string relativePath, CancellationToken ct = default)
    {
        if (!TryResolve(relativePath, out var full) || !File.Exists(full))
        {
            return Task.FromResult<Stream?>(null);
        }

        // Opened for read with a 64 KiB buffer, other readers allowed, and sequential-scan and
        // asynchronous hints.
        Stream stream = new FileStream(
            full,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            65536,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Task.FromResult<Stream?>(stream);
    }

    public bool Promote(
        string localTempPath,
        string relativePath,
        string hash,
        DateTime createdUtc,
        DateTime modifiedUtc,
        ILogger logger)
    {
        // A path that would resolve outside the root is refused before anything is written; the
        // temp file is removed on every failure.
        if (!TryResolve(relativePath, out var dest))
        {
            logger.LogWarning("store: rejected traversal path '{RelativePath}'", relativePath);
            PartFile.Delete(localTempPath);
            return false;
        }

        try
        {
            // Content that does not match the expected hash never becomes durable.
            if (!string.Equals(ContentHash.OfFile(localTempPath), hash, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning("store: '{RelativePath}' does not match its hash", relativePath);
                PartFile.Delete(localTempPath);
                return false;
            }

            // Creates any missing parent folders; the overwrite move that follows replaces a file
            // already at dest.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

            // Same volume: a rename. Crosses volumes: a copy, a delete, and the same end result.
            File.Move(localTempPath, dest, overwrite: true);

            // Only a creation-time failure is logged and ignored. A failure setting the modified
            // time falls to the outer catch, which reports the promote as failed with the file
            // already moved into place.
            try
            {
                File.SetCreationTimeUtc(dest, createdUtc);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "could not set creation time on '{Dest}'", dest);
            }

            File.SetLastWriteTimeUtc(dest, modifiedUtc);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "failed to write '{Dest}'", dest);
            PartFile.Delete(localTempPath);
            return false;
        }
    }

    public bool Delete(string relativePath, ILogger logger)
    {
        if (!TryResolve(relativePath, out var full))
        {
            logger.LogWarning("store: rejected traversal path '{RelativePath}'", relativePath);
            return false;
        }

        try
        {
            // A missing file counts as success, so deleting the same path twice returns true both
            // times.
            if (File.Exists(full))
            {
                File.Delete(full);
            }
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "failed to delete '{Path}'", full);
            return false;
        }
    }

    public bool MoveToDeleted(string relativePath, ILogger logger)
        => MoveToDeleted(relativePath, logger, () => DateTime.UtcNow);

    /// <summary>Seam for tests: the timestamped suffix comes from a clock they control.</summary>
    internal bool MoveToDeleted(string relativePath, ILogger logger, Func<DateTime> utcNow)
    {
        if (!TryResolve(relativePath, out var source))
        {
            logger.LogWarning("store: rejected traversal path '{RelativePath}'", relativePath);
            return false;
        }

        // The kept copy mirrors the relative path, so docs/a.txt goes to
        // .filesync.deleted/docs/a.txt; resolving against that folder applies the same containment
        // check.
        if (!TryResolveUnder(Path.Combine(_root, ".filesync.deleted"), relativePath, out var dest))
        {
            logger.LogWarning("store: rejected traversal path '{RelativePath}'", relativePath);
            return false;
        }

        try
        {
            // Nothing to keep counts as success.
            if (!File.Exists(source))
            {
                return true;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            dest = Unused(dest, utcNow);
            // Without overwrite, Move throws if a file appears at dest after Unused checked it;
            // that lands in the catch and returns false.
            File.Move(source, dest);

            logger.LogInformation(
                "reconcile: kept '{RelativePath}' in {KeptDir} (removed on a peer)",
                relativePath,
                ".filesync.deleted");
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "reconcile: failed to keep '{RelativePath}'", relativePath);
            return false;
        }
    }

    /// <summary>
    /// Tries dest first, then name.stamp.ext, then name.stamp-2.ext, name.stamp-3.ext and so on, so
    /// a.txt becomes a.&lt;stamp&gt;.txt. The clock is read once per call, so every candidate in
    /// one search shares the same stamp.
    /// </summary>
    private static string Unused(string dest, Func<DateTime> utcNow)
    {
        if (!File.Exists(dest))
        {
            return dest;
        }

        var directory = Path.GetDirectoryName(dest)!;
        var baseName = Path.GetFileNameWithoutExtension(dest);
        var extension = Path.GetExtension(dest);
        var stamp = utcNow().ToString(StampFormat);

        var candidate = Path.Combine(directory, $"{baseName}.{stamp}{extension}");
        // Numbering starts at 2 because the unnumbered stamped name counts as the first.
        for (var i = 2; File.Exists(candidate); i++)
        {
            candidate = Path.Combine(directory, $"{baseName}.{stamp}-{i}{extension}");
        }

        return candidate;
    }

    private bool TryResolve(string relativePath, out string full) => TryResolveUnder(_root, relativePath, out full);

    private static bool TryResolveUnder(string root, string relativePath, out string full)
    {
        var basePath = Path.GetFullPath(root);
        var separated = relativePath.Replace('/', Path.DirectorySeparatorChar);
        // GetFullPath collapses .. segments, so root /r with ../x resolves to /x and fails the
        // prefix test. A rooted relativePath makes Path.Combine drop basePath entirely, and the
        // same test refuses it.
        full = Path.GetFullPath(Path.Combine(basePath, separated));

        // Containment is what stops a crafted path from writing outside the synced folder.
        var basePrefix = basePath.EndsWith(Path.DirectorySeparatorChar)
            ? basePath
            : basePath + Path.DirectorySeparatorChar;
        // The trailing separator keeps a sibling such as /r-other from passing as inside /r. An
        // empty path, which resolves to the root itself, passes only when the root already ends in
        // a separator.
        return full.StartsWith(basePrefix, StringComparison.Ordinal);
    }

    private sealed class LocalRangeReader : IRangeReader
    {
        private readonly SafeFileHandle _handle;

        public LocalRangeReader(SafeFileHandle handle)
        {
            _handle = handle;
            // Length is read once at open, so later growth of the file is not reflected.
            Length = RandomAccess.GetLength(_handle);
        }

        public long Length { get; }

        public ValueTask<int> ReadAsync(Memory<byte> buffer, long offset, CancellationToken ct)
            => new(RandomAccess.Read(_handle, buffer.Span, offset));

        public void Dispose() => _handle.Dispose();
    }
}

/// <summary>
/// Static handle onto a file's bytes for the synchronous callers the store interface does not
/// serve.
/// </summary>
public static class LocalRange
{
    /// <summary>
    /// Builds a store rooted at the file's own folder, so the bare file name resolves inside it.
    /// OpenReadAsync returns an already completed task, so GetResult does not block.
    /// </summary>
    public static IRangeReader? Open(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var store = new LocalFileStore(dir);
        return store.OpenReadAsync(
                Path.GetFileName(path),
                CancellationToken.None)
                .GetAwaiter()
                .GetResult();
    }
}
