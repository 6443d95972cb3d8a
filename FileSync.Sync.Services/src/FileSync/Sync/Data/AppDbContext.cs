/*
 * Maps the configuration, share, server and server-share tables onto SQLite, defaulting to
 * settings.db in the app's base directory when no options were supplied.
 */
using Microsoft.EntityFrameworkCore;

namespace FileSync.Sync.Data;

public class AppDbContext : DbContext
{
	public DbSet<ConfigurationEntry> Configuration => this.Set<ConfigurationEntry>();
	public DbSet<ShareConfig> Shares => this.Set<ShareConfig>();
	public DbSet<ServerConfig> Servers => this.Set<ServerConfig>();
	public DbSet<ServerShare> ServerShares => this.Set<ServerShare>();

	/// <summary>Parameterless constructor used when running migrations at design time.</summary>
	public AppDbContext() { }

	public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

	protected override void OnConfiguring(DbContextOptionsBuilder options)
	{
		// Options given through the options constructor take precedence; only an unconfigured
		// context falls back to the local file.
		if (options.IsConfigured)
		{
			return;
		}

		var dbPath = Path.Combine(AppContext.BaseDirectory, "settings.db");
		options.UseSqlite($"Data Source={dbPath}");
	}

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		modelBuilder.Entity<ConfigurationEntry>()
			.HasKey(c => c.Key);
		modelBuilder.Entity<ShareConfig>()
			.HasKey(s => s.Id);
		modelBuilder.Entity<ServerConfig>()
			.HasKey(s => s.Id);
		// Composite key: one row per share per server, so the same pair cannot repeat.
		modelBuilder.Entity<ServerShare>()
			.HasKey(s => new { s.ShareId, s.ServerId });
	}
}
