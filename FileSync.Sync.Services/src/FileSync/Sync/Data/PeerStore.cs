using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace FileSync.Sync.Data;

/// <summary>
/// The local index of the share's known peers, kept as a mirror of the most
/// recent server view.
/// </summary>
public class PeerStore
{
	private readonly IDbContextFactory<PeerContext> _factory;

	public PeerStore(IDbContextFactory<PeerContext> factory)
	{
		this._factory = factory;
		using var db = this._factory.CreateDbContext();

		// EnsureCreated leaves an existing table alone, so an older key layout is rebuilt next.
		db.Database.EnsureCreated();

		SchemaMigration.RebuildIfKeyMissing(db, "Peers", "ServerId");
	}

	/// <summary>
	/// Replaces the mirror of <paramref name="shareId"/> on <paramref name="serverId"/> with the
	/// given clients: added or refreshed peers are upserted, peers absent from the server view
	/// are removed.
	/// </summary>
	public async Task SaveAsync(int shareId, int serverId, IReadOnlyList<FileSync.Dto.ClientInfo> clients, CancellationToken ct = default)
	{
		var db = await this._factory.CreateDbContextAsync(ct);
		await using var _ = db.ConfigureAwait(false);

		// Loaded once so every incoming client is matched without a query per client.
		var inShare = await db.Peers.Where(p => p.ShareId == shareId && p.ServerId == serverId).ToDictionaryAsync(p => p.Name, ct);

		// Names seen in this call; any stored peer not listed is removed below. An empty client
		// list clears the share.
		var incoming = new HashSet<string>();
		foreach (var client in clients ?? [])
		{
			incoming.Add(client.Name);

			if (inShare.TryGetValue(client.Name, out var toUpdate))
			{
				toUpdate.IpAddress = client.IpAddress;
				toUpdate.Port = client.Port;
				toUpdate.CreatedUtc = client.CreatedUtc;
				toUpdate.ModifiedUtc = client.ModifiedUtc;
			}
			else
			{
				db.Peers.Add(new Peer
				{
					Name = client.Name,
					ShareId = shareId,
					ServerId = serverId,
					IpAddress = client.IpAddress,
					Port = client.Port,
					CreatedUtc = client.CreatedUtc,
					ModifiedUtc = client.ModifiedUtc,
				});
			}
		}

		foreach (var (name, peer) in inShare)
		{
			if (!incoming.Contains(name))
			{
				db.Peers.Remove(peer);
			}
		}

		// Inserts, updates and deletes are saved together in one SaveChanges call.
		await db.SaveChangesAsync(ct);
	}

	/// <summary>Drops the peers listed by servers that are no longer configured.</summary>
	public async Task PruneServersAsync(IReadOnlyCollection<int> serverIds, CancellationToken ct = default)
	{
		var db = await this._factory.CreateDbContextAsync(ct);
		await using var _ = db.ConfigureAwait(false);

		await db.Peers.Where(p => !serverIds.Contains(p.ServerId)).ExecuteDeleteAsync(ct);
	}

	/// <summary>Drops all cached peers for a share being removed.</summary>
	public async Task DeleteShareAsync(int shareId, CancellationToken ct = default)
	{
		var db = await this._factory.CreateDbContextAsync(ct);
		await using var _ = db.ConfigureAwait(false);

		// Runs directly in the database without loading the rows.
		await db.Peers.Where(p => p.ShareId == shareId).ExecuteDeleteAsync(ct);
	}
}
