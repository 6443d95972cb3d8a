/*
 * Runs the client's background synchronization. Start launches two loops that run side by side on
 * one cancellation token. One loop scans each configured share's folder into a local file index,
 * reports unacknowledged entries to the server and applies the server's reconcile list, then
 * checks once per cycle for a client update. The other loop registers each share with the server
 * and raises ConnectionChanged. Both loops reread settings every cycle and sleep for the clamped
 * scan interval, waking early when SettingsStore raises Changed. Index rows carry a client stamp,
 * bumped on each local change, and a server stamp, copied from the client stamp after a successful
 * report; together they decide what is sent.
 */
namespace FileSync.Client.Services;

using System.Net.Http.Json;
using FileSync.Client.Data;
using FileSync.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

public class SyncService
{
    /// <summary>
    /// Every server call puts the key on its own request rather than on the shared client's default
    /// headers, because each share and each update attempt can use a different key.
    /// </summary>
    private const string ApiKeyHeader = "X-Api-Key";
    private readonly IDbContextFactory<FileIndexContext> _factory;
    private readonly SettingsStore _settings;
    private readonly PeerStore _peers;
    private readonly UdpPeerService _udp;
    private readonly ILogger<SyncService> _logger;

    private readonly HttpClient _http = CreateHttpClient();
    /// <summary>
    /// Each loop waits on its own semaphore, so one settings change wakes both loops. Both start at
    /// count 0, so nothing is pending at start-up.
    /// </summary>
    private readonly SemaphoreSlim _syncSettingsChanged = new(0);
    private readonly SemaphoreSlim _registrationSettingsChanged = new(0);
    /// <summary>
    /// Holds the share ids already passed to InitializeShareAsync by this instance. Only the sync
    /// loop touches it, so the cleanup runs once per share id per process.
    /// </summary>
    private readonly HashSet<int> _initializedShares = [];

    /// <summary>
    /// Download attempts per source when the received file's hash does not match. A failed transfer
    /// ends that source's attempts at once instead of using them up.
    /// </summary>
    private const int MaxHashRetries = 3;

    // Scratch folder under each sync root. Dot-prefixed so the scanner skips it.
    internal const string TempDirName = ".filesync.tmp";

    // Changes saved (and reported) in one scan checkpoint batch.
    private const int ScanCheckpointChanges = 50;

    // Part files older than this are swept when a share is first initialised.
    private static readonly TimeSpan PartialRetention = TimeSpan.FromDays(7);

    public event Action<bool>? ConnectionChanged;

    // Raised once a client update has been staged: the UI should shut down
    // cleanly so the detached helper process can swap the files in.
    public event Action? RestartRequested;

    // Set once an update has been staged; further update attempts are pointless
    // until the pending restart actually happens.
    private bool _updateStaged;

    /// <summary>
    /// Start sets both fields and Stop only cancels the token, so _worker stays set after Stop and
    /// a later Start returns without doing anything.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _worker;

    public SyncService(
        IDbContextFactory<FileIndexContext> factory,
        SettingsStore settings,
        PeerStore peers,
        UdpPeerService udp,
        ILogger<SyncService> logger)
    {
        _factory = factory;
        _settings = settings;
        _peers = peers;
        _udp = udp;
        _logger = logger;
        // Subscribing in the constructor means edits made before Start still leave counts on both
        // semaphores. Each loop then returns early from its first wait.
        _settings.Changed += OnSettingsChanged;
    }

    public void Start()
    {
        if (_worker != null) return;
        _cts = new CancellationTokenSource();
        // The loops run on the thread pool, so every event this class raises comes from a
        // background thread.
        _worker = Task.Run(() => RunWorkersAsync(_cts.Token));
    }

    public void Stop() => _cts?.Cancel();

    private void OnSettingsChanged()
    {
        // There is one release per loop semaphore. Repeated changes made before a loop waits pile
        // up as extra counts, and WaitForSettingsOrIntervalAsync drains them in one go.
        _syncSettingsChanged.Release();
        _registrationSettingsChanged.Release();
    }

    private static HttpClient CreateHttpClient() => new();

    // A zero or negative configured interval would spin every loop hot.
    private static TimeSpan Clamp(TimeSpan interval) =>
        interval < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : interval;

    /// <summary>
    /// The combined task completes only after both loops have returned, which each loop does on
    /// cancellation.
    /// </summary>
    private Task RunWorkersAsync(CancellationToken ct) =>
        Task.WhenAll(RunSyncLoopAsync(ct), RunRegistrationLoopAsync(ct));

    private async Task RunSyncLoopAsync(CancellationToken ct)
    {
        // Schema setup runs once before the first cycle. A failure is logged and the loop still
        // starts. Cancellation during setup ends the loop before it scans anything.
        try
        {
            await using var db = await _factory.CreateDbContextAsync(ct);
            await db.Database.EnsureCreatedAsync(ct);
            SchemaMigration.UpgradeFileIndex(db);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { _logger.LogError(ex, "files.db schema init failed"); }

        while (!ct.IsCancellationRequested)
        {
            // Global settings and the share list are read again each cycle, so edits take effect
            // on the next pass without a restart.
            var global = _settings.Load();
            var currentInterval = Clamp(global.ScanInterval);
            var shares = _settings.LoadShares();
            foreach (var s in shares)
            {
                if (ct.IsCancellationRequested) break;

                // The snapshot passes the clamped interval, not the raw configured one, to every
                // step of this share.
                var ctx = new ShareContext(
                    global.ClientName, global.ApiUrl, s.Id, s.FileShareName,
                    s.SyncFolder, s.ApiKey, currentInterval, global.KeepDeletedFiles);

                // This does real work only the first time a share id appears. It catches its own
                // errors, so it never stops the steps after it.
                await InitializeShareAsync(ctx, ct);
                // Per share the order is scan, report, reconcile: the index is refreshed, its
                // changes are uploaded, and only then are the server's actions applied. A step
                // that throws is logged and the next one still runs. A cancelled step returns from
                // the whole loop.
                if (!await StepAsync($"scan[{ctx.FileShareName}]", ct, () => ScanOnceAsync(ctx, ct))) return;
                if (!await StepAsync($"report[{ctx.FileShareName}]", ct, () => ReportOnceAsync(ctx, ct))) return;
                if (!await StepAsync($"reconcile[{ctx.FileShareName}]", ct, () => ReconcileOnceAsync(ctx, ct))) return;
            }

            // The update check runs once per cycle, after every share.
            if (!await StepAsync("update", ct,
                    () => UpdateOnceAsync(global, UpdateKeysOf(shares), ct))) return;

            // A cancelled wait surfaces as OperationCanceledException and ends the loop.
            try { await WaitForSettingsOrIntervalAsync(_syncSettingsChanged, currentInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    // The distinct non-blank keys, in config order.
    internal static List<string> UpdateKeysOf(IEnumerable<ShareConfig> shares) =>
        shares.Select(s => s.ApiKey).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.Ordinal).ToList();

    // Registration runs once per share on this cadence.
    private async Task RunRegistrationLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var global = _settings.Load();
            var currentInterval = Clamp(global.ScanInterval);
            var shares = _settings.LoadShares();

            // Stays false when there are no shares or none reached the server, so listeners then
            // receive false.
            bool anyReached = false;
            foreach (var s in shares)
            {
                if (ct.IsCancellationRequested) return;
                var ctx = new ShareContext(
                    global.ClientName, global.ApiUrl, s.Id, s.FileShareName,
                    s.SyncFolder, s.ApiKey, currentInterval, global.KeepDeletedFiles);

                // The |= keeps earlier successes. If RegisterOnceAsync throws, the assignment
                // never completes and anyReached keeps its previous value.
                if (!await StepAsync($"register[{ctx.FileShareName}]", ct,
                        async () => anyReached |= await RegisterOnceAsync(ctx, ct))) return;
            }

            // Raised every cycle even when the value has not changed.
            ConnectionChanged?.Invoke(anyReached);

            try { await WaitForSettingsOrIntervalAsync(_registrationSettingsChanged, currentInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    // Wakes up at the configured interval, or earlier if SettingsStore announces
    // a change, draining any further pending signals.
    private static async Task WaitForSettingsOrIntervalAsync(
        SemaphoreSlim signal, TimeSpan interval, CancellationToken ct)
    {
        // WaitAsync returns true when signalled before the interval ends. The Wait(0) calls then
        // consume any remaining counts, so three quick changes cause one early wake rather than
        // three. A timeout returns false and drains nothing. Cancellation throws to the caller.
        if (await signal.WaitAsync(interval, ct))
            while (signal.Wait(0)) { }
    }

    private async Task InitializeShareAsync(ShareContext ctx, CancellationToken ct)
    {
        // HashSet.Add returns false for an id seen before. The id is added before the work runs,
        // so a failed cleanup is not retried.
        if (!_initializedShares.Add(ctx.ShareId)) return;

        try
        {
            // Stale part files from earlier runs are removed first.
            if (!string.IsNullOrWhiteSpace(ctx.SyncFolder))
                PartFile.SweepStale(Path.Combine(ctx.SyncFolder, TempDirName), PartialRetention, _logger);

            // The dot folders are matched by lowering the stored path, so '.FileSync.Tmp/x'
            // matches too. Only the share root is checked: 'Docs/.filesync.tmp/x' does not match.
            await using var db = await _factory.CreateDbContextAsync(ct);
            const string tempDir = TempDirName;
            var tempPrefix = tempDir + "/";
            const string deletedDir = ".filesync.deleted";
            var deletedPrefix = deletedDir + "/";
            // Entries indexed under the temp or delete-history folders are tombstoned.
            var stale = await db.Files
                .Where(f => f.ShareId == ctx.ShareId
                    && (f.RelativePath.ToLower() == tempDir
                        || f.RelativePath.ToLower().StartsWith(tempPrefix)
                        || f.RelativePath.ToLower() == deletedDir
                        || f.RelativePath.ToLower().StartsWith(deletedPrefix)))
                .ToListAsync(ct);
            // Only entries not yet deleted are re-stamped, and their new client stamp makes
            // ReportOnceAsync send the deletion. Already deleted entries keep their old stamp.
            var now = DateTime.UtcNow;
            foreach (var f in stale.Where(f => !f.Deleted)) { f.Deleted = true; f.CapturedOnClientUtc = now; }
            if (stale.Count > 0) await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // Any failure is logged only at debug level and leaves the following scan unaffected.
            _logger.LogDebug("download: temp cleanup skipped for '{Share}': {Reason}", ctx.FileShareName, ex.Message);
        }
    }

    // Swallows a throwing iteration so one failure cannot kill the owning loop, but
    // lets cancellation through (returning false) as the normal shutdown wind-down.
    private async Task<bool> StepAsync(string name, CancellationToken ct, Func<Task> step)
    {
        // The when filter passes only cancellation caused by ct as a shutdown. An
        // OperationCanceledException from elsewhere, such as an HTTP timeout, falls to the general
        // catch, is logged as a failure, and the loop carries on.
        try { await step(); return true; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        catch (Exception ex) { _logger.LogError(ex, "{Step} step failed", name); return true; }
    }

    /// <summary>
    /// All four values must be non-blank before any server call. Scanning does not use this check,
    /// so a share with only a folder configured is still indexed locally.
    /// </summary>
    private static bool HasServerSettings(ShareContext c) =>
        !string.IsNullOrWhiteSpace(c.ClientName)
        && !string.IsNullOrWhiteSpace(c.FileShareName)
        && !string.IsNullOrWhiteSpace(c.ApiUrl)
        && !string.IsNullOrWhiteSpace(c.ApiKey);

    // The rule lives in the shared SyncPaths so every check matches the same way.
    private static bool IsReservedPath(string rel) => SyncPaths.IsReserved(rel);

    private async Task ReconcileOnceAsync(ShareContext s, CancellationToken ct)
    {
        // With incomplete settings or a missing folder, nothing is requested and nothing changes
        // on disk.
        if (!HasServerSettings(s)) return;
        var root = s.SyncFolder;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;

        // The client name is escaped so a name containing spaces or '&' stays one query value.
        var url = $"{s.ApiUrl.TrimEnd('/')}/api/files/reconcile?clientName={Uri.EscapeDataString(s.ClientName)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add(ApiKeyHeader, s.ApiKey);

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("reconcile: /files/reconcile returned {StatusCode}", (int)response.StatusCode);
            return;
        }

        var list = await response.Content.ReadFromJsonAsync<ReconcileResponse>(cancellationToken: ct);
        // A body that deserializes to null, or an empty list, means there is nothing to apply.
        if (list is null || list.Files.Count == 0) return;
        _logger.LogInformation("reconcile: {Count} action(s) from server", list.Files.Count);

        // Deletions need no peer.
        foreach (var f in list.Files.Where(f => f.Deleted && !IsReservedPath(f.RelativePath)))
        {
            // Deletions are applied before any download and need no peer. Reserved paths are
            // filtered out of both passes.
            ct.ThrowIfCancellationRequested();
            DeleteLocalFile(root, f.RelativePath, s.KeepDeletedFiles);
        }

        // Each path is fetched from a peer holding its newest content.
        foreach (var group in list.Files.Where(f => !f.Deleted && !IsReservedPath(f.RelativePath)).GroupBy(f => f.RelativePath))
        {
            ct.ThrowIfCancellationRequested();
            // MaxBy picks the entry with the newest ModifiedUtc, taking the first on a tie. Every
            // peer reporting that entry's hash is a valid source. Example: A has h1 at 10:00, B
            // and C have h2 at 11:00; latest is B's entry and the sources are B and C.
            var latest = group.MaxBy(f => f.ModifiedUtc)!;
            var sources = group.Where(f => f.Hash == latest.Hash).ToList();
            _logger.LogInformation("reconcile: want '{Path}' from [{Peers}]",
                latest.RelativePath, string.Join(", ", sources.Select(src => src.ClientName)));

            // A path that does not resolve to a destination inside the sync folder is skipped for
            // every source.
            if (!TryResolveDest(root, latest.RelativePath, out var dest)) continue;
            var tmpDir = Path.Combine(Path.GetFullPath(root), TempDirName);

            // Sources are tried in order until one write succeeds. A failed download moves
            // straight to the next source. A hash mismatch retries the same source up to
            // MaxHashRetries times.
            foreach (var source in sources)
            {
                bool written = false;
                for (int attempt = 1; attempt <= MaxHashRetries; attempt++)
                {
                    ct.ThrowIfCancellationRequested();
                    // The temp folder is recreated on each attempt, so a folder removed between
                    // attempts does not break the download.
                    Directory.CreateDirectory(tmpDir);
                    var tmp = PartFile.PathFor(tmpDir, source.Hash);

                    // A kept part file for this exact content resumes the transfer
                    // at its block boundary instead of restarting it (PartFile).
                    var startBlock = PartFile.ResumeBlock(tmp, source.Hash, _logger);
                    var ok = await _udp.DownloadAsync(
                        s.ApiKey, source.ClientName, source.RelativePath, tmp, ct, startBlock,
                        blocks => PartFile.SaveProgress(tmp, source.Hash, blocks));
                    // A failed download does not delete the part file here, so its saved progress
                    // remains on disk.
                    if (!ok) break;
                    // The whole received file is rehashed, and the comparison ignores case. On a
                    // mismatch the part file is deleted before the retry.
                    var actual = ComputeHash(tmp);
                    if (!string.Equals(actual, source.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning(
                            "reconcile: hash mismatch for '{RelativePath}' from {ClientName} (attempt {Attempt}/{MaxAttempts})",
                            source.RelativePath, source.ClientName, attempt, MaxHashRetries);
                        PartFile.Delete(tmp);
                        continue;
                    }

                    // The part file is deleted after the move attempt whether or not the move
                    // succeeded. Because break only leaves the attempt loop, a failed move falls
                    // through to the next source.
                    written = MoveIntoPlace(tmp, dest, source);
                    if (written) _logger.LogInformation("reconcile: wrote '{Path}' from {ClientName}", source.RelativePath, source.ClientName);
                    PartFile.Delete(tmp);
                    break;
                }
                if (written) break;
            }
        }
    }

    private bool TryResolveDest(string syncFolder, string relativePath, out string dest) =>
        SyncFileWriter.TryResolveDest(syncFolder, relativePath, _logger, out dest);

    private bool MoveIntoPlace(string tmp, string dest, ReconcileAction action) =>
        SyncFileWriter.MoveIntoPlace(tmp, dest, action.CreatedUtc, action.ModifiedUtc, _logger);

    private void DeleteLocalFile(string syncFolder, string relativePath, bool keepDeleted)
    {
        // With keepDeleted set, the path goes to DeletedFileStore.TryKeep without the destination
        // check or the existence test below.
        if (keepDeleted)
        {
            DeletedFileStore.TryKeep(syncFolder, relativePath, _logger, null);
            return;
        }
        // A missing file is a no-op. A delete failure is logged but not rethrown, so the other
        // deletions and downloads still run.
        if (!TryResolveDest(syncFolder, relativePath, out var path)) return;
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                _logger.LogInformation("reconcile: deleted '{RelativePath}' (removed on a peer)", relativePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "reconcile: failed to delete '{RelativePath}'", relativePath);
        }
    }

    // Returns false when settings are missing, the request fails or times out,
    // or the server rejects our API key (401/403); any other answer counts as
    // the server having been reached.
    private async Task<bool> RegisterOnceAsync(ShareContext s, CancellationToken ct)
    {
        // Missing settings count as not reached, so such a share cannot make ConnectionChanged
        // true.
        if (!HasServerSettings(s)) return false;
        // The interval is sent in whole seconds and is at least 1. Example: 90.7 s gives
        // Math.Max(1, 90.7) = 90.7, which the cast truncates to 90.
        var req = new RegisterClientRequest(s.ClientName, s.FileShareName, _udp.Port,
            (int)Math.Max(1, s.ScanInterval.TotalSeconds), AppInfo.Version);

        var url = $"{s.ApiUrl.TrimEnd('/')}/api/clients";
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(req) };
        request.Headers.Add(ApiKeyHeader, s.ApiKey);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested)) // client's own timeout, not shutdown
        {
            // Network errors and client timeouts count as not reached. Cancellation by ct
            // propagates so StepAsync can end the loop.
            return false;
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("register[{Share}]: server returned {StatusCode}", s.FileShareName, (int)response.StatusCode);
                // Any other failure status, such as 500, still means the server answered, so it
                // counts as reached. Only 401 and 403 count as not reached.
                return response.StatusCode is not (System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden);
            }

            var result = await response.Content.ReadFromJsonAsync<RegisterClientResponse>(cancellationToken: ct);
            // A body that deserializes to null counts as reached, with nothing to apply.
            if (result is null) return true;

            // Resync only clears server stamps in the index. The entries are actually resent by
            // the next report step, which follows the scan on the sync loop.
            if (result.ResyncRequired) await MarkShareForResyncAsync(s.ShareId, ct);

            // Persist the share id and name resolved by the server, healing stale
            // or blank settings.
            if (result.FileShareId > 0)
                _settings.UpdateShareIdentity(s.ShareId, result.FileShareId, result.FileShareName);

            await _peers.SaveAsync(s.ShareId, result.Clients, ct);

            try
            {
                // The rendezvous host is the API server's host.
                var host = new Uri(s.ApiUrl).Host;
                // A bad ApiUrl or a bind failure is logged and registration still counts as
                // reached. Cancellation is rethrown.
                await _udp.BindToRendezvousAsync(host, result.RendezvousUdpPort, s.FileShareName, s.ApiKey, s.ClientName, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _logger.LogWarning(ex, "register[{Share}]: rendezvous bind failed", s.FileShareName); }

            return true;
        }
    }

    // The server has lost our entries: clear the acknowledgements so everything
    // is reported again.
    private async Task MarkShareForResyncAsync(int shareId, CancellationToken ct)
    {
        // The log passes the local share id in the Share slot, not the share name.
        var count = await ClearServerAcknowledgementsAsync(_factory, shareId, ct);
        if (count > 0)
            _logger.LogInformation("register[{Share}]: server has no record of us — resending {Count} file entries", shareId, count);
    }

    // Clears the "already reported" mark on entries known to have been uploaded
    // before (CapturedOnServerUtc != null) so ReportOnce resends them. Returns
    // how many entries were marked.
    internal static async Task<int> ClearServerAcknowledgementsAsync(
        IDbContextFactory<FileIndexContext> factory, int shareId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // ExecuteUpdateAsync sends one bulk UPDATE without loading entities and returns the
        // affected row count. Entries whose server stamp is already null are not counted.
        return await db.Files
            .Where(f => f.ShareId == shareId && f.CapturedOnServerUtc != null)
            .ExecuteUpdateAsync(f => f.SetProperty(e => e.CapturedOnServerUtc, (DateTime?)null), ct);
    }

    private async Task ReportOnceAsync(ShareContext s, CancellationToken ct)
    {
        if (!HasServerSettings(s)) return;

        await using var db = await _factory.CreateDbContextAsync(ct);

        // Pending means never acknowledged, or changed since the last acknowledgement. Tombstones
        // are included, so deletions reach the server. All pending entries go in one request,
        // however many there are.
        var pending = await db.Files
            .Where(f => f.ShareId == s.ShareId && (f.CapturedOnServerUtc == null || f.CapturedOnClientUtc > f.CapturedOnServerUtc))
            .ToListAsync(ct);

        if (pending.Count == 0) return;

        var request = new StoreFilesRequest(
            s.ClientName,
            pending.Select(f => new FileMetadata(f.RelativePath, f.CreatedUtc, f.ModifiedUtc, f.Hash, f.Deleted, f.SizeBytes)).ToList());

        var url = $"{s.ApiUrl.TrimEnd('/')}/api/files";
        using var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(request) };
        message.Headers.Add(ApiKeyHeader, s.ApiKey);
        using var response = await _http.SendAsync(message, ct);
        if (!response.IsSuccessStatusCode)
        {
            // Nothing is marked on failure, so the same entries are sent again next time.
            _logger.LogWarning("report: server returned {StatusCode}", (int)response.StatusCode);
            return;
        }

        // The acknowledgement copies the stamp that was sent rather than the current time, so the
        // next query finds an entry only if it changes again.
        foreach (var f in pending)
            f.CapturedOnServerUtc = f.CapturedOnClientUtc;

        await db.SaveChangesAsync(ct);
    }

    private async Task ScanOnceAsync(ShareContext settings, CancellationToken ct)
    {
        var root = settings.SyncFolder;
        if (string.IsNullOrWhiteSpace(root))
        {
            _logger.LogWarning("scan[{Share}]: no sync folder configured", settings.FileShareName);
            return;
        }
        if (!Directory.Exists(root))
        {
            _logger.LogWarning("scan[{Share}]: folder does not exist or is unavailable: '{Root}'", settings.FileShareName, root);
            return;
        }

        // Reparse points are skipped, so symbolic links and junctions are not followed.
        // Inaccessible folders are skipped without an error.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        var now = DateTime.UtcNow;

        await using var db = await _factory.CreateDbContextAsync(ct);
        // The whole share's index is loaded keyed by path with the default ordinal, case-sensitive
        // comparer, so 'A.txt' and 'a.txt' are separate entries.
        var existing = await db.Files
            .Where(f => f.ShareId == settings.ShareId)
            .ToDictionaryAsync(f => f.RelativePath, ct);

        var seen = new HashSet<string>();
        int discoveredChanges = 0;
        int checkpointChanges = 0;
        bool firstDiscoveryReported = false;

        _logger.LogInformation("scan[{Share}]: started '{Root}' ({ExistingCount} indexed files)", settings.FileShareName, root, existing.Count);

        // Paths are normalized to forward slashes so they match stored keys. Each candidate's size
        // is read here, only for ordering.
        var candidates = Directory
            .EnumerateFiles(root, "*", options)
            .Select(file => new ScanCandidate(file, Path.GetRelativePath(root, file).Replace('\\', '/'), GetLengthForDiscoveryOrdering(file)))
            .Where(file => !IsReservedPath(file.RelativePath));

        // OrderBy buffers the whole enumeration before the first file is handled, so files created
        // after this point wait for the next scan.
        foreach (var candidate in OrderScanCandidates(candidates, existing.Keys))
        {
            ct.ThrowIfCancellationRequested();

            var file = candidate.FullPath;
            try
            {
                var fileInfo = new FileInfo(file);
                var relativePath = candidate.RelativePath;
                if (IsReservedPath(relativePath)) continue;

                // The path is marked as seen before hashing, so a file that cannot be read this
                // time keeps its entry instead of being tombstoned below.
                seen.Add(relativePath);

                if (existing.TryGetValue(relativePath, out var dbEntry))
                {
                    // An entry is rehashed when it was tombstoned or its write time is newer than
                    // the stored one. A file whose write time moved backwards is not treated as
                    // changed.
                    if (dbEntry.Deleted || fileInfo.LastWriteTimeUtc > dbEntry.ModifiedUtc)
                    {
                        dbEntry.CreatedUtc = fileInfo.CreationTimeUtc;
                        dbEntry.ModifiedUtc = fileInfo.LastWriteTimeUtc;
                        dbEntry.Hash = ComputeHash(file);
                        dbEntry.SizeBytes = fileInfo.Length;
                        dbEntry.Deleted = false;
                        dbEntry.CapturedOnClientUtc = now;
                        discoveredChanges++;
                        checkpointChanges++;
                    }
                    else if (NeedsSizeBackfill(dbEntry))
                    {
                        // A backfill changes only the size and client stamp. It counts toward the
                        // checkpoint batch but not toward discoveredChanges.
                        dbEntry.SizeBytes = fileInfo.Length;
                        dbEntry.CapturedOnClientUtc = now;
                        checkpointChanges++;
                    }
                }
                else
                {
                    db.Files.Add(new FileEntry
                    {
                        ShareId = settings.ShareId,
                        RelativePath = relativePath,
                        CreatedUtc = fileInfo.CreationTimeUtc,
                        ModifiedUtc = fileInfo.LastWriteTimeUtc,
                        Hash = ComputeHash(file),
                        SizeBytes = fileInfo.Length,
                        CapturedOnClientUtc = now,
                    });
                    discoveredChanges++;
                    checkpointChanges++;
                }

                // Example: the first new file gives checkpointChanges 1, discoveredChanges 1 and
                // firstDiscoveryReported false, so it is saved and reported at once. After that, a
                // save happens each time checkpointChanges reaches 50.
                if (ShouldCheckpoint(checkpointChanges, discoveredChanges, firstDiscoveryReported))
                {
                    // This flag is set only after a real change is saved. Backfill-only
                    // checkpoints leave it false, so the first real discovery is still saved
                    // immediately.
                    firstDiscoveryReported |= discoveredChanges > 0;
                    await SaveAndReportScanCheckpointAsync(db, settings, discoveredChanges, ct);
                    checkpointChanges = 0;
                }
            }
            catch (IOException ex)
            {
                _logger.LogDebug("scan: skipped '{File}': {Reason}", file, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogDebug("scan: skipped '{File}': {Reason}", file, ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "scan: skipped '{File}'", file);
            }
        }

        // Unseen live entries become tombstones stamped now. Unseen tombstones the server has
        // already acknowledged (server stamp at or after client stamp) are removed from the index.
        // Tombstones not yet reported stay until a report acknowledges them.
        foreach (var (relativePath, entry) in existing)
        {
            if (!seen.Contains(relativePath))
            {
                if (!entry.Deleted)
                {
                    entry.Deleted = true;
                    entry.CapturedOnClientUtc = now;
                }
                else if (entry.CapturedOnServerUtc is { } onServer && onServer >= entry.CapturedOnClientUtc)
                    db.Files.Remove(entry);
            }
        }

        // The final save also writes changes made after the last checkpoint.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("scan[{Share}]: completed ({SeenCount} files, {ChangedCount} changed)", settings.FileShareName, seen.Count, discoveredChanges);
    }

    private async Task SaveAndReportScanCheckpointAsync(FileIndexContext db, ShareContext settings, int discoveredChanges, CancellationToken ct)
    {
        // The save comes first so that ReportOnceAsync, which opens its own context, reads the new
        // rows. StepAsync absorbs report failures, so the scan goes on.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("scan[{Share}]: checkpointed {ChangedCount} changed files", settings.FileShareName, discoveredChanges);
        await StepAsync($"report[{settings.FileShareName}] checkpoint", ct, () => ReportOnceAsync(settings, ct));
    }

    private static string ComputeHash(string path) => ContentHash.OfFile(path);

    // Size is a file system metadata read. An unreadable path sorts last; the
    // scan loop then logs its real error.
    private static long GetLengthForDiscoveryOrdering(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            return long.MaxValue;
        }
    }

    // The first discovered change is saved and reported at once; after that,
    // changes are saved in batches.
    internal static bool ShouldCheckpoint(int checkpointChanges, int discoveredChanges, bool firstDiscoveryReported) =>
        checkpointChanges > 0 && ((discoveredChanges > 0 && !firstDiscoveryReported) || checkpointChanges >= ScanCheckpointChanges);

    // Entries indexed without a size get it filled in on the next scan.
    internal static bool NeedsSizeBackfill(FileEntry entry) => entry.SizeBytes is null;

    // Newly discovered files come first, smallest first, so the first changes are
    // indexed and reported quickly; already indexed files follow.
    internal static IOrderedEnumerable<ScanCandidate> OrderScanCandidates(
        IEnumerable<ScanCandidate> candidates, IEnumerable<string> existingPaths)
    {
        // Example: new files of 5 KB and 1 KB and an indexed file of 1 byte are ordered 1 KB, 5
        // KB, then the indexed file. Indexed files all share sort key 0, so the stable sort keeps
        // their enumeration order.
        var indexed = existingPaths.ToHashSet();
        return candidates
            .OrderBy(file => indexed.Contains(file.RelativePath) ? 1 : 0)
            .ThenBy(file => indexed.Contains(file.RelativePath) ? 0 : file.Length);
    }

    /// <summary>
    /// A per-cycle snapshot of global and share settings. KeepDeletedFiles defaults to false.
    /// </summary>
    internal sealed record ShareContext(
        string ClientName,
        string ApiUrl,
        int ShareId,
        string FileShareName,
        string SyncFolder,
        string ApiKey,
        TimeSpan ScanInterval,
        bool KeepDeletedFiles = false);

    /// <summary>
    /// Length is long.MaxValue when the size could not be read.
    /// </summary>
    internal sealed record ScanCandidate(string FullPath, string RelativePath, long Length);

    private async Task UpdateOnceAsync(AppSettings s, IReadOnlyList<string> apiKeys, CancellationToken ct)
    {
        // The check is skipped once an update is staged, when AutoUpdate is off, with no URL, or
        // with no usable key.
        if (_updateStaged || !s.AutoUpdate || string.IsNullOrWhiteSpace(s.ApiUrl) || apiKeys.Count == 0) return;

        var current = AppInfo.Version;
        var baseUrl = s.ApiUrl.TrimEnd('/');
        var (manifest, manifestKey, rejectedByAll) = await ResolveManifestAsync(
            apiKeys, (key, c) => GetManifestAsync(baseUrl, key, c), ct);
        if (rejectedByAll)
            _logger.LogWarning("update: all {Count} configured API key(s) were rejected by {Url} — this client cannot update", apiKeys.Count, baseUrl);
        // Any version string that differs ordinally from the current one triggers an update,
        // including a lower one. A null manifest ends the check quietly.
        if (manifest is null || manifestKey is null || string.Equals(manifest.Version, current, StringComparison.Ordinal))
            return;

        // Only two identifiers are chosen, so any non-Windows system looks for the linux-x64
        // package.
        var rid = OperatingSystem.IsWindows() ? "win-x64" : "linux-x64";
        var artifact = manifest.Artifacts.FirstOrDefault(a => a.Rid == rid);
        if (artifact is null)
        {
            _logger.LogWarning("update: server has {Version} but no package for {Rid}", manifest.Version, rid);
            return;
        }

        _logger.LogInformation("update: server hosts {Hosted} (current {Current}) — downloading {Rid}",
            manifest.Version, current, rid);
        // The package is fetched with the key that returned the manifest.
        var bytes = await DownloadPackageAsync(baseUrl, manifestKey, rid, ct);
        if (bytes is null) return;

        // Integrity first: a corrupted or truncated package must never reach the
        // point of overwriting live binaries.
        var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        // Hex digits are compared ignoring case, so an uppercase hash in the manifest still
        // matches.
        if (!string.Equals(actual, artifact.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("update: sha256 mismatch for {Rid} (expected {Expected}, got {Actual}) — skipping",
                rid, artifact.Sha256, actual);
            return;
        }

        var stageDir = Path.Combine(Path.GetTempPath(), "filesync-update", manifest.Version);
        // Each version gets its own staging folder. Any existing one is deleted first so leftovers
        // from an earlier extraction cannot mix in.
        if (Directory.Exists(stageDir)) Directory.Delete(stageDir, recursive: true);
        Directory.CreateDirectory(stageDir);
        using (var ms = new MemoryStream(bytes))
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
            zip.ExtractToDirectory(stageDir, overwriteFiles: true);

        _logger.LogInformation("update: staged {Version}, restarting to apply", manifest.Version);
        // The flag is set before the helper is launched, so later cycles skip the update check
        // even if no restart follows.
        _updateStaged = true;
        UpdateApplier.LaunchHelper(AppContext.BaseDirectory, stageDir, _logger);
        RestartRequested?.Invoke();
    }

    // Tries each configured key in turn until one is not rejected.
    internal static async Task<(UpdateManifest? Manifest, string? ManifestKey, bool RejectedByAll)> ResolveManifestAsync(
        IReadOnlyList<string> apiKeys,
        Func<string, CancellationToken, Task<(UpdateManifest? Manifest, bool Rejected)>> fetch,
        CancellationToken ct)
    {
        // Returns at the first key that is not rejected, even if its manifest is null, without
        // trying later keys. RejectedByAll is true only when every key was rejected, and an empty
        // list gives false. Example: keys a, b, c; a is rejected and b gets 500, giving (null, b,
        // false).
        int rejected = 0;
        foreach (var key in apiKeys)
        {
            // An exception from fetch leaves the loop and reaches the caller, so later keys are
            // not tried.
            var (manifest, wasRejected) = await fetch(key, ct);
            if (wasRejected) { rejected++; continue; }
            return (manifest, key, false);
        }
        return (null, null, rejected > 0 && rejected == apiKeys.Count);
    }

    // Second tuple element is true when the server answered 401/403 — that key's problem,
    // not the server's — so the caller can move on to the next one.
    private async Task<(UpdateManifest? Manifest, bool Rejected)> GetManifestAsync(
        string baseUrl, string apiKey, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/update/manifest");
        request.Headers.Add(ApiKeyHeader, apiKey);
        using var response = await _http.SendAsync(request, ct);
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            _logger.LogDebug("update: manifest request rejected ({Status}) — trying the next configured key", (int)response.StatusCode);
            return (null, true);
        }
        // Other failures are not rejections, so ResolveManifestAsync stops at this key.
        if (!response.IsSuccessStatusCode) return (null, false);
        return (await response.Content.ReadFromJsonAsync<UpdateManifest>(cancellationToken: ct), false);
    }

    private async Task<byte[]?> DownloadPackageAsync(string baseUrl, string apiKey, string rid, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/update/{rid}");
        request.Headers.Add(ApiKeyHeader, apiKey);
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("update: package download for {Rid} returned {Status}", rid, (int)response.StatusCode);
            return null;
        }
        // The whole package is read into memory, because both the hash check and the zip
        // extraction work from the byte array.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
}
