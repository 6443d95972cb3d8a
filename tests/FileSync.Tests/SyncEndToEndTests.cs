/*
 * Runs whole sync engines against StubHost on loopback and waits for their effects with
 * Engine.Until polling. Each test starts a new host and one or more engines, writes files with
 * fixed UTC times and starts the engines. It then checks another engine's folder, the index
 * database or the log. The last test calls SyncService.FirstReachableAsync directly, with attempts
 * that answer on cue, to pin the order in which servers are tried.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using FileSync.Dto;
using FileSync.Sync.Services;
using FileSync.Sync.Services.Storage;
using Microsoft.Extensions.Logging.Abstractions;

namespace FileSync.Tests;

/// <summary>Two or more engines syncing through the replacement server on loopback.</summary>
public class SyncEndToEndTests
{
    /// <summary>
    /// A fixed UTC time lets SameFile compare last-write times exactly.
    /// </summary>
    private static readonly DateTime Monday = new(2024, 5, 6, 9, 30, 0, DateTimeKind.Utc);

    /// <summary>Just over one block (2,457,600 bytes), so the transfer takes two block rounds.</summary>
    private static byte[] TwoBlocks(int seed)
    {
        // 3,000,000 bytes exceed one 2,457,600-byte block by 542,400. The seed makes the content
        // repeatable.
        var bytes = new byte[3_000_000];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// A match needs the file to exist, its exact last-write time and every byte.
    /// </summary>
    private static bool SameFile(string path, byte[] content, DateTime modifiedUtc)
        => File.Exists(path) && File.GetLastWriteTimeUtc(path) == modifiedUtc && File.ReadAllBytes(path).SequenceEqual(content);

    [Fact]
    public async Task A_file_created_on_one_engine_appears_on_the_other_with_its_content_and_time()
    {
        await using var stub = await StubHost.StartAsync();
        await using var a = new Engine("alpha", [stub.Url]);
        await using var b = new Engine("beta", [stub.Url]);
        var note = "hello from alpha"u8.ToArray();
        var big = TwoBlocks(1);
        a.Write("notes/hello.txt", note, Monday);
        a.Write("big.bin", big, Monday.AddHours(1));

        a.Start();
        b.Start();

        // Both files were written before either engine started, so the first cycles carry them,
        // and big.bin crosses a block boundary.
        await Engine.Until(() => SameFile(b.PathOf("notes/hello.txt"), note, Monday), "the note on beta");
        await Engine.Until(() => SameFile(b.PathOf("big.bin"), big, Monday.AddHours(1)), "the two-block file on beta");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_file_deleted_on_one_engine_is_deleted_or_kept_aside_on_the_other(bool keepDeleted)
    {
        await using var stub = await StubHost.StartAsync();
        await using var a = new Engine("alpha", [stub.Url]);
        await using var b = new Engine("beta", [stub.Url], s => s.KeepDeletedFiles = keepDeleted);
        var content = "to be removed"u8.ToArray();
        var onA = a.Write("doc.txt", content, Monday);
        a.Start();
        b.Start();
        await Engine.Until(() => SameFile(b.PathOf("doc.txt"), content, Monday), "the file on beta");

        File.Delete(onA);

        await Engine.Until(() => !File.Exists(b.PathOf("doc.txt")), "the deletion on beta");
        // With KeepDeletedFiles, the removed file moves into .filesync.deleted under the same
        // relative path; without it, no copy remains.
        var kept = b.PathOf(Path.Combine(".filesync.deleted", "doc.txt"));
        Assert.Equal(keepDeleted, File.Exists(kept));
        if (keepDeleted)
            Assert.Equal(content, File.ReadAllBytes(kept));
    }

    [Fact]
    public async Task The_newest_version_of_a_path_wins_on_both_engines()
    {
        await using var stub = await StubHost.StartAsync();
        await using var a = new Engine("alpha", [stub.Url]);
        await using var b = new Engine("beta", [stub.Url]);
        var newer = "second draft"u8.ToArray();
        a.Write("plan.txt", "first draft"u8.ToArray(), Monday);
        b.Write("plan.txt", newer, Monday.AddDays(1));
        // Alpha's older draft is at the server, and alpha reachable, before beta asks what to change.
        a.Start();
        await Engine.Until(() => a.Acknowledged("plan.txt") && a.Udp.PublicEndpoint is not null, "alpha's report and bind");
        b.Start();

        await Engine.Until(() => SameFile(a.PathOf("plan.txt"), newer, Monday.AddDays(1)), "the newer draft on alpha");
        // A few more cycles: the older draft never travelled the other way.
        await Task.Delay(3000);
        // Beta never logs wanting plan.txt, so the older draft was not downloaded over the newer
        // one.
        Assert.DoesNotContain(b.Log.Lines, l => l.Contains("want 'plan.txt'"));
        Assert.True(SameFile(b.PathOf("plan.txt"), newer, Monday.AddDays(1)));
        Assert.True(SameFile(a.PathOf("plan.txt"), newer, Monday.AddDays(1)));
    }

    [Fact]
    public async Task A_download_resumes_from_its_part_file_at_the_recorded_block()
    {
        await using var stub = await StubHost.StartAsync();
        await using var a = new Engine("alpha", [stub.Url]);
        await using var b = new Engine("beta", [stub.Url]);
        var original = TwoBlocks(2);
        var onA = a.Write("movie.bin", original, Monday);
        a.Start();
        await Engine.Until(() => a.Acknowledged("movie.bin"), "alpha's report");

        // Beta already holds the first block in its part file. Alpha's first block now differs
        // from what it indexed (same time, so no rescan): only a resumed transfer ends with the
        // indexed content.
        var hash = ContentHash.OfFile(onA);
        // The part file is named from the content hash. Progress recorded as 1 makes beta resume
        // there instead of starting over.
        var part = PartFile.PathFor(Directory.CreateDirectory(b.PathOf(".filesync.tmp")).FullName, hash);
        var partBytes = new byte[original.Length];
        // BlockChunks chunks of 1,200 bytes make one block of 2,457,600 bytes.
        Array.Copy(original, partBytes, UdpProtocol.BlockChunks * 1200);
        File.WriteAllBytes(part, partBytes);
        PartFile.SaveProgress(part, hash, 1);
        using (var file = new FileStream(onA, FileMode.Open, FileAccess.Write))
            file.Write(new byte[1200]);
        // The write changed the modification time, so it is set back to the indexed one.
        File.SetLastWriteTimeUtc(onA, Monday);

        b.Start();

        await Engine.Until(() => SameFile(b.PathOf("movie.bin"), original, Monday), "the resumed file on beta");
        // A completed transfer leaves no part file behind.
        Assert.False(File.Exists(part));
    }

    [Fact]
    public async Task Deleted_rows_are_purged_only_once_every_configured_server_acknowledged_them()
    {
        await using var stub = await StubHost.StartAsync();
        // Binding port 0 picks a free port. Stopping the listener leaves nothing there, so that
        // server URL is unreachable.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var down = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        await using var a = new Engine("alpha", [stub.Url, down]);
        var stubId = a.Settings.LoadServers().Single(s => s.ApiUrl == stub.Url).Id;
        var path = a.Write("gone.txt", "short-lived"u8.ToArray(), Monday);
        a.Start();
        // The row must exist, not deleted, before the file is removed.
        await Engine.Until(() => Row() is { Deleted: false }, "the indexed row");

        File.Delete(path);

        // Acknowledged by the reachable server, never by the one that is down: the row stays.
        await Engine.Until(() => { using var db = a.Db.Files.CreateDbContext(); return Row() is { Deleted: true } row
            && db.FileAcks.Any(k => k.ServerId == stubId && k.RelativePath == "gone.txt" && k.CapturedOnServerUtc >= row.CapturedOnClientUtc); }, "the acknowledged deletion");
        // The wait gives further cycles a chance to purge, yet the row must still be there.
        await Task.Delay(2500);
        Assert.NotNull(Row());

        // Once the server that is down leaves the list, every configured server has acknowledged it.
        a.Settings.SaveServers([stub.Url]);
        await Engine.Until(() => Row() is null, "the purge");
        using (var db = a.Db.Files.CreateDbContext())
            Assert.DoesNotContain(db.FileAcks, k => k.RelativePath == "gone.txt");

        FileSync.Sync.Data.FileEntry? Row()
        {
            using var db = a.Db.Files.CreateDbContext();
            return db.Files.SingleOrDefault(f => f.RelativePath == "gone.txt");
        }
    }

    [Fact]
    public async Task A_push_from_the_server_lands_in_the_share_folder_with_its_times_and_is_indexed()
    {
        await using var stub = await StubHost.StartAsync();
        // One scan an hour: once the first scan is done, only the push writes the index.
        await using var a = new Engine("alpha", [stub.Url], s => s.ScanInterval = TimeSpan.FromHours(1));
        a.Write("seed.txt", "first cycle"u8.ToArray(), Monday);
        // The hub service shares alpha's settings and file index, which is where the pushed file
        // and row are checked below.
        var hub = new HubConnectionService(a.Settings, a.Db.Files, NullLogger<HubConnectionService>.Instance);
        var connected = new TaskCompletionSource();
        hub.HubConnectionChanged += up => { if (up) connected.TrySetResult(); };
        a.Start();
        hub.Start();
        try
        {
            // The push waits for the hub connection and for the first scan's completion line in
            // the log.
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await Engine.Until(() => a.Log.Lines.Any(l => l.StartsWith("scan[Docs]: completed")), "the first scan");
            var body = "pushed by the server"u8.ToArray();
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{stub.Url}/api/push?clientName=alpha&relativePath=inbox/note.txt") { Content = new ByteArrayContent(body) };
            request.Headers.Add("X-Api-Key", StubHost.Key);
            // The row's ModifiedUtc must fall between this time and the check.
            var before = DateTime.UtcNow;
            using var response = await http.SendAsync(request);

            Assert.Equal(new FilePushResult(true, null), await response.Content.ReadFromJsonAsync<FilePushResult>());
            var path = a.PathOf("inbox/note.txt");
            Assert.Equal(body, File.ReadAllBytes(path));
            using var db = a.Db.Files.CreateDbContext();
            var row = db.Files.Single(f => f.RelativePath == "inbox/note.txt");
            // The index holds the announced times; the file carries them.
            Assert.InRange(row.ModifiedUtc, before, DateTime.UtcNow);
            Assert.Equal((ContentHash.OfFile(path), body.Length, false, row.ModifiedUtc), (row.Hash, row.SizeBytes, row.Deleted, File.GetLastWriteTimeUtc(path)));
        }
        finally
        {
            // Stopping the hub in finally keeps a failed assertion from leaving its connection
            // running.
            await hub.StopAsync(TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public async Task An_update_whose_sha256_does_not_match_the_manifest_is_refused()
    {
        using var dir = new TempDir();
        var package = Path.Combine(dir.Path, "update.zip");
        // The process id makes the version unique, so the temporary update folder checked at the
        // end belongs to this run.
        var version = $"99.0.{Environment.ProcessId}";
        ZipFile.CreateFromDirectory(Directory.CreateDirectory(Path.Combine(dir.Path, "v1")).FullName, package);
        await using var stub = await StubHost.StartAsync(o => (o.UpdateVersion, o.UpdatePackage) = (version, package));
        // The server took the package's SHA-256 when it started; the package it now serves differs.
        File.WriteAllText(dir.File("v2/FileSync.Client"), "not the advertised build");
        File.Delete(package);
        ZipFile.CreateFromDirectory(Path.Combine(dir.Path, "v2"), package);
        await using var a = new Engine("alpha", [stub.Url], s => s.AutoUpdate = true);
        var restarted = false;
        // RestartRequested must not fire, because the package is refused.
        a.Sync.RestartRequested += () => restarted = true;

        a.Start();

        await Engine.Until(() => a.Log.Lines.Any(l => l.Contains("sha256 mismatch")), "the refusal");
        Assert.False(restarted);
        // Nothing was extracted for this version into the temporary update folder.
        Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "filesync-update", version)));
    }

    [Fact]
    public async Task FirstReachable_asks_the_sticky_server_first_then_by_sort_order_and_stops_at_the_first_answer()
    {
        // Contexts are tried by their third value, with ties kept in array order: 2 and 4 (0),
        // then 3 (1), then 1 (2).
        SyncService.ServerContext[] servers = [new(1, "http://a", 2), new(2, "http://b", 0), new(3, "http://c", 1), new(4, "http://d", 0)];
        var asked = new List<int>();
        Task<(SyncService.AttemptResult, string?)> Attempt(SyncService.ServerContext s, int answering)
        {
            asked.Add(s.ServerId);
            // The cast gives both branches the same tuple type.
            return Task.FromResult(s.ServerId == answering ? (SyncService.AttemptResult.Ok, "answer") : (SyncService.AttemptResult.Unreachable, (string?)null));
        }

        // Sticky server 1 is asked first, then 2, 4 and 3, and the search stops at 3, the first to
        // answer.
        var (result, server) = await SyncService.FirstReachableAsync(servers, (s, _) => Attempt(s, 3), CancellationToken.None, sticky: 1);
        Assert.Equal([1, 2, 4, 3], asked);
        Assert.Equal(("answer", 3), (result, server?.ServerId));

        // In the second round there is no sticky server and no one answers, so all four are asked
        // in sort order and no server comes back.
        asked.Clear();
        (result, server) = await SyncService.FirstReachableAsync(servers, (s, _) => Attempt(s, 0), CancellationToken.None);
        Assert.Equal([2, 4, 3, 1], asked);
        Assert.Null(server);
    }
}
