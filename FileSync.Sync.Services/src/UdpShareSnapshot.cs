using FileSync.Sync.Data;

namespace FileSync.Sync.Services;

/// <summary>
/// Immutable lookup over one generation of shares (ShareConfig), built whole and
/// never mutated. Two indexes over the same instances: by name (answer queries,
/// take the first responder) and by API key (route answers back to the requester's
/// folder), both through this one value.
/// </summary>
internal sealed class UdpShareSnapshot
{
    private readonly Dictionary<string, List<UdpShareSettings>> _byName;
    private readonly Dictionary<string, UdpShareSettings> _byApiKey;

    private UdpShareSnapshot(
        Dictionary<string, List<UdpShareSettings>> byName,
        Dictionary<string, UdpShareSettings> byApiKey)
    {
        _byName = byName;
        _byApiKey = byApiKey;
    }

    public static UdpShareSnapshot Create(IEnumerable<ShareConfig> shares)
    {
        // Names compare case-insensitively, so "Docs" and "docs" land in one group; API keys
        // compare exactly.
        var byName = new Dictionary<string, List<UdpShareSettings>>(StringComparer.OrdinalIgnoreCase);
        var byApiKey = new Dictionary<string, UdpShareSettings>(StringComparer.Ordinal);
        foreach (var share in shares)
        {
            var settings = new UdpShareSettings(
                share.Id,
                share.FileShareName,
                share.SyncFolder,
                share.ApiKey);
            // Shares with the same name stay together in one group, in input order, so a query can
            // answer with every folder of that name.
            if (!byName.TryGetValue(settings.FileShareName, out var group))
            {
                byName[settings.FileShareName] = group = [];
            }

            group.Add(settings);
            // On a duplicate API key the first share keeps the slot and later ones are reachable
            // only by name.
            byApiKey.TryAdd(settings.ApiKey, settings);
        }

        return new UdpShareSnapshot(byName, byApiKey);
    }

    /// <summary>
    /// An unknown name yields an empty list rather than null, so callers can iterate without a
    /// check.
    /// </summary>
    public IReadOnlyList<UdpShareSettings> FindAllByName(string name)
        => _byName.GetValueOrDefault(name)
            ?? (IReadOnlyList<UdpShareSettings>)Array.Empty<UdpShareSettings>();

    /// <summary>Returns null for unknown keys.</summary>
    public UdpShareSettings? FindByApiKey(string apiKey)
        => _byApiKey.GetValueOrDefault(apiKey);
}
