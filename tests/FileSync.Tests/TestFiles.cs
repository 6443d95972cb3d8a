/*
 * Gives each test its own temporary folder and points the program's three SQLite databases
 * (settings, file index and peers) at files inside that folder. TempDir creates a uniquely named
 * directory when it is constructed and removes it on Dispose. Databases hands out factories that
 * build a new context on every CreateDbContext call, all sharing the one folder.
 */
using FileSync.Sync.Data;
using Microsoft.EntityFrameworkCore;

namespace FileSync.Tests;

/// <summary>A scratch folder per test, deleted afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("filesync-test-").FullName;

    public string File(string relative, string? content = null)
    {
        var full = System.IO.Path.Combine(Path, relative);
        // Parent directories are created so that nested relative paths such as "a/b.txt" work;
        // with null content only the path is returned and no file is written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        if (content is not null) System.IO.File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        // Pooled SQLite connections can hold the database files open, which would make the
        // recursive delete fail, so the pools are cleared first.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A file that is still locked leaves the folder behind rather than failing the test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>The databases the program keeps beside its executable, kept in a test's folder instead.</summary>
public sealed class Databases(string folder)
{
    public IDbContextFactory<AppDbContext> Settings { get; } = new Factory<AppDbContext>(() =>
        new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={System.IO.Path.Combine(folder, "settings.db")}").Options));

    public IDbContextFactory<FileIndexContext> Files { get; } = new Factory<FileIndexContext>(() =>
        new FileIndexContext(new DbContextOptionsBuilder<FileIndexContext>().UseSqlite($"Data Source={System.IO.Path.Combine(folder, "files.db")}").Options));

    /// <summary>
    /// PeerContext is built without options and picks its data source in OnConfiguring, so the
    /// subclass below overrides that method instead.
    /// </summary>
    public IDbContextFactory<PeerContext> Peers { get; } = new Factory<PeerContext>(() => new FolderPeerContext(folder));

    private sealed class Factory<T>(Func<T> make) : IDbContextFactory<T> where T : DbContext
    {
        public T CreateDbContext() => make();
    }

    /// <summary>peers.db in the test's folder rather than beside the test host.</summary>
    private sealed class FolderPeerContext(string folder) : PeerContext
    {
        protected override void OnConfiguring(DbContextOptionsBuilder options)
            => options.UseSqlite($"Data Source={System.IO.Path.Combine(folder, "peers.db")}");
    }
}
