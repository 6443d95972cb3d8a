/*
 * Tests the SQLite-backed stores that Databases opens from one directory: SettingsStore
 * persistence and its Changed event, SchemaMigration upgrades of legacy tables,
 * ShareFolderIndexPurge and PeerStore. Legacy layouts are written first with raw SQL through Exec,
 * under the names settings.db, files.db and peers.db. Databases and the stores then meet the old
 * schema when they open.
 */
using FileSync.Sync.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace FileSync.Tests;

public class SettingsAndIndexTests
{
    [Fact]
    public void Settings_shares_and_servers_persist_and_each_write_raises_Changed()
    {
        using var dir = new TempDir();
        var db = new Databases(dir.Path);
        var store = new SettingsStore(db.Settings);
        var changes = 0;
        store.Changed += () => changes++;

        var settings = store.Load();
        settings.ClientName = "laptop";
        settings.AnalyzePhotos = true;
        settings.ScanInterval = TimeSpan.FromSeconds(90);
        store.Save(settings);
        var shareId = store.SaveShare(new ShareConfig { FileShareName = "Docs", SyncFolder = "/data/docs", ApiKey = "key" });
        store.SaveServers(["http://a", "http://b"]);
        var ids = store.LoadServers().ToDictionary(s => s.ApiUrl, s => s.Id);
        // Replacing a and b with b and c drops a, keeps b's id (checked below) and adds c in list
        // order.
        store.SaveServers(["http://b", "http://c"]);

        // A second store over the same databases shows the values were persisted, not only held in
        // memory.
        var again = new SettingsStore(db.Settings);
        var loaded = again.Load();
        Assert.Equal(("laptop", true, TimeSpan.FromSeconds(90)), (loaded.ClientName, loaded.AnalyzePhotos, loaded.ScanInterval));
        Assert.Equal("Docs", Assert.Single(again.LoadShares()).FileShareName);
        Assert.Equal(["http://b", "http://c"], again.LoadServers().Select(s => s.ApiUrl));
        Assert.Equal(ids["http://b"], again.LoadServers()[0].Id);
        Assert.Equal(store.GetOrCreateClientId(), again.GetOrCreateClientId());
        // Only the four writes count: Save, SaveShare and two SaveServers calls. The loads and the
        // client-id calls raise nothing.
        Assert.Equal(4, changes);

        // The share is linked to server a, which is no longer configured, so pruning leaves
        // ServerShares empty.
        store.RecordServerShareId(shareId, ids["http://a"], 40);
        store.PruneShareServers();
        using var context = db.Settings.CreateDbContext();
        Assert.Empty(context.ServerShares);
    }

    [Fact]
    public void The_single_share_single_server_era_is_upgraded_and_its_acknowledgements_become_FileAcks()
    {
        using var dir = new TempDir();
        // The old layout keeps one ApiUrl in a key/value Configuration table and has a Shares
        // table without ids. Opening the store turns that URL into the only server and reports its
        // id as LegacyAckServerId.
        Exec(Path.Combine(dir.Path, "settings.db"),
            "CREATE TABLE Configuration (Key TEXT NOT NULL PRIMARY KEY, Value TEXT NOT NULL)",
            "INSERT INTO Configuration VALUES ('ApiUrl', 'http://old-server'), ('ClientName', 'pc')",
            "CREATE TABLE Shares (FileShareName TEXT NOT NULL, SyncFolder TEXT NOT NULL DEFAULT '', ApiKey TEXT NOT NULL DEFAULT '')",
            "INSERT INTO Shares VALUES ('Docs', '/data/docs', 'secret')");
        Exec(Path.Combine(dir.Path, "files.db"),
            "CREATE TABLE Files (ShareId INTEGER NOT NULL, RelativePath TEXT NOT NULL, Hash TEXT NOT NULL, CreatedUtc TEXT NOT NULL, ModifiedUtc TEXT NOT NULL, CapturedOnClientUtc TEXT NOT NULL, CapturedOnServerUtc TEXT NULL, Deleted INTEGER NOT NULL, PRIMARY KEY (ShareId, RelativePath))",
            "INSERT INTO Files VALUES (1, 'acked.txt', 'h', '2024-01-01', '2024-01-01', '2024-01-01 00:00:00', '2024-01-01 00:00:00', 0)",
            "INSERT INTO Files VALUES (1, 'new.txt', 'h', '2024-01-01', '2024-01-01', '2024-01-01 00:00:00', NULL, 0)");
        var db = new Databases(dir.Path);

        var store = new SettingsStore(db.Settings);
        var server = Assert.Single(store.LoadServers());
        Assert.Equal(("http://old-server", server.Id), (server.ApiUrl, store.LegacyAckServerId));
        Assert.Equal(("Docs", "secret", "pc"), (store.LoadShares()[0].FileShareName, store.LoadShares()[0].ApiKey, store.Load().ClientName));

        // Running the upgrade twice checks that it can be repeated: the second pass must not add a
        // second acknowledgement.
        for (var run = 0; run < 2; run++)
        {
            using var files = db.Files.CreateDbContext();
            SchemaMigration.UpgradeFileIndex(files, store.LegacyAckServerId);
        }
        using var index = db.Files.CreateDbContext();
        var ack = Assert.Single(index.FileAcks);
        Assert.Equal((1, server.Id, "acked.txt"), (ack.ShareId, ack.ServerId, ack.RelativePath));
        // Only acked.txt had CapturedOnServerUtc, so it alone becomes a FileAck for the legacy
        // server. Afterwards both Files rows have that column and SizeBytes null.
        Assert.Equal(2, index.Files.Count(f => f.SizeBytes == null && f.CapturedOnServerUtc == null));
    }

    [Fact]
    public void A_pre_share_Files_table_is_rebuilt_beside_an_existing_FileAcks_table_and_its_rows()
    {
        using var dir = new TempDir();
        Exec(Path.Combine(dir.Path, "files.db"),
            "CREATE TABLE Files (RelativePath TEXT NOT NULL PRIMARY KEY, Hash TEXT NOT NULL)",
            "CREATE TABLE FileAcks (ShareId INTEGER NOT NULL, ServerId INTEGER NOT NULL, RelativePath TEXT NOT NULL, CapturedOnServerUtc TEXT NOT NULL, PRIMARY KEY (ShareId, ServerId, RelativePath))",
            "INSERT INTO FileAcks VALUES (1, 1, 'a.txt', '2024-01-01 00:00:00')");

        using var files = new Databases(dir.Path).Files.CreateDbContext();
        // No legacy server id is given, so nothing is converted. Files is rebuilt, while FileAcks
        // and its row stay.
        SchemaMigration.UpgradeFileIndex(files, null);

        // Adding a row with a ShareId succeeds only because Files now has the new columns.
        files.Files.Add(Row("a.txt", deleted: false));
        files.SaveChanges();
        Assert.Single(files.FileAcks);
    }

    [Fact]
    public async Task A_folder_change_drops_live_rows_of_removed_folders_and_restores_deleted_rows_of_added_ones()
    {
        using var dir = new TempDir();
        var db = new Databases(dir.Path);
        using (var files = db.Files.CreateDbContext())
        {
            SchemaMigration.UpgradeFileIndex(files, null);
            files.Files.AddRange(
                Row("docs/a.txt", deleted: false), Row("docs2/b.txt", deleted: false),
                Row("photos/c.jpg", deleted: true), Row("other/d.txt", deleted: true));
            files.SaveChanges();
        }

        // The folders change from docs and docs2 to docs2 and photos. The live docs/a.txt is
        // dropped and the deleted photos/c.jpg is restored, giving (1, 1). docs2/b.txt survives,
        // so names match whole path segments, and other/d.txt, which lies under neither folder, is
        // untouched.
        var result = await ShareFolderIndexPurge.PurgeRemovedAsync(db.Files, 1,
            "docs=/x/docs\ndocs2=/x/docs2", "docs2=/x/docs2\nphotos=/x/photos");

        Assert.Equal(new ShareFolderPurgeResult(1, 1), result);
        using var index = db.Files.CreateDbContext();
        Assert.Equal(["docs2/b.txt:False", "other/d.txt:True", "photos/c.jpg:False"],
            index.Files.OrderBy(f => f.RelativePath).AsEnumerable().Select(f => $"{f.RelativePath}:{f.Deleted}"));
    }

    [Fact]
    public async Task Peers_are_mirrored_per_server_and_pruned_with_their_server()
    {
        using var dir = new TempDir();
        // The legacy Peers table has no ServerId; opening Databases brings it to the per-server
        // layout.
        Exec(Path.Combine(dir.Path, "peers.db"),
            "CREATE TABLE Peers (ShareId INTEGER NOT NULL, Name TEXT NOT NULL, IpAddress TEXT NOT NULL, Port INTEGER NOT NULL, CreatedUtc TEXT NOT NULL, ModifiedUtc TEXT NOT NULL, PRIMARY KEY (ShareId, Name))");
        var db = new Databases(dir.Path);
        var peers = new PeerStore(db.Peers);
        FileSync.Dto.ClientInfo Client(string name) => new(name, "10.0.0.1", 5000, DateTime.UtcNow, DateTime.UtcNow);

        await peers.SaveAsync(1, 1, [Client("a"), Client("b")]);
        await peers.SaveAsync(1, 2, [Client("a")]);
        // Saving server 1's list again replaces it, so a and b go while server 2's a stays.
        await peers.SaveAsync(1, 1, [Client("c")]);
        string[] Rows() { using var c = db.Peers.CreateDbContext(); return c.Peers.OrderBy(p => p.ServerId).ThenBy(p => p.Name).AsEnumerable().Select(p => $"{p.ServerId}:{p.Name}").ToArray(); }
        Assert.Equal(["1:c", "2:a"], Rows());

        // The argument lists the servers to keep, and server 1 is absent, so its peers are
        // removed.
        await peers.PruneServersAsync([2]);
        Assert.Equal(["2:a"], Rows());
    }

    private static FileEntry Row(string path, bool deleted)
        => new() { ShareId = 1, RelativePath = path, Hash = "h", Deleted = deleted };

    /// <summary>
    /// Runs raw statements on a SQLite file. Microsoft.Data.Sqlite creates the file when it is
    /// missing, so tests can build legacy databases from nothing.
    /// </summary>
    private static void Exec(string dbPath, params string[] statements)
    {
        using var connection = new SqliteConnection($"Data Source={dbPath}");
        connection.Open();
        foreach (var sql in statements)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }
}
