/*
 * Keeps one SignalR connection for each usable pairing of a share and a server, and rebuilds the
 * whole set when a settings change alters that list. Start runs a worker that loads the targets
 * and compares them with the current list. On a difference it cancels and awaits the old round
 * before starting the new connections, then sleeps on a semaphore released by
 * SettingsStore.Changed. Each connection loop starts, follows automatic reconnects and retries
 * after a delay, recording up and down in a set shared under one lock. Server pushes run as
 * tracked background tasks that shutdown awaits after the connections end.
 */
using FileSync.Dto;
using FileSync.Sync.Data;
using FileSync.Sync.Services.Storage;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FileSync.Sync.Services;

/// <summary>
/// The realtime hub: one SignalR connection per configured (share, server), at
/// <c>{ApiUrl}/hubs/sync?clientName=…</c> with the share's <c>X-Api-Key</c>. The server pushes
/// files through it (<see cref="FilePushProtocol.PushMethod"/>); the body itself travels over
/// HTTP through <see cref="FilePushHandler"/>.
/// </summary>
public sealed class HubConnectionService
{
    public const string HubPath = "/hubs/sync";
    private const string ApiKeyHeader = "X-Api-Key";
    /// <summary>
    /// Pause between a closed or failed connection and the next StartAsync.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);

    private readonly SettingsStore _settings;
    private readonly IDbContextFactory<FileIndexContext> _factory;
    private readonly ILogger<HubConnectionService> _logger;
    /// <summary>
    /// One HttpClient shared by every push handler for the service's lifetime.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Starts at zero and gets one release per Changed event. RunAsync drains extra releases after
    /// waking, so a burst of writes causes one reload.
    /// </summary>
    private readonly SemaphoreSlim _settingsChanged = new(0);
    /// <summary>
    /// Guards _up, _pushes and _published.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<HubTarget> _up = new();
    private readonly List<Task> _pushes = new();
    /// <summary>
    /// Null until the first Publish, so the first call always raises the event.
    /// </summary>
    private bool? _published;
    private CancellationTokenSource? _cts;
    private Task? _worker;

    /// <summary>True while at least one connection is up, false otherwise.</summary>
    public event Action<bool>? HubConnectionChanged;

    public HubConnectionService(SettingsStore settings, IDbContextFactory<FileIndexContext> factory, ILogger<HubConnectionService> logger)
    {
        _settings = settings;
        _factory = factory;
        _logger = logger;
        // Releases made before Start only cause one extra comparison of identical targets later.
        _settings.Changed += () => _settingsChanged.Release();
    }

    /// <summary>One connection's identity; a settings change that alters it reconnects.</summary>
    private sealed record HubTarget(int ShareId, string ShareName, string SyncFolder, string ApiKey, string ApiUrl, string ClientName);

    /// <summary>Starts the connections. No-op if already started.</summary>
    public void Start()
    {
        // Stop does not clear _worker; only a StopAsync that saw the worker exit does, so Start
        // after a bare Stop stays a no-op.
        if (_worker is not null) return;
        _cts = new CancellationTokenSource();
        _worker = Task.Run(() => RunAsync(_cts.Token));
    }

    public void Stop() => _cts?.Cancel();

    /// <summary>Closes the connections and waits up to <paramref name="timeout"/> for them and any push in flight; false if they did not stop.</summary>
    public async Task<bool> StopAsync(TimeSpan timeout)
    {
        _cts?.Cancel();
        var worker = _worker;
        if (worker is null)
            return true;
        // On timeout _worker is kept, so a later StopAsync can wait again and Start stays blocked.
        var exited = await SyncService.WaitForExitAsync(worker, timeout);
        if (exited)
            _worker = null;
        return exited;
    }

    private List<HubTarget> LoadTargets()
    {
        var clientName = _settings.Load().ClientName;
        var servers = _settings.LoadServers();
        // Targets are shares with a name and a key, crossed with servers that have a URL, and none
        // exist without a client name. For example, two shares and three servers give six targets,
        // ordered by share id and then server order.
        return _settings.LoadShares()
            .Where(s => !string.IsNullOrWhiteSpace(clientName) && !string.IsNullOrWhiteSpace(s.FileShareName) && !string.IsNullOrWhiteSpace(s.ApiKey))
            .SelectMany(s => servers.Where(v => !string.IsNullOrWhiteSpace(v.ApiUrl))
                .Select(v => new HubTarget(s.Id, s.FileShareName, s.SyncFolder, s.ApiKey, v.ApiUrl, clientName)))
            .ToList();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        List<HubTarget>? current = null;
        CancellationTokenSource? round = null;
        var connections = new List<Task>();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                List<HubTarget> targets;
                try { targets = LoadTargets(); }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "hub: could not read the settings");
                    // A failed read keeps the current connections instead of tearing them down; on
                    // the first pass there are none.
                    targets = current ?? [];
                }
                // Records compare by value, so any change to a share's name, folders or key, a
                // URL, the client name or the order rebuilds every connection, not just the
                // changed one.
                if (current is null || !current.SequenceEqual(targets))
                {
                    if (round is not null)
                    {
                        // The old round ends completely before new connections start, so one share
                        // and server never have two connections at once.
                        await round.CancelAsync();
                        await Task.WhenAll(connections);
                    }
                    current = targets;
                    round = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    connections = targets.Select(t => RunConnectionAsync(t, round.Token)).ToList();
                    // Reports false right away when the new list is empty.
                    Publish();
                }
                try
                {
                    await _settingsChanged.WaitAsync(ct);
                    // Swallows releases queued while the rebuild ran.
                    while (_settingsChanged.Wait(0)) { }
                }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            // Connections end first, then the pushes they started, then the final state is
            // published.
            round?.Cancel();
            await Task.WhenAll(connections);
            Task[] pushes;
            lock (_gate) pushes = _pushes.ToArray();
            await Task.WhenAll(pushes);
            Publish();
        }
    }

    /// <summary>Keeps one connection up until <paramref name="ct"/> ends: connects, reconnects on loss, and starts over when it closes.</summary>
    private async Task RunConnectionAsync(HubTarget t, CancellationToken ct)
    {
        var url = $"{t.ApiUrl.TrimEnd('/')}{HubPath}?clientName={Uri.EscapeDataString(t.ClientName)}";
        HubConnection connection;
        try
        {
            // A malformed URL makes the builder throw; this target then stays idle until the next
            // rebuild.
            connection = new HubConnectionBuilder()
                .WithUrl(url, o => o.Headers[ApiKeyHeader] = t.ApiKey)
                .WithAutomaticReconnect()
                .Build();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("hub[{Share}@{Url}]: not a usable server address: {Reason}", t.ShareName, t.ApiUrl, ex.Message);
            return;
        }
        await using var _ = connection;

        // Each push runs off the hub's thread; stopping the service waits for it.
        connection.On<FilePushCommand>(FilePushProtocol.PushMethod, cmd =>
        {
            // Finished pushes are pruned here so the list does not grow. Each push gets the
            // round's token, so a rebuild or shutdown cancels it.
            lock (_gate)
            {
                _pushes.RemoveAll(p => p.IsCompleted);
                _pushes.Add(Task.Run(() => ReceivePushAsync(t, cmd, ct)));
            }
        });
        // Automatic reconnect is in progress; the target counts as down until Reconnected fires.
        connection.Reconnecting += _ =>
        {
            _logger.LogWarning("hub[{Share}@{Url}]: connection lost, reconnecting", t.ShareName, t.ApiUrl);
            Mark(t, false);
            return Task.CompletedTask;
        };
        connection.Reconnected += _ =>
        {
            _logger.LogInformation("hub[{Share}@{Url}]: reconnected", t.ShareName, t.ApiUrl);
            Mark(t, true);
            return Task.CompletedTask;
        };

        while (!ct.IsCancellationRequested)
        {
            // A fresh completion source for each attempt, detached in finally so handlers from
            // earlier attempts do not pile up. Asynchronous continuations keep the loop from
            // running inside the Closed callback.
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Func<Exception?, Task> onClosed = _ => { closed.TrySetResult(); return Task.CompletedTask; };
            connection.Closed += onClosed;
            try
            {
                await connection.StartAsync(ct);
                _logger.LogInformation("hub[{Share}@{Url}]: connected", t.ShareName, t.ApiUrl);
                Mark(t, true);
                // Closed fires when the server closes the connection or automatic reconnect gives
                // up; the loop then retries after RetryDelay.
                await closed.Task.WaitAsync(ct);
                _logger.LogWarning("hub[{Share}@{Url}]: connection closed", t.ShareName, t.ApiUrl);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                _logger.LogWarning("hub[{Share}@{Url}]: connect failed: {Reason}", t.ShareName, t.ApiUrl, ex.Message);
            }
            finally
            {
                connection.Closed -= onClosed;
                // Runs on every exit path, including cancellation, so a stopped connection never
                // stays counted as up.
                Mark(t, false);
            }
            // Cancellation during the pause ends the loop and disposes the connection.
            try { await Task.Delay(RetryDelay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Mark(HubTarget t, bool up)
    {
        lock (_gate)
        {
            // Set semantics make a repeated mark harmless.
            if (up) _up.Add(t);
            else _up.Remove(t);
        }
        Publish();
    }

    /// <summary>Raises <see cref="HubConnectionChanged"/> when the any-connection-up answer differs from the last one raised.</summary>
    private void Publish()
    {
        bool any;
        lock (_gate)
        {
            any = _up.Count > 0;
            // Unchanged answers return early. The event is raised outside the lock so handlers
            // never run while holding _gate.
            if (_published == any) return;
            _published = any;
        }
        HubConnectionChanged?.Invoke(any);
    }

    /// <summary>
    /// Receives one push into the share folder that owns its path (the unnamed root for a path
    /// no named folder claims, else the first folder), and indexes the stored file.
    /// </summary>
    private async Task ReceivePushAsync(HubTarget t, FilePushCommand cmd, CancellationToken ct)
    {
        try
        {
            // Uses the descriptor captured in the target; a folder change alters the target and so
            // rebuilds the connection.
            var folders = ShareFolderSet.Parse(t.SyncFolder);
            if (folders.Count == 0)
            {
                _logger.LogWarning("push[{Share}]: the share has no folder for '{Path}'", t.ShareName, cmd.RelativePath);
                return;
            }
            // When Resolve finds no folder, the first folder receives the whole path unchanged.
            var (folder, rest) = ShareFolderSet.Resolve(folders, cmd.RelativePath) ?? new ShareFolderMatch(folders[0], cmd.RelativePath);
            // The share-qualified path is used for the index, while rest is the path inside the
            // folder that the handler writes to.
            var sharePath = ShareFolderSet.ToSharePath(folder, rest);
            // After the handler stores the file, it is indexed under the share path using the
            // stored time stamps, hash and size.
            var handler = new FilePushHandler(_http, _logger, stored => SyncService.IndexStoredFileAsync(_factory, t.ShareId, sharePath, stored.CreatedUtc, stored.ModifiedUtc, stored.Hash, stored.TotalBytes, ct));
            // The handler receives the command rewritten to the folder-relative path, rooted at
            // that folder.
            await handler.ReceiveAsync(folder.Path, t.ApiUrl, t.ApiKey, cmd with { RelativePath = rest }, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A failed push is logged and dropped; the connection keeps running.
            _logger.LogWarning(ex, "push[{Share}]: '{Path}' failed", t.ShareName, cmd.RelativePath);
        }
    }
}
