/*
 * Serves positional reads of a fixed-length source from one reusable window of WindowSize bytes
 * whose start is always a multiple of WindowSize. The subclass's FetchAsync is called only when a
 * request is not wholly inside the current window. One semaphore serializes every ReadAsync, so
 * the window, its start and its length change only while the gate is held.
 */
namespace FileSync.Sync.Services.Storage;

public abstract class BufferedRangeReader : IRangeReader
{
    public const int WindowSize = 2_457_600;

    private byte[]? _window;
    private long _windowStart;
    private int _windowLength;
    // One read at a time: reads in flight at other offsets would refill the shared window mid-copy.
    private readonly SemaphoreSlim _gate = new(1, 1);

    protected BufferedRangeReader(long length)
    {
        Length = length;
    }

    public long Length { get; }

    protected abstract ValueTask<int> FetchAsync(Memory<byte> destination, long offset, CancellationToken ct);

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, long offset, CancellationToken ct)
    {
        if (offset >= Length || buffer.Length == 0)
        {
            return 0;
        }

        // Clamps the request to the bytes left in the source: Length 100, offset 90 and a 64-byte
        // buffer give wanted 10.
        var wanted = (int)Math.Min(buffer.Length, Length - offset);
        await _gate.WaitAsync(ct);
        try
        {
            if (!Covers(offset, wanted) && !await FillAsync(offset, ct))
            {
                return 0;
            }

            var relative = (int)(offset - _windowStart);
            // A read can return less than asked when the request crosses the window's end. With
            // start 0 and a full window, offset 2,457,500 and wanted 200, the refill lands on
            // start 0 again, so available is 2,457,600 - 2,457,500 = 100.
            var available = Math.Min(wanted, _windowLength - relative);
            if (available <= 0)
            {
                return 0;
            }

            _window.AsSpan(relative, available).CopyTo(buffer.Span);
            return available;
        }
        finally
        {
            _gate.Release();
        }
    }

    private bool Covers(long offset, int count)
    {
        return _window is not null
            && offset >= _windowStart
            && offset + count <= _windowStart + _windowLength;
    }

    private async ValueTask<bool> FillAsync(long offset, CancellationToken ct)
    {
        _window ??= new byte[WindowSize];

        // Rounds down to a window boundary: offset 5,000,000 gives start 2 × 2,457,600 =
        // 4,915,200.
        var start = offset / WindowSize * WindowSize;
        var want = (int)Math.Min(WindowSize, Length - start);
        if (want <= 0)
        {
            return false;
        }

        // A failed fetch must not re-serve the previous window under the new start.
        _windowLength = 0;
        var fetched = await FetchAsync(_window.AsMemory(0, want), start, ct);
        // A fetch of zero or fewer bytes leaves _windowLength at 0, so Covers stays false on the
        // next call and ReadAsync returns 0.
        if (fetched <= 0)
        {
            return false;
        }

        _windowStart = start;
        _windowLength = fetched;
        return true;
    }

    public virtual void Dispose()
    {
        _window = null;
        _windowLength = 0;
        GC.SuppressFinalize(this);
    }
}
