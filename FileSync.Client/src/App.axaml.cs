using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using FileSync.Client.Services;
using FileSync.Client.ViewModels;
using FileSync.Client.Views;
using FileSync.Sync.Data;
using FileSync.Sync.Services;
using FileSync.Sync.Services.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace FileSync.Client;

public class App : Application
{
    private TrayIcon? _trayIcon;
    private MainWindow? _mainWindow;
    private IServiceProvider? _services;

    /// <summary>
    /// Per-state tray icons: idle, syncing (accent), offline (red). Loaded from Assets;
    /// swapped when the sync state changes.
    /// </summary>
    private readonly Dictionary<AppState, WindowIcon> _stateIcons = new();

    /// <summary>Downloads stop while less than this would stay free on the target volume.</summary>
    private const long MinFreeBytes = 256L * 1024 * 1024;

    /// <summary>How long a folder change waits for sync and hub work to stop.</summary>
    private static readonly TimeSpan FolderChangeDrainTimeout = TimeSpan.FromSeconds(30);

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The window starts hidden, so the default OnMainWindowClosed shutdown trigger
            // would exit the app on launch when StartMinimized is on. Quit only via the tray menu.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            _services = ConfigureServices();

            // Seed debug defaults before anything reads settings.
            var settingsStore = _services.GetRequiredService<SettingsStore>();
            settingsStore.SeedDebugDefaultsIfEmpty();

            // The system is the authority for the Autostart toggle. If the persisted
            // RunAtStartup disagrees with the system, take the system state as truth
            // instead of carrying forward a stale value.
            var logger = _services.GetRequiredService<ILogger<App>>();
            var loaded = settingsStore.Load();
            var actualState = AutostartService.IsEnabled(logger);
            if (loaded.RunAtStartup != actualState)
            {
                loaded.RunAtStartup = actualState;
                settingsStore.Save(loaded);
                logger.LogInformation("autostart: setting reconciled to system state {State}", actualState);
            }

            // Resolved once and kept, so Show and tray clicks reuse this instance even though
            // MainWindow is registered transient.
            _mainWindow = _services.GetRequiredService<MainWindow>();

            // Only show the window at launch when StartMinimized is off — otherwise
            // the window stays hidden until the user picks Show from the tray menu.
            if (!_services.GetRequiredService<SettingsStore>().Load().StartMinimized)
            {
                desktop.MainWindow = _mainWindow;
            }

            // Must run before subscribing to StateChanged below, because ApplyTrayState needs the
            // tray and the Idle icon to exist.
            SetupTrayIcon(desktop);

            // Reflect the live sync state in the tray icon and tooltip.
            var appState = _services.GetRequiredService<AppStateService>();
            appState.StateChanged += ApplyTrayState;
            // The event reports only later changes, so the current state is applied once now.
            ApplyTrayState(appState.Current);

            var udp = _services.GetRequiredService<UdpPeerService>();
            // Each service is stopped from ShutdownRequested, and the handlers run in the order
            // they were added: udp, then sync, then hub.
            udp.Start();
            desktop.ShutdownRequested += (_, _) => udp.Stop();

            var sync = _services.GetRequiredService<SyncService>();
            sync.Space = new DiskSpaceGuard(MinFreeBytes);
            sync.Start();
            desktop.ShutdownRequested += (_, _) => sync.Stop();
            // This may be raised off the UI thread, so the shutdown is posted to the dispatcher. With
            // OnExplicitShutdown, this and the tray Exit item are the only ways the app ends. Both
            // use TryShutdown, since Shutdown skips the ShutdownRequested handlers above.
            sync.RestartRequested += () =>
                Dispatcher.UIThread.Post(() => desktop.TryShutdown());

            // Realtime updates from the relay hub. Runs independently of the folder-sync loop.
            var hub = _services.GetRequiredService<HubConnectionService>();
            hub.Start();
            desktop.ShutdownRequested += (_, _) => hub.Stop();

            // On Exit the tray's D-Bus connection is disposed, and its disconnect can reach the UI
            // dispatcher from a pool thread after the dispatcher has shut down. That call is
            // cancelled and would abort the process, so after Exit the app ends with code 0 instead.
            var exited = false;
            desktop.Exit += (_, _) => exited = true;
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (!exited || e.ExceptionObject is not OperationCanceledException) return;
                Log.CloseAndFlush();
                Environment.Exit(0);
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // dispose: false leaves Log.Logger owned by Program, which flushes and closes it after the
        // app exits.
        services.AddLogging(b => b.AddSerilog(Log.Logger, dispose: false));

        services.AddDbContextFactory<AppDbContext>();
        services.AddDbContextFactory<FileIndexContext>();
        services.AddDbContextFactory<PeerContext>();

        // Swappable storage backend seam.
        services.AddSingleton<ISyncFileStoreFactory, LocalFileStoreFactory>();
        services.AddSingleton<SyncFileStores>();

        services.AddSingleton<SettingsStore>();
        services.AddSingleton<PeerStore>();
        services.AddSingleton<UdpPeerService>();
        services.AddSingleton<SyncService>();
        services.AddSingleton<HubConnectionService>();
        services.AddSingleton(sp => new FolderChangeCoordinator(
            sp.GetRequiredService<SyncService>().StopAsync, sp.GetRequiredService<HubConnectionService>().StopAsync,
            sp.GetRequiredService<SyncService>().Start, sp.GetRequiredService<HubConnectionService>().Start,
            FolderChangeDrainTimeout));
        services.AddSingleton<AppStateService>();

        services.AddTransient<SettingsViewModel>();
        services.AddTransient<FilesViewModel>();
        services.AddTransient<PeersViewModel>();
        services.AddTransient<LogViewModel>();
        services.AddTransient<MainWindowViewModel>();
        services.AddTransient<MainWindow>();

        return services.BuildServiceProvider();
    }

    private void SetupTrayIcon(IClassicDesktopStyleApplicationLifetime desktop)
    {
        _stateIcons[AppState.Idle] = LoadIcon("tray-icon.png");
        _stateIcons[AppState.Transferring] = LoadIcon("tray-icon-sync.png");
        _stateIcons[AppState.Disconnected] = LoadIcon("tray-icon-offline.png");

        var showItem = new NativeMenuItem("Show");
        showItem.Click += (_, _) => _mainWindow?.RestoreFromTray();

        var exitItem = new NativeMenuItem("Exit");
        // With OnExplicitShutdown this is the user's only way to quit. The ShutdownRequested
        // handlers then stop the services.
        exitItem.Click += (_, _) => desktop.TryShutdown();

        _trayIcon = new TrayIcon
        {
            Icon = _stateIcons[AppState.Idle],
            ToolTipText = "SyncDrive",
            IsVisible = true,
            Menu = new NativeMenu
            {
                Items = { showItem, exitItem }
            }
        };
        _trayIcon.Clicked += (_, _) => _mainWindow?.RestoreFromTray();

        TrayIcon.SetIcons(this, new TrayIcons { _trayIcon });
    }

    private static WindowIcon LoadIcon(string name) =>
        new(AssetLoader.Open(new Uri($"avares://FileSync.Client/Assets/{name}")));

    private WindowIcon IconFor(AppState state) =>
        _stateIcons.TryGetValue(state, out var icon) ? icon : _stateIcons[AppState.Idle];

    /// <summary>Reflect the tray state: swap the icon (accent while syncing, red offline) and tooltip.</summary>
    private void ApplyTrayState(AppState state)
    {
        // The handler may run on any thread, so the tray update is posted to the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            if (_trayIcon is null) return;

            _trayIcon.Icon = IconFor(state);
            _trayIcon.ToolTipText = state switch
            {
                AppState.Transferring => "SyncDrive — Syncing…",
                AppState.Disconnected => "SyncDrive — Disconnected",
                _ => "SyncDrive",
            };
        });
    }
}
