using System.Collections.Concurrent;
using FileSync.Stubs;
using FileSync.Sync.Data;
using FileSync.Sync.Services;
using FileSync.Sync.Services.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FileSync.Tests;

/// <summary>The replacement server, in this process, on loopback ports the system picks.</summary>
public sealed class StubHost : IAsyncDisposable
{
    public const string Share = "Docs";
    public const string Key = "engine-test-key-0123456789abcdefghijklmnop";

    private readonly WebApplication _app;

    private StubHost(WebApplication app) => _app = app;

    public string Url => _app.Urls.Single();

    public static async Task<StubHost> StartAsync(Action<StubOptions>? configure = null)
    {
        var options = new StubOptions { HttpPort = 0, UdpPort = 0 };
        options.Shares[Share] = Key;
        configure?.Invoke(options);
        var app = StubServer.Create(options);
        await app.StartAsync();
        return new StubHost(app);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// One client's engine joined as the program joins it (settings, index, peers, file stores, UDP
/// and sync services), with its databases and its share folder in a folder of its own.
/// </summary>
public sealed class Engine : IAsyncDisposable
{
    private readonly TempDir _dir = new();

    public Engine(string name, IReadOnlyList<string> servers, Action<AppSettings>? configure = null)
    {
        Folder = Directory.CreateDirectory(Path.Combine(_dir.Path, "share")).FullName;
        Db = new Databases(_dir.Path);
        Settings = new SettingsStore(Db.Settings);
        var settings = Settings.Load();
        settings.ClientName = name;
        settings.ScanInterval = TimeSpan.FromSeconds(1);
        settings.AutoUpdate = false;
        configure?.Invoke(settings);
        Settings.Save(settings);
        Settings.SaveShare(new ShareConfig { FileShareName = StubHost.Share, SyncFolder = Folder, ApiKey = StubHost.Key });
        Settings.SaveServers(servers);
        var stores = new SyncFileStores(new LocalFileStoreFactory());
        Udp = new UdpPeerService(Settings, NullLogger<UdpPeerService>.Instance, stores);
        Sync = new SyncService(Db.Files, Settings, new PeerStore(Db.Peers), Udp, stores, Log);
    }

    public string Folder { get; }
    public Databases Db { get; }
    public SettingsStore Settings { get; }
    public UdpPeerService Udp { get; }
    public SyncService Sync { get; }
    public LogLines Log { get; } = new();

    public string PathOf(string relativePath) => Path.Combine(Folder, relativePath);

    /// <summary>Writes a file into the share with a fixed modified time.</summary>
    public string Write(string relativePath, byte[] content, DateTime modifiedUtc)
    {
        var path = PathOf(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        File.SetLastWriteTimeUtc(path, modifiedUtc);
        return path;
    }

    /// <summary>Whether a server acknowledged the path's row.</summary>
    public bool Acknowledged(string relativePath)
    {
        using var db = Db.Files.CreateDbContext();
        return db.FileAcks.Any(k => k.RelativePath == relativePath);
    }

    /// <summary>Started in the program's order: UDP first, then the sync loops.</summary>
    public void Start()
    {
        Udp.Start();
        Sync.Start();
    }

    public async ValueTask DisposeAsync()
    {
        await Sync.StopAsync(TimeSpan.FromSeconds(10));
        await Udp.StopAsync(TimeSpan.FromSeconds(5));
        _dir.Dispose();
    }

    /// <summary>Polls; a condition that throws (say, a table the engine has not made yet) is not met.</summary>
    public static async Task Until(Func<bool> done, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        Exception? last = null;
        while (!Try())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Timed out waiting for {what}.", last);
            await Task.Delay(100);
        }

        bool Try()
        {
            try { return done(); }
            catch (Exception ex) { last = ex; return false; }
        }
    }
}

/// <summary>The sync service's log lines, so a test can see which branch ran.</summary>
public sealed class LogLines : ILogger<SyncService>
{
    public ConcurrentQueue<string> Lines { get; } = new();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Lines.Enqueue(formatter(state, exception));
}
