/*
 * Tests how a share maps onto local folders. A descriptor is a text of lines, each a bare path for
 * the unnamed root or name=path for a named folder. Parse and Format convert it, Validate returns
 * an error message or null, and Resolve splits a share path into its folder and the rest of the
 * path. Further tests cover reserved sync folders, a two-folder LocalFileStore,
 * BufferedRangeReader's per-window fetching and DiskSpaceGuard's reservations.
 */
using FileSync.Sync.Services.Storage;
using Microsoft.Extensions.Logging.Abstractions;

namespace FileSync.Tests;

public class ShareFolderSetTests
{
    [Fact]
    public void Parse_reads_a_plain_folder_as_one_unnamed_root_and_prefixed_lines_as_named_roots()
    {
        var old = ShareFolderSet.Parse("/home/me/Sync");
        Assert.Equal([new ShareFolder("", "/home/me/Sync")], old);

        // The first line is read as a path, so its '=' stays inside the path. Blank lines are
        // skipped, and spaces around names and paths are trimmed.
        var set = ShareFolderSet.Parse("/data/a=b\nphotos=/home/me/Pictures\n\n docs/work = /srv/docs ");
        Assert.Equal([new ShareFolder("", "/data/a=b"), new ShareFolder("photos", "/home/me/Pictures"), new ShareFolder("docs/work", "/srv/docs")], set);
        Assert.Equal(set, ShareFolderSet.Parse(ShareFolderSet.Format(set)));
    }

    /// <summary>
    /// The rows are: an empty descriptor, a relative path, names differing only by case, two
    /// unnamed roots, one folder with and without a trailing slash, a reserved name, and a name
    /// with a '..' segment.
    /// </summary>
    [Theory]
    [InlineData("", "at least one")]
    [InlineData("relative/path", "absolute")]
    [InlineData("a=/x\nA=/y", "used twice")]
    [InlineData("/x\n/y", "root")]
    [InlineData("a=/x\nb=/x/", "listed twice")]
    [InlineData(".filesync.tmp=/x", "reserved")]
    [InlineData("a/../b=/x", "not a valid")]
    public void Validate_names_what_is_wrong(string descriptor, string expected)
        => Assert.Contains(expected, ShareFolderSet.Validate(ShareFolderSet.Parse(descriptor)));

    [Fact]
    public void Resolve_takes_the_longest_prefix_and_the_root_takes_the_rest()
    {
        var set = ShareFolderSet.Parse("/r\nphotos=/p\nphotos/raw=/q");
        Assert.Null(ShareFolderSet.Validate(set));

        // Matching ignores case and prefers the longest name, so photos/raw wins over photos and
        // only a.cr2 remains.
        Assert.Equal(new ShareFolderMatch(set[2], "a.cr2"), ShareFolderSet.Resolve(set, "Photos/RAW/a.cr2"));
        Assert.Equal(new ShareFolderMatch(set[1], "rawfile.jpg"), ShareFolderSet.Resolve(set, "photos/rawfile.jpg"));
        // photos2 does not share a whole segment with photos, so the root gets the full path.
        // Without a root, as below, an unmatched path resolves to null.
        Assert.Equal(new ShareFolderMatch(set[0], "photos2/b.jpg"), ShareFolderSet.Resolve(set, "photos2/b.jpg"));
        Assert.Null(ShareFolderSet.Resolve(ShareFolderSet.Parse("photos=/p"), "docs/a.txt"));
    }

    [Theory]
    [InlineData(".filesync.tmp/abc.part", true)]
    [InlineData("sub/.FileSync.Deleted/a.txt", true)]
    [InlineData("sub/.filesync.tmpx/a.txt", false)]
    [InlineData("a.filesync.tmp", false)]
    public void Reserved_paths_are_the_sync_folders_at_any_depth(string path, bool reserved)
        => Assert.Equal(reserved, SyncPaths.IsReserved(path));

    [Fact]
    public void A_two_folder_store_lists_each_file_once_under_its_share_path_and_writes_to_the_owning_folder()
    {
        using var dir = new TempDir();
        dir.File("root/a.txt", "a");
        dir.File("root/photos/shadowed.jpg", "hidden by the photos folder");
        dir.File("root/.filesync.tmp/x.part", "scratch");
        dir.File("pics/b.jpg", "b");
        var store = new LocalFileStoreFactory().Resolve($"{dir.Path}/root\nphotos={dir.Path}/pics")!;

        // shadowed.jpg is hidden because the photos folder takes over that share path, and the
        // .filesync.tmp scratch file is never listed.
        Assert.Equal(["a.txt", "photos/b.jpg"], store.Enumerate().Select(f => f.RelativePath).Order());

        var tmp = dir.File("incoming.part", "new");
        var when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        // The hash given is of other content, so Promote refuses, and neither the temporary file
        // nor a destination remains.
        Assert.False(store.Promote(tmp, "photos/sub/c.jpg", ContentHash.OfFile(dir.File("old", "old")), when, when, NullLogger.Instance));
        Assert.False(File.Exists(tmp) || File.Exists($"{dir.Path}/pics/sub/c.jpg"));
        tmp = dir.File("incoming.part", "new");
        Assert.True(store.Promote(tmp, "photos/sub/c.jpg", ContentHash.OfFile(tmp), when, when, NullLogger.Instance));
        Assert.Equal("new", File.ReadAllText($"{dir.Path}/pics/sub/c.jpg"));
        Assert.Equal(when, store.Stat("photos/sub/c.jpg")!.ModifiedUtc);
        Assert.False(store.Promote(tmp, "photos/.filesync.tmp/d", "", when, when, NullLogger.Instance));
    }

    [Fact]
    public async Task A_buffered_reader_serves_reads_in_flight_at_two_offsets_each_from_its_own_window()
    {
        var reader = new GatedReader();
        var (first, second) = (new byte[1], new byte[1]);
        // Both reads are pending before either gate opens, so each must be served from its own
        // window: 1 from window 0 and 2 from window 1.
        var reads = Task.WhenAll(reader.ReadAsync(first, 0, default).AsTask(), reader.ReadAsync(second, BufferedRangeReader.WindowSize, default).AsTask());
        reader.Gates[0].SetResult();
        reader.Gates[1].SetResult();
        await reads;

        Assert.Equal((1, 2), (first[0], second[0]));
    }

    /// <summary>Two windows; each fetch fills its window with the window's number, then waits for its gate.</summary>
    private sealed class GatedReader() : BufferedRangeReader(2L * WindowSize)
    {
        public TaskCompletionSource[] Gates { get; } = [new(), new()];

        protected override async ValueTask<int> FetchAsync(Memory<byte> destination, long offset, CancellationToken ct)
        {
            var window = (int)(offset / WindowSize);
            destination.Span.Fill((byte)(window + 1));
            await Gates[window].Task;
            return destination.Length;
        }
    }

    [Fact]
    public void The_disk_guard_counts_downloads_in_flight_against_the_free_space_floor()
    {
        // The floor is 100 and FreeBytesOf reports 1,000. Reserving 800 leaves 200, above the
        // floor. A further 150 would leave 50, so it is refused until the first lease is disposed.
        var guard = new DiskSpaceGuard(100) { FreeBytesOf = _ => 1000 };
        var lease = guard.TryReserve("/", 800);

        Assert.NotNull(lease);
        Assert.Null(guard.TryReserve("/", 150));
        Assert.False(guard.Permits("/", 150));
        Assert.False(guard.IsBelowFloor("/"));
        lease!.Dispose();
        Assert.True(guard.Permits("/", 150));
        Assert.True(new DiskSpaceGuard(2000) { FreeBytesOf = _ => 1000 }.IsBelowFloor("/"));
    }
}
