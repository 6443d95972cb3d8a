/*
 * Runs the main window's page switching and a connection indicator. The indicator combines two
 * flags that the sync and hub services report through events: only when both are true is the
 * status Connected, otherwise Unreachable. Each page command shows its page first and then runs
 * that page's Refresh command.
 */
using System;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FileSync.Sync;
using FileSync.Sync.Services;

namespace FileSync.Client.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty] private object? _currentPage;

    /// <summary>
    /// These attributes make the glyph, text and brush raise change notifications whenever the
    /// status changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusGlyph)),
                          NotifyPropertyChangedFor(nameof(StatusText)),
                          NotifyPropertyChangedFor(nameof(StatusBrush))]
    private ConnectionStatus _connectionStatus;

    /// <summary>
    /// Any status other than Connected or Unreachable shows the ellipsis, gray and "Not connected
    /// yet".
    /// </summary>
    public string StatusGlyph => ConnectionStatus switch
    {
        ConnectionStatus.Connected => "✔",
        ConnectionStatus.Unreachable => "⚠",
        _ => "…"
    };

    public string StatusText => ConnectionStatus switch
    {
        ConnectionStatus.Connected => "Connected to server",
        ConnectionStatus.Unreachable => "Server unreachable",
        _ => "Not connected yet"
    };

    public IBrush StatusBrush => ConnectionStatus switch
    {
        ConnectionStatus.Connected => Brushes.Green,
        ConnectionStatus.Unreachable => Brushes.Orange,
        _ => Brushes.Gray
    };

    public string Version => "v" + AppInfo.Version;

    private readonly SettingsViewModel _settings;
    private readonly FilesViewModel _filesPage;
    private readonly PeersViewModel _peersPage;
    private readonly LogViewModel _logPage;

    /// <summary>
    /// Both flags start false, so the first event alone cannot give Connected. For example, sync
    /// reporting true before the hub has reported gives Unreachable.
    /// </summary>
    private bool _registrationReachable;
    private bool _hubConnected;

    public MainWindowViewModel(SettingsViewModel settings, FilesViewModel filesPage,
        PeersViewModel peersPage, LogViewModel logPage, SyncService sync, HubConnectionService hub)
    {
        _settings = settings;
        _filesPage = filesPage;
        _peersPage = peersPage;
        _logPage = logPage;
        // Settings is the starting page and is shown without a refresh.
        CurrentPage = settings;

        sync.ConnectionChanged += ok => Apply(() => _registrationReachable = ok);
        hub.HubConnectionChanged += ok => Apply(() => _hubConnected = ok);
    }

    /// <summary>
    /// The page fields stay null here, which is why the Show commands check before refreshing.
    /// </summary>
    public MainWindowViewModel()
    {
    }

    /// <summary>
    /// The flag write and the status update are both posted to the UI thread, whichever thread
    /// raised the event.
    /// </summary>
    private void Apply(Action set) => Dispatcher.UIThread.Post(() =>
    {
        set();
        ConnectionStatus = _registrationReachable && _hubConnected
            ? ConnectionStatus.Connected
            : ConnectionStatus.Unreachable;
    });

    [RelayCommand]
    private void ShowSettings()
    {
        CurrentPage = _settings;
    }

    [RelayCommand]
    private async Task ShowFiles()
    {
        CurrentPage = _filesPage;
        // The page is switched before its refresh is awaited, so it appears with its previous data
        // until the refresh completes.
        if (_filesPage is not null)
            await _filesPage.RefreshCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task ShowPeers()
    {
        CurrentPage = _peersPage;
        if (_peersPage is not null)
            await _peersPage.RefreshCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task ShowLog()
    {
        CurrentPage = _logPage;
        if (_logPage is not null)
            await _logPage.RefreshCommand.ExecuteAsync(null);
    }
}
