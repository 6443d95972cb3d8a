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

        var set = ShareFolderSet.Parse("/data/a=b\nphotos=/home/me/Pictures\n\n docs/work = /srv/docs ");
        Assert.Equal([new ShareFolder("", "/data/a=b"), new ShareFolder("photos", "/home/me/Pictures"), new ShareFolder("docs/work", "/srv/docs")], set);
        Assert.Equal(set, ShareFolderSet.Parse(ShareFolderSet.Format(set)));
    }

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

        Assert.Equal(new ShareFolderMatch(set[2], "a.cr2"), ShareFolderSet.Resolve(set, "Photos/RAW/a.cr2"));
        Assert.Equal(new ShareFolderMatch(set[1], "rawfile.jpg"), ShareFolderSet.Resolve(set, "photos/rawfile.jpg"));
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

        Assert.Equal(["a.txt", "photos/b.jpg"], store.Enumerate().Select(f => f.RelativePath).Order());

        var tmp = dir.File("incoming.part", "new");
        var when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        Assert.True(store.Promote(tmp, "photos/sub/c.jpg", "", when, when, NullLogger.Instance));
        Assert.Equal("new", File.ReadAllText($"{dir.Path}/pics/sub/c.jpg"));
        Assert.Equal(when, store.Stat("photos/sub/c.jpg")!.ModifiedUtc);
        Assert.False(store.Promote(tmp, "photos/.filesync.tmp/d", "", when, when, NullLogger.Instance));
    }

    [Fact]
    public void The_disk_guard_counts_downloads_in_flight_against_the_free_space_floor()
    {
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
