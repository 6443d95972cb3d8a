/*
 * Lists the files indexed in the database for a chosen share and filters them by path text.
 * Refresh reloads the shares from the settings store and keeps the earlier selection by Id.
 * Selecting a share queries its files into a cache, and ApplyFilter builds Files from that cache.
 * Typing restarts a debounce timer, so filtering waits until input pauses.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FileSync.Sync.Data;
using Microsoft.EntityFrameworkCore;

namespace FileSync.Client.ViewModels;

public partial class FilesViewModel : ObservableObject
{
    /// <summary>
    /// With keys typed 200 ms apart, the filter runs once, 300 ms after the last key.
    /// </summary>
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(300);

    private readonly IDbContextFactory<FileIndexContext> _factory;
    private readonly SettingsStore _store;
    private readonly Avalonia.Threading.DispatcherTimer _searchTimer;

    public ObservableCollection<ShareChoice> Shares { get; } = new();

    [ObservableProperty] private ShareChoice? _selectedShare;
    [ObservableProperty] private ObservableCollection<FileEntry> _files = new();
    [ObservableProperty] private string _searchText = "";

    /// <summary>
    /// Holds the selected share's unfiltered files in path order, so each search filters this cache
    /// instead of querying the database again.
    /// </summary>
    private List<FileEntry> _shareFiles = new();

    public FilesViewModel(IDbContextFactory<FileIndexContext> factory, SettingsStore store)
    {
        _factory = factory;
        _store = store;
        _searchTimer = new Avalonia.Threading.DispatcherTimer { Interval = SearchDebounce };
        // Stopping here makes each pause in typing fire one filter, not a repeat every 300 ms.
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); ApplyFilter(); };
    }

    /// <summary>
    /// Factory, store and timer stay null here, which is why Refresh, LoadShareFiles and
    /// OnSearchTextChanged check for null.
    /// </summary>
    public FilesViewModel()
    {
    }

    [RelayCommand]
    private async Task Refresh()
    {
        // Designer / no-factory path: leave Shares/Files empty.
        if (_store is null) return;

        var current = SelectedShare;
        Shares.Clear();
        foreach (var c in ShareChoice.From(_store.LoadShares())) Shares.Add(c);
        // If share Id 5 was selected and still exists, it stays selected; otherwise the first
        // share is chosen. With no shares the target is null, which empties the list.
        var target = Shares.FirstOrDefault(c => c.Id == current?.Id) ?? Shares.FirstOrDefault();
        // Assigning the same share would not raise OnSelectedShareChanged, so its files are
        // reloaded here directly.
        if (target == SelectedShare)
            await LoadShareFiles(target);
        else
            SelectedShare = target;
    }

    partial void OnSelectedShareChanged(ShareChoice? value) => _ = LoadShareFiles(value);

    private async Task LoadShareFiles(ShareChoice? share)
    {
        if (_factory is null || share is null)
        {
            _shareFiles = new();
            ApplyFilter();
            return;
        }
        var shareId = share.Id;
        await using var db = await _factory.CreateDbContextAsync();
        var list = await db.Files.Where(f => f.ShareId == shareId)
                                  .OrderBy(f => f.RelativePath)
                                  .ToListAsync();
        // A share picked while this query ran has loaded, or will load, its own files.
        if (share != SelectedShare) return;
        _shareFiles = list;
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value)
    {
        _searchTimer?.Stop();
        _searchTimer?.Start();
    }

    private void ApplyFilter()
    {
        var results = string.IsNullOrEmpty(SearchText)
            ? _shareFiles
            : _shareFiles.Where(f => f.RelativePath.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        Files = new ObservableCollection<FileEntry>(results);
    }
}
