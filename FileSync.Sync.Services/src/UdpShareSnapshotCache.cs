using FileSync.Sync.Data;

namespace FileSync.Sync.Services;

/// <summary>
/// Holds the current immutable snapshot. Every read during UDP datagram processing
/// pulls a fresh reference so share changes are picked up between packets.
/// <see cref="Replace"/> swaps the whole snapshot at once (sync reload).
/// </summary>
internal sealed class UdpShareSnapshotCache
{
    private UdpShareSnapshot _current;

    public UdpShareSnapshotCache(IEnumerable<ShareConfig> shares)
    {
        _current = UdpShareSnapshot.Create(shares);
    }

    // Packet loops read this from background receive threads while a reload replaces it;
    // volatile access keeps a reader from holding on to a stale snapshot.
    public UdpShareSnapshot Current => Volatile.Read(ref _current);

    /// <summary>
    /// The new snapshot is built in full before the single write, so readers see either the old
    /// generation or the new one, never a half-built one.
    /// </summary>
    public void Replace(IEnumerable<ShareConfig> shares)
        => Volatile.Write(ref _current, UdpShareSnapshot.Create(shares));
}
