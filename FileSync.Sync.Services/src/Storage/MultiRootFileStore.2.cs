using FileSync.Dto;
using Microsoft.Extensions.Logging;

namespace FileSync.Sync.Services.Storage;

/// <summary>
/// ISyncFileStore over the share's configured folders: each root serves its slice of the share.
/// Reads and writes go straight to the folder that owns the path.
/// A single-root set behaves like a plain LocalFileStore.
/// </summary>
public sealed class MultiRootFileStore : ISyncFileStore
{
    private readonly ShareFolder[] _folders;
    private readonly LocalFileStore[] _stores;
    private readonly LocalFileStore _primary;

    /// <param name="folders">Validated, non-empty root list.</param>
    public MultiRootFileStore(IReadOnlyList<ShareFolder> folders)
        : this(ShareFolderSet.Format(folders), folders)
    {
    }

    /// <param name="descriptor">The identity descriptor of the folder set.</param>
    /// <param name="folders">Validated, non-empty root list.</param>
    public MultiRootFileStore(string descriptor, IReadOnlyList<ShareFolder> folders)
    {
        // Validation runs before any store is built, so an invalid or empty list never creates a
        // LocalFileStore.
        ArgumentNullException.ThrowIfNull(folders);
        var error = ShareFolderSet.Validate(folders);
        if (error is not null) throw new ArgumentException(error, nameof(folders));

        Descriptor = descriptor;
        // Copies the list so later changes by the caller cannot shift the folder-to-store pairing,
        // which relies on equal indexes.
        _folders = folders.ToArray();
        _stores = _folders.Select(f => new LocalFileStore(f.Path)).ToArray();

        // Anchor at the root folder (empty prefix)...
        var rootIndex = Array.FindIndex(_folders, f => f.Prefix.Length == 0);

        // ...falling back to the first root when no folder has an empty prefix.
        _primary = _stores[rootIndex >= 0 ? rootIndex : 0];
    }

    public string Descriptor { get; }

    /// <summary>
    /// True only when every root exists; a single missing root makes the whole set report as
    /// absent.
    /// </summary>
    public bool Exists => _stores.All(s => s.Exists);

    /// <summary>Scratch files live in the primary root.</summary>
    public string ScratchDirectory => _primary.ScratchDirectory;

    /// <summary>The tightest root: transfers partition across roots, so the fullest root is the limit.</summary>
    public long? FreeBytes =>
        _stores.Select(s => s.FreeBytes).Where(v => v.HasValue).DefaultIfEmpty().Min();

    /// <summary>
    /// Always null, so callers cannot reuse a known hash from this store and must compute it
    /// themselves.
    /// </summary>
    public string? TryGetKnownHash(string relativePath) => null;

    public IEnumerable<StoredFileInfo> Enumerate()
    {
        for (var i = 0; i < _stores.Length; i++)
        {
            var folder = _folders[i];
            foreach (var info in _stores[i].Enumerate())
            {
                // Reserved root-relative paths are dropped before mapping, so they never appear as
                // share paths.
                if (SyncPaths.IsReserved(info.RelativePath)) continue;

                // Re-resolve through the set so an entry is owned -- and described under -- the right
                // prefix. Entries that resolve to another folder are skipped: listing them twice would
                // make peers flag phantom conflicts.
                var shared = ShareFolderSet.ToSharePath(folder, info.RelativePath);
                var owner = ShareFolderSet.Resolve(_folders, shared);
                // Skips entries whose share path resolves to another folder or to no folder, so
                // each share path is listed at most once, under its owner.
                if (!ReferenceEquals(owner?.Folder, folder)) continue;

                yield return info with { RelativePath = shared };
            }
        }
    }

    public StoredFileInfo? Stat(string relativePath)
    {
        var resolved = Resolve(relativePath);
        if (resolved is not var (store, rest)) return null;

        // Report the share path rather than the root-relative one.
        var info = store.Stat(rest);
        // Keeps the caller's share path; the inner store only knows the root-relative path.
        return info is null ? null : info with { RelativePath = relativePath };
    }

    public Task<IRangeReader?> OpenReadAsync(string relativePath, CancellationToken ct = default)
    {
        var resolved = Resolve(relativePath);
        return resolved is var (store, rest) ? store.OpenReadAsync(rest, ct) : Task.FromResult<IRangeReader?>(null);
    }

    public Task<Stream?> OpenSequentialReadAsync(string relativePath, CancellationToken ct = default)
    {
        var resolved = Resolve(relativePath);
        return resolved is var (store, rest) ? store.OpenSequentialReadAsync(rest, ct) : Task.FromResult<Stream?>(null);
    }

    public bool Promote(string localTempPath, string relativePath, string hash, DateTime createdUtc,
        DateTime modifiedUtc, ILogger? logger)
    {
        var resolved = ResolveForWrite(relativePath, logger);
        // False both when no root owns the path and when the owning store's promote fails.
        return resolved is var (store, rest) && store.Promote(localTempPath, rest, hash, createdUtc, modifiedUtc, logger);
    }

    public bool Delete(string relativePath, ILogger? logger)
    {
        var resolved = ResolveForWrite(relativePath, logger);
        return resolved is var (store, rest) && store.Delete(rest, logger);
    }

    public bool MoveToDeleted(string relativePath, ILogger? logger)
    {
        var resolved = ResolveForWrite(relativePath, logger);
        return resolved is var (store, rest) && store.MoveToDeleted(rest, logger);
    }

    /// <summary>Owning root's store plus the root-relative physical path, or null when no root serves it.</summary>
    private (LocalFileStore Store, string Remainder)? Resolve(string relativePath)
    {
        var resolved = ShareFolderSet.Resolve(_folders, relativePath);
        // A path whose root-relative remainder is reserved is treated as unserved, so reads, stats
        // and writes never reach reserved entries.
        if (resolved is null || SyncPaths.IsReserved(resolved.Value.Rest)) return null;

        // Matches by reference against the copied array; the folder objects are the same ones
        // passed in, so the index lines up with _stores.
        var index = Array.IndexOf(_folders, resolved.Value.Folder);
        return index < 0 ? null : (_stores[index], resolved.Value.Rest);
    }

    private (LocalFileStore Store, string Remainder)? ResolveForWrite(string relativePath, ILogger? logger)
    {
        var resolved = Resolve(relativePath);
        // Only writes log an unserved path; reads return null silently.
        if (resolved is null) logger?.LogWarning("store: no writable root for share path '{RelativePath}'", relativePath);
        return resolved;
    }
}
