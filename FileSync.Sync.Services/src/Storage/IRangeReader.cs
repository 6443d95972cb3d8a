namespace FileSync.Sync.Services.Storage;

/// <summary>
/// Seek-capable read view onto one stored file's bytes, independent of backend
/// (local file, S3 object, Azure blob). This is what the upload path needs:
/// unacknowledged chunks are re-read <i>lazily from seekable state</i> rather
/// than streamed forward-only, so a transport stall is a resume point and not
/// a "re-open the backend and hope" cliff. For S3 this maps 1:1 onto ranged
/// GETs; for SMB and everything else it is random access over the file.
/// </summary>
public interface IRangeReader : IDisposable
{
    /// <summary>Total size of the file in bytes (never changes for a read view).</summary>
    long Length { get; }

    /// <summary>
    /// Fill <paramref name="buffer"/> from <paramref name="offset"/>, returning
    /// the count actually read (>0 unless <paramref name="offset"/> is at/beyond
    /// <see cref="Length"/>, in which case 0). Repeated calls must be safe at
    /// independent offsets — the uploader pipelines several chunks over one handle.
    /// </summary>
    ValueTask<int> ReadAsync(Memory<byte> buffer, long offset, CancellationToken ct);
}
