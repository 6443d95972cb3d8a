using System.Buffers.Binary;

namespace FileSync.Sync.Services;

/// <summary>Block arithmetic of the UDP transfer protocol.</summary>
public static class UdpProtocol
{
    /// <summary>Chunks per acknowledged block.</summary>
    public const int BlockChunks = 2048;

    /// <summary>Blocks needed for <paramref name="totalChunks"/> chunks; the last may be short.</summary>
    public static int BlockCount(int totalChunks) => (int)(((long)totalChunks + BlockChunks - 1) / BlockChunks);
}

/// <summary>
/// A block NAK: the block index (int32 big-endian), then one bit per chunk slot of the block,
/// set where the slot was received (slot i is bit i % 8 of byte i / 8). Always 4 + 256 bytes.
/// </summary>
public static class BlockBitmap
{
    private const int BitmapBytes = UdpProtocol.BlockChunks / 8;

    public static byte[] Encode(int block, ReadOnlySpan<bool> received)
    {
        var packet = new byte[4 + BitmapBytes];
        BinaryPrimitives.WriteInt32BigEndian(packet, block);
        for (var i = 0; i < received.Length && i < UdpProtocol.BlockChunks; i++)
        {
            if (received[i])
                packet[4 + i / 8] |= (byte)(1 << (i % 8));
        }
        return packet;
    }

    /// <returns>False when the payload is too short for <paramref name="blockChunks"/> slots.</returns>
    public static bool TryDecode(ReadOnlySpan<byte> payload, int blockChunks, out int block, out List<int>? missing)
    {
        block = 0;
        missing = null;
        if (blockChunks < 0 || blockChunks > UdpProtocol.BlockChunks || payload.Length < 4 + (blockChunks + 7) / 8)
            return false;
        block = BinaryPrimitives.ReadInt32BigEndian(payload);
        missing = new List<int>();
        for (var i = 0; i < blockChunks; i++)
        {
            if ((payload[4 + i / 8] & (1 << (i % 8))) == 0)
                missing.Add(i);
        }
        return true;
    }
}
