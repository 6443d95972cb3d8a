/*
 * Tests the UDP block layer in isolation: encoding and decoding the bitmap of missing slots,
 * rounding chunk counts up to blocks, writing chunks in place one block at a time, and deciding
 * whether a part file may resume.
 */
using FileSync.Sync.Services;

namespace FileSync.Tests;

public class BlockTransferTests
{
    [Fact]
    public void A_bitmap_nak_names_exactly_the_missing_slots_of_a_short_last_block()
    {
        var received = new bool[904];
        Array.Fill(received, true);
        // Gaps at the first, a middle and the last slot of a 904-slot block, which is shorter than
        // a full block of 2048 slots.
        received[0] = received[513] = received[903] = false;

        var nak = BlockBitmap.Encode(2, received);

        // The bitmap keeps a full block's size, 256 bytes of 8 bits for 2048 slots, whatever the
        // real slot count, with 4 more bytes ahead of it.
        Assert.Equal(4 + 256, nak.Length);
        Assert.True(BlockBitmap.TryDecode(nak, 904, out var block, out var missing));
        Assert.Equal(2, block);
        Assert.Equal([0, 513, 903], missing);
        // A message cut to 100 bytes is refused rather than read as a shorter bitmap.
        Assert.False(BlockBitmap.TryDecode(nak.AsSpan(0, 100), 904, out _, out _));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 1)]
    [InlineData(2048, 1)]
    [InlineData(2049, 2)]
    public void Block_count_rounds_up(int chunks, int blocks) => Assert.Equal(blocks, UdpProtocol.BlockCount(chunks));

    [Fact]
    public void The_assembler_writes_chunks_in_place_accepts_only_the_current_block_and_advances_when_it_is_full()
    {
        using var dir = new TempDir();
        var path = dir.File("x.part");
        // 2051 chunks make one full block of 2048 and a second block of 3.
        const int chunks = 2048 + 3;
        using (var handle = File.OpenHandle(path, FileMode.Create, FileAccess.ReadWrite))
        {
            var assembler = new BlockAssembler(handle, chunks, startBlock: 0);
            Assert.Equal(2, assembler.TotalBlocks);

            Assert.False(assembler.OnData(2048, [9]));           // next block: not yet
            for (var i = 0; i < 2048; i++)
                Assert.True(assembler.OnData(i, [(byte)i]));
            Assert.False(assembler.OnData(5, [0]));              // duplicate
            Assert.True(assembler.IsCurrentBlockComplete);
            Assert.Equal(0, assembler.Advance());

            Assert.True(assembler.OnData(2049, [7]));
            Assert.False(assembler.IsCurrentBlockComplete);
            // Block 1 still lacks chunks 2048 and 2050, so Advance returns -1 and the bitmap names
            // local slots 0 and 2.
            Assert.Equal(-1, assembler.Advance());
            Assert.True(BlockBitmap.TryDecode(assembler.MissingBitmap(), 3, out var block, out var missing));
            Assert.Equal(1, block);
            Assert.Equal([0, 2], missing);
        }
        var bytes = File.ReadAllBytes(path);
        // Chunk i sits at offset i × 1200; chunk 5 keeps its first byte because the later
        // duplicate was refused.
        Assert.Equal(5, bytes[5 * 1200]);
        Assert.Equal(7, bytes[2049 * 1200]);
    }

    [Fact]
    public void A_part_file_resumes_only_for_the_same_hash_and_length()
    {
        using var dir = new TempDir();
        var part = PartFile.PathFor(dir.Path, "abc");
        File.WriteAllBytes(part, new byte[5000]);
        PartFile.SaveProgress(part, "abc", 2);

        // Hashes match without regard to case, while a different hash or a changed length restarts
        // at block 0.
        Assert.Equal(2, PartFile.ResumeBlock(part, "ABC"));
        Assert.Equal(0, PartFile.ResumeBlock(part, "abd"));
        File.AppendAllText(part, "grown since");
        Assert.Equal(0, PartFile.ResumeBlock(part, "abc"));
    }
}
