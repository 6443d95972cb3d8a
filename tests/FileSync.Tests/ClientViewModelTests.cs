/*
 * Drives the client's view models against real settings, peer and file-index databases in a
 * temporary folder, with a folder-change coordinator whose stop and start callbacks only count
 * their calls. A helper saves a two-folder, two-server share through the settings page, and
 * another adds rows to the file index. The remaining tests cover rejected saves, reopening a saved
 * share, removing a folder, deleting a share, the autostart entry, the tray state, a late load on
 * the files page, and the main window's pages on Avalonia's headless platform.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FileSync.Client;
using FileSync.Client.Services;
using FileSync.Client.ViewModels;
using FileSync.Client.Views;
using FileSync.Dto;
using FileSync.Sync.Data;
using FileSync.Sync.Services;
using FileSync.Sync.Services.Storage;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: AvaloniaTestApplication(typeof(FileSync.Tests.ClientTestApp))]

namespace FileSync.Tests;

/// <summary>The client's own App (its resources and page templates) on the headless platform.</summary>
public static class ClientTestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class ClientViewModelTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly Databases _db;
    private readonly SettingsStore _settings;
    private readonly PeerStore _peers;
    private readonly FolderChangeCoordinator _coordinator;
    /// <summary>
    /// Both stop callbacks share the _stops counter and both start callbacks share _starts, so
    /// assertions check totals rather than which callback ran.
    /// </summary>
    private int _stops, _starts;

    public ClientViewModelTests()
    {
        _db = new Databases(_dir.Path);
        _settings = new SettingsStore(_db.Settings);
        _peers = new PeerStore(_db.Peers);
        using (var files = _db.Files.CreateDbContext())
            SchemaMigration.UpgradeFileIndex(files, null);
        _coordinator = new FolderChangeCoordinator(
            _ => { Interlocked.Increment(ref _stops); return Task.FromResult(true); },
            _ => { Interlocked.Increment(ref _stops); return Task.FromResult(true); },
            () => Interlocked.Increment(ref _starts), () => Interlocked.Increment(ref _starts), TimeSpan.FromSeconds(5));
    }

    public void Dispose() => _dir.Dispose();

    private SettingsViewModel SettingsPage() => new(_settings, _peers, _db.Files, _coordinator, NullLogger<SettingsViewModel>.Instance);

    /// <summary>Saves a new share of a root folder and a "photos" folder with two servers; returns its id.</summary>
    private async Task<int> SaveFamilyShareAsync()
    {
        var page = SettingsPage();
        page.ShareName = "Family";
        page.AddFolders([_dir.File("docs/"), _dir.File("photos/")]);
        page.ApiKey = "k";
        page.ClientName = "pc";
        // Mixed CRLF and LF line breaks, a trailing slash and a trailing newline test how server
        // lines are split; both URLs are stored exactly as typed.
        page.ServersText = "http://127.0.0.1:5001\r\nhttp://127.0.0.1:5002/\n";
        page.ScanIntervalMinutes = 1;
        // With 1 minute set above, 30 seconds makes a scan interval of 90 seconds.
        page.ScanIntervalSeconds = 30;
        page.KeepDeletedFiles = true;
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Null(page.ErrorMessage);
        // Assumes no share existed before, so Single identifies the one just saved.
        return _settings.LoadShares().Single().Id;
    }

    private async Task IndexAsync(int shareId, params string[] paths)
    {
        await using var db = await _db.Files.CreateDbContextAsync();
        foreach (var path in paths)
            db.Files.Add(new FileEntry { ShareId = shareId, RelativePath = path, Hash = "h", SizeBytes = 1 });
        await db.SaveChangesAsync();
    }

    [Theory]
    [InlineData("", "/data/docs", "http://127.0.0.1:5001", "share name")]
    [InlineData("Family", "data/docs", "http://127.0.0.1:5001", "absolute")]
    [InlineData("Family", "/data/docs", " \n", "server")]
    public async Task Save_shows_the_mistake_and_stores_nothing(string shareName, string folder, string servers, string expected)
    {
        var page = SettingsPage();
        page.ShareName = shareName;
        page.AddFolders([folder]);
        page.ClientName = "pc";
        page.ServersText = servers;

        await page.SaveCommand.ExecuteAsync(null);

        // A folder mistake is reported through FolderError and the others through ErrorMessage, so
        // the check accepts either.
        Assert.Contains(expected, page.ErrorMessage ?? page.FolderError);
        Assert.Empty(_settings.LoadShares());
        Assert.Empty(_settings.LoadServers());
        // An empty client name shows that a failed save wrote none of its fields.
        Assert.Equal("", _settings.Load().ClientName);
    }

    [Fact]
    public async Task A_saved_share_of_two_folders_and_two_servers_reopens_as_saved()
    {
        await SaveFamilyShareAsync();

        var share = _settings.LoadShares().Single();
        // The first folder is stored bare as the root; each later one follows a newline as
        // prefix=path.
        Assert.Equal($"{_dir.File("docs/")}\nphotos={_dir.File("photos/")}", share.SyncFolder);
        Assert.Equal(["http://127.0.0.1:5001", "http://127.0.0.1:5002/"], _settings.LoadServers().Select(s => s.ApiUrl));
        Assert.Equal(TimeSpan.FromSeconds(90), _settings.Load().ScanInterval);
        // The coordinator is only called when an existing share changes, so saving a new share
        // leaves the counters at zero.
        Assert.Equal(0, _stops); // a new share has nothing to drain

        var again = SettingsPage();
        Assert.Equal("Family", again.SelectedShare?.Label);
        Assert.False(again.IsNewShare);
        // The root folder comes back with an empty prefix and the second with its folder name.
        Assert.Equal(["", "photos"], again.Folders.Select(f => f.Prefix));
        Assert.Equal(["http://127.0.0.1:5001", "http://127.0.0.1:5002/"], again.ServersText.Split(Environment.NewLine));
        Assert.True(again.KeepDeletedFiles);
        Assert.Equal(1, again.ScanIntervalMinutes);
        Assert.Equal(30, again.ScanIntervalSeconds);
        // The one-character key "k" set by the helper is reported as weak.
        Assert.True(again.IsApiKeyWeak);
    }

    [Fact]
    public async Task Removing_a_folder_drains_sync_and_hub_and_drops_its_index_rows()
    {
        var id = await SaveFamilyShareAsync();
        await IndexAsync(id, "photos/a.jpg", "notes.txt");
        var page = SettingsPage();
        var photos = page.Folders.Single(f => f.Prefix == "photos");

        // When the confirmation returns false, nothing is drained and both folders remain.
        await page.RemoveFolderAsync(photos, () => Task.FromResult(false));
        Assert.Equal(2, page.Folders.Count);
        await page.RemoveFolderAsync(photos, () => Task.FromResult(true));
        await page.SaveCommand.ExecuteAsync(null);

        Assert.Null(page.ErrorMessage);
        // The confirmed removal stops and restarts work twice, which the name takes to be sync and
        // hub.
        Assert.Equal((2, 2), (_stops, _starts));
        Assert.Equal(_dir.File("docs/"), _settings.LoadShares().Single().SyncFolder);
        await using var db = await _db.Files.CreateDbContextAsync();
        // Only the row under the removed "photos/" prefix is dropped; the root folder's row stays.
        Assert.Equal(["notes.txt"], db.Files.Select(f => f.RelativePath));
    }

    [Fact]
    public async Task Delete_share_removes_the_share_its_index_and_its_peers()
    {
        var id = await SaveFamilyShareAsync();
        await IndexAsync(id, "notes.txt");
        await _peers.SaveAsync(id, _settings.LoadServers()[0].Id, [new ClientInfo("laptop", "127.0.0.1", 5000, DateTime.UtcNow, DateTime.UtcNow)]);
        var page = SettingsPage();

        await page.DeleteShareCommand.ExecuteAsync(null);

        Assert.Null(page.ErrorMessage);
        Assert.Empty(_settings.LoadShares());
        Assert.True(page.IsNewShare);
        // With the share gone, the page returns to a new-share form, so delete is disabled.
        Assert.False(page.DeleteShareCommand.CanExecute(null));
        await using (var db = await _db.Files.CreateDbContextAsync())
            Assert.Empty(db.Files);
        await using (var peers = await _db.Peers.CreateDbContextAsync())
            Assert.Empty(peers.Peers);
    }

    [Fact]
    public async Task Run_at_startup_writes_the_autostart_entry_and_removes_it_when_turned_off()
    {
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var config = Directory.CreateDirectory(_dir.File("config")).FullName;
        // Autostart resolves its folder from XDG_CONFIG_HOME, so the entry is written under the
        // temporary folder; the finally block restores the value because environment variables are
        // process-wide.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            await SaveFamilyShareAsync();
            var entry = Path.Combine(config, "autostart", "filesync.desktop");
            var page = SettingsPage();

            page.RunAtStartup = true;
            await page.SaveCommand.ExecuteAsync(null);
            // The entry launches the executable in the test's base folder, quoted.
            Assert.Contains($"Exec=\"{Path.Combine(AppContext.BaseDirectory, "FileSync.Client")}\"", File.ReadAllText(entry));
            Assert.True(AutostartService.IsEnabled(NullLogger.Instance));

            page.RunAtStartup = false;
            await page.SaveCommand.ExecuteAsync(null);
            Assert.Null(page.ErrorMessage);
            Assert.False(File.Exists(entry));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }

    [Theory]
    [InlineData(false, true, true, AppState.Disconnected)]
    [InlineData(true, false, false, AppState.Disconnected)]
    [InlineData(true, true, true, AppState.Transferring)]
    [InlineData(true, true, false, AppState.Idle)]
    public void Tray_state_is_disconnected_unless_registration_and_hub_are_both_up(bool registered, bool hubUp, bool transferring, AppState expected)
        => Assert.Equal(expected, AppStateService.Resolve(registered, hubUp, transferring));

    [AvaloniaFact]
    public async Task The_files_page_keeps_the_share_picked_last_when_an_earlier_share_loads_late()
    {
        var first = await SaveFamilyShareAsync();
        var second = _settings.SaveShare(new ShareConfig { FileShareName = "Work", SyncFolder = _dir.File("work/"), ApiKey = "w" });
        await IndexAsync(first, "family.txt");
        await IndexAsync(second, "work.txt");
        // Stays open until after the second share has loaded, so the first share's query finishes
        // last.
        var gate = new TaskCompletionSource();
        var files = new FilesViewModel(new FirstLoadWaits(_db.Files, gate.Task), _settings);

        files.SelectedShare = new ShareChoice(first, "Family");
        files.SelectedShare = new ShareChoice(second, "Work");
        // Work's rows load first, since only the first context handed out waits on the gate.
        await Engine.Until(() => files.Files.Count == 1, "the second share's files", 5);
        gate.SetResult();
        // Runs UI jobs for about 200 ms so a late result from Family would have time to overwrite
        // the list, if that could happen.
        for (var i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }

        Assert.Equal("work.txt", files.Files.Single().RelativePath);
    }

    /// <summary>Holds back the first context it hands out until the gate opens.</summary>
    private sealed class FirstLoadWaits(Microsoft.EntityFrameworkCore.IDbContextFactory<FileIndexContext> inner, Task gate)
        : Microsoft.EntityFrameworkCore.IDbContextFactory<FileIndexContext>
    {
        private int _calls;
        public FileIndexContext CreateDbContext() => inner.CreateDbContext();

        public async Task<FileIndexContext> CreateDbContextAsync(CancellationToken ct = default)
        {
            // Interlocked keeps the count exact if two loads ask for a context at once; only the
            // first waits, and the synchronous CreateDbContext never does.
            if (Interlocked.Increment(ref _calls) == 1) await gate;
            return inner.CreateDbContext();
        }
    }

    [AvaloniaFact]
    public async Task Main_window_shows_each_page_with_its_data()
    {
        var id = await SaveFamilyShareAsync();
        await IndexAsync(id, "notes.txt", "reports/q1.txt", "reports/q2.txt");
        await _peers.SaveAsync(id, _settings.LoadServers()[0].Id, [new ClientInfo("laptop", "127.0.0.1", 5000, DateTime.UtcNow, DateTime.UtcNow)]);
        // Log files are read from logs under the base folder, so these files are created there and
        // deleted in the finally block.
        var logs = Path.Combine(AppContext.BaseDirectory, "logs");
        Directory.CreateDirectory(logs);
        File.WriteAllText(Path.Combine(logs, "filesync-client-19990101.log"), "old\n");
        File.WriteAllText(Path.Combine(logs, "filesync-client-19990102.log"), "first\nlast\n");

        var stores = new SyncFileStores(new LocalFileStoreFactory());
        var udp = new UdpPeerService(_settings, NullLogger<UdpPeerService>.Instance, stores);
        var files = new FilesViewModel(_db.Files, _settings);
        var peers = new PeersViewModel(_db.Peers, _settings);
        var log = new LogViewModel();
        var vm = new MainWindowViewModel(SettingsPage(), files, peers, log,
            new SyncService(_db.Files, _settings, _peers, udp, stores, NullLogger<SyncService>.Instance),
            new HubConnectionService(_settings, _db.Files, NullLogger<HubConnectionService>.Instance));
        var window = new MainWindow(vm);
        window.Show();
        // Pending UI jobs run before the visual tree is searched, so the page swap has been
        // applied.
        bool Shows<T>() { Dispatcher.UIThread.RunJobs(); return window.GetVisualDescendants().OfType<T>().Any(); }
        try
        {
            Assert.True(Shows<SettingsView>());

            await vm.ShowFilesCommand.ExecuteAsync(null);
            Assert.True(Shows<FilesView>());
            Assert.Equal(3, files.Files.Count);
            files.SearchText = "REP";
            // The search applies after a debounce, and "REP" matches "reports/" regardless of
            // case.
            await Engine.Until(() => files.Files.Count == 2, "the search after its debounce", 5);
            Assert.Equal(["reports/q1.txt", "reports/q2.txt"], files.Files.Select(f => f.RelativePath));

            await vm.ShowPeersCommand.ExecuteAsync(null);
            Assert.True(Shows<PeersView>());
            Assert.Equal(("laptop", "Family"), (peers.Peers.Single().Name, peers.Peers.Single().ShareName));

            await vm.ShowLogCommand.ExecuteAsync(null);
            Assert.True(Shows<LogView>());
            // Of the two log files, the one with the later name is listed first.
            Assert.Equal("filesync-client-19990102.log", log.LogFiles[0]);
            // The newest file's lines are shown last first.
            Assert.Equal("last\nfirst", log.LogText);
        }
        finally
        {
            window.Close();
            foreach (var name in new[] { "filesync-client-19990101.log", "filesync-client-19990102.log" })
                File.Delete(Path.Combine(logs, name));
        }
    }
}
