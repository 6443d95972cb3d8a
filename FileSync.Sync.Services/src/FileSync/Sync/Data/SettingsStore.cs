using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace FileSync.Sync.Data;

/// <summary>
/// settings.db: the app-wide preferences as Configuration rows, the shares, the servers and
/// each share's id on each server. Every write that changes what the loops work on raises
/// <see cref="Changed"/> once it is stored.
/// </summary>
public class SettingsStore
{
	private const string ClientIdKey = "ClientId";
	private const string LegacyAckServerKey = "LegacyAckServerId";

	private readonly IDbContextFactory<AppDbContext> _factory;

	/// <summary>Raised after a write, so the loops and the UDP share snapshot pick it up.</summary>
	public event Action? Changed;

	public SettingsStore(IDbContextFactory<AppDbContext> factory)
	{
		_factory = factory;
		using var db = _factory.CreateDbContext();
		SchemaMigration.UpgradeSettings(db);
		MoveLegacyServer(db);
	}

	/// <summary>
	/// The single-server era kept one ApiUrl row; it becomes the first server, and its id is
	/// remembered so the file index can turn that server's old acknowledgements into FileAcks.
	/// </summary>
	private static void MoveLegacyServer(AppDbContext db)
	{
		var legacy = db.Configuration.Find(nameof(AppSettings.ApiUrl));
		if (legacy is null)
			return;
		if (!string.IsNullOrWhiteSpace(legacy.Value) && !db.Servers.Any())
		{
			var server = new ServerConfig { ApiUrl = legacy.Value.Trim(), SortOrder = 0 };
			db.Servers.Add(server);
			db.SaveChanges();
			Put(db, LegacyAckServerKey, server.Id.ToString(CultureInfo.InvariantCulture));
		}
		db.Configuration.Remove(legacy);
		db.SaveChanges();
	}

	public AppSettings Load()
	{
		using var db = _factory.CreateDbContext();
		var rows = db.Configuration.AsNoTracking().ToDictionary(c => c.Key, c => c.Value);
		var s = new AppSettings();
		s.RunAtStartup = Bool(rows, nameof(s.RunAtStartup), s.RunAtStartup);
		s.KeepDeletedFiles = Bool(rows, nameof(s.KeepDeletedFiles), s.KeepDeletedFiles);
		s.AutoUpdate = Bool(rows, nameof(s.AutoUpdate), s.AutoUpdate);
		s.StartMinimized = Bool(rows, nameof(s.StartMinimized), s.StartMinimized);
		s.AnalyzePhotos = Bool(rows, nameof(s.AnalyzePhotos), s.AnalyzePhotos);
		s.ClientName = rows.GetValueOrDefault(nameof(s.ClientName), s.ClientName);
		if (rows.TryGetValue(nameof(s.ScanInterval), out var interval)
			&& TimeSpan.TryParse(interval, CultureInfo.InvariantCulture, out var parsed))
			s.ScanInterval = parsed;
		return s;
	}

	public void Save(AppSettings settings)
	{
		using (var db = _factory.CreateDbContext())
		{
			Put(db, nameof(settings.RunAtStartup), settings.RunAtStartup.ToString());
			Put(db, nameof(settings.KeepDeletedFiles), settings.KeepDeletedFiles.ToString());
			Put(db, nameof(settings.AutoUpdate), settings.AutoUpdate.ToString());
			Put(db, nameof(settings.StartMinimized), settings.StartMinimized.ToString());
			Put(db, nameof(settings.AnalyzePhotos), settings.AnalyzePhotos.ToString());
			Put(db, nameof(settings.ClientName), settings.ClientName);
			Put(db, nameof(settings.ScanInterval), settings.ScanInterval.ToString("c", CultureInfo.InvariantCulture));
			db.SaveChanges();
		}
		Changed?.Invoke();
	}

	/// <summary>
	/// A Debug build on an empty settings.db starts with this machine's name, the local
	/// development server and the window shown; a Release build leaves it empty.
	/// </summary>
	public void SeedDebugDefaultsIfEmpty()
	{
#if DEBUG
		using (var db = _factory.CreateDbContext())
			if (db.Configuration.Any() || db.Shares.Any() || db.Servers.Any())
				return;
		Save(new AppSettings { ClientName = Environment.MachineName, StartMinimized = false });
		SaveServers(["https://localhost:7119"]);
#endif
	}

	public List<ShareConfig> LoadShares()
	{
		using var db = _factory.CreateDbContext();
		return db.Shares.AsNoTracking().OrderBy(s => s.Id).ToList();
	}

	/// <summary>Adds the share (Id 0) or updates it; returns its id.</summary>
	public int SaveShare(ShareConfig share)
	{
		using (var db = _factory.CreateDbContext())
		{
			if (share.Id == 0) db.Shares.Add(share);
			else db.Shares.Update(share);
			db.SaveChanges();
		}
		Changed?.Invoke();
		return share.Id;
	}

	public void DeleteShare(int shareId)
	{
		using (var db = _factory.CreateDbContext())
		{
			db.Shares.Where(s => s.Id == shareId).ExecuteDelete();
			db.ServerShares.Where(s => s.ShareId == shareId).ExecuteDelete();
		}
		Changed?.Invoke();
	}

	public List<ServerConfig> LoadServers()
	{
		using var db = _factory.CreateDbContext();
		return db.Servers.AsNoTracking().OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
	}

	/// <summary>
	/// Makes the server list these URLs, in this order. A URL already listed keeps its id, so
	/// its acknowledgements and peers stay valid.
	/// </summary>
	public void SaveServers(IReadOnlyList<string> apiUrls)
	{
		using (var db = _factory.CreateDbContext())
		{
			var existing = db.Servers.ToList();
			for (var i = 0; i < apiUrls.Count; i++)
			{
				var server = existing.FirstOrDefault(s => string.Equals(s.ApiUrl, apiUrls[i], StringComparison.OrdinalIgnoreCase));
				if (server is null)
					db.Servers.Add(server = new ServerConfig { ApiUrl = apiUrls[i] });
				else
					existing.Remove(server);
				server.SortOrder = i;
			}
			db.Servers.RemoveRange(existing);
			db.SaveChanges();
		}
		Changed?.Invoke();
	}

	/// <summary>Drops the per-server share ids of servers or shares that are gone.</summary>
	public void PruneShareServers()
	{
		using var db = _factory.CreateDbContext();
		db.ServerShares
			.Where(s => !db.Servers.Any(server => server.Id == s.ServerId) || !db.Shares.Any(share => share.Id == s.ShareId))
			.ExecuteDelete();
	}

	/// <summary>This installation's id, made once and kept.</summary>
	public string GetOrCreateClientId()
	{
		using var db = _factory.CreateDbContext();
		if (db.Configuration.Find(ClientIdKey) is { Value.Length: > 0 } row)
			return row.Value;
		var id = Guid.NewGuid().ToString("N");
		Put(db, ClientIdKey, id);
		db.SaveChanges();
		return id;
	}

	/// <summary>The server that the single-server era's acknowledgements belong to, if any.</summary>
	public int? LegacyAckServerId
	{
		get
		{
			using var db = _factory.CreateDbContext();
			return db.Configuration.Find(LegacyAckServerKey) is { } row
				&& int.TryParse(row.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;
		}
	}

	public void RecordServerShareId(int shareId, int serverId, int serverShareId)
	{
		using var db = _factory.CreateDbContext();
		var row = db.ServerShares.Find(shareId, serverId);
		if (row is null)
			db.ServerShares.Add(new ServerShare { ShareId = shareId, ServerId = serverId, ServerShareId = serverShareId });
		else
			row.ServerShareId = serverShareId;
		db.SaveChanges();
	}

	/// <summary>Follows the first server's id and name for the share; raises Changed only when the name moved.</summary>
	public void UpdateShareIdentity(int shareId, int serverShareId, string fileShareName)
	{
		bool renamed;
		using (var db = _factory.CreateDbContext())
		{
			var share = db.Shares.Find(shareId);
			if (share is null)
				return;
			renamed = !string.IsNullOrWhiteSpace(fileShareName) && share.FileShareName != fileShareName;
			share.ServerShareId = serverShareId;
			if (renamed)
				share.FileShareName = fileShareName;
			db.SaveChanges();
		}
		if (renamed)
			Changed?.Invoke();
	}

	private static bool Bool(Dictionary<string, string> rows, string key, bool fallback)
		=> rows.TryGetValue(key, out var value) && bool.TryParse(value, out var parsed) ? parsed : fallback;

	private static void Put(AppDbContext db, string key, string value)
	{
		var row = db.Configuration.Find(key);
		if (row is null)
			db.Configuration.Add(new ConfigurationEntry { Key = key, Value = value });
		else
			row.Value = value;
	}
}
