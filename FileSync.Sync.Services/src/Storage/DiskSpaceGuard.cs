namespace FileSync.Sync.Services.Storage;

/// <summary>
/// Keeps a floor of free space on each volume that downloads write to. Downloads in flight
/// reserve their size, so several concurrent ones cannot each see the same free space.
/// </summary>
public sealed class DiskSpaceGuard(long minFreeBytes)
{
    private readonly Dictionary<string, long> _reserved = new(StringComparer.Ordinal);

    public long MinFreeBytes { get; } = minFreeBytes;

    /// <summary>Free bytes on a volume; replaceable so a test can fake a nearly full disk.</summary>
    internal Func<string, long?> FreeBytesOf { get; init; } = volume =>
    {
        try { return new DriveInfo(volume).AvailableFreeSpace; }
        catch { return null; }
    };

    /// <summary>The mount point (or drive root) that holds <paramref name="path"/>.</summary>
    public static string VolumeNameFor(string path)
    {
        var full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
            return Path.GetPathRoot(full) ?? full;
        var best = "/";
        foreach (var drive in DriveInfo.GetDrives())
        {
            var root = drive.Name;
            var under = full == root.TrimEnd('/') || full.StartsWith(root.EndsWith('/') ? root : root + "/", StringComparison.Ordinal);
            if (under && root.Length > best.Length)
                best = root;
        }
        return best;
    }

    /// <summary>Whether writing <paramref name="bytes"/> more still leaves the floor free.</summary>
    public bool Permits(string root, long bytes)
    {
        var volume = VolumeNameFor(root);
        lock (_reserved)
            return Available(volume) is not { } free || free - bytes >= MinFreeBytes;
    }

    /// <summary>Reserves <paramref name="bytes"/> until the returned lease is disposed; null when they do not fit.</summary>
    public IDisposable? TryReserve(string root, long bytes)
    {
        var volume = VolumeNameFor(root);
        lock (_reserved)
        {
            if (Available(volume) is { } free && free - bytes < MinFreeBytes)
                return null;
            _reserved[volume] = _reserved.GetValueOrDefault(volume) + bytes;
        }
        return new Lease(this, volume, bytes);
    }

    public bool IsBelowFloor(string root)
    {
        var volume = VolumeNameFor(root);
        lock (_reserved)
            return Available(volume) is { } free && free < MinFreeBytes;
    }

    /// <summary>Free space less what is reserved; null when the volume cannot be asked.</summary>
    private long? Available(string volume)
        => FreeBytesOf(volume) is { } free ? free - _reserved.GetValueOrDefault(volume) : null;

    private sealed class Lease(DiskSpaceGuard guard, string volume, long bytes) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            lock (guard._reserved)
                guard._reserved[volume] -= bytes;
        }
    }
}
