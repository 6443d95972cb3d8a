using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Data.Common;

namespace FileSync.Sync.Data;

internal static class SchemaMigration
{
	/// <summary>
	/// Creates the file index, or upgrades a pre-share-support or single-server one in place:
	/// the one server's acknowledgements (Files.CapturedOnServerUtc) become FileAcks rows of
	/// <paramref name="legacyAckServerId"/>.
	/// </summary>
	public static void UpgradeFileIndex(DbContext db, int? legacyAckServerId)
	{
		db.Database.EnsureCreated();
		RebuildIfKeyMissing(db, "Files", "ShareId");
		// Fails once the column already exists; TryExec swallows the error, so the call can
		// repeat.
		TryExec(db, "ALTER TABLE Files ADD COLUMN SizeBytes INTEGER NULL");
		db.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS FileAcks (ShareId INTEGER NOT NULL, ServerId INTEGER NOT NULL, RelativePath TEXT NOT NULL, CapturedOnServerUtc TEXT NOT NULL, CONSTRAINT PK_FileAcks PRIMARY KEY (ShareId, ServerId, RelativePath))");

		if (legacyAckServerId is { } serverId)
		{
			// Cleared once moved, so a later resync's cleared acks are not brought back.
			db.Database.ExecuteSql($"INSERT INTO FileAcks (ShareId, ServerId, RelativePath, CapturedOnServerUtc) SELECT ShareId, {serverId}, RelativePath, CapturedOnServerUtc FROM Files WHERE CapturedOnServerUtc IS NOT NULL ON CONFLICT DO NOTHING");
			db.Database.ExecuteSqlRaw("UPDATE Files SET CapturedOnServerUtc = NULL WHERE CapturedOnServerUtc IS NOT NULL");
		}
	}

	/// <summary>
	/// Brings the settings schema up to date. EnsureCreated never alters
	/// existing tables, so an older Shares table is upgraded here.
	/// </summary>
	public static void UpgradeSettings(DbContext db)
	{
		db.Database.EnsureCreated();

		// Complete upgrades from abrupt exits while upgrading from older versions
		TryFinishInterruptedSharesSwap(db);

		// Creates the table only when it is absent; an existing old-layout table is left for
		// UpgradeShares.
		TryExec(db, "CREATE TABLE IF NOT EXISTS Shares (Id INTEGER NOT NULL CONSTRAINT PK_Shares PRIMARY KEY AUTOINCREMENT, FileShareName TEXT NOT NULL, SyncFolder TEXT NOT NULL DEFAULT '', ApiKey TEXT NOT NULL DEFAULT '', ServerShareId INTEGER NULL)");
		// The server list and the per-server share ids came after the single-server layout.
		TryExec(db, "CREATE TABLE IF NOT EXISTS Servers (Id INTEGER NOT NULL CONSTRAINT PK_Servers PRIMARY KEY AUTOINCREMENT, ApiUrl TEXT NOT NULL, SortOrder INTEGER NOT NULL)");
		TryExec(db, "CREATE TABLE IF NOT EXISTS ServerShares (ShareId INTEGER NOT NULL, ServerId INTEGER NOT NULL, ServerShareId INTEGER NOT NULL, CONSTRAINT PK_ServerShares PRIMARY KEY (ShareId, ServerId))");

		UpgradeShares(db);
	}

	/// <summary>
	/// Finishes a Shares rebuild that stopped after the old table was dropped
	/// but before the new one was renamed into place: when Shares is missing
	/// and Shares__new exists, the new table is renamed to Shares.
	/// </summary>
	private static bool TryFinishInterruptedSharesSwap(DbContext db)
	{
		// Acts only when Shares has no columns (does not exist) and Shares__new does; otherwise it
		// does nothing.
		if (Columns(db, "Shares").Count > 0 || Columns(db, "Shares__new").Count == 0)
		{
			return false;
		}

		db.Database.ExecuteSqlRaw("ALTER TABLE \"Shares__new\" RENAME TO \"Shares\" ");
		return true;
	}

	/// <summary>
	/// Upgrades the share catalog from the singleton-row layout to the
	/// multiple-share layout (first time only). ALTER TABLE cannot add a
	/// primary key afterwards, so this rebuilds the table in place, preserving
	/// the legacy share and API key.
	/// </summary>
	public static void UpgradeShares(DbContext db)
	{
		if (TryFinishInterruptedSharesSwap(db))
		{
			return;
		}

		var columns = Columns(db, "Shares");
		// An Id column marks the table as already upgraded, so repeat runs do nothing.
		if (columns.Contains("Id", StringComparer.OrdinalIgnoreCase))
		{
			return;
		}

		using var transaction = db.Database.BeginTransaction();
		// Clears a leftover from a run that stopped before the old table was dropped.
		db.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS \"Shares__new\" ");
		db.Database.ExecuteSqlRaw("CREATE TABLE \"Shares__new\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_Shares\" PRIMARY KEY AUTOINCREMENT,\n    \"FileShareName\" TEXT NOT NULL,\n    \"SyncFolder\" TEXT NOT NULL DEFAULT '',\n    \"ApiKey\" TEXT NOT NULL DEFAULT '',\n    \"ServerShareId\" INTEGER NULL\n)");
		// Id is left out so AUTOINCREMENT assigns new ids; ServerShareId starts null.
		db.Database.ExecuteSqlRaw("INSERT INTO \"Shares__new\" (\"FileShareName\", \"SyncFolder\", \"ApiKey\")\nSELECT \"FileShareName\", \"SyncFolder\", \"ApiKey\" FROM \"Shares\"");
		db.Database.ExecuteSqlRaw("DROP TABLE \"Shares\" ");
		db.Database.ExecuteSqlRaw("ALTER TABLE \"Shares__new\" RENAME TO \"Shares\" ");
		// Steps before this commit are rolled back on failure, leaving the old table.
		transaction.Commit();
	}

	private static List<string> Columns(DbContext db, string table)
	{
		var columns = new List<string>();

		var conn = db.Database.GetDbConnection();
		// Only a connection this method opened is closed again; an open one, such as inside a
		// transaction, stays open.
		var wasClosed = conn.State != System.Data.ConnectionState.Open;

		if (wasClosed)
		{
			conn.Open();
		}

		try
		{
			using var command = conn.CreateCommand();
			// The table name is concatenated into the SQL, so only fixed internal names are
			// passed.
			command.CommandText = "PRAGMA table_info(" + table + ")";
			using var reader = command.ExecuteReader();
			var nameOrdinal = reader.GetOrdinal("name");
			while (reader.Read())
			{
				columns.Add(reader.GetString(nameOrdinal));
			}
		}
		finally
		{
			if (wasClosed)
			{
				conn.Close();
			}
		}

		return columns;
	}

	public static void TryExec(DbContext db, string sql)
	{
		try
		{
			db.Database.ExecuteSqlRaw(sql);
		}
		catch
		{
			// Best effort: keep the catalog readable rather than crash if the
			// statement is unsupported or already applied.
		}
	}

	/// <summary>
	/// Replaces an index table whose primary key lacks <paramref name="keyColumn"/>
	/// with the current model's table: these tables are a rebuildable cache or
	/// mirror, so the drop loses nothing and lets the next sync repopulate it.
	/// </summary>
	public static void RebuildIfKeyMissing(DbContext db, string table, string keyColumn)
	{
		// Only these tables may be dropped, since their data can be refetched.
		if (table is not ("Files" or "Peers"))
		{
			throw new ArgumentOutOfRangeException(nameof(table), table, "Only rebuildable index tables are supported.");
		}

		var keyColumns = KeyColumns(db, table);
		if (keyColumns.Contains(keyColumn, StringComparer.OrdinalIgnoreCase))
		{
			return;
		}

		if (table == "Files")
		{
			db.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS Files");
		}
		else
		{
			db.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS Peers");
		}
		// Creates the model's tables that do not exist, here the table just dropped; the others are
		// left as they are.
		db.Database.ExecuteSqlRaw(db.Database.GenerateCreateScript().Replace("CREATE TABLE ", "CREATE TABLE IF NOT EXISTS "));
	}

	private static List<string> KeyColumns(DbContext db, string table)
	{
		var keyColumns = new List<string>();

		var conn = db.Database.GetDbConnection();
		var wasClosed = conn.State != System.Data.ConnectionState.Open;

		if (wasClosed)
		{
			conn.Open();
		}

		try
		{
			using var command = conn.CreateCommand();
			command.CommandText = "PRAGMA table_info(" + table + ")";
			using var reader = command.ExecuteReader();
			var nameOrdinal = reader.GetOrdinal("name");
			var pkOrdinal = reader.GetOrdinal("pk");
			while (reader.Read())
			{
				// pk holds the column's position in the primary key, starting at 1; 0 means it is
				// not part of the key.
				if (reader.GetInt32(pkOrdinal) > 0)
				{
					keyColumns.Add(reader.GetString(nameOrdinal));
				}
			}
		}
		finally
		{
			if (wasClosed)
			{
				conn.Close();
			}
		}

		return keyColumns;
	}
}
