using FileSync.Client.Data;

namespace FileSync.Client.Services;

/// <summary>
/// An immutable view of the configured shares, indexed two ways for the UDP
/// datagram handlers: by the displayed share name (browse/show/receive) and by
/// the share's own API key (Hello). It is built once per change, off the hot
/// path, and treated as read-only thereafter.
/// </summary>
internal sealed class UdpShareSnapshot
{
	private readonly Dictionary<string, List<UdpShareSettings>> _byName;
	private readonly Dictionary<string, UdpShareSettings> _byApiKey;

	private UdpShareSnapshot(
		Dictionary<string, List<UdpShareSettings>> byName,
		Dictionary<string, UdpShareSettings> byApiKey)
	{
		this._byName = byName;
		this._byApiKey = byApiKey;
	}

	public static UdpShareSnapshot Create(IEnumerable<ShareConfig> shares)
	{
		// Share names match case-insensitively, so "Docs" and "docs" land in one group; several
		// shares may share a name, hence the list.
		var nameMap = new Dictionary<string, List<UdpShareSettings>>(StringComparer.OrdinalIgnoreCase);
		// API keys match exactly. With duplicate keys the first share wins, because TryAdd keeps
		// the earlier entry and skips later ones.
		var keyMap = new Dictionary<string, UdpShareSettings>(StringComparer.Ordinal);
		foreach (var share in shares)
		{
			var settings = new UdpShareSettings(share.Id, share.FileShareName, share.SyncFolder, share.ApiKey);
			if (!nameMap.TryGetValue(settings.FileShareName, out var group))
			{
				nameMap[settings.FileShareName] = group = new List<UdpShareSettings>();
			}
			group.Add(settings);
			keyMap.TryAdd(settings.ApiKey, settings);
		}
		return new UdpShareSnapshot(nameMap, keyMap);
	}

	public IReadOnlyList<UdpShareSettings> FindAllByName(string name)
	{
		// An unknown name yields an empty list, never null, so callers can iterate without
		// checking.
		IReadOnlyList<UdpShareSettings> result = this._byName.GetValueOrDefault(name) ?? Array.Empty<UdpShareSettings>();
		return result;
	}

	public UdpShareSettings? FindByApiKey(string apiKey)
	{
		// Returns null when no share holds the key.
		var result = this._byApiKey.GetValueOrDefault(apiKey);
		return result;
	}
}

/// <summary>
/// Owns the current <see cref="UdpShareSnapshot"/> behind a volatile reference:
/// readers on other threads always see a complete snapshot, and a replacement
/// publishes a whole new one instead of mutating the old.
/// </summary>
internal sealed class UdpShareSnapshotCache
{
	private UdpShareSnapshot _current;

	public UdpShareSnapshotCache(IEnumerable<ShareConfig> shares)
	{
		this._current = UdpShareSnapshot.Create(shares);
	}

	public UdpShareSnapshot Current
	{
		get
		{
			// Volatile read pairs with the volatile write in Replace, so a reader sees a fully
			// built snapshot.
			var result = Volatile.Read(in this._current);
			return result;
		}
	}

	public void Replace(IEnumerable<ShareConfig> shares)
	{
		// Builds the new snapshot completely before publishing it; readers holding the old one
		// keep a consistent view.
		Volatile.Write(ref this._current, UdpShareSnapshot.Create(shares));
	}
}
