using System.Collections.Concurrent;

namespace FileSync.Sync.Services.Storage;

/// <summary>One store per share descriptor, built once through the factory and reused.</summary>
public sealed class SyncFileStores(ISyncFileStoreFactory factory)
{
    private readonly ConcurrentDictionary<string, ISyncFileStore> _stores = new(StringComparer.Ordinal);

    /// <returns>The store for the descriptor, or null when it names no valid folder set.</returns>
    public ISyncFileStore? For(string syncFolder)
    {
        if (string.IsNullOrWhiteSpace(syncFolder)) return null;
        if (_stores.TryGetValue(syncFolder, out var store)) return store;
        // An invalid descriptor is not cached, so it is tried again once it has been corrected.
        store = factory.Resolve(syncFolder);
        return store is null ? null : _stores.GetOrAdd(syncFolder, store);
    }
}
