/*
 * Loads the stored preferences and server URLs into bindable properties, then fills the share
 * dropdown. The dropdown always ends with a placeholder entry for a new share. Picking an entry
 * reloads the name, API key and folder rows from the store, and adding or removing a folder
 * revalidates the set at once. Save validates the form, then writes the settings, the servers and
 * the share. When a stored share's folders change, the write goes through the folder-change
 * coordinator so the index is purged of removed folders. DeleteShare uses the same coordinator,
 * and both commands hold IsSaving while they run.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FileSync.Client.Services;
using FileSync.Sync.Data;
using FileSync.Sync.Services;
using FileSync.Sync.Services.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FileSync.Client.ViewModels;

/// <summary>
/// The settings page: the app-wide preferences and the server list, and one share at a time
/// (an existing one picked in the dropdown, or a new one). Save checks everything first and
/// stores nothing while something is wrong.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Label of the trailing placeholder choice with Id 0, which ReloadShares appends after the
    /// stored shares.
    /// </summary>
    private const string NewShareLabel = "New share…";

    private readonly SettingsStore _store;
    private readonly PeerStore _peers;
    private readonly IDbContextFactory<FileIndexContext> _files;
    private readonly FolderChangeCoordinator _folderChanges;
    private readonly ILogger<SettingsViewModel> _logger;

    public ObservableCollection<ShareChoice> Shares { get; } = new();
    public ObservableCollection<FolderRowViewModel> Folders { get; } = new();

    [ObservableProperty] private bool _isSaving;
    /// <summary>
    /// A new selection re-evaluates IsNewShare and whether DeleteShareCommand can run, and the
    /// generated OnSelectedShareChanged hook reloads the form.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNewShare)), NotifyCanExecuteChangedFor(nameof(DeleteShareCommand))]
    private ShareChoice? _selectedShare;
    [ObservableProperty] private string _shareName = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFolderError))] private string? _folderError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsApiKeyWeak))] private string _apiKey = "";
    [ObservableProperty] private string _clientName = "";
    [ObservableProperty] private string _serversText = "";
    /// <summary>
    /// Nullable so the numeric box can be empty; Save treats null as zero.
    /// </summary>
    [ObservableProperty] private decimal? _scanIntervalMinutes;
    [ObservableProperty] private decimal? _scanIntervalSeconds;
    [ObservableProperty] private bool _autoUpdate;
    [ObservableProperty] private bool _startMinimized;
    [ObservableProperty] private bool _runAtStartup;
    [ObservableProperty] private bool _keepDeletedFiles;
    [ObservableProperty] private bool _analyzePhotos;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>Only a new share's name can be typed; an existing share keeps the name the servers know.</summary>
    public bool IsNewShare => SelectedShare?.IsNew ?? true;
    public bool HasFolderError => !string.IsNullOrEmpty(FolderError);
    /// <summary>
    /// An empty key is not flagged; only a non-empty key that fails IsStrongKey is.
    /// </summary>
    public bool IsApiKeyWeak => ApiKey.Length > 0 && !SecureUdpProtocol.IsStrongKey(ApiKey);

    /// <summary>AutostartService writes the Windows Run key or the XDG autostart entry.</summary>
    public bool IsRunAtStartupSupported => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    public SettingsViewModel(SettingsStore store, PeerStore peers, IDbContextFactory<FileIndexContext> files,
        FolderChangeCoordinator folderChanges, ILogger<SettingsViewModel> logger)
    {
        _store = store;
        _peers = peers;
        _files = files;
        _folderChanges = folderChanges;
        _logger = logger;

        var settings = _store.Load();
        ClientName = settings.ClientName;
        // The interval is split into whole total minutes plus the seconds component, and
        // milliseconds are dropped. For example, 125 s gives 2 and 5, and 1 h 30 min gives 90 and
        // 0.
        ScanIntervalMinutes = (int)settings.ScanInterval.TotalMinutes;
        ScanIntervalSeconds = settings.ScanInterval.Seconds;
        AutoUpdate = settings.AutoUpdate;
        StartMinimized = settings.StartMinimized;
        RunAtStartup = settings.RunAtStartup;
        KeepDeletedFiles = settings.KeepDeletedFiles;
        AnalyzePhotos = settings.AnalyzePhotos;
        // One URL per line, in the store's order (sort order, then id).
        ServersText = string.Join(Environment.NewLine, _store.LoadServers().Select(s => s.ApiUrl));
        // With no id to match, the first entry is selected: the first stored share, or the
        // placeholder when there are none.
        ReloadShares(null);
    }

    /// <summary>The first folder of a share is its root; further ones are named after their folder.</summary>
    public void AddFolders(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // The first path added while no row has an empty prefix becomes the root, and later
            // ones get the last folder name. For example, "C:\Photos\" is trimmed to "C:\Photos"
            // and named "Photos".
            var prefix = Folders.Any(f => f.Prefix.Length == 0) ? Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) : "";
            Folders.Add(new FolderRowViewModel(prefix, path));
        }
        FolderError = ShareFolderSet.Validate(CurrentFolders());
    }

    public async Task RemoveFolderAsync(FolderRowViewModel row, Func<Task<bool>> confirm)
    {
        // Short-circuits, so confirm is asked only when no save is running and the row is still
        // listed (a selection change may have replaced the rows).
        if (IsSaving || !Folders.Contains(row) || !await confirm())
            return;
        Folders.Remove(row);
        FolderError = ShareFolderSet.Validate(CurrentFolders());
    }

    partial void OnSelectedShareChanged(ShareChoice? value)
    {
        // The share is re-read from the store by id, so the form shows stored values. The
        // placeholder or null gives an empty name and key and whatever Parse yields for null.
        var share = value is { IsNew: false } ? _store.LoadShares().FirstOrDefault(s => s.Id == value.Id) : null;
        ShareName = share?.FileShareName ?? "";
        ApiKey = share?.ApiKey ?? "";
        Folders.Clear();
        foreach (var folder in ShareFolderSet.Parse(share?.SyncFolder))
            Folders.Add(new FolderRowViewModel(folder.Prefix, folder.Path));
        // Clears messages left over from the previously shown share.
        FolderError = null;
        ErrorMessage = null;
    }

    private List<ShareFolder> CurrentFolders() => Folders.Select(f => f.ToFolder()).ToList();

    private void ReloadShares(int? selectId)
    {
        Shares.Clear();
        foreach (var choice in ShareChoice.From(_store.LoadShares()))
            Shares.Add(choice);
        Shares.Add(new ShareChoice(0, NewShareLabel));
        // Reselects the share by id after a save; otherwise falls back to the first entry.
        SelectedShare = Shares.FirstOrDefault(c => c.Id == selectId) ?? Shares[0];
    }

    [RelayCommand]
    private async Task Save()
    {
        ErrorMessage = null;
        FolderError = null;
        var folders = CurrentFolders();
        // Splitting on '\n' and trimming also strips the '\r' of Windows newlines, and blank lines
        // are dropped. For example, "a\r\n\r\nb" gives ["a", "b"].
        var servers = ServersText.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // The checks run in order and each failure returns before anything is stored.
        if (string.IsNullOrWhiteSpace(ShareName))
        {
            ErrorMessage = "Enter the file share name.";
            return;
        }
        if (ShareFolderSet.Validate(folders) is { } folderError)
        {
            FolderError = folderError;
            return;
        }
        if (servers.Count == 0)
        {
            ErrorMessage = "Enter at least one server.";
            return;
        }

        IsSaving = true;
        try
        {
            var settings = _store.Load();
            // Compared with the stored value so AutostartService runs only when the toggle
            // actually changed.
            var autostartChanged = settings.RunAtStartup != RunAtStartup;
            settings.ClientName = ClientName.Trim();
            // For example, 2 and 5 give 125 s, and two empty boxes give a zero interval.
            settings.ScanInterval = TimeSpan.FromMinutes((double)(ScanIntervalMinutes ?? 0)) + TimeSpan.FromSeconds((double)(ScanIntervalSeconds ?? 0));
            settings.AutoUpdate = AutoUpdate;
            settings.StartMinimized = StartMinimized;
            settings.RunAtStartup = RunAtStartup;
            settings.KeepDeletedFiles = KeepDeletedFiles;
            settings.AnalyzePhotos = AnalyzePhotos;
            _store.Save(settings);
            if (autostartChanged)
                AutostartService.Apply(RunAtStartup, _logger);
            // These writes are separate steps: if a later step throws, the settings and servers
            // stay saved and the exception message is shown.
            _store.SaveServers(servers);

            // Only a new share takes the typed, trimmed name. First throws if the selected share
            // is no longer stored, and the catch below reports it.
            var share = IsNewShare
                ? new ShareConfig { FileShareName = ShareName.Trim() }
                : _store.LoadShares().First(s => s.Id == SelectedShare!.Id);
            // The previous descriptor is kept to detect a change and to tell the purge which
            // folders were removed.
            var oldDescriptor = share.SyncFolder;
            var descriptor = ShareFolderSet.Format(folders);
            share.ApiKey = ApiKey.Trim();
            share.SyncFolder = descriptor;
            // A stored share's folders change only while sync and hub are drained, and the index
            // then drops what the removed folders held.
            if (share.Id != 0 && oldDescriptor != descriptor)
                await _folderChanges.ApplyAsync(async () =>
                {
                    _store.SaveShare(share);
                    // A new share (Id 0) has no index rows yet, so it is saved directly in the
                    // else branch.
                    await ShareFolderIndexPurge.PurgeRemovedAsync(_files, share.Id, oldDescriptor, descriptor);
                });
            else
                _store.SaveShare(share);
            // For a new share, SaveShare has filled in the generated Id on this same object, so
            // the reload selects the just-created share.
            ReloadShares(share.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "settings: save failed");
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Matches the guard in DeleteShare, so the placeholder can never be deleted.
    /// </summary>
    private bool CanDeleteShare() => SelectedShare is { IsNew: false };

    /// <summary>Removes the share, its index rows and its peers; the files on disk stay.</summary>
    [RelayCommand(CanExecute = nameof(CanDeleteShare))]
    private async Task DeleteShare()
    {
        // Rechecked because the command can be invoked directly. The captured choice keeps the id
        // fixed while the reload replaces the selection.
        if (SelectedShare is not { IsNew: false } choice)
            return;
        ErrorMessage = null;
        IsSaving = true;
        try
        {
            await _folderChanges.ApplyAsync(async () =>
            {
                _store.DeleteShare(choice.Id);
                await using var db = await _files.CreateDbContextAsync();
                // ExecuteDeleteAsync deletes in the database without loading the rows.
                await db.Files.Where(f => f.ShareId == choice.Id).ExecuteDeleteAsync();
                await db.FileAcks.Where(a => a.ShareId == choice.Id).ExecuteDeleteAsync();
                await _peers.DeleteShareAsync(choice.Id);
            });
            // The deleted share is gone, so the first remaining entry or the placeholder is
            // selected.
            ReloadShares(null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "settings: deleting share {Share} failed", choice.Label);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }
}
