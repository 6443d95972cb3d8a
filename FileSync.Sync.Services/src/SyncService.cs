using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

using FileSync.Dto;

using FileSync.Sync.Data;

using FileSync.Sync.Services.Media;
using FileSync.Sync.Services.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;


namespace FileSync.Sync.Services;

public class SyncService
{
	private const string ApiKeyHeader = "X-Api-Key";
	private const string InternalHeader = "X-FileSync-Internal";
	private readonly IDbContextFactory<FileIndexContext> _factory; private readonly SettingsStore _settings; private readonly PeerStore _peers; private readonly UdpPeerService _udp; private readonly ILogger<SyncService> _logger;
	private CancellationTokenSource? _cts; private Task? _worker;

	/// <summary>
	/// The server list of the previous cycle, so the per-server tables are pruned the first
	/// time a list arrives and then only when it differs.
	/// </summary>
	private List<int>? _lastKnownServerIds;
	internal HttpClient Http { get; init; } = CreateHttpClient();
	private readonly SemaphoreSlim _syncSettingsChanged = new(0);
	private readonly SemaphoreSlim _registrationSettingsChanged = new(0);
	internal SyncFileStores Stores { get; }
	public DiskSpaceGuard? Space { get; set; }
	public InternalIdentity? Internal { get; set; }
	private const int MediaBatch = 10;

	/// <summary>
	/// The model store and analyser are replaceable so a test can feed a scripted analyser
	/// and a generated model set through the real loop.
	/// </summary>
	internal ModelStore Models { get; init; } = new(Path.Combine(AppContext.BaseDirectory, "models"));
	internal Func<string, IPhotoAnalyzer> AnalyzerFactory { get; init; } = directory => new PhotoAnalyzer(directory);
	internal Func<bool> OnBattery { get; init; } = PowerStatus.OnBattery;
	private IPhotoAnalyzer? _analyzer; private string? _analyzerVersion;
	// A lease that comes back empty is remembered for this long, per share, server and kind,
	// so an idle share does not cost a request every cycle.
	internal static readonly TimeSpan MediaQuietPeriod = TimeSpan.FromMinutes(10);
	internal static readonly TimeSpan MediaBudget = TimeSpan.FromSeconds(60);
	private readonly HashSet<(int ShareId, int ServerId)> _releaseChecked = new();
	private readonly HashSet<int> _scannedThisRun = new();
	private readonly Dictionary<(int ShareId, int ServerId, MediaWorkKind Kind), DateTime> _mediaQuietUntil = new();
	private readonly HashSet<int> _mediaUnsupported = new();
	private const int MaxHashRetries = 3;
	private static readonly TimeSpan PartialRetention = TimeSpan.FromDays(7);
	internal const string TempDirName = ".filesync.tmp";

	private const int ReportEveryWrites = 25;
	internal static readonly TimeSpan SlowScan = TimeSpan.FromMinutes(1);
	private const int AckChunkRows = 200;
	private const int ReleaseChunkPaths = 500;
	private const int ScanCheckpointChanges = 50;
	private static readonly JsonSerializerOptions MediaJson = new(JsonSerializerDefaults.Web);
	private bool _updateStaged;
	/// <summary>True only in a Debug build.</summary>
	private const bool IsDebugBuild =
#if DEBUG
		true;
#else
		false;
#endif
	/// <summary>
	/// Add the internal-process marker iff the server being called is the one this process
	/// was launched to talk to. A client working a *different* server must not carry this
	/// process's token to it.
	/// </summary>
	private void AddInternalMarker(HttpRequestMessage request, string apiUrl)
	{
		var token = Internal?.TokenFor(apiUrl);
		if (!string.IsNullOrEmpty(token))
			request.Headers.Add(InternalHeader, token);
	}

	/// <summary>Raised after each registration round with whether any server was reached.</summary>
	public event Action<bool>? ConnectionChanged;

	/// <summary>Set by the host, which is the thing that can relaunch a process.</summary>
	public event Action? RestartRequested;

	public SyncService(
		IDbContextFactory<FileIndexContext> factory, SettingsStore settings, PeerStore peers,
		UdpPeerService udp, SyncFileStores stores, ILogger<SyncService> logger)
	{
		_factory = factory; _settings = settings; _peers = peers; _udp = udp; Stores = stores; _logger = logger;
		_settings.Changed += OnSettingsChanged;
	}

	/// <summary>Start the background sync loops. No-op if already started.</summary>
	public void Start()
	{
		if (_worker is not null) return;
		_cts = new CancellationTokenSource();
		_worker = Task.Run(() => RunWorkersAsync(_cts.Token));
	}

	/// <summary>Stop the background sync loops; await the returned task to wait for them.</summary>
	public void Stop() => _cts?.Cancel();

	/// <summary>Cancels the loops and waits up to <paramref name="timeout"/> for them to exit; false if they did not.</summary>
	public async Task<bool> StopAsync(TimeSpan timeout)
	{
		_cts?.Cancel();
		var worker = _worker;
		if (worker is null)
			return true;

		var exited = await WaitForExitAsync(worker, timeout);
		if (exited)
			_worker = null;
		return exited;
	}

	internal static async Task<bool> WaitForExitAsync(Task worker, TimeSpan timeout)
	{
		try
		{
			await worker.WaitAsync(timeout);
			return true;
		}
		catch (TimeoutException)
		{
			return false;
		}
		catch
		{
			return true;
		}
	}

	private void OnSettingsChanged()
	{
		_syncSettingsChanged.Release();
		_registrationSettingsChanged.Release();
	}

	private static HttpClient CreateHttpClient()
	{
		// Default certificate validation is kept.
		return new HttpClient();
	}

	private static TimeSpan Clamp(TimeSpan interval)
		=> interval < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : interval;

	private Task RunWorkersAsync(CancellationToken ct)
		=> Task.WhenAll(RunSyncLoopAsync(ct), RunRegistrationLoopAsync(ct));

	private async Task RunSyncLoopAsync(CancellationToken ct)
	{
		// Idempotent against a database an older build left behind — runs before the first
		// scan reads a row.
		try
		{
			await using var db = await _factory.CreateDbContextAsync(ct);
			SchemaMigration.UpgradeFileIndex(db, _settings.LegacyAckServerId);
		}
		catch (OperationCanceledException) { return; }
		catch (Exception ex) { _logger.LogError(ex, "files.db schema init failed"); }

		_releaseChecked.Clear();
		_scannedThisRun.Clear();
		_mediaUnsupported.Clear();

		while (!ct.IsCancellationRequested)
		{
			var global = _settings.Load();
			var currentInterval = Clamp(global.ScanInterval);
			var shares = _settings.LoadShares();
			var servers = ServersOf(_settings.LoadServers());
			// Servers removed from settings must no longer hold anything back, so this runs
			// every cycle regardless of whether any share is configured.
			await PruneRemovedServersAsync(servers, ct);

			foreach (var share in shares)
			{
				if (ct.IsCancellationRequested) break;
				var ctx = new ShareContext(global.ClientName, share.Id, share.FileShareName, share.SyncFolder, share.ApiKey, currentInterval, global.KeepDeletedFiles);
				await InitializeShareAsync(ctx, ct);

				var scanned = false;
				if (!await StepAsync($"scan[{ctx.FileShareName}]", ct, async () => scanned = await ScanOnceAsync(ctx, c => ReportToAllAsync(ctx, servers, c), ct)))
					return; // shutting down

				var reportedTo = await ReportToAllAsync(ctx, servers, ct, releaseUnheld: scanned);
				var busy = false;
				if (!await StepAsync($"reconcile[{ctx.FileShareName}]", ct, async () => busy = await ReconcileOnceAsync(ctx, reportedTo, c => ReportToAllAsync(ctx, servers, c), ct)))
					return; // shutting down
				// Media only runs once reconcile had nothing to work this cycle.
				if (!busy && !await StepAsync($"media[{ctx.FileShareName}]", ct, () => MediaOnceAsync(ctx, reportedTo, ct)))
					return; // shutting down
			}

			if (!await StepAsync("update", ct, () => UpdateOnceAsync(global, servers, UpdateKeysOf(shares), ct)))
				return; // shutting down

			try { await WaitForSettingsOrIntervalAsync(_syncSettingsChanged, currentInterval, ct); }
			catch (OperationCanceledException) { break; }
		}
	}

	/// <summary>
	/// Reports the share's index to every server and returns the servers whose report went
	/// through; with <paramref name="releaseUnheld"/>, paths this client no longer holds are
	/// released first.
	/// </summary>
	private async Task<List<ServerContext>> ReportToAllAsync(ShareContext ctx, IReadOnlyList<ServerContext> servers, CancellationToken ct, bool releaseUnheld = false)
	{
		var reported = new List<ServerContext>();
		foreach (var server in servers)
		{
			if (ct.IsCancellationRequested) break;
			var ok = false;
			await StepAsync($"report[{ctx.FileShareName}@{server.ApiUrl}]", ct, async () =>
			{
				if (releaseUnheld)
					await ReleaseUnheldOnceAsync(ctx, server, ct);
				ok = await ReportOnceAsync(ctx, server, ct);
			});
			if (ok)
				reported.Add(server);
		}
		return reported;
	}

	/// <summary>
	/// Drops acknowledgements, peers and per-server share ids of servers that are no longer
	/// configured. Only runs when the server list differs from the previous cycle's.
	/// </summary>
	private async Task PruneRemovedServersAsync(IReadOnlyList<ServerContext> servers, CancellationToken ct)
	{
		var ids = servers.Select(s => s.ServerId).OrderBy(i => i).ToList();
		if (_lastKnownServerIds is not null && _lastKnownServerIds.SequenceEqual(ids))
			return;

		await StepAsync("prune-servers", ct, async () =>
		{
			await using var db = await _factory.CreateDbContextAsync(ct);
			await db.FileAcks.Where(a => !ids.Contains(a.ServerId)).ExecuteDeleteAsync(ct);
			await _peers.PruneServersAsync(ids, ct);
			_settings.PruneShareServers();
		});
		_lastKnownServerIds = ids;
	}

	/// <summary>
	/// The distinct, non-blank API keys of all shares, in share order — each is tried when
	/// asking a server for an update.
	/// </summary>
	internal static List<string> UpdateKeysOf(IEnumerable<ShareConfig> shares)
		=> shares
			.Select(s => s.ApiKey)
			.Where(k => !string.IsNullOrWhiteSpace(k))
			.Distinct(StringComparer.Ordinal)
			.ToList();

	/// <summary>
	/// Deliberately separate from the sync loop: a cycle can take several minutes (huge scans,
	/// slow links), and registering lets the server hand this client's rendezvous details to
	/// peers even while that cycle is still busy.
	/// </summary>
	private async Task RunRegistrationLoopAsync(CancellationToken ct)
	{
		while (!ct.IsCancellationRequested)
		{
			var global = _settings.Load();
			var currentInterval = Clamp(global.ScanInterval);
			var shares = _settings.LoadShares();
			var servers = ServersOf(_settings.LoadServers());
			var anyReached = false;

			foreach (var share in shares)
			{
				if (ct.IsCancellationRequested) return;
				var ctx = new ShareContext(global.ClientName, share.Id, share.FileShareName, share.SyncFolder, share.ApiKey, currentInterval, global.KeepDeletedFiles);
				foreach (var server in servers)
				{
					if (ct.IsCancellationRequested) return;
					if (!await StepAsync($"register[{ctx.FileShareName}@{server.ApiUrl}]", ct,
						async () => anyReached |= await RegisterOnceAsync(ctx, server, ct)))
						return; // shutting down
				}
			}

			// Whether any (share, server) pair was reached this round.
			ConnectionChanged?.Invoke(anyReached);

			try { await WaitForSettingsOrIntervalAsync(_registrationSettingsChanged, currentInterval, ct); }
			catch (OperationCanceledException) { break; }
		}
	}

	/// <summary>Waits for a settings change or the interval, whichever comes first, then drains
	/// any further change notifications that piled up — a Settings page writing several rows in
	/// a row (name, port, interval, each API key) must not trigger one extra cycle apiece.</summary>
	private static async Task WaitForSettingsOrIntervalAsync(SemaphoreSlim signal, TimeSpan interval, CancellationToken ct)
	{
		if (await signal.WaitAsync(interval, ct))
			while (signal.Wait(0)) { }
	}

	/// <summary>
	/// Shares whose stale partial downloads and stray index rows were already cleaned up in
	/// this process's lifetime.
	/// </summary>
	private readonly HashSet<int> _initializedShares = new();

	/// <summary>
	/// Which server last handled a share's reconcile. Kept across cycles so a still-healthy
	/// coordinator is asked first instead of every cycle starting from the top of the list.
	/// </summary>
	private readonly Dictionary<int, int> _coordinatorByShare = new();

	private async Task InitializeShareAsync(ShareContext s, CancellationToken ct)
	{
		if (!_initializedShares.Add(s.ShareId)) return;

		try
		{
			var scratch = Stores.For(s.SyncFolder)?.ScratchDirectory;
			if (scratch is not null)
				PartFile.SweepStale(scratch, PartialRetention, _logger);

			await using var db = await _factory.CreateDbContextAsync(ct);
			var tempSegment = "/" + TempDirName + "/";
			var deletedSegment = "/.filesync.deleted/";
			var strays = await db.Files.Where(f => f.ShareId == s.ShareId
					&& (("/" + f.RelativePath.ToLower() + "/").Contains(tempSegment)
					|| ("/" + f.RelativePath.ToLower() + "/").Contains(deletedSegment)))
				.ToListAsync(ct);
			var now = DateTime.UtcNow;
			// Rows indexed under the temp or retention folder are marked deleted.
			foreach (var f in strays.Where(f => !f.Deleted))
			{
				f.Deleted = true;
				f.CapturedOnClientUtc = now;
			}
			if (strays.Count > 0)
				await db.SaveChangesAsync(ct);
		}
		catch (Exception ex)
		{
			_logger.LogDebug("download: temp cleanup skipped for '{Share}': {Reason}", s.FileShareName, ex.Message);
		}
	}

	/// <summary>
	/// Runs one phase of one cycle and logs — rather than lets escape — anything it throws that
	/// is not a shutdown request (a long-running client must tolerate database errors like a
	/// locked file, a permission problem, a disk-full, or a corrupt row). A failure in this phase
	/// must not stop the phases — or cycles — after it from running. Returns false only when the
	/// client is shutting down.
	/// </summary>
	private async Task<bool> StepAsync(string name, CancellationToken ct, Func<Task> step)
	{
		try
		{
			await step();
			return true;
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			return false; // shutting down — the loop's next iteration observes it
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "{Step} step failed", name);
			return true;
		}
	}

	private static bool HasShareSettings(ShareContext c)
		=> !string.IsNullOrWhiteSpace(c.ClientName) && !string.IsNullOrWhiteSpace(c.FileShareName) && !string.IsNullOrWhiteSpace(c.ApiKey);

	private static bool HasServerSettings(ShareContext c, ServerContext server)
		=> HasShareSettings(c) && !string.IsNullOrWhiteSpace(server.ApiUrl);

	internal enum AttemptResult
	{
		/// <summary>The server answered — stop; its answer is what counts, even if it isn't useful.</summary>
		Ok,
		/// <summary>Nothing came back — the next server should get a chance.</summary>
		Unreachable
	}

	/// <summary>
	/// Walks the servers in priority order, the sticky one first, and returns the first one
	/// that can be reached, with its answer. A server that could not be reached falls through
	/// to the next; the first server that could be reached is authoritative and stops the walk.
	/// </summary>
	internal static async Task<(T? Result, ServerContext? Server)> FirstReachableAsync<T>(
		IReadOnlyList<ServerContext> servers,
		Func<ServerContext, CancellationToken, Task<(AttemptResult, T?)>> attempt,
		CancellationToken ct,
		int? sticky = null)
	{
		var ordered = servers
			.OrderBy(s => s.ServerId == sticky ? 0 : 1)
			.ThenBy(s => s.SortOrder)
			.ThenBy(s => s.ServerId)
			.ToList();

		foreach (var server in ordered)
		{
			ct.ThrowIfCancellationRequested();
			var (outcome, result) = await attempt(server, ct);
			if (outcome == AttemptResult.Ok)
				return (result, server);
		}
		return (default, null);
	}

	private static List<ServerContext> ServersOf(IEnumerable<ServerConfig> servers)
		=> servers.Select(s => new ServerContext(s.Id, s.ApiUrl, s.SortOrder)).ToList();

	/// <summary>
	/// Drives one share's extraction, then analysis, against every server the report reached,
	/// drawing from that same server's pool through the work endpoint. Each server keeps its
	/// own quiet period, and each work item's upload goes to the server that leased it.
	/// </summary>
	internal async Task MediaOnceAsync(ShareContext s, IReadOnlyList<ServerContext> servers, CancellationToken ct)
	{
		if (!HasShareSettings(s))
			return;
		var store = Stores.For(s.SyncFolder);
		if (store is null || !store.Exists)
			return;

		var deadline = DateTime.UtcNow + MediaBudget;
		foreach (var server in servers)
		{
			if (ct.IsCancellationRequested || DateTime.UtcNow >= deadline)
				break;
			if (!HasServerSettings(s, server) || _mediaUnsupported.Contains(server.ServerId))
				continue;
			await ExtractForServerAsync(s, server, store, deadline, ct);
		}

		// Extraction above runs regardless of the setting below.
		var settings = _settings.Load();
		if (!settings.AnalyzePhotos)
		{
			ReleaseAnalyzer();
			return;
		}
		if (OnBattery())
			return;
		foreach (var server in servers)
		{
			if (ct.IsCancellationRequested || DateTime.UtcNow >= deadline)
				break;
			if (!HasServerSettings(s, server) || _mediaUnsupported.Contains(server.ServerId))
				continue;
			await AnalyzeForServerAsync(s, server, store, deadline, ct);
		}
	}

	/// <summary>
	/// One server's extraction: leases work from that server and uploads each result back to it.
	/// </summary>
	private async Task ExtractForServerAsync(ShareContext s, ServerContext server, ISyncFileStore store, DateTime deadline, CancellationToken ct)
	{
		var quietKey = (s.ShareId, server.ServerId, MediaWorkKind.Extract);
		if (_mediaQuietUntil.TryGetValue(quietKey, out var retryAfter) && DateTime.UtcNow < retryAfter)
			return;

		var extracted = 0; var failed = 0;
		while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
		{
			var work = await LeaseMediaWorkAsync(s, server, MediaWorkKind.Extract, ct);
			if (work is null) break;
			if (work.Items.Count == 0) { _mediaQuietUntil[quietKey] = DateTime.UtcNow + MediaQuietPeriod; break; }

			var progressed = false;
			foreach (var item in work.Items)
			{
				if (ct.IsCancellationRequested || DateTime.UtcNow >= deadline) break;
				// Only a file the index still holds with the leased hash is worked.
				if (!await StillHoldsAsync(s.ShareId, item, ct) || store.Stat(item.RelativePath) is not { } info)
					continue;

				byte[]? bytes;
				ExtractedPhoto? photo;
				if (info.Length > 256L * 1024 * 1024)
				{
					// Too large to decode: reported as a failed extraction instead of being read.
					photo = new ExtractedPhoto(new MediaExtractResult(Failed: true, Error: "The photo is too large to read."), Array.Empty<byte>(), Array.Empty<byte>());
				}
				else
				{
					bytes = await ReadAllAsync(store, item.RelativePath, ct);
					if (bytes is null) continue; // vanished or locked

					var captured = info.ModifiedUtc;
					photo = await Task.Run(() =>
					{
						var result = MediaExtractor.Extract(bytes, item.RelativePath, captured, out var reason);
						return result ?? new ExtractedPhoto(new MediaExtractResult(Failed: true, Error: reason), Array.Empty<byte>(), Array.Empty<byte>());
					}, ct);
				}
				if (await UploadExtractionAsync(s, server, item.Hash, photo, ct))
				{
					progressed = true;
					if (photo.Metadata.Failed) failed++; else extracted++;
				}
			}
			if (!progressed) break;
		}
		if (extracted > 0 || failed > 0)
			_logger.LogInformation("media[{Share}@{Server}]: extracted {Count} photo(s){Failed}",
				s.FileShareName, server.ApiUrl, extracted, failed > 0 ? $", {failed} unreadable" : "");
	}

	/// <summary>
	/// Uploads one extraction — the metadata, plus both previews unless it failed. False when
	/// the server did not accept it.
	/// </summary>
	private async Task<bool> UploadExtractionAsync(ShareContext s, ServerContext server, string hash, ExtractedPhoto photo, CancellationToken ct)
	{
		using var form = new MultipartFormDataContent();
		using var meta = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(photo.Metadata, MediaJson));
		meta.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
		form.Add(meta, "metadata", "metadata.json");
		if (!photo.Metadata.Failed)
		{
			form.Add(ImageContent(photo.Small), "small", "small.webp");
			form.Add(ImageContent(photo.Large), "large", "large.webp");
		}
		using var request = MediaRequest(HttpMethod.Post, s, server, Uri.EscapeDataString(hash) + "/extract");
		request.Content = form;
		return await SendMediaAsync(request, s, server, hash, ct);
	}

	private static ByteArrayContent ImageContent(byte[] bytes)
		=> new(bytes) { Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/webp") } };

	/// <summary>One server's analysis, run under that server's own quiet period.</summary>
	private async Task AnalyzeForServerAsync(ShareContext s, ServerContext server, ISyncFileStore store, DateTime deadline, CancellationToken ct)
	{
		var quietKey = (s.ShareId, server.ServerId, MediaWorkKind.Analyze);
		if (_mediaQuietUntil.TryGetValue(quietKey, out var retryAfter) && DateTime.UtcNow < retryAfter)
			return;

		var version = await EnsureAnalyzerAsync(s, server, deadline, ct);
		if (version is null)
			return;

		var analyzed = 0; var failed = 0;
		while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
		{
			var work = await LeaseMediaWorkAsync(s, server, MediaWorkKind.Analyze, ct);
			if (work is null) break;
			if (work.Items.Count == 0) { _mediaQuietUntil[quietKey] = DateTime.UtcNow + MediaQuietPeriod; break; }
			// The server expects a different model set: forget ours so the next pass loads it.
			if (!string.Equals(work.ModelSetVersion, version, StringComparison.Ordinal))
			{
				_analyzerVersion = null;
				break;
			}

			var progressed = false;
			foreach (var item in work.Items)
			{
				if (ct.IsCancellationRequested || DateTime.UtcNow >= deadline || OnBattery())
					break;
				if (!await StillHoldsAsync(s.ShareId, item, ct) || store.Stat(item.RelativePath) is not { } info)
					continue;

				MediaAnalysisResult result;
				if (info.Length > 256L * 1024 * 1024)
				{
					result = new MediaAnalysisResult(version, true, "The photo is too large to read.", null, null);
				}
				else
				{
					var bytes = await ReadAllAsync(store, item.RelativePath, ct);
					if (bytes is null) continue;

					var analyzer = _analyzer!;
					result = await Task.Run(() =>
					{
						try
						{
							var analysis = analyzer.Analyze(bytes, item.RelativePath);
							return new MediaAnalysisResult(version, false, null, EncodeEmbedding(analysis.Embedding), analysis.Faces);
						}
						catch (Exception ex) // a photo the model cannot run on is a verdict, not a crash
						{
							return new MediaAnalysisResult(version, true, $"{ex.GetType().Name}: {ex.Message}", null, null);
						}
					}, ct);
				}

				using var request = MediaRequest(HttpMethod.Post, s, server, Uri.EscapeDataString(item.Hash) + "/analysis");
				request.Content = JsonContent.Create(result, options: MediaJson);
				if (!await SendMediaAsync(request, s, server, item.Hash, ct))
					continue;

				progressed = true;
				if (result.Failed) failed++; else analyzed++;
			}
			if (!progressed) break;
		}
		if (analyzed > 0 || failed > 0)
			_logger.LogInformation("media[{Share}@{Server}]: analysed {Count} photo(s){Failed}",
				s.FileShareName, server.ApiUrl, analyzed, failed > 0 ? $", {failed} failed" : "");
	}

	/// <summary>
	/// Makes sure the analyser for the server's model set is loaded, downloading and verifying
	/// the set first when needed. Returns the model set version, or null when analysis cannot
	/// run against this server right now.
	/// </summary>
	private async Task<string?> EnsureAnalyzerAsync(ShareContext s, ServerContext server, DateTime deadline, CancellationToken ct)
	{
		using var request = MediaRequest(HttpMethod.Get, s, server, "models", includeClientName: false);
		using var response = await Http.SendAsync(request, ct);
		if (!response.IsSuccessStatusCode)
		{
			// No model set on that server: parked for the same window as an empty queue.
			_mediaQuietUntil[(s.ShareId, server.ServerId, MediaWorkKind.Analyze)] = DateTime.UtcNow + MediaQuietPeriod;
			return null;
		}

		var manifest = await response.Content.ReadFromJsonAsync<MediaModelManifest>(MediaJson, ct);
		if (manifest is null || !manifest.Files.Select(f => f.Name).ToHashSet().IsSupersetOf(PhotoAnalyzer.RequiredFiles))
			return null;

		if (_analyzer is not null && _analyzerVersion == manifest.Version)
			return manifest.Version;

		if (!Models.IsReady(manifest))
		{
			_logger.LogDebug("media: downloading model set {Version} from {Server}", manifest.Version, server.ApiUrl);
			try
			{
				var complete = await Models.DownloadAsync(
					manifest, Http, server.ApiUrl,
					url => new HttpRequestMessage(HttpMethod.Get, url)
					{
						Headers = { { ApiKeyHeader, s.ApiKey } },
					},
					deadline, ct);
				if (!complete) return null; // budget spent — resume next pass
				_logger.LogInformation("media: model set {Version} downloaded and verified", manifest.Version);
			}
			catch (InvalidDataException ex) // a file that did not hash to what the manifest lists
			{
				_logger.LogWarning("media: model set {Version} from {Server} failed verification: {Error}",
					manifest.Version, server.ApiUrl, ex.Message);
				return null;
			}
		}

		// Only one analyser is held at a time.
		ReleaseAnalyzer();
		_analyzer = AnalyzerFactory(Models.DirectoryFor(manifest.Version));
		_analyzerVersion = manifest.Version;
		Models.PruneExcept(manifest.Version);
		return manifest.Version;
	}

	private void ReleaseAnalyzer()
	{
		_analyzer?.Dispose();
		_analyzer = null;
		_analyzerVersion = null;
	}

	/// <summary>Packs the embedding as little-endian floats, base64-encoded.</summary>
	internal static string EncodeEmbedding(float[] vector)
	{
		var bytes = new byte[vector.Length * sizeof(float)];
		for (var i = 0; i < vector.Length; i++)
			BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * sizeof(float)), vector[i]);
		return Convert.ToBase64String(bytes);
	}

	private async Task<MediaWorkResponse?> LeaseMediaWorkAsync(ShareContext s, ServerContext server, MediaWorkKind kind, CancellationToken ct)
	{
		using var request = MediaRequest(HttpMethod.Get, s, server, $"work?kind={kind.ToString().ToLowerInvariant()}&max={MediaBatch}");
		using var response = await Http.SendAsync(request, ct);
		if (response.StatusCode == HttpStatusCode.NotFound) // an older server
		{
			_mediaUnsupported.Add(server.ServerId);
			_logger.LogDebug("media[{Share}@{Server}]: server has no image library", s.FileShareName, server.ApiUrl);
			return null;
		}
		if (!response.IsSuccessStatusCode)
		{
			_logger.LogDebug("media[{Share}@{Server}]: work request returned {Status}", s.FileShareName, server.ApiUrl, (int)response.StatusCode);
			return null;
		}
		return await response.Content.ReadFromJsonAsync<MediaWorkResponse>(MediaJson, ct);
	}

	private HttpRequestMessage MediaRequest(HttpMethod method, ShareContext s, ServerContext server, string path, bool includeClientName = true)
	{
		var sep = path.Contains('?') ? '&' : '?';
		var url = server.ApiUrl.TrimEnd('/') + "/api/media/" + path;
		if (includeClientName) url += sep + "clientName=" + Uri.EscapeDataString(s.ClientName);

		var request = new HttpRequestMessage(method, url);
		request.Headers.Add(ApiKeyHeader, s.ApiKey);
		// A request without the client name carries no internal marker either.
		if (includeClientName)
			AddInternalMarker(request, server.ApiUrl);
		return request;
	}

	/// <summary>Sends a media upload; false (logged) when the server did not accept it.</summary>
	private async Task<bool> SendMediaAsync(HttpRequestMessage request, ShareContext s, ServerContext server, string hash, CancellationToken ct)
	{
		using var response = await Http.SendAsync(request, ct);
		if (response.IsSuccessStatusCode) return true;
		_logger.LogDebug("media[{Share}@{Server}]: upload for {Hash} returned {Status}", s.FileShareName, server.ApiUrl, hash, (int)response.StatusCode);
		return false;
	}

	/// <summary>
	/// Whether the index still holds the leased file, not deleted and with the leased hash —
	/// a lease can be stale by the time it is worked.
	/// </summary>
	private async Task<bool> StillHoldsAsync(int shareId, MediaWorkItem item, CancellationToken ct)
	{
		await using var db = await _factory.CreateDbContextAsync(ct);
		return await db.Files.AsNoTracking().AnyAsync(
			f => f.ShareId == shareId && f.RelativePath == item.RelativePath && !f.Deleted && f.Hash == item.Hash, ct);
	}

	/// <summary>Reads a whole file from the store; null when it cannot be opened.</summary>
	private static async Task<byte[]?> ReadAllAsync(ISyncFileStore store, string relativePath, CancellationToken ct)
	{
		await using var stream = await store.OpenSequentialReadAsync(relativePath, ct);
		if (stream is null) return null;
		using var buffer = new MemoryStream();
		await stream.CopyToAsync(buffer, ct);
		return buffer.ToArray();
	}

	/// <summary>Whether a path is reserved for the sync's own use and must never be synced.</summary>
	private static bool IsReservedPath(string rel) => SyncPaths.IsReserved(rel);

	/// <summary>
	/// Brings the local folder in line with the coordinator's reconcile answer: deletes what
	/// was removed on peers and downloads newer files from peers over UDP. Returns true when
	/// there were actions to work.
	/// </summary>
	/// <param name="reportCheckpoint">
	/// Reports the index to the servers mid-run, so they can already serve the files that
	/// arrived while this loop is still downloading.
	/// </param>
	private async Task<bool> ReconcileOnceAsync(ShareContext s, IReadOnlyList<ServerContext> candidates, Func<CancellationToken, Task> reportCheckpoint, CancellationToken ct)
	{
		if (!HasShareSettings(s)) return false;

		var store = Stores.For(s.SyncFolder);
		if (store is null || !store.Exists) return false;
		var spaceRoot = store.ScratchDirectory;

		// Tried in this order until one can be reached; a server that is *up* is authoritative
		// and stops the walk. A share whose coordinator is known goes there first.
		_coordinatorByShare.TryGetValue(s.ShareId, out var incumbent);

		var (reconcile, server) = await FirstReachableAsync<ReconcileResponse>(
			candidates, (candidate, c) => FetchReconcileAsync(s, candidate, c), ct,
			sticky: incumbent == 0 ? null : incumbent);
		if (server is null) return false;
		if (incumbent != server.ServerId)
		{
			if (incumbent != 0)
				_logger.LogInformation("reconcile[{Share}]: coordinator moved to {Server}", s.FileShareName, server.ApiUrl);
			_coordinatorByShare[s.ShareId] = server.ServerId;
		}
		if (reconcile is null || reconcile.Files.Count == 0) return false;

		_logger.LogInformation("reconcile[{Share}@{Server}]: {Count} action(s)", s.FileShareName, server.ApiUrl, reconcile.Files.Count);

		// Deletions need no transfer and are applied locally first.
		foreach (var f in reconcile.Files.Where(f => f.Deleted && !IsReservedPath(f.RelativePath)))
		{
			ct.ThrowIfCancellationRequested();
			if (!IsWritablePath(f.RelativePath)) continue;
			DeleteLocalFile(store, f.RelativePath, s.KeepDeletedFiles);
		}

		// Reported every few writes rather than once at the end: the downloads are what's slow,
		// and there's no reason to wait for *every* queued download before letting the servers
		// serve the files that already arrived.
		var lowOnSpaceReported = false;
		var writesSinceReport = 0;
		var wroteAnything = false;

		foreach (var group in reconcile.Files.Where(f => !f.Deleted && !IsReservedPath(f.RelativePath)).GroupBy(f => f.RelativePath))
		{
			ct.ThrowIfCancellationRequested();
			if (IsBelowFreeSpaceFloor(spaceRoot))
			{
				if (!lowOnSpaceReported)
				{
					_logger.LogWarning("reconcile[{Share}]: less than {Floor} bytes free on '{Root}' — not downloading anything further until space is freed.", s.FileShareName, Space?.MinFreeBytes, spaceRoot);
					lowOnSpaceReported = true;
				}
				break;
			}

			var latest = group.MaxBy(f => f.ModifiedUtc)!;
			var sources = group.Where(f => f.Hash == latest.Hash).ToList();

			// The answer carries the file's size, so an obvious shortfall is caught before any
			// transfer starts; the reservation below still owns the real concurrent total.
			if (latest.SizeBytes is { } answerSize && Space?.Permits(spaceRoot, answerSize) == false)
			{
				ReportLowOnSpace(s, spaceRoot, latest.RelativePath, answerSize, ref lowOnSpaceReported);
				continue;
			}

			_logger.LogInformation("reconcile: want '{Path}' from [{Peers}]", latest.RelativePath, string.Join(", ", sources.Select(src => src.ClientName)));

			if (!IsWritablePath(latest.RelativePath)) continue;

			// The scratch directory is created on demand before each attempt.
			var tmpDir = store.ScratchDirectory;
			var refused = false;
			var refusedBytes = 0L;
			foreach (var source in sources)
			{
				var written = false;
				for (int attempt = 1; attempt <= MaxHashRetries; attempt++)
				{
					ct.ThrowIfCancellationRequested();
					Directory.CreateDirectory(tmpDir);
					var tmp = PartFile.PathFor(tmpDir, source.Hash);
					var resumeFrom = PartFile.ResumeBlock(tmp, source.Hash, _logger);
					IDisposable? lease = null;
					bool ok;
					try
					{
						ok = await _udp.DownloadAsync(server.ServerId, s.ApiKey, source.ClientName, source.RelativePath, tmp, ct, resumeFrom,
							onProgress: blocksConfirmed => PartFile.SaveProgress(tmp, source.Hash, blocksConfirmed),
							admit: need =>
							{
								if (Space is null) return true;
								lease = Space.TryReserve(spaceRoot, need);
								if (lease is not null) return true;
								refused = true;
								refusedBytes = need;
								return false;
							});
					}
					finally
					{
						lease?.Dispose(); // the reservation only covers the download itself
					}
					if (!ok) break; // unreachable — next source

					var hash = ContentHash.OfFile(tmp);
					if (!string.Equals(hash, source.Hash, StringComparison.OrdinalIgnoreCase))
					{
						// A copy that does not match is discarded and fetched again, up to the retry cap.
						_logger.LogWarning("reconcile: hash mismatch for '{RelativePath}' from {ClientName} (attempt {Attempt}/{MaxAttempts})", source.RelativePath, source.ClientName, attempt, MaxHashRetries);
						PartFile.Delete(tmp);
						continue;
					}

					// Timed so the log shows what storing the file cost.
					var bytes = new FileInfo(tmp).Length;
					var writeTimer = System.Diagnostics.Stopwatch.GetTimestamp();
					written = store.Promote(tmp, latest.RelativePath, source.Hash, source.CreatedUtc, source.ModifiedUtc, _logger);
					if (written)
					{
						_logger.LogInformation("reconcile: wrote '{Path}' from {ClientName} ({Bytes} B, stored in {ElapsedMs} ms)",
							source.RelativePath, source.ClientName, bytes, (long)System.Diagnostics.Stopwatch.GetElapsedTime(writeTimer).TotalMilliseconds);
						// Indexed now rather than at the next scan, with the metadata the source reported.
						await IndexWrittenFileAsync(s.ShareId, latest.RelativePath, source, bytes, ct);
						writesSinceReport++;
						wroteAnything = true;
					}
					PartFile.Delete(tmp);
					break;
				}
				if (written || refused)
					break;
			}
			if (refused)
				ReportLowOnSpace(s, spaceRoot, latest.RelativePath, refusedBytes, ref lowOnSpaceReported);

			if (writesSinceReport >= ReportEveryWrites)
			{
				writesSinceReport = 0;
				await reportCheckpoint(ct);
			}
		}

		// Covers the writes since the last checkpoint.
		if (wroteAnything && writesSinceReport > 0)
			await reportCheckpoint(ct);

		return true;
	}

	/// <summary>Records a just-downloaded file in the index using the metadata the source reported for it.</summary>
	private async Task IndexWrittenFileAsync(int shareId, string relativePath, ReconcileAction source, long sizeBytes, CancellationToken ct)
	{
		try
		{
			await IndexStoredFileAsync(_factory, shareId, relativePath, source.CreatedUtc, source.ModifiedUtc, source.Hash, sizeBytes, ct);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception ex)
		{
			// Self-heals on the next scan.
			_logger.LogWarning(ex, "reconcile: could not index '{RelativePath}' after writing it", relativePath);
		}
	}

	/// <summary>Records a file this client just stored (downloaded or pushed) in the index as live, with the given metadata.</summary>
	internal static async Task IndexStoredFileAsync(IDbContextFactory<FileIndexContext> factory, int shareId, string relativePath,
		DateTime createdUtc, DateTime modifiedUtc, string hash, long sizeBytes, CancellationToken ct)
	{
		await using var db = await factory.CreateDbContextAsync(ct);
		var existing = await db.Files.FirstOrDefaultAsync(f => f.ShareId == shareId && f.RelativePath == relativePath, ct);
		if (existing is null)
		{
			existing = new FileEntry { ShareId = shareId, RelativePath = relativePath };
			db.Files.Add(existing);
		}
		existing.CreatedUtc = createdUtc;
		existing.ModifiedUtc = modifiedUtc;
		existing.Hash = hash;
		existing.SizeBytes = sizeBytes;
		existing.CapturedOnClientUtc = DateTime.UtcNow;
		existing.CapturedOnServerUtc = null;
		existing.Deleted = false;
		await db.SaveChangesAsync(ct);
	}

	/// <summary>
	/// Both refusal points — before any UDP is sent, and when the transfer's allocation is
	/// refused — funnel through here, so the once-per-cycle latch isn't bypassed just because
	/// a different branch spotted the shortfall.
	/// </summary>
	private void ReportLowOnSpace(ShareContext s, string root, string relativePath, long need, ref bool reported)
	{
		if (reported) return;
		_logger.LogWarning("reconcile[{Share}]: skipping '{Path}' ({Need} bytes) — it would leave less than {Floor} bytes free on '{Root}'. Further files needing more space than is free are skipped silently this cycle.", s.FileShareName, relativePath, need, Space?.MinFreeBytes, root);
		reported = true;
	}

	/// <summary>
	/// Server-supplied paths are untrusted — a rogue server could otherwise plant `../` paths
	/// that escape the sync root.
	/// </summary>
	private bool IsWritablePath(string relativePath)
	{
		if (string.IsNullOrWhiteSpace(relativePath) || IsReservedPath(relativePath) || relativePath.StartsWith('/') || relativePath.Contains("..", StringComparison.Ordinal))
		{
			_logger.LogWarning("reconcile: rejected path '{RelativePath}'", relativePath);
			return false;
		}
		return true;
	}

	/// <summary>
	/// With keep-deleted enabled, a file removed on a peer is moved to the retention folder
	/// instead of removed.
	/// </summary>
	private void DeleteLocalFile(ISyncFileStore store, string relativePath, bool keepDeleted)
	{
		if (keepDeleted) store.MoveToDeleted(relativePath, _logger);
		else if (store.Delete(relativePath, _logger)) _logger.LogInformation("reconcile: deleted '{RelativePath}' (removed on a peer)", relativePath);
	}

	private async Task<(AttemptResult Outcome, ReconcileResponse? Result)> FetchReconcileAsync(ShareContext s, ServerContext server, CancellationToken ct)
	{
		var url = server.ApiUrl.TrimEnd('/') + "/api/files/reconcile?clientName=" + Uri.EscapeDataString(s.ClientName);
		using var request = new HttpRequestMessage(HttpMethod.Get, url);
		request.Headers.Add(ApiKeyHeader, s.ApiKey);
		AddInternalMarker(request, server.ApiUrl);
		HttpResponseMessage response;
		try
		{
			response = await Http.SendAsync(request, ct);
		}
		// Covers DNS/connection failures and timeouts — only the sync loop's own deliberate
		// shutdown cancellation is re-thrown, anything else is a plain "unreachable" to the caller.
		catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
		{
			_logger.LogDebug(ex, "reconcile[{Share}@{Server}]: unreachable", s.FileShareName, server.ApiUrl);
			return (AttemptResult.Unreachable, null);
		}

		using (response)
		{
			if (!response.IsSuccessStatusCode)
			{
				_logger.LogWarning("reconcile[{Share}@{Server}]: returned {StatusCode}", s.FileShareName, server.ApiUrl, (int)response.StatusCode);
				return (AttemptResult.Unreachable, null);
			}
			var result = await response.Content.ReadFromJsonAsync<ReconcileResponse>(ct);
			return (AttemptResult.Ok, result);
		}
	}

	/// <returns>
	/// Whether free space on <paramref name="root"/> has dropped below the disk-space guard's
	/// floor; false when no guard is set.
	/// </returns>
	private bool IsBelowFreeSpaceFloor(string root) => Space?.IsBelowFloor(root) ?? false;

	private async Task<bool> RegisterOnceAsync(ShareContext s, ServerContext server, CancellationToken ct)
	{
		if (!HasServerSettings(s, server)) return false; // not configured yet

		var url = server.ApiUrl.TrimEnd('/') + "/api/clients";
		using var request = new HttpRequestMessage(HttpMethod.Post, url)
		{
			Content = JsonContent.Create(new RegisterClientRequest(s.ClientName, s.FileShareName, _udp.Port, (int)Math.Max(1, s.ScanInterval.TotalSeconds), AppInfo.Version, _settings.GetOrCreateClientId())),
		};
		HttpResponseMessage response;
		try
		{
			request.Headers.Add(ApiKeyHeader, s.ApiKey);
			AddInternalMarker(request, server.ApiUrl);
			response = await Http.SendAsync(request, ct);
		}
		// Connection failures and timeouts are routine "couldn't reach it" and stay silent
		// (the next registration attempt will retry) — only the loop's own shutdown
		// cancellation propagates.
		catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
		{
			return false;
		}

		using (response)
		{
			if (!response.IsSuccessStatusCode)
			{
				_logger.LogWarning("register[{Share}@{Server}]: server returned {StatusCode}", s.FileShareName, server.ApiUrl, (int)response.StatusCode);
				// 401/403 count as not reached: the server is up, but this client's key is not accepted.
				return response.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden);
			}

			var result = await response.Content.ReadFromJsonAsync<RegisterClientResponse>(ct);
			if (result is null) return true;
			// Before anything else: a server that lost its record of this client must get the
			// full index again on the next report.
			if (result.ResyncRequired)
				await MarkShareForResyncAsync(s, server, ct);

			if (result.FileShareId > 0)
			{
				_settings.RecordServerShareId(s.ShareId, server.ServerId, result.FileShareId);
				// The share's own id and name follow the first server in the order.
				if (server.SortOrder == 0)
					_settings.UpdateShareIdentity(s.ShareId, result.FileShareId, result.FileShareName);
			}

			await _peers.SaveAsync(s.ShareId, server.ServerId, result.Clients, ct);

			// Rebound on every registration, so a failed bind is simply tried again next time.
			try
			{
				var host = new Uri(server.ApiUrl).Host;
				await _udp.BindToRendezvousAsync(server.ServerId, host, result.RendezvousUdpPort, s.FileShareName, s.ApiKey, s.ClientName, ct);
			}
			catch (OperationCanceledException) { throw; }
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "register[{Share}@{Server}]: rendezvous bind failed", s.FileShareName, server.ApiUrl);
			}
			return true;
		}
	}

	/// <summary>
	/// The server has no record of this client: forget what it acknowledged, so the next
	/// report sends it every file entry again. Other servers' acknowledgements are untouched.
	/// </summary>
	private async Task MarkShareForResyncAsync(ShareContext s, ServerContext server, CancellationToken ct)
	{
		var cleared = await ClearServerAcknowledgementsAsync(_factory, s.ShareId, server.ServerId, ct);
		if (cleared > 0)
			_logger.LogInformation("register[{Share}@{Server}]: server has no record of us — resending {Count} file entries", s.FileShareName, server.ApiUrl, cleared);
	}

	/// <returns>How many FileAcks rows were removed — zero on a client that had no acks for it.</returns>
	internal static async Task<int> ClearServerAcknowledgementsAsync(IDbContextFactory<FileIndexContext> factory, int shareId, int serverId, CancellationToken ct = default)
	{
		await using var db = await factory.CreateDbContextAsync(ct);
		return await db.FileAcks.Where(a => a.ShareId == shareId && a.ServerId == serverId).ExecuteDeleteAsync(ct);
	}

	/// <returns>
	/// false when the share or server is not configured, or the server did not accept the
	/// report; true once it was stored there, or when there was nothing new to send.
	/// </returns>
	private async Task<bool> ReportOnceAsync(ShareContext s, ServerContext server, CancellationToken ct)
	{
		if (!HasServerSettings(s, server)) return false;

		await using var db = await _factory.CreateDbContextAsync(ct);

		// Only rows this server has not yet acknowledged in their current state are sent.
		var files = await db.Files
			.Where(f => f.ShareId == s.ShareId && !db.FileAcks.Any(a => a.ShareId == f.ShareId && a.ServerId == server.ServerId && a.RelativePath == f.RelativePath && a.CapturedOnServerUtc >= f.CapturedOnClientUtc))
			.ToListAsync(ct);
		if (files.Count == 0)
			return true;

		var request = new StoreFilesRequest(s.ClientName, files.Select(f => new FileMetadata(f.RelativePath, f.CreatedUtc, f.ModifiedUtc, f.Hash, f.Deleted, f.SizeBytes)).ToList());
		using var message = new HttpRequestMessage(HttpMethod.Post, server.ApiUrl.TrimEnd('/') + "/api/files") { Content = JsonContent.Create(request) };
		message.Headers.Add(ApiKeyHeader, s.ApiKey);
		AddInternalMarker(message, server.ApiUrl);
		using var response = await Http.SendAsync(message, ct);
		if (!response.IsSuccessStatusCode)
		{
			_logger.LogWarning("report[{Share}@{Server}]: server returned {StatusCode}", s.FileShareName, server.ApiUrl, (int)response.StatusCode);
			return false;
		}

		await RecordAcksAsync(db, s.ShareId, server.ServerId, files, ct);
		return true;
	}

	internal async Task ReleaseUnheldOnceAsync(ShareContext s, ServerContext server, CancellationToken ct)
	{
		if (!HasServerSettings(s, server) || _releaseChecked.Contains((s.ShareId, server.ServerId))) return;

		try
		{
			var baseUrl = server.ApiUrl.TrimEnd('/') + "/api/files/";
			using var listRequest = new HttpRequestMessage(HttpMethod.Get, baseUrl + "held?clientName=" + Uri.EscapeDataString(s.ClientName));
			listRequest.Headers.Add(ApiKeyHeader, s.ApiKey);
			AddInternalMarker(listRequest, server.ApiUrl);
			using var listed = await Http.SendAsync(listRequest, ct);
			if (listed.StatusCode == HttpStatusCode.NotFound) // an older server: no such endpoint
			{
				_logger.LogDebug("release[{Share}@{Server}]: server does not support releasing paths", s.FileShareName, server.ApiUrl);
				_releaseChecked.Add((s.ShareId, server.ServerId));
				return;
			}
			if (!listed.IsSuccessStatusCode)
			{
				_logger.LogWarning("release[{Share}@{Server}]: listing held paths returned {StatusCode}", s.FileShareName, server.ApiUrl, (int)listed.StatusCode);
				return;
			}

			var held = await listed.Content.ReadFromJsonAsync<HeldFilesResponse>(ct);
			var paths = held?.RelativePaths ?? Array.Empty<string>();

			await using var db = await _factory.CreateDbContextAsync(ct);
			var indexed = (await db.Files.Where(f => f.ShareId == s.ShareId).Select(f => f.RelativePath).ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);

			var unheld = paths.Where(path => !indexed.Contains(path)).Distinct(StringComparer.Ordinal).ToList();
			var released = 0;
			foreach (var chunk in unheld.Chunk(ReleaseChunkPaths))
			{
				using var post = new HttpRequestMessage(HttpMethod.Post, baseUrl + "release");
				post.Content = JsonContent.Create(new ReleaseFilesRequest(s.ClientName, chunk));
				post.Headers.Add(ApiKeyHeader, s.ApiKey);
				AddInternalMarker(post, server.ApiUrl);
				using var result = await Http.SendAsync(post, ct);
				if (!result.IsSuccessStatusCode)
				{
					_logger.LogWarning("release[{Share}@{Server}]: server returned {StatusCode}", s.FileShareName, server.ApiUrl, (int)result.StatusCode);
					return;
				}
				released += (await result.Content.ReadFromJsonAsync<ReleaseFilesResponse>(ct))?.Released ?? 0;
			}
			if (unheld.Count > 0)
				_logger.LogInformation("release[{Share}@{Server}]: released {Released} of {Count} paths this client no longer holds", s.FileShareName, server.ApiUrl, released, unheld.Count);

			_releaseChecked.Add((s.ShareId, server.ServerId));
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			_logger.LogWarning("release[{Share}@{Server}]: skipped: {Reason}", s.FileShareName, server.ApiUrl, ex.Message);
		}
	}

	/// <summary>
	/// Chunked, and a single round trip per chunk rather than one per (file, server) pair — a
	/// cycle can report tens of thousands of entries. The upsert runs inside the statement, so
	/// no read is needed first.
	/// </summary>
	internal static async Task RecordAcksAsync(FileIndexContext db, int shareId, int serverId, List<FileEntry> reported, CancellationToken ct)
	{
		for (var offset = 0; offset < reported.Count; offset += AckChunkRows)
		{
			ct.ThrowIfCancellationRequested();
			var chunk = reported.Skip(offset).Take(AckChunkRows).ToList();

			// Each quadruple is ({n}, {n+1}, {n+2}, {n+3}) — shareId, serverId, relativePath,
			// capturedOnClientUtc in that order, matching the column list below. Every value
			// is passed as a parameter, never pasted into the SQL.
			var rows = new List<string>(chunk.Count);
			var parameters = new List<object>(chunk.Count * 4);
			foreach (var f in chunk)
			{
				var at = parameters.Count;
				rows.Add($"({{{at}}}, {{{at + 1}}}, {{{at + 2}}}, {{{at + 3}}})");
				parameters.Add(shareId);
				parameters.Add(serverId);
				parameters.Add(f.RelativePath);
				parameters.Add(f.CapturedOnClientUtc);
			}

			var sql = "INSERT INTO FileAcks (ShareId, ServerId, RelativePath, CapturedOnServerUtc) "
				+ "VALUES " + string.Join(",", rows)
				+ " ON CONFLICT(ShareId, ServerId, RelativePath) "
				+ "DO UPDATE SET CapturedOnServerUtc = excluded.CapturedOnServerUtc";
			await db.Database.ExecuteSqlAsync(System.Runtime.CompilerServices.FormattableStringFactory.Create(sql, parameters.ToArray()), ct);
		}
	}

	/// <summary>
	/// A quiet rescan logs at Debug; the first scan of a share this run, one with changes, or
	/// a slow one logs at Information.
	/// </summary>
	internal static LogLevel ScanCompletionLevel(bool firstOfRun, int changed, TimeSpan elapsed)
		=> firstOfRun || changed > 0 || elapsed >= SlowScan ? LogLevel.Information : LogLevel.Debug;

	/// <returns>
	/// false when the scan could not even start (no folder configured, or the folder itself is
	/// missing), or when the folder became unavailable during the scan.
	/// </returns>
	internal async Task<bool> ScanOnceAsync(ShareContext settings, Func<CancellationToken, Task> reportCheckpoint, CancellationToken ct)
	{
		var root = settings.SyncFolder;
		var store = Stores.For(root);

		if (store is null)
		{
			_logger.LogWarning("scan[{Share}]: no sync folder configured", settings.FileShareName);
			return false;
		}
		if (!store.Exists)
		{
			_logger.LogWarning("scan[{Share}]: folder does not exist or is unavailable: '{Root}'", settings.FileShareName, store.Descriptor);
			return false;
		}

		var now = DateTime.UtcNow;
		await using var db = await _factory.CreateDbContextAsync(ct);
		var existing = await db.Files.Where(f => f.ShareId == settings.ShareId).ToDictionaryAsync(f => f.RelativePath, ct);

		var seen = new HashSet<string>();
		var discoveredChanges = 0;
		var checkpointChanges = 0;
		var firstDiscoveryReported = false;
		var removed = 0;
		var scanTimer = System.Diagnostics.Stopwatch.StartNew();
		// The start of a share's first scan this run is logged at Information, later ones at Debug.
		var firstOfRun = _scannedThisRun.Add(settings.ShareId);
		_logger.Log(firstOfRun ? LogLevel.Information : LogLevel.Debug, "scan[{Share}]: started '{Root}' ({ExistingCount} indexed files)", settings.FileShareName, root, existing.Count);

		// Enumeration order: never-seen files first, smallest before largest.
		foreach (var candidate in OrderScanCandidates(
			store.Enumerate().Select(entry => new ScanCandidate(entry, entry.Length)).Where(file => !IsReservedPath(file.RelativePath)),
			existing.Keys))
		{
			ct.ThrowIfCancellationRequested();

			try
			{
				var info = candidate.Entry;
				var relativePath = candidate.RelativePath;
				if (IsReservedPath(relativePath)) continue; // defense in depth

				seen.Add(relativePath);
				if (existing.TryGetValue(relativePath, out var entry))
				{
					// Re-hashed when the file's modified time moved forward, or when it comes
					// back after being marked deleted.
					if (entry.Deleted || info.ModifiedUtc > entry.ModifiedUtc)
					{
						entry.CreatedUtc = info.CreatedUtc;
						entry.ModifiedUtc = info.ModifiedUtc;
						entry.Hash = await ComputeHashAsync(store, relativePath, ct);

						entry.SizeBytes = info.Length;
						entry.Deleted = false;
						entry.CapturedOnClientUtc = now;
						discoveredChanges++;
						checkpointChanges++;
					}
					else if (NeedsSizeBackfill(entry))
					{
						// The content evidently did not change (the branch above would
						// have fired otherwise), so the hash is still valid and is left
						// alone — only the missing size is filled in.
						entry.SizeBytes = info.Length;
						entry.CapturedOnClientUtc = now;
						checkpointChanges++;
					}
				}
				else
				{
					db.Files.Add(new FileEntry
					{
						ShareId = settings.ShareId,
						RelativePath = relativePath,
						CreatedUtc = info.CreatedUtc,
						ModifiedUtc = info.ModifiedUtc,
						Hash = await ComputeHashAsync(store, relativePath, ct),
						SizeBytes = info.Length,
						CapturedOnClientUtc = now,
					});
					discoveredChanges++;
					checkpointChanges++;
				}

				// Checkpointed as soon as the first change is found, then every
				// ScanCheckpointChanges changes.
				if (ShouldCheckpoint(checkpointChanges, discoveredChanges, firstDiscoveryReported))
				{
					firstDiscoveryReported |= discoveredChanges > 0;
					await SaveAndReportScanCheckpointAsync(db, settings, discoveredChanges, reportCheckpoint, ct);
					checkpointChanges = 0;
				}
			}
			catch (IOException ex) { _logger.LogDebug("scan: skipped '{File}': {Reason}", candidate.RelativePath, ex.Message); } // vanished or locked mid-scan — the next scan gets it
			catch (UnauthorizedAccessException ex) { _logger.LogDebug("scan: skipped '{File}': {Reason}", candidate.RelativePath, ex.Message); }
			catch (Exception ex) { _logger.LogWarning(ex, "scan: skipped '{File}'", candidate.RelativePath); }
		}

		// A folder that disappears mid-scan leaves `seen` incomplete, and marking its whole
		// index as removed on that basis propagates as a peer deletion of perfectly intact
		// files.
		if (!store.Exists)
		{
			_logger.LogWarning("scan[{Share}]: a folder became unavailable during scanning; skipping deletions", settings.FileShareName);
			return false;
		}
		ct.ThrowIfCancellationRequested();

		// Paths already marked deleted that are still missing.
		var deletedPaths = existing.Where(kv => !seen.Contains(kv.Key) && kv.Value.Deleted).Select(kv => kv.Key).ToList();

		// A deleted path is only forgotten once no server is still waiting to hear about it.
		var fullyAcked = await FullyAcknowledgedPathsAsync(db, settings.ShareId, deletedPaths, ct);

		foreach (var (relativePath, existed) in existing)
		{
			if (seen.Contains(relativePath)) continue;

			if (!existed.Deleted)
			{
				existed.Deleted = true;
				existed.CapturedOnClientUtc = now;
				removed++;
			}
			else if (fullyAcked.Contains(relativePath))
			{
				// Every configured server has confirmed the removal.
				db.Files.Remove(existed);
			}
		}

		await db.SaveChangesAsync(ct);
		if (fullyAcked.Count > 0)
		{
			await db.FileAcks
				.Where(a => a.ShareId == settings.ShareId && fullyAcked.Contains(a.RelativePath))
				.ExecuteDeleteAsync(ct);
		}

		var level = ScanCompletionLevel(firstOfRun, discoveredChanges + removed, scanTimer.Elapsed);
		_logger.Log(level, "scan[{Share}]: completed ({SeenCount} files, {ChangedCount} changed, {RemovedCount} removed) in {ElapsedSeconds:F1}s", settings.FileShareName, seen.Count, discoveredChanges, removed, scanTimer.Elapsed.TotalSeconds);
		return true;
	}

	/// <summary>
	/// Which of the given deleted paths can be forgotten: every configured server has
	/// acknowledged the row in its current state.
	/// </summary>
	private async Task<HashSet<string>> FullyAcknowledgedPathsAsync(FileIndexContext db, int shareId, List<string> paths, CancellationToken ct)
	{
		if (paths.Count == 0) return new HashSet<string>();
		var serverIds = _settings.LoadServers().Select(s => s.Id).ToList();
		if (serverIds.Count == 0) return new HashSet<string>();
		return (await db.Files
			.Where(f => f.ShareId == shareId && paths.Contains(f.RelativePath))
			.Where(f => serverIds.Count == db.FileAcks
				.Where(a => a.ShareId == shareId && serverIds.Contains(a.ServerId))
				.Count(a => a.RelativePath == f.RelativePath && a.CapturedOnServerUtc >= f.CapturedOnClientUtc))
			.Select(f => f.RelativePath)
			.ToListAsync(ct))
			.ToHashSet(StringComparer.Ordinal);
	}

	/// <summary>
	/// Saves the scan's progress and reports it, so a long first scan is resumable and the
	/// servers learn about files early.
	/// </summary>
	private async Task SaveAndReportScanCheckpointAsync(FileIndexContext db, ShareContext settings, int discoveredChanges, Func<CancellationToken, Task> reportCheckpoint, CancellationToken ct)
	{
		await db.SaveChangesAsync(ct);
		_logger.LogInformation("scan[{Share}]: checkpointed {ChangedCount} changed files", settings.FileShareName, discoveredChanges);
		await reportCheckpoint(ct);
	}

	private static async Task<string> ComputeHashAsync(ISyncFileStore store, string relativePath, CancellationToken ct)
	{
		// A hash the store already knows for the file is used as-is.
		var known = store.TryGetKnownHash(relativePath);
		if (!string.IsNullOrEmpty(known)) return known;

		await using var stream = await store.OpenSequentialReadAsync(relativePath, ct);
		return stream is null ? "" : ContentHash.OfStream(stream);
	}

	/// <summary>
	/// Checkpoint once the first change of the scan is found, then every
	/// <see cref="ScanCheckpointChanges"/> changes.
	/// </summary>
	internal static bool ShouldCheckpoint(int checkpointChanges, int discoveredChanges, bool firstDiscoveryReported)
		=> checkpointChanges > 0
			&& ((discoveredChanges > 0 && !firstDiscoveryReported) || checkpointChanges >= ScanCheckpointChanges);

	/// <summary>
	/// A row indexed before the size column existed has none and no new-file path will ever
	/// supply it, so the scan tops such rows up from the file itself.
	/// </summary>
	internal static bool NeedsSizeBackfill(FileEntry entry) => !entry.SizeBytes.HasValue;

	/// <summary>
	/// Files not yet in the index sort ahead of indexed ones, smallest first, so a run that is
	/// stopped has picked up the cheapest new files. Indexed files keep the store's order.
	/// </summary>
	internal static IOrderedEnumerable<ScanCandidate> OrderScanCandidates(
		IEnumerable<ScanCandidate> candidates, IEnumerable<string> existingPaths)
	{
		var indexed = existingPaths.ToHashSet();
		return candidates.OrderBy(file => indexed.Contains(file.RelativePath) ? 1 : 0)
			.ThenBy(file => indexed.Contains(file.RelativePath) ? 0L : file.Length);
	}

	/// <summary>
	/// Asks every server for its update manifest and, once all of them have answered, stages
	/// the newest version offered and asks the host to restart into it.
	/// </summary>
	private async Task UpdateOnceAsync(AppSettings s, IReadOnlyList<ServerContext> servers, IReadOnlyList<string> apiKeys, CancellationToken ct)
	{
		if (_updateStaged || !s.AutoUpdate || servers.Count == 0 || apiKeys.Count == 0) return;

		var current = AppInfo.Version;

		// Every configured server is asked, rather than just whichever one answered first:
		// nothing is done until all of them have answered.
		var offers = new List<(ServerContext Server, UpdateManifest Manifest, string ApiKey, Version Version)>();
		var rejectedEverywhere = true;
		foreach (var server in servers.OrderBy(x => x.SortOrder).ThenBy(x => x.ServerId))
		{
			ct.ThrowIfCancellationRequested();
			if (string.IsNullOrWhiteSpace(server.ApiUrl)) continue;
			var url = server.ApiUrl.TrimEnd('/');

			// Every configured key is tried per server, not only the one of a particular share.
			var (offered, acceptedKey, wasRejected) = await ResolveManifestAsync(apiKeys, (key, c) => GetManifestAsync(url, key, c), ct);
			if (!wasRejected) rejectedEverywhere = false;
			if (offered is null || acceptedKey is null) continue;
			if (!Version.TryParse(offered.Version, out var hostedVersion))
			{
				_logger.LogDebug("update: {Url} advertises unparseable version '{Version}' — ignoring", url, offered.Version);
				continue;
			}
			offers.Add((server, offered, acceptedKey, hostedVersion));
		}

		if (rejectedEverywhere)
			_logger.LogWarning("update: all {Count} configured API key(s) were rejected by every server — this client cannot update", apiKeys.Count);
		if (offers.Count != servers.Count)
		{
			if (offers.Count > 0)
				_logger.LogDebug("update: only {Answered} of {Total} server(s) answered — deferring", offers.Count, servers.Count);
			return;
		}

		// The newest version any server offers wins; ties go to the server first in the order.
		var winner = offers.OrderByDescending(o => o.Version).ThenBy(o => o.Server.SortOrder).ThenBy(o => o.Server.ServerId).First();
		var manifest = winner.Manifest;
		var accepted = winner.ApiKey;
		var baseUrl = winner.Server.ApiUrl.TrimEnd('/');
		if (string.Equals(manifest.Version, current, StringComparison.Ordinal)) return;

		var rid = OperatingSystem.IsWindows() ? "win-x64" : "linux-x64";
		var artifact = manifest.Artifacts.FirstOrDefault(a => a.Rid == rid);
		if (artifact is null)
		{
			_logger.LogWarning("update: {Url} has {Version} but no package for {Rid}", baseUrl, manifest.Version, rid);
			return;
		}

		_logger.LogInformation("update: {Url} hosts {Hosted} (current {Current}) — downloading {Rid}", baseUrl, manifest.Version, current, rid);
		var package = await DownloadPackageAsync(baseUrl, accepted, rid, ct);
		if (package is null) return;

		var actual = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
		if (!string.Equals(actual, artifact.Sha256, StringComparison.OrdinalIgnoreCase))
		{
			_logger.LogWarning("update: sha256 mismatch for {Rid} (expected {Expected}, got {Actual}) — skipping", rid, artifact.Sha256, actual);
			return;
		}

		// Staged outside the install directory; a leftover staging directory from an earlier
		// launch is cleared first, so the helper only sees this version's files.
		var staging = Path.Combine(Path.GetTempPath(), "filesync-update", manifest.Version);
		if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
		Directory.CreateDirectory(staging);
		using (var memory = new MemoryStream(package))
		using (var zip = new ZipArchive(memory, ZipArchiveMode.Read))
			zip.ExtractToDirectory(staging, overwriteFiles: true);

		_logger.LogInformation("update: staged {Version}, restarting to apply", manifest.Version);
		_updateStaged = true;
		UpdateApplier.LaunchHelper(AppContext.BaseDirectory, staging, _logger);
		RestartRequested?.Invoke();
	}

	/// <summary>
	/// The first key the server does not reject wins, even when it has no update hosted. The
	/// last value is true only when every key was rejected.
	/// </summary>
	internal static async Task<(UpdateManifest? Manifest, string? AcceptedKey, bool Rejected)> ResolveManifestAsync(
		IReadOnlyList<string> apiKeys,
		Func<string, CancellationToken, Task<(UpdateManifest? Manifest, bool Rejected)>> fetch,
		CancellationToken ct)
	{
		var rejected = 0;
		foreach (var key in apiKeys)
		{
			var (manifest, wasRejected) = await fetch(key, ct);
			if (!wasRejected) return (manifest, key, false);
			rejected++;
		}
		return (null, null, rejected > 0 && rejected == apiKeys.Count);
	}

	private async Task<(UpdateManifest? Manifest, bool Rejected)> GetManifestAsync(string baseUrl, string apiKey, CancellationToken ct)
	{
		using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/update/manifest");
		try
		{
			request.Headers.Add(ApiKeyHeader, apiKey);
			using var response = await Http.SendAsync(request, ct);
			if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
			{
				_logger.LogDebug("update: manifest request rejected ({Status}) — trying the next configured key", (int)response.StatusCode);
				return (null, true);
			}
			if (!response.IsSuccessStatusCode) return (null, false);
			return (await response.Content.ReadFromJsonAsync<UpdateManifest>(ct), false);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			_logger.LogDebug(ex, "update: {BaseUrl} unreachable — treating as no manifest", baseUrl);
			return (null, false);
		}
	}

	private async Task<byte[]?> DownloadPackageAsync(string baseUrl, string apiKey, string rid, CancellationToken ct)
	{
		using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/update/" + rid);
		request.Headers.Add(ApiKeyHeader, apiKey);
		using var response = await Http.SendAsync(request, ct);
		if (!response.IsSuccessStatusCode)
		{
			_logger.LogWarning("update: package download for {Rid} returned {Status}", rid, (int)response.StatusCode);
			return null;
		}
		return await response.Content.ReadAsByteArrayAsync(ct);
	}

	/// <summary>A share as this loop needs it: held separately from <see cref="ShareConfig"/>, whose connection settings are mutable while a cycle is already running.</summary>
	internal sealed record ShareContext(string ClientName, int ShareId, string FileShareName, string SyncFolder, string ApiKey, TimeSpan ScanInterval, bool KeepDeletedFiles = false);

	/// <summary>A server as this loop needs it — see <see cref="ShareContext"/> for why nothing holds the database row itself.</summary>
	internal sealed record ServerContext(int ServerId, string ApiUrl, int SortOrder);

	/// <summary>A file found by the scan, with the length it is ordered by.</summary>
	internal sealed record ScanCandidate(StoredFileInfo Entry, long Length)
	{
		public string RelativePath => Entry.RelativePath;
	}

}
