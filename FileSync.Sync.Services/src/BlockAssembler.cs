using FileSync.Dto;
using Microsoft.Win32.SafeHandles;

namespace FileSync.Sync.Services;

/// <summary>
/// Receiver-side reassembly of one block-synchronized transfer: chunk data goes straight to
/// its offset (<c>chunkIndex × 1200</c>), duplicates are dropped, and
/// <see cref="CompletedBlocks"/> is the count of fully received blocks from the front.
/// </summary>
internal sealed class BlockAssembler
{
    /// <summary>
    /// One block is 2048 chunks × 1200 bytes = 2,457,600 bytes.
    /// </summary>
    private const int BlockChunks = UdpProtocol.BlockChunks;
    private const int ChunkDataSize = 1200;

    private readonly SafeFileHandle _handle;
    /// <summary>
    /// This bitmap covers only the current block and is cleared and reused for each block.
    /// </summary>
    private readonly bool[] _seen = new bool[BlockChunks];
    private readonly object _gate = new();
    private long _lastProgressTicks = DateTime.UtcNow.Ticks;
    private int _currentBlock;
    private int _seenInBlock;

    public BlockAssembler(SafeFileHandle handle, int totalChunks, int startBlock)
    {
        _handle = handle;
        TotalChunks = totalChunks;
        TotalBlocks = UdpProtocol.BlockCount(totalChunks);
        // A start past the last block is clamped to TotalBlocks, so the transfer reports complete
        // immediately.
        _currentBlock = Math.Clamp(startBlock, 0, TotalBlocks);
    }

    public int TotalChunks { get; }

    public int TotalBlocks { get; }

    /// <summary>Blocks fully received, from the front (= the current block being filled).</summary>
    public int CompletedBlocks => Volatile.Read(ref _currentBlock);

    /// <summary>UTC time of the last received chunk — drives idle detection.</summary>
    public DateTime LastProgressUtc => new(Volatile.Read(ref _lastProgressTicks), DateTimeKind.Utc);

    public bool IsComplete => CompletedBlocks >= TotalBlocks;

    /// <summary>Chunk capacity of block <paramref name="block"/> (2048 for all but the last).</summary>
    public int ChunksInBlock(int block)
    {
        long start = (long)block * BlockChunks;
        long remaining = TotalChunks - start;
        // For example, with 5000 chunks, blocks 0 and 1 hold 2048, block 2 holds 904, and block 3
        // and beyond hold 0.
        return remaining > 0 ? (int)Math.Min(BlockChunks, remaining) : 0;
    }

    /// <summary>
    /// Stores a received chunk at its offset unless it is a duplicate or outside the
    /// current block; returns true when newly received.
    /// </summary>
    public bool OnData(int chunkIndex, ReadOnlySpan<byte> payload)
    {
        if (chunkIndex < 0 || chunkIndex >= TotalChunks)
            return false;
        int block = chunkIndex / BlockChunks;
        int offset = chunkIndex % BlockChunks;
        lock (_gate)
        {
            // Only chunks of the current block are accepted. Chunks from earlier or later blocks
            // are dropped and must arrive again once their block is current.
            if (block != _currentBlock || _seen[offset])
                return false;
            // The offset is computed in long because chunkIndex × 1200 overflows int beyond about
            // 1.79 million chunks.
            RandomAccess.Write(_handle, payload, (long)chunkIndex * ChunkDataSize);
            _seen[offset] = true;
            _seenInBlock++;
            // Only new chunks refresh progress, so duplicates do not keep a stalled transfer
            // looking alive.
            Volatile.Write(ref _lastProgressTicks, DateTime.UtcNow.Ticks);
            return true;
        }
    }

    /// <summary>True when every chunk of the current block has been received.</summary>
    public bool IsCurrentBlockComplete
    {
        // The last block is compared against its shorter capacity, not 2048.
        get { lock (_gate) return _seenInBlock >= ChunksInBlock(_currentBlock); }
    }

    /// <summary>The block-scoped bitmap of received chunks for the current block.</summary>
    public byte[] MissingBitmap()
    {
        lock (_gate)
        {
            return BlockBitmap.Encode(_currentBlock, _seen.AsSpan(0, ChunksInBlock(_currentBlock)));
        }
    }

    /// <summary>
    /// Completes the current block once every chunk is in: advances to the next block and
    /// returns the finished index, or -1 while the block is still incomplete.
    /// </summary>
    public int Advance()
    {
        lock (_gate)
        {
            // An incomplete block leaves all state untouched.
            if (_seenInBlock < ChunksInBlock(_currentBlock))
                return -1;
            int finished = _currentBlock;
            _currentBlock++;
            _seenInBlock = 0;
            // The bitmap is cleared so its indexes can be reused for the next block.
            Array.Clear(_seen);
            // Finishing a block counts as progress for idle detection.
            Volatile.Write(ref _lastProgressTicks, DateTime.UtcNow.Ticks);
            return finished;
        }
    }
}
