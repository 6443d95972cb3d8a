using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using FileSync.Sync.Data;

namespace FileSync.Client.ViewModels;

/// <summary>
/// View-model for the peers tab. Loads the <see cref="Peer"/> rows from the database and
/// resolves each peer's share id to its configured share's display name, so the grid shows
/// the share's name instead of a bare id ("(removed)" when the share no longer exists).
/// </summary>
public partial class PeersViewModel : ObservableObject
{
    private readonly IDbContextFactory<PeerContext> _factory;
    private readonly SettingsStore _settings;

    /// <summary>Loads the peer list, resolving each row's share id to its share's display name.</summary>
    [RelayCommand]
    private async Task Refresh()
    {
        // The parameterless constructor leaves the factory null, so Refresh does nothing and the
        // list stays empty.
        if (_factory is null)
            return;
        // ToDictionary throws if two shares have the same Id; a missing settings store yields an
        // empty map, so every peer shows "(removed)".
        var names = (_settings?.LoadShares() ?? []).ToDictionary(s => s.Id, s => s.FileShareName);
        await using var db = await _factory.CreateDbContextAsync();
        var rows = await db.Peers.OrderBy(p => p.Name).ToListAsync();
        // The whole collection is replaced rather than edited, so the generated Peers setter
        // raises a change notification.
        Peers = new ObservableCollection<PeerRow>(rows.Select(p => new PeerRow(
            p.Name,
            names.GetValueOrDefault(p.ShareId, "(removed)"),
            p.IpAddress,
            p.Port,
            p.CreatedUtc,
            p.ModifiedUtc)));
    }

    public PeersViewModel(IDbContextFactory<PeerContext> factory, SettingsStore settings)
    {
        _factory = factory;
        _settings = settings;
    }
    /// <summary>
    /// Leaves both dependencies null.
    /// </summary>
    public PeersViewModel() { }

    [ObservableProperty]
    private ObservableCollection<PeerRow> _peers = new();
}
