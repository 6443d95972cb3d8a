using Microsoft.EntityFrameworkCore;

namespace FileSync.Sync.Data;

public class FileIndexContext : DbContext
{
	public DbSet<FileEntry> Files => this.Set<FileEntry>();
	public DbSet<FileAck> FileAcks => this.Set<FileAck>();

	/// <summary>Parameterless constructor used when running migrations at design time.</summary>
	public FileIndexContext() { }

	public FileIndexContext(DbContextOptions<FileIndexContext> options) : base(options) { }

	protected override void OnConfiguring(DbContextOptionsBuilder options)
	{
		if (options.IsConfigured)
		{
			return;
		}

		// files.db is kept apart from settings.db so the index can be dropped and rebuilt.
		var dbPath = Path.Combine(AppContext.BaseDirectory, "files.db");
		options.UseSqlite($"Data Source={dbPath}");
	}

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		// One row per path within each share; the same relative path may exist in several shares.
		modelBuilder.Entity<FileEntry>()
			.HasKey(f => new { f.ShareId, f.RelativePath });
		// The key is what the acknowledgement upsert's ON CONFLICT names.
		modelBuilder.Entity<FileAck>()
			.HasKey(a => new { a.ShareId, a.ServerId, a.RelativePath });
	}
}
