using Microsoft.EntityFrameworkCore;

namespace FileSync.Sync.Data;

public class PeerContext : DbContext
{
	public DbSet<Peer> Peers => this.Set<Peer>();

	protected override void OnConfiguring(DbContextOptionsBuilder options)
	{
		// Always uses peers.db beside the executable and ignores any options passed in.
		var dbPath = Path.Combine(AppContext.BaseDirectory, "peers.db");
		options.UseSqlite($"Data Source={dbPath}");
	}

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		// Peer names are unique only within a share and the server that listed them.
		modelBuilder.Entity<Peer>()
			.HasKey(p => new { p.ShareId, p.ServerId, p.Name });
	}
}
