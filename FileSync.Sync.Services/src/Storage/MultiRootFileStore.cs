using System.IO;
using FileSync.Dto;
using Microsoft.Extensions.Logging;

namespace FileSync.Sync.Services.Storage;

/// <summary>
/// Share-path union over one or more shell folders:
/// presents <see cref="ShareFolderSet"/>'s share namespace by delegating to a
/// <see cref="LocalFileStore"/> per folder. Callers work purely in share paths
/// and never learn which folder a file lives under — that mapping stays here.
/// </summary>
public sealed class MultiRootFileStore : ISyncFileStore
{
    private readonly ShareFolder[] _folders;
    private readonly LocalFileStore[] _stores;
    private readonly LocalFileStore _primary;

    /// <remarks>Derives the descriptor from the folders via <see cref="ShareFolderSet.Format"/>.</remarks>
    public MultiRootFileStore(IReadOnlyList<ShareFolder> folders)
        : this(ShareFolderSet.Format(folders), folders) { }

    public MultiRootFileStore(string descriptor, IReadOnlyList<ShareFolder> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        var reason = ShareFolderSet.Validate(folders);
        if (reason is not null) throw new ArgumentException(reason, nameof(folders));

        Descriptor = descriptor;
        // The caller's list is copied, so later edits to it cannot change the mapping. _stores[i]
        // always belongs to _folders[i].
        _folders   = [.. folders];
        _stores    = [.. _folders.Select(f => new LocalFileStore(f.Path))];

        // The catch-all root (empty prefix) holds the scratch folder;
        // without one the first folder does.
        var catchAll = Array.FindIndex(_folders, f => f.Prefix.Length == 0);
        // With no catch-all root this falls back to index 0, which needs at least one folder.
        _primary = _stores[catchAll >= 0 ? catchAll : 0];
    }

    /// <summary>The store's identity.</summary>
    public string Descriptor { get; }

    /// <summary>
    /// A single missing folder makes the whole store report that it does not exist.
    /// </summary>
    public bool Exists => _stores.All(s => s.Exists);

    /// <remarks>The catch-all folder's scratch directory, or the first folder's.</remarks>
    public string ScratchDirectory => _primary.ScratchDirectory;

    /// <summary>
    /// Enumerable.Min skips null values, so this is the smallest free space among folders that
    /// report one. For example, 5 GB and 2 GB give 2 GB. It is null only when no folder reports a
    /// value.
    /// </summary>
    public long? FreeBytes => _stores.Min(s => s.FreeBytes);

    /// <remarks>Always null: see <see cref="ISyncFileStore.TryGetKnownHash"/>.</remarks>
    public string? TryGetKnownHash(string relativePath) => null;

    public IEnumerable<StoredFileInfo> Enumerate()
    {
        for (var i = 0; i < _stores.Length; i++)
        {
            var folder = _folders[i];
            foreach (var raw in _stores[i].Enumerate())
            {
                // Reserved paths are checked in folder-relative form, before mapping to share
                // paths.
                if (SyncPaths.IsReserved(raw.RelativePath)) continue;

                var share = ShareFolderSet.ToSharePath(folder, raw.RelativePath);
                var owner = ShareFolderSet.Resolve(_folders, share);

                // Under the longest-prefix rule a file below this folder can
                // still resolve elsewhere — a narrower folder claimed its
                // subtree. It is reported by its owning root only, so each
                // share path appears exactly once.
                if (owner is not { } o || !ReferenceEquals(o.Folder, folder)) continue;

                // Results are reported under the share path, never the folder-relative path.
                yield return raw with { RelativePath = share };
            }
        }
    }

    /// <remarks>
    /// Resolves the path to its owning folder, asks that folder's store for the
    /// metadata and reports it under the requested share path.
    /// </remarks>
    public StoredFileInfo? Stat(string relativePath)
    {
        if (Resolve(relativePath) is not var (store, raw)) return null;
        return store.Stat(raw) is { } info ? info with { RelativePath = relativePath } : null;
    }

    public Task<IRangeReader?> OpenReadAsync(string relativePath, CancellationToken ct = default)
        => Resolve(relativePath) is var (store, raw) ? store.OpenReadAsync(raw, ct) : Task.FromResult<IRangeReader?>(null);

    public Task<Stream?> OpenSequentialReadAsync(string relativePath, CancellationToken ct = default)
        => Resolve(relativePath) is var (store, raw) ? store.OpenSequentialReadAsync(raw, ct) : Task.FromResult<Stream?>(null);

    public bool Promote(string localTempPath, string relativePath, string hash, DateTime createdUtc, DateTime modifiedUtc, ILogger logger)
    {
        if (ResolveForWrite(relativePath, logger) is var (store, raw))
            return store.Promote(localTempPath, raw, hash, createdUtc, modifiedUtc, logger);
        // A refused path removes the temp file too, as the contract says.
        PartFile.Delete(localTempPath);
        return false;
    }

    public bool Delete(string relativePath, ILogger logger)
        => ResolveForWrite(relativePath, logger) is var (store, raw) && store.Delete(raw, logger);

    public bool MoveToDeleted(string relativePath, ILogger logger)
        => ResolveForWrite(relativePath, logger) is var (store, raw) && store.MoveToDeleted(raw, logger);

    /// <returns>
    /// The owning folder's store and the share path relative to it, or null.
    /// Null means nothing configured owns the path, or it lies in a reserved subtree.
    /// </returns>
    private (LocalFileStore Store, string RawPath)? Resolve(string relativePath)
        => ShareFolderSet.Resolve(_folders, relativePath) is not var (folder, sub)
           || SyncPaths.IsReserved(sub)
           || Array.IndexOf(_folders, folder) is var index && index < 0
            ? null
            : (_stores[index], sub);

    private (LocalFileStore Store, string RawPath)? ResolveForWrite(string relativePath, ILogger logger)
    {
        var target = Resolve(relativePath);

        // Only write paths log an unresolved path. Reads just return null.
        if (target is null)
            logger.LogWarning("store: no writable root for share path '{RelativePath}'", relativePath);

        return target;
    }
}
