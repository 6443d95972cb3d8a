namespace FileSync.Sync.Services.Storage;

/// <summary>
/// Storage-agnostic view of the synced files. Models on S3's flat namespace: a
/// file's <i>relative path</i> is the stable identity (it is the index key and
/// what the server stores, exactly right for S3), and directory hierarchy is an
/// implementation detail of each backend — the local filesystem mirrors it on
/// disk, S3/Azure derive it from key separators.
///
/// Deliberately wire-free: nothing here mentions SignalR chunks or file ids.
/// The byte-serving translation (open → RangeReader) lives in the services.
/// </summary>
public interface ISyncFileStore
{
    /// <summary>Connection string-ish descriptor this instance was built from (for logging).</summary>
    string Descriptor { get; }

    /// <summary>Whether the store is currently reachable (e.g. root path accessible).</summary>
    bool Exists { get; }

    /// <summary>Directory for in-progress download chunks. Local-disk backed so atomic
    /// rename-on-complete works while the final <see cref="Promote"/>/upload can go anywhere
    /// (S3 multipart uploads this file in place).</summary>
    string ScratchDirectory { get; }

    /// <summary>Snapshot of every durable file. Callers must not hold anything across awaits.</summary>
    IEnumerable<StoredFileInfo> Enumerate();

    /// <summary>Metadata for one path, or <c>null</c> if absent. Never throws for a
    /// missing path (deleted rows resolve to <c>null</c> like any unknown path).</summary>
    StoredFileInfo? Stat(string relativePath);

    /// <summary>Open a seek-capable read handle for serving bytes to the server.
    /// The caller disposes it. Null for unknown paths.</summary>
    Task<IRangeReader?> OpenReadAsync(string relativePath, CancellationToken ct = default);

    /// <summary>Open a plain forward-only stream (folder sync ships sequential bytes).
    /// The caller disposes it. Null for unknown paths.</summary>
    Task<Stream?> OpenSequentialReadAsync(string relativePath, CancellationToken ct = default);

    /// <summary>
    /// Move a fully downloaded/uploaded temp file to its durable location.
    /// <see cref="StoredFileInfo.Hash"/> is verified against <paramref name="hash"/>
    /// and <paramref name="relativePath"/> is a declared target — the same gates
    /// the filesystem version enforced, applied uniformly so a malformed server
    /// path or corrupted transfer can never land as wrong durable content.
    /// Returns false (temp file removed) on any verification or IO failure.
    /// </summary>
    bool Promote(string localTempPath, string relativePath, string hash,
                 DateTime createdUtc, DateTime modifiedUtc, Microsoft.Extensions.Logging.ILogger logger);

    /// <summary>Remove the durable file for a relative path. True if it ended up absent.</summary>
    bool Delete(string relativePath, Microsoft.Extensions.Logging.ILogger logger);

    /// <summary>Move a durable file to the shared deleted backup tree. True if it ended up absent.</summary>
    bool MoveToDeleted(string relativePath, Microsoft.Extensions.Logging.ILogger logger);

    /// <summary>
    /// Optional hot-path hint: the known hash (hex, lowercase) <i>without</i> reading file
    /// content, or <c>null</c>/<c>""</c> when the backend has none. The client db already
    /// knows it, so a backend can use it to decide remote-existence (S3 <c>headObject</c>,
    /// Azure <c>blockBlob.exists</c>) during reconciliation. Hashing the <i>local</i>
    /// filesystem is never the answer here — that path is only taken on explicit,
    /// startup "verify/re-hash" work, not every reconciliation pass.
    /// </summary>
    string? TryGetKnownHash(string relativePath);

    /// <summary>Free bytes on the backing medium, or <c>null</c> when unknowable.</summary>
    long? FreeBytes { get; }
}

/// <summary>Resolves share descriptors onto backends.</summary>
public interface ISyncFileStoreFactory
{
    /// <summary>
    /// Maps a share descriptor string onto the storage backend that serves it.
    /// </summary>
    ISyncFileStore? Resolve(string descriptor);
}
