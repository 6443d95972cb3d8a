using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FileSync.Dto;
using FileSync.Dto.Models;
using FileSync.Sync.Data;
using FileSync.Sync.Services.Storage;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace FileSync.Sync.Services;

/// <summary>
/// Direct UDP peer-to-peer file transfer.
/// Bind once to the rendezvous server, learn your external endpoint, then for each download
/// ask the rendezvous to introduce you to a peer, hole-punch through both NATs, then pull
/// chunks in acknowledged blocks (a dropped datagram never drops the whole file). When the
/// punch fails (symmetric NAT) the transfer is relayed through the rendezvous; when that fails
/// too, the caller falls back to the TCP/SignalR download.
/// </summary>
public class UdpPeerService
{
    /// <summary>A transfer (or served file) untouched this long is abandoned or closed.</summary>
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// This is longer than PunchDuration, so pings sent late in the holder's punch window still
    /// land inside the wait.
    /// </summary>
    private static readonly TimeSpan PunchTimeout = TimeSpan.FromSeconds(5);
    /// <summary>While a block round is in progress, the receiving side re-sends its block
    /// bitmap (ack or NAK) after this much silence, so a lost datagram ends a round instead
    /// of idling to the overall timeout.</summary>
    private static readonly TimeSpan BlockRoundTimeout = TimeSpan.FromSeconds(2);
    /// <summary>How often a download's round wait re-checks that the transfer can still make
    /// progress (header seen, <see cref="PendingDownload.Fatal"/> received) when no round has
    /// ended yet — the fallback for a lost <see cref="PendingDownload.RoundEnded"/> signal.</summary>
    private static readonly TimeSpan RoundPollInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>Per-round cap (legacy no-header mode): nudge the sender and collect NAKs at least this often.</summary>
    private static readonly TimeSpan NackRoundTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PunchDuration = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PunchInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan BindTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The interval is shorter than SecurityStateTtl, so each idle entry is swept within about 15 s
    /// of expiring.
    /// </summary>
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(15);
    /// <summary>Block round: how long a serving side waits for an ack/NAK before re-sending the block's outstanding chunks.</summary>
    private static readonly TimeSpan BlockAckTimeout = TimeSpan.FromSeconds(5);
    /// <summary>Idle sweep bound for sessions, send counters and replay windows.</summary>
    private static readonly TimeSpan SecurityStateTtl = TimeSpan.FromMinutes(2);
    /// <summary>Size requested for the UDP socket buffers. The OS may silently clamp
    /// this (Linux <c>net.core.rmem_max</c> / <c>wmem_max</c>), so the actual value is
    /// logged at start; sustained speed also needs the receive loop to keep draining,
    /// which the dedicated task below does.</summary>
    private const int SocketBufferBytes = 8 * 1024 * 1024;
    /// <summary>How many received datagrams may queue between the socket-drain loop and the packet
    /// dispatchers. Deep enough to ride out a dispatcher stalling briefly, bounded so a peer that
    /// out-paces processing cannot grow memory without limit.</summary>
    private const int InboundQueueCapacity = 8192;

    private readonly SettingsStore _settings;
    private readonly ILogger<UdpPeerService> _logger;
    private readonly UdpShareSnapshotCache _shareSnapshots;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    /// <summary>Pulls datagrams off the socket as fast as they arrive, so the OS receive buffer
    /// doesn't overflow while a slow packet handler runs.</summary>
    private Task? _worker;
    /// <summary>Periodically sweeps idle state and refreshes the rendezvous binds.</summary>
    private Task? _keepAlive;
    /// <summary>
    /// Decouples "drain the socket" from "handle the datagram": the receive loop does nothing but
    /// hand each datagram here, and several <see cref="DispatchLoopAsync"/> tasks read from it in
    /// parallel. Block receivers write each received block to its file, which (when a disk or
    /// antivirus scanner stalls) is slow enough to let the socket buffer overflow if it ran in
    /// the socket loop.
    /// </summary>
    private Channel<UdpReceiveResult>? _inbound;
    /// <summary>Datagrams dropped because the inbound queue was full; reported in periodic logs.</summary>
    private long _dropped;
    /// <summary>Transfers (downloads or serves) currently in flight; <see cref="TransferActiveChanged"/>
    /// fires when this count crosses between 0 and 1.</summary>
    private int _activeTransfers;

    /// <summary>Cap on NAK re-send rounds (legacy no-header mode) before giving up.
    /// Block-range mode drives progress with its own retry logic rather than a round count.</summary>
    private const int MaxNackRounds = 12;
    /// <summary>Max missing-chunk indices echoed in one NAK datagram, so it always fits a UDP payload.</summary>
    private const int MaxNackIndices = 250;

    /// <summary>Completed on the BindAck confirmation, so callers
    /// can await a real registration instead of sleeping and guessing.</summary>
    private TaskCompletionSource<bool>? _pendingBind;

    /// <summary>Starting send rate of a served transfer.</summary>
    private const double InitialBytesPerSecond = 8 * 1024 * 1024;
    /// <summary>Lower bound of the adaptive send rate.</summary>
    private const double MinBytesPerSecond = 256 * 1024;
    /// <summary>Upper bound of the adaptive send rate.</summary>
    private const double MaxBytesPerSecond = 200 * 1024 * 1024;
    /// <summary>Chunks sent between two pacing checks.</summary>
    private const int PacingBatchChunks = 128;
    /// <summary>Rounds a serving side spends on one block before giving up.</summary>
    private const int MaxBlockAttempts = 20;

    /// <summary>The local UDP port once <see cref="Start"/> has run; 0 before.</summary>
    public int Port { get; private set; }

    /// <summary>Event raised (by either side of a transfer) when the active transfer count
    /// crosses between 0 and a busy state. <c>true</c> means this side just became busy; <c>false</c>
    /// means this side just went quiet. Not raised on every transfer start/end — only on the 0↔busy
    /// boundary.</summary>
    public event Action<bool>? TransferActiveChanged;

    /// <summary>Counts a transfer in; raises <see cref="TransferActiveChanged"/> with <c>true</c> on the 0→1 boundary.</summary>
    private void BeginTransfer()
    {
        // Only the caller that moves the count from 0 to 1 raises the event, on its own thread.
        if (Interlocked.Increment(ref _activeTransfers) == 1)
        {
            TransferActiveChanged?.Invoke(true);
        }
    }

    /// <summary>Counts a transfer out; raises <see cref="TransferActiveChanged"/> with <c>false</c> on the 1→0 boundary.</summary>
    private void EndTransfer()
    {
        // Only the caller that brings the count back to 0 raises the quiet event.
        if (Interlocked.Decrement(ref _activeTransfers) == 0)
        {
            TransferActiveChanged?.Invoke(false);
        }
    }

    /// <summary>Registered per-share file stores (real folders or virtual tree nodes),
    /// looked up by the share's sync folder when serving a request.</summary>
    internal SyncFileStores Stores { get; }

    private Task[] _dispatchers = Array.Empty<Task>();

    // --- Download-side state ---
    /// <summary>Responses to a direct (punched) download request, keyed by the punched sender's endpoint.</summary>
    private readonly ConcurrentDictionary<IPEndPoint, PendingDownload> _pendingDownloads = new();
    /// <summary>Rendezvous confirmations for a download-by-relay request, keyed by session id.</summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _relaySetups = new();
    /// <summary>Responses to a download routed through the rendezvous, keyed by session id.</summary>
    private readonly ConcurrentDictionary<string, PendingDownload> _relayDownloads = new();

    // --- Serving / punch-pong side ---
    /// <summary>Punch sessions — both sides of an attempt, keyed by session id.</summary>
    private readonly ConcurrentDictionary<string, PunchSession> _sessions = new();

    /// <summary>Registered bind targets per server and share, kept so the keep-alive can refresh them.</summary>
    private readonly ConcurrentDictionary<(int, string), BindTarget> _bindTargets = new();

    /// <summary>Last rendezvous per configured server.</summary>
    private readonly ConcurrentDictionary<int, IPEndPoint> _rendezvousByServer = new();

    /// <summary>The rendezvous endpoints themselves; relayed datagrams are only accepted from these.</summary>
    private readonly ConcurrentDictionary<IPEndPoint, byte> _rendezvousEndpoints = new();

    /// <summary>The local node name this client binds and is introduced with.</summary>
    private string _clientName = "";
    /// <summary>The latest echoed public endpoint per rendezvous, so only an
    /// actual change (a real NAT-mapping move) is logged — the echo itself is heard on
    /// every keepalive and is not worth a log line each time.</summary>
    private readonly ConcurrentDictionary<IPEndPoint, IPEndPoint> _reportedEndpoints = new();

    /// <summary>Per-peer transfer cursors, keyed by the peer's punched endpoint or relay session.</summary>
    private readonly ConcurrentDictionary<string, OutgoingTransfer> _outgoingTransfers = new();

    /// <summary>
    /// Serializes all sends on the single UDP socket, across download and serve
    /// paths, so concurrent transfers can't interleave datagrams.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Accepted-envelope identities for session-less messages, bounded so a flood cannot grow memory.
    /// </summary>
    private readonly UdpReplayCache _replay = new(100_000);

    private readonly SessionReplayWindows _sessionReplay = new();

    /// <summary>Per peer/session, per direction monotonic send counters.</summary>
    private readonly ConcurrentDictionary<string, SequenceCounter> _sendSequences = new();

    public UdpPeerService(SettingsStore settings, ILogger<UdpPeerService> logger, SyncFileStores stores)
    {
        _settings = settings;
        _logger = logger;
        Stores = stores;
        _shareSnapshots = new UdpShareSnapshotCache(settings.LoadShares());
        // The snapshot is replaced on every settings change, so newly added or rotated share keys
        // take effect without a restart.
        _settings.Changed += RefreshShareSnapshot;
    }

    /// <summary>Refreshes the UDP datagram dispatcher's share credential snapshot whenever
    /// persisted settings change.</summary>
    private void RefreshShareSnapshot()
    {
        try
        {
            _shareSnapshots.Replace(_settings.LoadShares());
        }
        catch (Exception ex)
        {
            // A failed refresh keeps the previous snapshot, and datagrams go on being checked
            // against it.
            _logger.LogWarning(ex, "UDP share settings refresh failed");
        }
    }

    /// <summary>Binds an ephemeral UDP port and starts the receive loop. Idempotent.</summary>
    public void Start()
    {
        // A second Start is a no-op once the socket exists.
        if (_udp is not null) return;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));

        // Chunk transfers fire hundreds of datagrams back-to-back, so under load the
        // default (often ~200 KB) socket receive buffer overflows and the OS drops
        // chunks — which the NAK recovery then has to re-send. A bigger buffer absorbs
        // the burst; the receive loop below keeps draining.
        try
        {
            _udp.Client.ReceiveBufferSize = SocketBufferBytes;
            _udp.Client.SendBufferSize = SocketBufferBytes;
            // The size is read back after setting it, because the OS can grant less than requested
            // without an error.
            if (_udp.Client.ReceiveBufferSize < SocketBufferBytes)
            {
                _logger.LogInformation(
                    "UDP receive buffer clamped by the OS to {Actual} B (asked for {Wanted} B)",
                    _udp.Client.ReceiveBufferSize, SocketBufferBytes);
            }    
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not enlarge UDP socket buffers"); }

        // The port is known only after binding to port 0, which lets the OS choose.
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _logger.LogInformation("Listening on UDP port {Port}", Port);

        _cts = new CancellationTokenSource();
        // Bounded with DropWrite: if the dispatchers ever fall behind, the newest datagram is
        // dropped rather than buffered without limit. Dropped datagrams are recovered by block
        // retry and NAK rounds, exactly like a lost datagram. A write dropped this way still
        // reports success, so the drop is counted here.
        _inbound = Channel.CreateBounded<UdpReceiveResult>(
            new BoundedChannelOptions(InboundQueueCapacity)
            {
                SingleReader = false,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.DropWrite,
            },
            _ => Interlocked.Increment(ref _dropped));
        _worker = Task.Run(() => ReceiveLoopAsync(_cts.Token));

        // The dispatchers run the packet handlers — everything above the socket. Several run in
        // parallel (up to four, bounded by the processor count), all reading the same queue, so a
        // stall during one write or one disk read doesn't block every other datagram.
        _dispatchers = Enumerable.Range(0, Math.Min(Environment.ProcessorCount, 4))
            .Select(_ => Task.Run(() => DispatchLoopAsync(_cts.Token)))
            .ToArray();

        _keepAlive = Task.Run(() => KeepAliveLoopAsync(_cts.Token));
    }

    /// <summary>Stops the receive loop and closes the socket.</summary>
    public void Stop()
    {
        _cts?.Cancel();
        // Completing the writer lets the dispatchers finish after the socket loop stops.
        _inbound?.Writer.TryComplete();
        // Disposing the socket also ends a receive that is still pending.
        _udp?.Dispose();
    }

    /// <summary>
    /// Cancels the UDP service and waits until receive, dispatch and keep-alive tasks finish.
    /// </summary>
    public async Task<bool> StopAsync(TimeSpan timeout)
    {
        Stop();
        List<Task> tasks = new(_dispatchers.Length + 2);
        if (_worker is not null)
        {
            tasks.Add(_worker);
        }

        if (_keepAlive is not null)
        {
            tasks.Add(_keepAlive);
        }
        
        tasks.AddRange(_dispatchers);
        if (tasks.Count == 0)
        {
            return true;
        }

        // The tasks are cleared only when they all finished in time. After a timeout a later
        // StopAsync can wait on the same tasks again.
        bool completed = await SyncService.WaitForExitAsync(Task.WhenAll(tasks), timeout);
        if (completed)
        {
            _worker = null;
            _keepAlive = null;
            _dispatchers = Array.Empty<Task>();
        }

        return completed;
    }

    /// <summary>
    /// Downloads a file over UDP. Tries a direct hole punch first, and if that fails falls
    /// back to <see cref="TryRelayDownloadAsync"/>. Returns
    /// <c>false</c> on failure, leaving the caller to fall back to TCP/SignalR.
    /// </summary>
    /// <param name="serverId">The TCP server id, used to find the rendezvous endpoint.</param>
    /// <param name="apiKey">The UDP share API key; selects the share whose credentials
    /// protect every datagram of this download.</param>
    /// <param name="holderClientName">The peer to introduce us to.</param>
    /// <param name="relativePath">The file to fetch under the share.</param>
    /// <param name="destTempPath">Temp file this method creates and writes to; the caller moves it into place once it verifies the checksum.</param>
    /// <param name="onProgress">Called with the completed BLOCK count as the transfer advances; the
    /// caller persists these counts into the resume record (file length in that protocol is the
    /// full declared length, so on-disk length cannot resume a block transfer).</param>
    /// <param name="admit">Asked once, right after the header arrives and before any block is
    /// written, with the byte count this download would add to local disk. Returning false
    /// refuses the offer: the attempt is abandoned quickly and the file is left alone — used to
    /// leave a configured amount of disk space free.</param>
    /// <param name="startBlock">First block to request from the serving peer — skips
    /// blocks whose chunks a verified partial download already holds.</param>
    public async Task<bool> DownloadAsync(int serverId, string apiKey, string holderClientName,
    string relativePath, string destTempPath, CancellationToken ct, int startBlock = 0,
    Action<int>? onProgress = null, Func<long, bool>? admit = null)
    {
        IPEndPoint? rendezvous = RendezvousFor(serverId);
        if (rendezvous is null || string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(_clientName))
        {
            return false;
        }

        // Counted across the whole download — both the direct attempt and any relay
        // fallback below — so a relayed transfer isn't missed if the punch fails first.
        BeginTransfer();
        try
        {
            _logger.LogInformation("download: requesting '{Path}' from {Holder}{Resume}", relativePath, holderClientName,
                startBlock > 0 ? $" (resuming at block {startBlock})" : "");


            // Direct first: a working P2P route is faster and doesn't tax the relay's bandwidth.
            DownloadOutcome outcome = await TryDirectDownloadAsync(rendezvous, apiKey, holderClientName,
                relativePath, destTempPath, startBlock, onProgress, admit, ct);

            // Only the first two outcomes end the download here. PunchFailed means the peer was
            // never reached, so the relay is tried next.
            if (outcome is DownloadOutcome.Ok)
            {
                return true;
            }

            // The peer explicitly refused an offer we actually reached: its answer is final,
            // especially "not enough free space" — re-offering the same size relayed can
            // never succeed.
            if (outcome is DownloadOutcome.TransferFailed)
            {
                return false;
            }

            _logger.LogInformation("download: could not reach {Holder} directly for '{Path}'; falling back to relay", holderClientName, relativePath);

            return await TryRelayDownloadAsync(rendezvous, apiKey, holderClientName, relativePath,
                destTempPath, startBlock, onProgress, admit, ct) is DownloadOutcome.Ok;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Download from {ClientName} failed", holderClientName);
            return false;
        }
        finally
        {
            EndTransfer();
        }
    }

    /// <summary>
    /// The purer P2P path: ping the holder's punched endpoint, then pull chunks straight
    /// from them.
    /// </summary>
    private async Task<DownloadOutcome> TryDirectDownloadAsync(
        IPEndPoint rendezvous, string apiKey, string holderClientName,
        string relativePath, string destTempPath, int startBlock,
        Action<int>? onProgress, Func<long, bool>? admit, CancellationToken ct)
    {
        string sessionId = Guid.NewGuid().ToString("N");
        UdpShareSettings? share = FindShareByApiKey(apiKey);
        if (share is null) return DownloadOutcome.PunchFailed;
        // The session is registered before the connect goes out, so punch traffic arriving
        // immediately finds it.
        PunchSession session = _sessions.GetOrAdd(sessionId, _ =>
            new PunchSession(share.FileShareName, apiKey));
        session.PeerName = holderClientName;

        try
        {
            // Ask the rendezvous to introduce us (it relays our external endpoint to the holder).
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new RendezvousConnect(_clientName, holderClientName, sessionId));
            await SendControlAsync(UdpTransferProtocol.ConnectMagic, payload,
                share.FileShareName, apiKey, rendezvous, ct);

            // The holder now pings us; our UdpClient's port-binding keeps those replies flowing.
            IPEndPoint? peer;
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(PunchTimeout);
                try
                {
                    // A null result comes from a rendezvous connect error and is treated like a
                    // failed punch just below.
                    peer = await session.Established.Task.WaitAsync(timeout.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    _logger.LogWarning("Punch to {ClientName} timed out", holderClientName);
                    return DownloadOutcome.PunchFailed;
                }
            }

            if (peer is null) return DownloadOutcome.PunchFailed;

            // Write each received chunk straight to disk at its offset instead of
            // accumulating the whole file in memory first.
            SafeFileHandle destHandle = File.OpenHandle(
                destTempPath, FileMode.OpenOrCreate, FileAccess.Write);

            // Everything past this point runs inside the handle's scope, so every exit path —
            // success, refusal, failure — closes it BEFORE the caller opens the temp file again
            // to move it into place. This matters on Windows: .NET opens handles without
            // FILE_SHARE_DELETE, so a second open while this one is still alive fails
            // ("being used by another process").
            using (destHandle)
            {
                PacketSink sink = DirectSink(peer, share.FileShareName, apiKey, sessionId);
                var pending = new PendingDownload(destHandle, sink, startBlock, onProgress, admit, _logger);
                // The download is registered before the request is sent inside RunReceiveAsync, so
                // the header is never dropped for lack of a receiver.
                _pendingDownloads[peer] = pending;
                try
                {
                    return await RunReceiveAsync(pending, sink, holderClientName, relativePath, startBlock, ct);
                }
                finally
                {
                    _pendingDownloads.TryRemove(peer, out _);
                }
            }
        }
        finally
        {
            // Removing the session stops the punch loop, which checks for it on every pass.
            _sessions.TryRemove(sessionId, out _);
        }
    }

    /// <summary>
    /// The relay path for a download the hole punch could not open: both peers reach the
    /// rendezvous server over UDP, so the server carries the transfer. The setup is confirmed
    /// by a <c>RelayReady</c> reply before the receive loop starts, so a server lacking the
    /// relay fails fast instead of idling to the timeout — and the caller falls back to the
    /// TCP/SignalR path.
    /// </summary>
    private async Task<DownloadOutcome> TryRelayDownloadAsync(
        IPEndPoint rendezvous, string apiKey, string holderClientName,
        string relativePath, string destTempPath, int startBlock,
        Action<int>? onProgress, Func<long, bool>? admit, CancellationToken ct)
    {
        string sessionId = Guid.NewGuid().ToString("N");
        // The same applies here: the relay wait resumes off the dispatcher thread that handles
        // RelayReady.
        var setup = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The setup is registered before the relay connect is sent, so a fast RelayReady or error
        // is not lost.
        _relaySetups[sessionId] = setup;
        try
        {
            UdpShareSettings? share = FindShareByApiKey(apiKey);
            if (share is null)
            {
                return DownloadOutcome.PunchFailed;
            }
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new RendezvousConnect(_clientName, holderClientName, sessionId));
            await SendControlAsync(UdpTransferProtocol.ConnectRelayMagic, payload,
                share.FileShareName, apiKey, rendezvous, ct);

            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(PunchTimeout);
                try
                {
                    // A false result is a rendezvous error for this session; it fails over like a
                    // timeout.
                    if (!await setup.Task.WaitAsync(timeout.Token))
                    {
                        return DownloadOutcome.PunchFailed;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    _logger.LogWarning("Relay setup to {ClientName} timed out", holderClientName);
                    return DownloadOutcome.PunchFailed;
                }
            }

            SafeFileHandle destHandle = File.OpenHandle(
                destTempPath, FileMode.OpenOrCreate, FileAccess.Write);

            // The handle is closed before the caller moves the temp file on every path —
            // see the matching comment in TryDirectDownloadAsync.
            using (destHandle)
            {
                // The 16-byte form of the session id frames every relayed datagram. The receiving
                // side turns it back into the same "N" string.
                byte[] session16 = Guid.Parse(sessionId).ToByteArray();
                PacketSink sink = RelaySink(rendezvous, session16, share.FileShareName, apiKey, sessionId);
                var pending = new PendingDownload(destHandle, sink, startBlock, onProgress, admit, _logger);
                _relayDownloads[sessionId] = pending;
                try
                {
                    return await RunReceiveAsync(pending, sink, holderClientName, relativePath, startBlock, ct);
                }
                finally
                {
                    _relayDownloads.TryRemove(sessionId, out _);
                }
            }
        }
        finally
        {
            _relaySetups.TryRemove(sessionId, out _);
        }
    }

    /// <summary>
    /// Runs one transfer attempt end to end: starts the request, drives round completion or
    /// fatal termination, runs NAK recovery with peer-loss detection, and classifies the
    /// result. Shared by the direct and relayed paths so the fallback ladder keeps the same
    /// refusal and loss semantics on both transports.
    /// </summary>
    private async Task<DownloadOutcome> RunReceiveAsync(
        PendingDownload pending, PacketSink sink,
        string holderClientName, string relativePath, int startBlock, CancellationToken ct)
    {
        byte[] requestBytes = JsonSerializer.SerializeToUtf8Bytes(new FileDownloadRequest(
            _clientName, relativePath, UdpTransferProtocol.ProtocolVersion, startBlock));
        // The first request goes out before the first wait, and later ones are re-sent only while
        // no header has been heard.
        await sink(UdpTransferProtocol.RequestMagic, requestBytes, ct);

        while (true)
        {
            ct.ThrowIfCancellationRequested();
                            
            // The receive handler ends awaiting rounds the instant completion or a Fatal
            // reply lands. But the wait must not depend on the signal always arriving: if
            // one is ever missed, the bounded poll re-checks the same conditions, so a lost
            // signal costs at most one interval, never the transfer.
            try
            {
                // The wait times out every RoundPollInterval, and the timeout is swallowed, so the
                // checks below run at least twice a second.
                await pending.RoundEnded.WaitAsync(RoundPollInterval, ct);   
            }
            catch (TimeoutException) { }

            if (pending.Fatal)
            {
                // A refused offer is final: a relay re-offer would be refused for the exact
                // same space.
                if (pending.Refused)
                {
                    _logger.LogDebug(
                        "download: refused '{Path}' from {Holder} — not enough free space",
                        relativePath, holderClientName);
                }
                else
                {
                    _logger.LogWarning(
                        "download: peer reported an error for '{Path}' from {Holder}",
                        relativePath, holderClientName);
                }

                return DownloadOutcome.TransferFailed;
            }

            if (pending.IsComplete)
            {
                _logger.LogInformation("download: received '{Path}' from {Holder} ({Blocks} block(s))",
                    relativePath, holderClientName, pending.CompletedBlocks);
                return DownloadOutcome.Ok;
            }

            // Peer-loss detection: only silence for the full window ends the attempt.
            TimeSpan silence = DateTime.UtcNow - pending.LastProgressUtc;
            if (silence > TransferTimeout)
            {
                _logger.LogWarning(
                    "download: stalled on '{Path}' from {Holder} after {Blocks}/{Total} block(s)",
                    relativePath, holderClientName, pending.CompletedBlocks, pending.TotalBlocks);
                return DownloadOutcome.TransferFailed;
            }

            // Re-arming after the checks drops any signal that came in between. The completion and
            // fatal checks on the next pass still see that state.
            pending.BeginRound();
            if (!pending.HasHeader)
            {
                // Nothing heard yet: re-send the request.
                await sink(UdpTransferProtocol.RequestMagic, requestBytes, ct);
                continue;
            }

            if (pending.IsLegacy)
            {
                // A legacy peer switches to the round-counted loop for the rest of the attempt and
                // never comes back here.
                return await RunLegacyRoundsAsync(pending, sink, requestBytes,
                    holderClientName, relativePath, ct);
            }

            // While a block round is in flight, re-send the current bitmap after a round's
            // worth of silence: a NAK is re-sent, and an ack arriving after the sender has
            // advanced is ignored (stale-block rule), so a lost nudge can't stall the transfer.
            if (silence >= BlockRoundTimeout)
            {
                await pending.SendFeedbackAsync(ct);
            }
        }
    }

    /// <summary>
    /// Legacy (no header block) ladder: overall deadline plus per-round wait, and whole-set
    /// NAK re-sends for the older contiguous chunk protocol only.
    /// </summary>
    private async Task<DownloadOutcome> RunLegacyRoundsAsync(
        PendingDownload pending, PacketSink sink,
        byte[] requestBytes, string holderClientName, string relativePath, CancellationToken ct)
    {
        // The legacy ladder has its own 30 s deadline and at most 12 rounds, whichever ends first.
        DateTime deadline = DateTime.UtcNow + TransferTimeout;
        int round = 0;
        while (round < MaxNackRounds)
        {
            TimeSpan remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                break;
            }

            // The last round is shortened to the time left. For example, 2 s remaining with a 3 s
            // cap waits 2 s.
            TimeSpan roundCap = remaining < NackRoundTimeout ? remaining : NackRoundTimeout;
            try
            {
                await pending.RoundEnded.WaitAsync(roundCap, ct);
            }
            catch (TimeoutException) { }

            if (pending.Fatal)
            {
                // A refused offer is final: a relay re-offer would be refused for the exact
                // same space.
                if (pending.Refused)
                {
                    _logger.LogDebug(
                        "download: refused '{Path}' from {Holder} — not enough free space",
                        relativePath, holderClientName);
                }
                else
                {
                    _logger.LogWarning(
                        "download: peer reported an error for '{Path}' from {Holder}",
                        relativePath, holderClientName);
                }

                return DownloadOutcome.TransferFailed;
            }

            if (pending.IsComplete)
            {
                _logger.LogInformation(
                    "download: received '{Path}' from {Holder} ({Chunks} chunks, legacy peer)",
                    relativePath, holderClientName, pending.LegacyReceivedCount);
                return DownloadOutcome.Ok;
            }

            pending.BeginRound();
            // Before the header, a round re-sends the request instead of a NAK.
            if (!pending.HasHeader)
            {
                await sink(UdpTransferProtocol.RequestMagic, requestBytes, ct);
            }
            else
            {
                IReadOnlyList<int> missing = pending.LegacyMissingChunks();
                // A NAK is sent only when chunks are missing. The list is rebuilt every round, so
                // indices beyond the first 250 go out in later rounds.
                if (missing.Count > 0)
                {
                    await SendNackAsync(sink, missing, ct);
                }
            }

            ++round;
        }

        _logger.LogWarning(
            "download: incomplete transfer of '{Path}' from {Holder} (legacy peer): {Got}/{Expected} chunks",
            relativePath, holderClientName,
            pending.LegacyReceivedCount, pending.LegacyExpectedCount);
        return DownloadOutcome.TransferFailed;
    }

    /// <summary>Legacy peers: sends the missing chunk indices (4-byte big-endian each), at most
    /// <see cref="MaxNackIndices"/> per datagram.</summary>
    private Task SendNackAsync(PacketSink sink, IReadOnlyList<int> missing, CancellationToken ct)
    {
        // At most 250 indices go in one datagram, giving a 1000-byte payload however many chunks
        // are missing.
        int count = Math.Min(missing.Count, MaxNackIndices);
        byte[] payload = new byte[count * UdpTransferProtocol.ChunkIndexSize];
        for (int i = 0; i < count; i++)
        {
            BinaryPrimitives.WriteInt32BigEndian(
                payload.AsSpan(i * UdpTransferProtocol.ChunkIndexSize, UdpTransferProtocol.ChunkIndexSize), missing[i]);
        }

        // This logs the full missing count, which can exceed the number of indices actually sent.
        _logger.LogDebug("download: NAK {Count} missing chunk(s)", missing.Count);
        return sink(UdpTransferProtocol.NackMagic, payload, ct);
    }

    /// <summary>
    /// A rendezvous error arrived on a session this peer is waiting on: fail the
    /// punch wait or the relay setup for that session (the peer is not connected to the
    /// server, so no ping or confirmation can ever come) so nobody idles into a timeout.
    /// </summary>
    private void OnConnectError(byte[] buf)
    {
        RendezvousError? error = JsonSerializer.Deserialize<RendezvousError>(buf.AsSpan(1));
        if (error is null)
        {
            return;
        }

        if (_sessions.TryGetValue(error.SessionId, out PunchSession? session))
        {
            _logger.LogWarning("Connect error reaching {Peer}: {Reason}",
                string.IsNullOrEmpty(session.PeerName) ? error.SessionId : session.PeerName,
                error.Reason);
            // A null result wakes the punch wait at once, and the download reads it as a failed
            // punch.
            session.Established.TrySetResult(null);
        }

        if (_relaySetups.TryGetValue(error.SessionId, out TaskCompletionSource<bool>? setup))
        {
            _logger.LogWarning("Relay setup error: {Reason}", error.Reason);
            // A false result makes the relay wait return PunchFailed instead of idling to the
            // timeout.
            setup.TrySetResult(false);
        }
    }

    /// <summary>The rendezvous confirmed a download relay session is ready.</summary>
    private void OnRelayReady(byte[] buf)
    {
        RendezvousRelayReady? ready = JsonSerializer.Deserialize<RendezvousRelayReady>(buf.AsSpan(1));
        if (ready is not null && _relaySetups.TryGetValue(ready.SessionId, out TaskCompletionSource<bool>? setup))
        {
            setup.TrySetResult(true);
        }
    }

    /// <summary>The configured share whose API key matches, from the current snapshot.</summary>
    private UdpShareSettings? FindShareByApiKey(string apiKey) =>
        _shareSnapshots.Current.FindByApiKey(apiKey);

    /// <summary>
    /// A rendezvous introduction arrived: send both endpoints a few punch pings. The remote
    /// one handles NAT traversal; the local one lets two nodes on the same LAN connect
    /// directly with no router dependency.
    /// </summary>
    private void OnPunch(byte[] buf, UdpShareSettings share)
    {
        RendezvousPunch? punch = JsonSerializer.Deserialize<RendezvousPunch>(buf.AsSpan(1));
        if (punch is null)
        {
            return;
        }

        var candidates = new List<IPEndPoint>();
        // An unparsable public address is skipped; the peer's LAN address may still be tried.
        if (IPAddress.TryParse(punch.PeerIp, out IPAddress? remoteAddr))
        {
            candidates.Add(new IPEndPoint(remoteAddr, punch.PeerPort));
        }

        if (!string.IsNullOrEmpty(punch.PeerLocalIp)
            && punch.PeerLocalPort > 0
            && IPAddress.TryParse(punch.PeerLocalIp, out IPAddress? localAddr))
        {
            IPEndPoint local = new(localAddr, punch.PeerLocalPort);
            // A LAN endpoint equal to the public one is not pinged twice.
            if (!candidates.Contains(local))
            {
                candidates.Add(local);
            }
        }

        // With no usable address there is nothing to punch, so no session is created.
        if (candidates.Count == 0)
        {
            return;
        }

        PunchSession session = _sessions.GetOrAdd(punch.SessionId, _ =>
            new PunchSession(share.FileShareName, share.ApiKey));
        // Assume the first (remote) candidate until a ping/pong confirms otherwise.
        session.PeerEndpoint = candidates[0];
        if (string.IsNullOrEmpty(session.PeerName) && !string.IsNullOrEmpty(punch.PeerClientName))
        {
            // Remember who we're actually talking to, so logs never show a bare
            // session id when the holder's name is in scope.
            session.PeerName = punch.PeerClientName;
        }

        // The loop runs unawaited on the service token. It needs Start to have run, which set up
        // _cts.
        _ = PunchLoopAsync(punch.SessionId, candidates, _cts!.Token);
    }

    /// <summary>Pings every candidate endpoint until the session is established (pong) or the punch window closes.</summary>
    private async Task PunchLoopAsync(string sessionId, IReadOnlyList<IPEndPoint> candidates, CancellationToken ct)
    {
        byte[] payload = System.Text.Encoding.UTF8.GetBytes(sessionId);
        DateTime deadline = DateTime.UtcNow + PunchDuration;
        try
        {
            while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                // Pinging stops once the session is gone or established, or after PunchDuration.
                if (!_sessions.TryGetValue(sessionId, out PunchSession? session)
                    || session.Established.Task.IsCompleted)
                {
                    break;
                }

                foreach (IPEndPoint endpoint in candidates)
                {
                    await SendSessionAsync(UdpTransferProtocol.PunchPingMagic, payload,
                        session.ShareName, session.ApiKey, sessionId, endpoint, ct);
                }

                await Task.Delay(PunchInterval, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Punch loop failed");
        }
    }

    /// <summary>A holder's punch ping: pong straight back and mark the punch established.</summary>
    private async Task OnPunchPingAsync(byte[] buf, IPEndPoint from, CancellationToken ct)
    {
        // The ping payload is the session id as UTF-8 after the tag byte.
        string sessionId = System.Text.Encoding.UTF8.GetString(buf, 1, buf.Length - 1);
        if (!_sessions.TryGetValue(sessionId, out PunchSession? session)) return;

        // The first endpoint heard from is kept; a later ping from another candidate does not
        // replace it.
        session.PeerEndpoint ??= from;
        // TrySetResult succeeds only once, so "established" is logged once even when both
        // candidates answer.
        if (session.Established.TrySetResult(from))
        {
            _logger.LogInformation("Punch established with {Peer}", Describe(session, from));
        }

        await SendSessionAsync(UdpTransferProtocol.PunchPongMagic,
            System.Text.Encoding.UTF8.GetBytes(sessionId), session.ShareName,
            session.ApiKey, sessionId, from, ct);
    }

    /// <summary>Our ping was answered: the punch is open.</summary>
    private void OnPunchPong(byte[] buf, IPEndPoint from)
    {
        string sessionId = System.Text.Encoding.UTF8.GetString(buf, 1, buf.Length - 1);
        if (_sessions.TryGetValue(sessionId, out PunchSession? session))
        {
            session.PeerEndpoint ??= from;
            if (session.Established.TrySetResult(from))
            {
                _logger.LogInformation("Punch established with {Peer}", Describe(session, from));
            }
        }
    }

    /// <summary>Label a session's punched peer with its holder name once we know it, so logs say "which node" instead of a bare endpoint.</summary>
    private static string Describe(PunchSession session, IPEndPoint endpoint) =>
        string.IsNullOrEmpty(session.PeerName) ? endpoint.ToString() : $"{session.PeerName} ({endpoint})";

    /// <summary>
    /// This client's public UDP endpoint as the rendezvous last echoed it — the mapping
    /// the router created for this very port, which is exactly what a remote peer dials.
    /// Null until the first <c>BindAck</c> arrives.
    /// </summary>
    public IPEndPoint? PublicEndpoint { get; private set; }

    internal IPEndPoint? RendezvousFor(int serverId) => _rendezvousByServer.GetValueOrDefault(serverId);

    internal bool IsKnownRendezvous(IPEndPoint from) => _rendezvousEndpoints.ContainsKey(from);

    private void RememberRendezvous(int serverId, IPEndPoint endpoint)
    {
        // The previous endpoint stops being accepted as a relay source only when no other server
        // still maps to it.
        if (_rendezvousByServer.TryGetValue(serverId, out IPEndPoint? previous)
            && !previous.Equals(endpoint)
            && !_rendezvousByServer.Any(kv => kv.Key != serverId && kv.Value.Equals(previous)))
        {
            _rendezvousEndpoints.TryRemove(previous, out _);
        }

        _rendezvousByServer[serverId] = endpoint;
        // The endpoint is registered as a relay source before any bind is sent, so relayed frames
        // arriving right after the bind are accepted.
        _rendezvousEndpoints[endpoint] = 0;
    }

    /// <summary>
    /// Binds to the rendezvous server for one share: resolves the host, remembers the
    /// rendezvous for this server, registers the bind target for keep-alive refreshes, sends
    /// the bind and waits for the server's BindAck.
    /// </summary>
    public async Task<bool> BindToRendezvousAsync(int serverId, string host, int port, string shareName, string apiKey, string clientName, CancellationToken ct)
    {
        if (_udp is null) return false;

        try
        {
            IPAddress? address = await ResolveIpv4Async(host, ct);
            if (address is null) return false;

            IPEndPoint rendezvous = new(address, port);
            RememberRendezvous(serverId, rendezvous);
            _clientName = clientName;
            var target = new BindTarget(rendezvous, shareName, apiKey, clientName);
            _bindTargets[(serverId, shareName)] = target;
            if (!SecureUdpProtocol.IsStrongKey(apiKey))
            {
                _logger.LogWarning("UDP v2 share {Share} uses a weak API key; rotate it to at least 32 random bytes", shareName);
            }
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The completion source is published before the bind is sent, so even an immediate
            // BindAck finds it.
            _pendingBind = tcs;

            await SendBindAsync(target, ct);

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(BindTimeout);
            try
            {
                await tcs.Task.WaitAsync(timeout.Token);
                return true;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning("Rendezvous bind timed out");
                return false;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Rendezvous bind failed");
            return false;
        }
        finally
        {
            _pendingBind = null;
        }
    }

    /// <summary>Sends one bind, advertising our client name, LAN address and UDP port.</summary>
    private Task SendBindAsync(BindTarget target, CancellationToken ct)
    {
        // Our own local IP, learned by seeing which interface the OS uses to reach the
        // rendezvous — lets a peer on the same LAN find us directly.
        IPAddress? local = GetLocalAddressToward(target.Rendezvous.Address);
        // When no local address can be found it is sent as an empty string; only the public
        // endpoint is then usable.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(
            new RendezvousBind(target.ClientName, local?.ToString() ?? "", Port));
        return SendControlAsync(UdpTransferProtocol.BindMagic, payload,
            target.ShareName, target.ApiKey, target.Rendezvous, ct);
    }

    /// <summary>
    /// Periodically sweeps idle state and re-sends the bind for every registered share, so the
    /// rendezvous registration and the router's mapping for this client's external port stay
    /// fresh between transfers.
    /// </summary>
    private async Task KeepAliveLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(KeepAliveInterval, ct);
                // Close transfers whose peer vanished — a peer that simply falls off
                // leaves its reader open until something closes it.
                SweepOutgoingTransfers();
                SweepSecurityState();
                ReportDroppedDatagrams();
                foreach (BindTarget target in _bindTargets.Values)
                {
                    try
                    {
                        // Keep the rendezvous binding fresh too (it has a TTL), so restarting the
                        // rendezvous doesn't strand this client until its next manual re-bind.
                        await SendBindAsync(target, ct);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { _logger.LogDebug(ex, "keepalive bind failed for {Rendezvous}", target.Rendezvous); }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Keepalive loop failed");
        }
    }

    /// <summary>Records the rendezvous' reply to our bind — its observed public endpoint — and completes the registration handshake.</summary>
    private void OnBindReply(byte[] buf, IPEndPoint from)
    {
        RendezvousBindReply? reply = JsonSerializer.Deserialize<RendezvousBindReply>(buf.AsSpan(1));
        if (reply is not null && IPAddress.TryParse(reply.PublicIp, out IPAddress? ip))
        {
            IPEndPoint publicEndpoint = new(ip, reply.PublicPort);
            PublicEndpoint = publicEndpoint; // diagnostics: this node's echoed external endpoint
            // Only the previous echo from this same rendezvous is compared, so two servers
            // reporting different mappings don't count as a change.
            IPEndPoint? previous = _reportedEndpoints.GetValueOrDefault(from);
            _reportedEndpoints[from] = publicEndpoint;
            // The echo arrives on every keepalive, so only a learned or changed endpoint
            // is logged at information level.
            switch (PublicEndpointChanges.Of(previous, publicEndpoint))
            {
                case PublicEndpointChange.Learned:
                    _logger.LogInformation(
                        "Public endpoint is {PublicEndpoint} (reported by {Rendezvous})",
                        publicEndpoint, from);
                    break;
                case PublicEndpointChange.Changed:
                    _logger.LogInformation(
                        "Public endpoint changed from {PreviousEndpoint} to {PublicEndpoint} (reported by {Rendezvous})",
                        previous, publicEndpoint, from);
                    break;
                default:
                    _logger.LogDebug("Public endpoint is {PublicEndpoint} (unchanged)", publicEndpoint);
                    break;
            }
        }
        // Any BindAck completes the wait, even one whose address could not be parsed.
        _pendingBind?.TrySetResult(true);
    }

    /// <summary>
    /// Prefers IPv4: the client socket is IPv4, so <c>GetHostAddressesAsync</c>'s first result
    /// is often an unusable IPv6 address. Falls back to the first address when there is no IPv4 one.
    /// </summary>
    private static async Task<IPAddress?> ResolveIpv4Async(string host, CancellationToken ct)
    {
        // A literal address is used as given, IPv4 or not, with no DNS lookup.
        if (IPAddress.TryParse(host, out IPAddress? literal))
        {
            return literal;
        }

        IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, ct);
        // An IPv4 address is preferred; failing that, the first address; an empty result gives
        // null, and the bind reports failure.
        return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? addresses.FirstOrDefault();
    }

    /// <summary>
    /// The local IP this machine actually uses to reach <paramref name="toward"/>, read by
    /// "connecting" a throwaway UDP socket (no packets are sent). This is what a peer on the
    /// same network should try first.
    /// </summary>
    private static IPAddress? GetLocalAddressToward(IPAddress toward)
    {
        try
        {
            // IPv4 only — the client socket binds with AddressFamily.InterNetwork.
            using Socket probe = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a datagram socket sends nothing. It only makes the OS pick the route, and
            // with it the local address used toward the target.
            probe.Connect(toward, 9);
            return (probe.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Serves one peer's download request: opens the file in the share's store and starts
    /// streaming it, or answers with an error when the request is bad or the file is missing.
    /// </summary>
    private async Task ServeRequestAsync(ReadOnlyMemory<byte> requestJson, PacketSink sink,
        string transferKey, string remoteLabel, UdpShareSettings share, CancellationToken ct)
    {
        try
        {
            FileDownloadRequest? request;
            try
            {
                request = JsonSerializer.Deserialize<FileDownloadRequest>(requestJson.Span);
            }
            catch (JsonException)
            {
                request = null;
            }

            if (request is null)
            {
                _logger.LogWarning("serve: bad download request from {Endpoint}", remoteLabel);

                await sink(
                    UdpTransferProtocol.ErrorMagic,
                    System.Text.Encoding.UTF8.GetBytes("bad request"),
                    ct
                );

                return;
            }

            // An empty client name falls back to the transport key, so logs always name someone.
            string requester = request.ClientName is { Length: > 0 } ? request.ClientName : remoteLabel;

            // A share with no registered store answers "not found", the same as a missing file.
            IRangeReader? reader = Stores.For(share.SyncFolder) is { } store
                ? await store.OpenReadAsync(request.RelativePath, ct)
                : null;
            if (reader is null)
            {
                _logger.LogWarning("serve: '{Path}' not found for {Requester}", request.RelativePath, requester);

                await sink(
                    UdpTransferProtocol.ErrorMagic,
                    System.Text.Encoding.UTF8.GetBytes("not found"),
                    ct
                );

                return;
            }

            await StartServeAsync(sink, transferKey, requester, request, reader, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "serve: request from {Endpoint} failed", remoteLabel);
        }
    }

    /// <summary>
    /// Registers one peer's held reader in the transfer table and starts streaming
    /// the requested file.
    /// </summary>
    /// <remarks>
    /// Replaces any earlier transfer for the same peer, so re-requests never pile up open
    /// readers. Shared by the punched and relayed serve paths, so the two can't drift apart.
    /// </remarks>
    private async Task StartServeAsync(PacketSink sink, string transferKey, string requester,
        FileDownloadRequest request, IRangeReader reader, CancellationToken ct)
    {
        long length = reader.Length;
        // This is a ceiling division. For example, 2500 bytes → (2500 + 1199) / 1200 = 3 chunks,
        // the last holding 100 bytes. An empty file gives 0 chunks.
        int totalChunks = (int)((length + UdpTransferProtocol.ChunkSize - 1) / UdpTransferProtocol.ChunkSize);
        // Block-range transfer only when the peer offered it; otherwise the
        // legacy blast path serves the whole file.
        int protocol = Math.Min(request.Protocol, UdpTransferProtocol.SecureProtocolVersion);
        // One state per peer endpoint: re-requests (and requests arriving after a sweep)
        // get a fresh resend cursor over the same bytes.
        var transfer = new OutgoingTransfer(reader, length, totalChunks, sink, protocol, ct);
        // An earlier transfer for the same key is removed and disposed before the new one is
        // stored. Its serving loop is cancelled and its reader closed.
        if (_outgoingTransfers.TryRemove(transferKey, out OutgoingTransfer? previous))
        {
            previous.Dispose();
        }
        _outgoingTransfers[transferKey] = transfer;

        // Only block mode can resume. The start block is clamped to the file's block count, so a
        // negative or too-large request can neither skip real data nor read past the end.
        int startBlock = protocol >= UdpTransferProtocol.SecureProtocolVersion
            ? Math.Clamp(request.StartBlock, 0, UdpProtocol.BlockCount(totalChunks))
            : 0;

        _logger.LogInformation("serve: sending '{Path}' to {Requester} ({Bytes} B, {Chunks} chunks){Resume}",
            request.RelativePath, requester, length, totalChunks,
            startBlock > 0 ? $" from block {startBlock}" : "");

        // Counted across the whole serve attempt — header through final ack or error.
        BeginTransfer();
        try
        {
            byte[] headerBytes = JsonSerializer.SerializeToUtf8Bytes(new FileDownloadHeader(
                request.RelativePath, length, totalChunks, UdpTransferProtocol.ChunkSize,
                protocol, protocol >= UdpTransferProtocol.SecureProtocolVersion ? UdpTransferProtocol.BlockChunks : 0));

            // The header goes out on the transfer's own token, so a replaced or swept transfer
            // stops here too.
            await sink(UdpTransferProtocol.HeaderMagic, headerBytes, transfer.Token);

            if (protocol >= UdpTransferProtocol.SecureProtocolVersion)
            {
                await ServeBlocksAsync(transfer, startBlock, requester, request.RelativePath);
                return;
            }
            
            await ServeLegacyBlastAsync(transfer, requester, request.RelativePath);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "serve: transfer of '{Path}' to {Requester} failed",
                request.RelativePath, requester);
        }
        finally
        {
            EndTransfer();
        }
    }

    /// <summary>
    /// Drives the block rounds for one peer: send the outstanding chunks of a block (up to
    /// 2048), then a DONE marker, and wait for the peer's ack (advance) or bitmap NAK
    /// (retransmit only what's missing). A round without a verdict within
    /// <see cref="BlockAckTimeout"/> is sent again. Gives up on a block after
    /// <see cref="MaxBlockAttempts"/> rounds.
    /// </summary>
    private async Task ServeBlocksAsync(
        OutgoingTransfer transfer,
        int startBlock,
        string requester,
        string relativePath)
    {
        CancellationToken ct = transfer.Token;
        byte[] buffer = new byte[UdpTransferProtocol.ChunkSize];
        byte[] payload = new byte[UdpTransferProtocol.ChunkIndexSize + UdpTransferProtocol.ChunkSize];
        int totalBlocks = UdpProtocol.BlockCount(transfer.TotalChunks);

        for (int block = startBlock; block < totalBlocks; block++)
        {
            // These are the block's first chunk and its slot count. For example, 5000 chunks,
            // block 2 → first 4096, count 904. Every block but the last holds 2048.
            int first = block * UdpTransferProtocol.BlockChunks;
            int count = Math.Min(UdpTransferProtocol.BlockChunks, transfer.TotalChunks - first);

            // Only the chunk slots still outstanding within this block. Starts as all of
            // them, shrinks to the peer's NAK list each round.
            List<int> outstanding = new(count);
            for (int i = 0; i < count; i++)
            {
                outstanding.Add(i);
            }

            bool acked = false;
            // Each attempt re-sends only the outstanding slots. After MaxBlockAttempts rounds
            // without an ack the whole serve ends, not just this block.
            for (int attempt = 0; attempt < MaxBlockAttempts && !acked; attempt++)
            {
                // The round is armed before any chunk is sent, so a verdict arriving during the
                // send is not lost.
                transfer.BeginRound(block);
                foreach (int slot in outstanding)
                {
                    ct.ThrowIfCancellationRequested();
                    await transfer.PaceAsync(ct);
                    await SendChunkAsync(transfer, first + slot, buffer, payload, ct);
                }

                // Tell the peer this round is done and ask for an ack or bitmap.
                await transfer.Sink(UdpTransferProtocol.DoneMagic, ReadOnlyMemory<byte>.Empty, ct);
                BlockFeedback feedback = await transfer.AwaitFeedbackAsync(ct);
                // Any verdict, including a timeout, refreshes the activity time, so a block still
                // being retried is not swept as idle.
                transfer.Touch();

                switch (feedback.Kind)
                {
                    case BlockFeedbackKind.Ack:
                        transfer.OnBlockOutcome(missing: 0, blockChunks: count);
                        acked = true;
                        break;

                    case BlockFeedbackKind.Nack:
                        transfer.OnBlockOutcome(feedback.Missing!.Count, count);
                        // The NAK list is taken as slot offsets within this block, since each slot
                        // is sent as chunk first + slot.
                        outstanding = feedback.Missing!;
                        // An empty NAK means nothing is missing, so it counts as an ack.
                        if (outstanding.Count == 0)
                        {
                            acked = true;
                        }
                        break;

                    default:
                        // No verdict (datagram lost or receiver slow): resend the outstanding
                        // list and the DONE marker again.
                        _logger.LogDebug("serve: no verdict for block {Block} of '{Path}' from {Requester} (attempt {Attempt})",
                            block, relativePath, requester, attempt + 1);
                        break;
                }
            }

            if (!acked)
            {
                _logger.LogWarning("serve: block {Block} of '{Path}' never acked by {Requester}; giving up",
                    block, relativePath, requester);

                return;
            }

            // A progress line is logged every 64 blocks and for the last block, keeping long
            // transfers from flooding the debug log.
            if ((block % 64) == 0 || block == totalBlocks - 1)
            {
                _logger.LogDebug(
                    "serve: '{Path}' → {Requester} block {Block}/{Total} at {Rate:F1} MB/s",
                    relativePath, requester, block + 1, totalBlocks,
                    transfer.BytesPerSecond / (1024.0 * 1024.0));
            }
        }

        _logger.LogInformation("serve: sent '{Path}' to {Requester}", relativePath, requester);
    }

    /// <summary>Legacy blast: the whole file as sequentially indexed chunks, no feedback (old peers only).</summary>
    private async Task ServeLegacyBlastAsync(OutgoingTransfer transfer, string requester, string relativePath)
    {
        CancellationToken ct = transfer.Token;
        byte[] buffer = new byte[UdpTransferProtocol.ChunkSize];
        byte[] payload = new byte[UdpTransferProtocol.ChunkIndexSize + UdpTransferProtocol.ChunkSize];
        for (int idx = 0; idx < transfer.TotalChunks; idx++)
        {
            ct.ThrowIfCancellationRequested();
            await SendChunkAsync(transfer, idx, buffer, payload, ct);
        }

        await transfer.Sink(UdpTransferProtocol.DoneMagic, ReadOnlyMemory<byte>.Empty, ct);
        _logger.LogInformation("serve: sent '{Path}' to {Requester} (legacy peer)", relativePath, requester);
    }

    /// <summary>Routes a positive per-block ack to the serving loop waiting on the current round.</summary>
    private void OnBlockAck(byte[] buf, string transferKey)
    {
        // The payload needs the tag byte plus a 4-byte big-endian block index; a shorter one is
        // ignored.
        if (buf.Length < 5 || !_outgoingTransfers.TryGetValue(transferKey, out OutgoingTransfer? transfer))
        {
            return;
        }

        int block = BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(1, UdpTransferProtocol.BlockIndexSize));
        // An ack counts as activity, so a slow but live downloader keeps its reader open.
        transfer.Touch();
        transfer.CompleteRound(block, BlockFeedbackKind.Ack, missing: null);
    }

    /// <summary>Routes a per-block bitmap NAK to the serving loop waiting on the current round.</summary>
    private void OnBlockNack(byte[] buf, string transferKey)
    {
        if (!_outgoingTransfers.TryGetValue(transferKey, out OutgoingTransfer? transfer))
        {
            return;
        }

        Span<byte> span = buf.AsSpan(1);
        // The payload needs a 4-byte block index plus a 256-byte bitmap: 2048 chunk slots at one
        // bit each. Anything shorter is ignored.
        if (span.Length < UdpTransferProtocol.BlockIndexSize + 256)
        {
            return;
        }
    
        int block = BinaryPrimitives.ReadInt32BigEndian(span);
        // This is computed in long so that a hostile or corrupt block number times 2048 cannot
        // overflow int.
        long blockStart = (long)block * UdpTransferProtocol.BlockChunks;
        // This is the number of chunk slots in that block. For example, with 5000 chunks, block 2
        // starts at 4096 and holds 904 slots. A block past the end clamps to 0.
        int blockChunks = (int)Math.Clamp(transfer.TotalChunks - blockStart, 0L, UdpTransferProtocol.BlockChunks);

        if (!BlockBitmap.TryDecode(span, blockChunks, out int _, out List<int>? missing))
        {
            return;
        }

        transfer.Touch();
        transfer.CompleteRound(block, BlockFeedbackKind.Nack, missing);
    }

    /// <summary>
    /// Handles a peer's NAK: the missing-chunk indices (4-byte big-endian each) it still wants.
    /// The peer drives recovery by sending another NAK as its own rounds time out, so this just
    /// resends whatever was asked for if a transfer still exists.
    /// </summary>
    private void OnNack(byte[] buf, string transferKey, CancellationToken ct)
    {
        if (!_outgoingTransfers.TryGetValue(transferKey, out OutgoingTransfer? transfer))
        {
            return;
        }
        
        // Each index takes 4 bytes after the tag. For example, a 9-byte packet holds 2 indices; a
        // trailing partial index is ignored.
        int count = (buf.Length - 1) / UdpTransferProtocol.ChunkIndexSize;
        if (count <= 0)
        {
            return;
        }

        List<int> missing = new(count);
        for (int i = 0; i < count; i++)
        {
            missing.Add(BinaryPrimitives.ReadInt32BigEndian(
                buf.AsSpan(1 + (i * UdpTransferProtocol.ChunkIndexSize), UdpTransferProtocol.ChunkIndexSize)));
        }

        transfer.Touch();
        _logger.LogDebug("serve: resending {Count} NAKed chunk(s)", missing.Count);

        // Fire-and-forget: re-reading each requested chunk and sending it under _sendLock is
        // real work that shouldn't back up the dispatcher.
        _ = ResendAsync(transfer, missing, ct);
    }

    /// <summary>Re-sends a specific set of chunk indices from a previously completed/in-flight transfer, for one peer.</summary>
    private async Task ResendAsync(OutgoingTransfer transfer, IReadOnlyList<int> indices, CancellationToken ct)
    {
        // A resend burst is a transfer event too.
        BeginTransfer();
        try
        {
            byte[] buffer = new byte[UdpTransferProtocol.ChunkSize];
            byte[] payload = new byte[UdpTransferProtocol.ChunkIndexSize + UdpTransferProtocol.ChunkSize];
            foreach (int idx in indices)
            {
                // Indices outside the file are skipped, so a malformed NAK cannot make the reader
                // seek past the end.
                if (idx >= 0 && idx < transfer.TotalChunks)
                {
                    await SendChunkAsync(transfer, idx, buffer, payload, ct);
                }
            }

            // DONE again — the peer may have lost the original one too.
            await transfer.Sink(
                UdpTransferProtocol.DoneMagic,
                ReadOnlyMemory<byte>.Empty,
                ct
            );
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "serve: NAK resend failed");
        }
        finally
        {
            EndTransfer();
        }
    }

    /// <summary>
    /// Reads one chunk from the transfer's reader and sends it as a DATA datagram
    /// (4-byte index followed by the chunk bytes).
    /// </summary>
    /// <remarks>
    /// <paramref name="buffer"/> and <paramref name="payload"/> must be caller-owned and distinct
    /// (the legacy and block serving loops each allocate their own pair once per transfer),
    /// because the chunk is packed in place into <paramref name="payload"/> and sent before this
    /// returns.
    /// </remarks>
    private static async Task SendChunkAsync(OutgoingTransfer transfer, int idx, byte[] buffer, byte[] payload, CancellationToken ct)
    {
        long offset = (long)idx * UdpTransferProtocol.ChunkSize;
        // The last chunk is usually short. For example, index 2 of a 2500-byte file starts at 2400
        // and reads 100 bytes. An index at or past the end reads nothing, and nothing is sent.
        int toRead = (int)Math.Min(UdpTransferProtocol.ChunkSize, transfer.Length - offset);
        if (toRead <= 0)
        {
            return;
        }

        // A ranged read may return fewer bytes than asked (zero only at end of file),
        // so loop until the chunk is whole.
        int got = 0;
        while (got < toRead)
        {
            int read = await transfer.Reader.ReadAsync(
                buffer.AsMemory(got, toRead - got),
                offset + got,
                ct);

            // A zero or negative read ends the loop. The chunk is sent with whatever was read, and
            // is sent only if that is at least one byte.
            if (read <= 0)
            {
                break;
            }

            got += read;
        }

        if (got <= 0)
        {
            return;
        }

        // Pack index + chunk into the caller's payload buffer and send only the bytes
        // actually filled.
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(0, UdpTransferProtocol.ChunkIndexSize), idx);
        buffer.AsSpan(0, got).CopyTo(payload.AsSpan(UdpTransferProtocol.ChunkIndexSize));
        // Only the 4-byte index plus the bytes actually read are sent, not the whole payload
        // buffer.
        await transfer.Sink(UdpTransferProtocol.DataMagic, payload.AsMemory(0, UdpTransferProtocol.ChunkIndexSize + got), ct);
    }

    /// <summary>Drops outgoing-transfer state for any peer idle longer than <see cref="TransferTimeout"/>,
    /// closing its reader, so disconnected peers don't accumulate forever.</summary>
    private void SweepOutgoingTransfers()
    {
        DateTime cutoff = DateTime.UtcNow - TransferTimeout;
        foreach (var kvp in _outgoingTransfers)
        {
            // The entry is removed before disposal. Only the caller that wins TryRemove disposes a
            // given transfer, even with several sweeps racing.
            if (kvp.Value.LastActivityUtc < cutoff && _outgoingTransfers.TryRemove(kvp.Key, out OutgoingTransfer? transfer))
            {
                transfer.Dispose();
            }
        }
    }

    /// <summary>Sends straight to a punched peer.</summary>
    private PacketSink DirectSink(IPEndPoint to, string shareName, string apiKey, string sessionId) =>
        (tag, payload, ct) => SendSessionAsync(tag, payload, shareName, apiKey, sessionId, to, ct);

    /// <summary>Sends through the rendezvous relay, prefixed with the session id.</summary>
    private PacketSink RelaySink(
        IPEndPoint server, byte[] session16,
        string shareName, string apiKey, string sessionId) =>
        (tag, payload, ct) => SendRelayAsync(server, session16, tag, payload, shareName, apiKey, sessionId, ct);

    private async Task SendRelayAsync(IPEndPoint server, byte[] session16, byte tag,
        ReadOnlyMemory<byte> payload, string shareName, string apiKey, string sessionId, CancellationToken ct)
    {
        // Preserve one monotonic sender sequence per relayed transfer. A reconnect
        // generates a fresh session id and therefore a fresh check window.
        SequenceCounter counter = _sendSequences.GetOrAdd(
            $"{sessionId}|relay|{server}", _ => new SequenceCounter());
        byte[] envelope = SecureUdpProtocol.Protect(
            tag, shareName, apiKey, payload.Span, sessionId, counter.Next());
        // Relay frame: 1 tag byte, the 16-byte session id, then the authenticated envelope. The
        // rendezvous routes on the id without reading the envelope.
        byte[] rendezvousPacket = new byte[1 + 16 + envelope.Length];
        rendezvousPacket[0] = UdpTransferProtocol.RelayMagic;
        session16.CopyTo(rendezvousPacket.AsSpan(1, 16));
        envelope.CopyTo(rendezvousPacket.AsSpan(17));
        await SendRawAsync(rendezvousPacket, server, ct);
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Capture the channel writer and the socket up front.
        UdpClient udp = _udp!;
        ChannelWriter<UdpReceiveResult> writer = _inbound!.Writer;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Drain the socket as fast as it arrives and hand off immediately; the
                // dispatchers do the actual (possibly slow) packet handling — see _inbound.
                UdpReceiveResult result = await udp.ReceiveAsync(ct);
                if (!writer.TryWrite(result))
                {
                    Interlocked.Increment(ref _dropped);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "UDP receive failed");
            }
        }

        // Completing the writer ends ReadAllAsync in every dispatcher once the queue has drained.
        writer.TryComplete();
    }

    /// <summary>Pulls datagrams from <see cref="_inbound"/> and hands each to the packet
    /// handlers, keeping the socket drained while handlers work. Several dispatchers read
    /// the same queue.</summary>
    private async Task DispatchLoopAsync(CancellationToken ct)
    {
        ChannelReader<UdpReceiveResult> reader = _inbound!.Reader;
        try
        {
            // ReadAllAsync ends when the writer completes or the token is cancelled. Either way
            // the dispatcher exits quietly.
            await foreach (UdpReceiveResult result in reader.ReadAllAsync(ct))
            {
                await DispatchAsync(result, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UDP dispatch loop failed");
        }
    }

    private async Task DispatchAsync(UdpReceiveResult result, CancellationToken ct)
    {
        byte[] buf = result.Buffer;
        IPEndPoint from = result.RemoteEndPoint;
        // An empty datagram carries no tag and is ignored.
        if (buf.Length < 1) return;

        try
        {
            // The relay tag is checked before unprotecting: a relay frame's outer bytes are not an
            // envelope, and only the inner part carries authentication.
            if (buf[0] == UdpTransferProtocol.RelayMagic)
            {
                await OnRelayAsync(buf, from, ct);
                return;
            }

            // The snapshot is read once per datagram, so a settings refresh mid-dispatch cannot
            // mix two share sets.
            UdpShareSnapshot shares = _shareSnapshots.Current;
            if (!TryUnprotect(buf, shares, out SecureUdpMessage? message, out UdpShareSettings? share)
                || message is null || share is null
                || !AcceptReplay(message, from, relay: false))
            {
                return;
            }

            await DispatchSecureAsync(message, share, from, relay: false, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dispatch of tag 0x{Tag:X2} from {Endpoint} failed", buf[0], from);
        }
    }

    private async Task DispatchSecureAsync(
        SecureUdpMessage message, UdpShareSettings share, IPEndPoint from, bool relay, CancellationToken ct)
    {
        // Rendezvous control messages carry no session; transfer messages do.
        if (message.SessionId is null)
        {
            // Control handlers expect the tag at index 0 and parse JSON from index 1, so the tag
            // is added back in front of the payload.
            byte[] plain = ToPlainPacket(message);
            switch (message.Type)
            {
                case UdpTransferProtocol.PunchMagic:
                    OnPunch(plain, share);
                    break;
                case UdpTransferProtocol.BindAckMagic:
                    OnBindReply(plain, from);
                    break;
                case UdpTransferProtocol.ConnectErrorMagic:
                    OnConnectError(plain);
                    break;
                case UdpTransferProtocol.RelayReadyMagic:
                    OnRelayReady(plain);
                    break;
            }
            return;
        }

        // Data is the hot path: hand it straight to the waiting download.
        if (message.Type == UdpTransferProtocol.DataMagic)
        {
            // Direct data is matched by the sender's endpoint; relayed data by session id, because
            // every relayed datagram comes from the rendezvous endpoint.
            PendingDownload? receiving = relay
                ? _relayDownloads.GetValueOrDefault(message.SessionId)
                : _pendingDownloads.GetValueOrDefault(from);
            receiving?.OnPacket(UdpTransferProtocol.DataMagic, message.Payload);
            return;
        }

        // The transfer table is keyed by the relayed session id or the direct peer
        // endpoint, so a punched transfer and a relayed one can't share one entry.
        string transferKey = relay ? $"relay:{message.SessionId}" : from.ToString();
        if (_sessions.TryGetValue(message.SessionId, out PunchSession? existingSession))
        {
            // Any session message keeps the punch session alive past the security sweep.
            existingSession.Touch();
        }

        PacketSink sink = relay
            ? RelaySink(from, Guid.Parse(message.SessionId).ToByteArray(), share.FileShareName, share.ApiKey, message.SessionId)
            : DirectSink(from, share.FileShareName, share.ApiKey, message.SessionId);
        switch (message.Type)
        {
            case UdpTransferProtocol.PunchPongMagic:
                OnPunchPong(ToPlainPacket(message), from);
                break;

            case UdpTransferProtocol.RequestMagic:
                // The receive pipeline must keep draining the UDP socket while file I/O
                // blocks. A dedicated serve task per request also lets several peers
                // download different files concurrently.
                _ = Task.Run(() => ServeRequestAsync(message.Payload, sink, transferKey, transferKey, share, ct), ct);
                break;

            case UdpTransferProtocol.HeaderMagic:
            case UdpTransferProtocol.DoneMagic:
            case UdpTransferProtocol.ErrorMagic:
                if (relay)
                {
                    if (_relayDownloads.TryGetValue(message.SessionId, out PendingDownload? pending))
                    {
                        pending.OnPacket(message.Type, message.Payload);
                    }
                }
                else if (_pendingDownloads.TryGetValue(from, out PendingDownload? pending))
                {
                    pending.OnPacket(message.Type, message.Payload);
                }
                break;

            case UdpTransferProtocol.BlockAckMagic:
                OnBlockAck(ToPlainPacket(message), transferKey);
                break;

            case UdpTransferProtocol.BlockNackMagic:
                OnBlockNack(ToPlainPacket(message), transferKey);
                break;
                           
            case UdpTransferProtocol.NackMagic:
                OnNack(ToPlainPacket(message), transferKey, ct);
                break;

            case UdpTransferProtocol.PunchPingMagic:
                await OnPunchPingAsync(ToPlainPacket(message), from, ct);
                break;
        }
    }

    /// <summary>A datagram relayed by a known rendezvous: a 16-byte session id followed by the
    /// authenticated envelope, which must name the same session.</summary>
    private async Task OnRelayAsync(byte[] buf, IPEndPoint from, CancellationToken ct)
    {
        // The frame needs a tag, a 16-byte id and at least one envelope byte. Frames from anything
        // other than a remembered rendezvous are ignored.
        if (buf.Length < 18 || !IsKnownRendezvous(from))
        {
            return;
        }

        // The "N" format matches the session ids created with Guid.NewGuid().ToString("N"), so the
        // round trip through ToByteArray gives the same string.
        string sessionId = new Guid(buf.AsSpan(1, 16)).ToString("N");
        Span<byte> envelope = buf.AsSpan(17);
        UdpShareSnapshot shares = _shareSnapshots.Current;
        if (!TryUnprotect(envelope, shares, out SecureUdpMessage? message, out UdpShareSettings? share)
            || message is null || share is null
            || message.SessionId != sessionId
            || !AcceptReplay(message, from, relay: true))
        {
            return;
        }

        await DispatchSecureAsync(message, share, from, relay: true, ct);
    }

    /// <summary>
    /// Control messages carry no session and no sequence; on arrival they are checked against the
    /// replay cache instead.
    /// </summary>
    private Task SendControlAsync(byte tag, ReadOnlyMemory<byte> payload, string shareName, string apiKey,
        IPEndPoint to, CancellationToken ct) =>
        SendRawAsync(SecureUdpProtocol.Protect(tag, shareName, apiKey, payload.Span), to, ct);

    private Task SendSessionAsync(byte tag, ReadOnlyMemory<byte> payload, string shareName, string apiKey,
        string sessionId, IPEndPoint? to, CancellationToken ct)
    {
        SequenceCounter counter = _sendSequences.GetOrAdd(
            $"{sessionId}|{to}", _ => new SequenceCounter());
        return SendRawAsync(SecureUdpProtocol.Protect(
            tag, shareName, apiKey, payload.Span, sessionId, counter.Next()), to, ct);
    }

    private static bool TryUnprotect(ReadOnlySpan<byte> packet, UdpShareSnapshot shares,
        out SecureUdpMessage? message, out UdpShareSettings? share)
    {
        message = null;
        share = null;
        if (!SecureUdpProtocol.TryPeekShareName(packet, out string? shareName))
        {
            return false;
        }
        // Several shares may carry the same name with different credentials: try each.
        foreach (UdpShareSettings candidate in shares.FindAllByName(shareName))
        {
            if (SecureUdpProtocol.TryUnprotect(packet, _ => candidate.ApiKey, out message))
            {
                share = candidate;
                return true;
            }
        }
        return false;
    }

    private bool AcceptReplay(SecureUdpMessage message, IPEndPoint from, bool relay)
    {
        if (message.SessionId is not null)
        {
            // Replay windows are kept per session and per source. All relayed traffic shares the
            // "relay" source, because the sending endpoint there is the rendezvous, not the peer.
            return _sessionReplay.TryAccept(
                $"{message.SessionId}|{(relay ? "relay" : from.ToString())}", message.Sequence);
        }

        // Session-less control messages have no sequence, so they go through the bounded identity
        // cache instead.
        return _replay.TryAccept(message);
    }

    /// <summary>Rebuilds the plain tag-prefixed packet from an authenticated message.</summary>
    private static byte[] ToPlainPacket(SecureUdpMessage message)
    {
        byte[] packet = new byte[1 + message.Payload.Length];
        packet[0] = message.Type;
        message.Payload.CopyTo(packet, 1);
        return packet;
    }

    private async Task SendRawAsync(ReadOnlyMemory<byte> packet, IPEndPoint? to, CancellationToken ct)
    {
        // Every send, from any transfer, waits here, so datagrams from concurrent transfers leave
        // the socket one at a time.
        await _sendLock.WaitAsync(ct);
        try
        {
            await _udp!.SendAsync(packet, to, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private void ReportDroppedDatagrams()
    {
        // The exchange reads and resets the counter in one step, so each count is reported once.
        long dropped = Interlocked.Exchange(ref _dropped, 0);
        if (dropped > 0)
        {
            _logger.LogDebug("UDP dispatch queue dropped {Count} datagram(s) since the last check", dropped);
        }
    }

    private void SweepSecurityState()
    {
        DateTime cutoff = DateTime.UtcNow - SecurityStateTtl;
        foreach (var (sessionId, session) in _sessions)
        {
            // Session state is forgotten only by the sweep that removed the session.
            if (session.LastActivityUtc < cutoff && _sessions.TryRemove(sessionId, out _))
            {
                SecureUdpProtocol.ForgetSession(sessionId);
            }
        }

        foreach (var (key, counter) in _sendSequences)
        {
            if (counter.LastActivityUtc < cutoff)
            {
                _sendSequences.TryRemove(key, out _);
            }
        }

        _sessionReplay.Sweep(cutoff);
    }

    /// <summary>Receiving side of one download: writes chunks straight to the temp file and
    /// answers the serving peer's block rounds.</summary>
    internal sealed class PendingDownload
    {
        private readonly SafeFileHandle _handle;
        private readonly PacketSink _sink;
        private readonly int _startBlock;
        private readonly Action<int>? _onProgress;
        private readonly Func<long, bool>? _admit;
        private readonly ILogger _logger;

        /// <summary>Block reassembler; null until the header (which carries the protocol version) arrives, or when the peer speaks the legacy protocol.</summary>
        private BlockAssembler? _blocks;
        /// <summary>Per-chunk idempotency set for a legacy (no block) peer; null otherwise.</summary>
        private ConcurrentDictionary<int, byte>? _legacySeen;
        /// <summary>The peer's header, once parsed; later headers are ignored.</summary>
        private FileDownloadHeader? _header;
        /// <summary>Set once the file has been grown to its declared length, so a repeated
        /// header never extends it again.</summary>
        private int _lengthSet;
        /// <summary>The peer answered the request with a TransferError — terminal: no amount
        /// of silence-waiting will change it, so the download attempt stops instead of
        /// idling to the timeout.</summary>
        private volatile bool _fatal;

        /// <summary>Set together with <see cref="_fatal"/> when the failure was this side
        /// refusing the offer (its admission decision) rather than a serve fault.</summary>
        private volatile bool _refused;

        /// <summary>The current round's completion signal: replaced by <see cref="BeginRound"/>
        /// and completed by the receive handler when it has an answer — the transfer finishing
        /// or a fatal reply. Volatile because both touch it from different threads.</summary>
        private volatile TaskCompletionSource<bool> _round = NewRound();

        /// <summary>
        /// Last header, legacy chunk or block ack, as ticks — the peer-loss clock.
        /// </summary>
        private long _lastProgressTicks = DateTime.UtcNow.Ticks;

        public PendingDownload(SafeFileHandle handle, PacketSink sink, int startBlock, Action<int>? onProgress, Func<long, bool>? admit, ILogger logger)
        {
            _handle = handle;
            _sink = sink;
            _startBlock = startBlock;
            _onProgress = onProgress;
            _admit = admit;
            _logger = logger;
        }

        private static TaskCompletionSource<bool> NewRound() =>
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>True once the peer's header block has been parsed.</summary>
        public bool HasHeader => _header is not null;

        /// <summary>True once the peer sent a TransferError for this request, or the offer was refused.</summary>
        public bool Fatal => _fatal;
        /// <summary>True when the failure was a transfer refusal. Only
        /// meaningful once <see cref="Fatal"/> is set.</summary>
        public bool Refused => _refused;

        /// <summary>
        /// Completes when the current round has something to report. Read per wait, since
        /// <see cref="BeginRound"/> replaces the underlying signal.
        /// </summary>
        public Task RoundEnded => _round.Task;

        /// <summary>Blocks fully assembled so far (persisted by the caller as the resume point).</summary>
        public int CompletedBlocks => _blocks?.CompletedBlocks ?? _startBlock;

        /// <summary>Total blocks of the file, 0 until the header arrives.</summary>
        public int TotalBlocks => _blocks?.TotalBlocks ?? 0;

        /// <summary>Whether the peer speaks the legacy protocol (no blocks): contiguous chunk NAK recovery.</summary>
        public bool IsLegacy => _legacySeen is not null;

        /// <summary>True once the header has arrived and every block is fully assembled; for legacy peers, every chunk has been received.</summary>
        public bool IsComplete
        {
            get
            {
                ConcurrentDictionary<int, byte>? seen = _legacySeen;
                if (seen is not null)
                {
                    FileDownloadHeader? header = _header;
                    // A legacy download is complete when the count of distinct chunk indices
                    // equals the header's total, so 0 of 0 counts as complete.
                    return header is not null && seen.Count == header.TotalChunks;
                }

                BlockAssembler? blocks = _blocks;
                return blocks is not null && blocks.IsComplete;
            }
        }

        /// <summary>Legacy peers only: distinct chunks received so far.</summary>
        public int LegacyReceivedCount => _legacySeen?.Count ?? 0;

        /// <summary>Legacy peers only: total chunks declared by the header, or null until it arrives.</summary>
        public int? LegacyExpectedCount => _header?.TotalChunks;

        /// <summary>Legacy peers only: chunk indices still outstanding, or an empty list before the header parses.</summary>
        public IReadOnlyList<int> LegacyMissingChunks()
        {
            ConcurrentDictionary<int, byte>? seen = _legacySeen;
            FileDownloadHeader? header = _header;
            if (seen is null || header is null)
            {
                return [];
            }

            List<int> missing = new();
            for (int i = 0; i < header.TotalChunks; i++)
            {
                if (!seen.ContainsKey(i))
                {
                    missing.Add(i);
                }
            }

            return missing;
        }

        /// <summary>
        /// Last sign of progress, as UTC time — the outer peer-loss clock: the later of this
        /// download's own clock and the block assembler's.
        /// </summary>
        public DateTime LastProgressUtc
        {
            get
            {
                DateTime progress = new(Volatile.Read(ref _lastProgressTicks), DateTimeKind.Utc);
                DateTime? blockProgress = _blocks?.LastProgressUtc;
                // Whichever clock moved last counts as progress. Block data tracked by the
                // assembler keeps the transfer alive even between acks.
                return blockProgress is { } b && b > progress ? b : progress;
            }
        }

        /// <summary>
        /// Arms a fresh round signal for the next wait, replacing whatever the previous
        /// round left behind.
        /// </summary>
        public void BeginRound() => _round = NewRound();

        /// <summary>
        /// The transfer loop's progress check while rounds are still outstanding: with every chunk
        /// in its current block received this acks the block; with chunks missing it NAKs exactly
        /// those.
        /// </summary>
        public Task SendFeedbackAsync(CancellationToken ct)
        {
            BlockAssembler? blocks = _blocks;
            if (blocks is null)
            {
                return Task.CompletedTask;
            }

            return blocks.IsCurrentBlockComplete
                ? AckAsync(blocks, ct)
                : _sink(UdpTransferProtocol.BlockNackMagic, blocks.MissingBitmap(), ct);
        }

        public void OnPacket(byte type, byte[] payload)
        {
            switch (type)
            {
                case UdpTransferProtocol.HeaderMagic:
                    OnHeader(payload);
                    break;

                case UdpTransferProtocol.DataMagic:
                    // A DATA payload shorter than its 4-byte index is dropped.
                    if (payload.Length >= UdpTransferProtocol.ChunkIndexSize)
                    {
                        OnData(payload);
                    }
                    break;

                case UdpTransferProtocol.DoneMagic:
                    // Not awaited: answering the round sends a datagram, which must not
                    // hold up the dispatcher.
                    _ = OnEndAsync();
                    break;

                case UdpTransferProtocol.ErrorMagic:
                    // The flag is set before the round is signalled, so the woken loop always sees
                    // Fatal.
                    _fatal = true;
                    _round.TrySetResult(true);
                    break;

                // BlockAck/BlockNack deliberately have no handling here: they're the receiver's
                // round-driving replies and only ever matter on the serving side (see OnBlockAck /
                // OnBlockNack).
            }
        }

        /// <summary>
        /// Bytes of this file we would add to local disk — everything from the resume
        /// block's offset to the declared length.
        /// </summary>
        private long RemainingBytes(FileDownloadHeader header)
        {
            // The resume offset in bytes is the start block × 2048 chunks × 1200 bytes. For
            // example, block 3 → 7,372,800. On a 10,000,000-byte file that leaves 2,627,200 bytes
            // to admit.
            long resumedAt = Math.Min(
                header.Length,
                (long)_startBlock * UdpTransferProtocol.BlockChunks * UdpTransferProtocol.ChunkSize);
            return header.Length - resumedAt;
        }

        private void OnHeader(byte[] payload)
        {
            FileDownloadHeader? parsed;
            try
            {
                parsed = JsonSerializer.Deserialize<FileDownloadHeader>(payload);
            }
            catch (JsonException)
            {
                return;
            }

            // Only the first parsed header counts. A repeated header cannot change the length or
            // the protocol mid-transfer.
            if (parsed is null || _header is not null)
            {
                return;
            }

            _header = parsed;
            Touch();

            // Admission on the declared size, before anything is written: a refusal leaves
            // the file untouched and ends the attempt without a relay re-offer.
            if (_admit is { } admit && !admit(RemainingBytes(parsed)))
            {
                _refused = true;
                _fatal    = true;
                _round.TrySetResult(true);
                return;
            }

            // The exchange lets only the first caller grow the file, even if two headers are
            // processed on different dispatchers at once.
            if (Interlocked.Exchange(ref _lengthSet, 1) == 0)
            {
                // Set the full length once; blocks are then written at their offsets.
                RandomAccess.SetLength(_handle, parsed.Length);
            }

            if (parsed.Protocol < UdpTransferProtocol.SecureProtocolVersion)
            {
                _logger.LogWarning("download: peer serves the legacy transfer protocol; large files may not complete");
                _legacySeen = new ConcurrentDictionary<int, byte>();
                // A zero-chunk file is complete as soon as the header arrives.
                if (IsComplete)
                {
                    _round.TrySetResult(true);
                }
                return;
            }

            // Resume offset: the temp file already holds a verified partial; block ranges
            // are global, so a resumed file assembles correctly from wherever it starts.
            _blocks = new BlockAssembler(_handle, parsed.TotalChunks, _startBlock);

            // A file with no blocks left is complete at once.
            if (_blocks.IsComplete)
            {
                _round.TrySetResult(true);
            }
        }

        /// <summary>
        /// Takes one DATA datagram: written straight to the file for legacy peers, handed to
        /// the <see cref="BlockAssembler"/> otherwise.
        /// </summary>
        private void OnData(byte[] payload)
        {
            int idx = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(0, UdpTransferProtocol.ChunkIndexSize));
            ConcurrentDictionary<int, byte>? seen = _legacySeen;
            if (seen is not null)
            {
                FileDownloadHeader? header = _header;
                if (header is null || idx < 0 || idx >= header.TotalChunks)
                {
                    return;
                }

                long offset = (long)idx * UdpTransferProtocol.ChunkSize;
                ReadOnlySpan<byte> chunk = payload.AsSpan(UdpTransferProtocol.ChunkIndexSize);
                // Oversized chunks, and chunks that would run past the declared length, are
                // dropped. A legacy peer can therefore never grow the file beyond its header's
                // length.
                if (chunk.Length > UdpTransferProtocol.ChunkSize || offset + chunk.Length > header.Length)
                {
                    return;
                }

                RandomAccess.Write(_handle, chunk, offset);
                // The chunk is recorded only after it has been written. A duplicate rewrites the
                // same bytes and leaves the count unchanged.
                seen[idx] = 1;
                Touch();
                if (IsComplete)
                {
                    _round.TrySetResult(true);
                }
                return;
            }

            BlockAssembler? blocks = _blocks;
            if (blocks is null)
            {
                return;
            }

            blocks.OnData(idx, payload.AsSpan(UdpTransferProtocol.ChunkIndexSize));
        }

        private async Task OnEndAsync()
        {
            try
            {
                // Legacy rounds are driven entirely by the download loop. DONE only wakes it to
                // count missing chunks.
                if (_legacySeen is not null)
                {
                    // Legacy peers keep the old behaviour: complete-or-NAK whole-set rounds.
                    _round.TrySetResult(true);
                    return;
                }

                BlockAssembler? blocks = _blocks;
                if (blocks is null)
                {
                    return;
                }

                // Answer the round: ack a complete block, otherwise NAK exactly the
                // missing chunks.
                if (blocks.IsCurrentBlockComplete)
                {
                    // CancellationToken.None: the reply to a DONE is sent even though this task
                    // has no download token to hand.
                    await AckAsync(blocks, CancellationToken.None);
                }
                else
                {
                    await _sink(UdpTransferProtocol.BlockNackMagic,
                        blocks.MissingBitmap(), CancellationToken.None);
                }
                
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "download: could not answer a block round");
            }
        }

        /// <summary>Advances past the completed block, reports progress, sends the 4-byte ack
        /// naming the next block and signals the round once the file is complete.
        /// Shared by <see cref="SendFeedbackAsync"/> and <see cref="OnEndAsync"/>.</summary>
        private async Task AckAsync(BlockAssembler blocks, CancellationToken ct)
        {
            // A negative result means there is no block to move past, and no ack is sent.
            int next = blocks.Advance();
            if (next < 0)
            {
                return;
            }

            Touch();
            // Progress is reported before the ack goes out, so the resume record never lags behind
            // what the serving side has been told.
            _onProgress?.Invoke(blocks.CompletedBlocks);
            byte[] ack = new byte[UdpTransferProtocol.BlockIndexSize];
            BinaryPrimitives.WriteInt32BigEndian(ack, next);
            await _sink(UdpTransferProtocol.BlockAckMagic, ack, ct);
            // The round is signalled only after the final ack has gone out, so the serving side
            // hears that the file is complete.
            if (blocks.IsComplete)
            {
                _round.TrySetResult(true);
            }
        }

        /// <summary>Bumps the outer peer-loss clock.</summary>
        private void Touch() =>
            Volatile.Write(ref _lastProgressTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>Tracks one rendezvous introduction: the peer's endpoint and name, and when the punch is established.</summary>
    private sealed class PunchSession
    {
        public IPEndPoint? PeerEndpoint;
        public string? PeerName;
        public string ShareName { get; }
        public string ApiKey { get; }
        public DateTime LastActivityUtc { get; private set; } = DateTime.UtcNow;
        /// <summary>
        /// Asynchronous continuations keep the waiting download from resuming on the dispatcher
        /// that completes the punch.
        /// </summary>
        public readonly TaskCompletionSource<IPEndPoint?> Established = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public PunchSession(string shareName, string apiKey)
        {
            ShareName = shareName;
            ApiKey = apiKey;
        }

        public void Touch() => LastActivityUtc = DateTime.UtcNow;
    }

    private sealed record BindTarget(IPEndPoint Rendezvous, string ShareName, string ApiKey, string ClientName);

    /// <summary>A receiver's verdict on one block round: an ack for the current block, or
    /// the chunk slots it still wants.</summary>
    private readonly record struct BlockFeedback(BlockFeedbackKind Kind, List<int>? Missing);

    /// <summary>Per serving-peer state so NAK recovery, block-round acknowledgement, send pacing
    /// and the idle sweeper address one file and one range-based reader.</summary>
    private sealed class OutgoingTransfer : IDisposable
    {
        /// <summary>Cancelled when the transfer is replaced or swept, or when the owning
        /// <see cref="UdpPeerService"/> shuts down.</summary>
        private readonly CancellationTokenSource _cts;
        /// <summary>Signal for the block round the serving loop is waiting on.</summary>
        private TaskCompletionSource<BlockFeedback>? _round;
        /// <summary>Bytes sent since the current pacing epoch began.</summary>
        private long _pacedBytes;
        private double _pacingEpochSeconds;
        private int _sinceCheck;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly object _rateGate = new();
        private int _roundBlock = -1;
        private double _bytesPerSecond = InitialBytesPerSecond;

        public IRangeReader Reader { get; }
        public long Length { get; }
        public int TotalChunks { get; }
        public PacketSink Sink { get; }
        /// <summary>Negotiated protocol version (below 2 = legacy blast).</summary>
        public int Protocol { get; }
        /// <summary>
        /// UTC time of the last activity for this peer; the sweeper removes entries idle past
        /// <see cref="TransferTimeout"/> so disconnected peers don't hold a reader open forever.
        /// </summary>
        public DateTime LastActivityUtc { get; private set; }
        public CancellationToken Token => _cts.Token;

        /// <summary>Current adaptive send rate.</summary>
        public double BytesPerSecond
        {
            get
            {
                lock (_rateGate)
                {
                    return _bytesPerSecond;
                }
            }
        }

        public OutgoingTransfer(IRangeReader reader, long length, int totalChunks, PacketSink sink,
            int protocol, CancellationToken serviceToken)
        {
            Reader = reader;
            Length = length;
            TotalChunks = totalChunks;
            Sink = sink;
            Protocol = protocol;
            LastActivityUtc = DateTime.UtcNow;
            // The transfer's token is linked to the service token, so shutting the service down
            // cancels every serve.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(serviceToken);
        }

        public void Touch() => LastActivityUtc = DateTime.UtcNow;

        /// <summary>Arms a fresh feedback signal for a round of <paramref name="block"/>.</summary>
        public void BeginRound(int block)
        {
            lock (_rateGate)
            {
                _roundBlock = block;
                // Asynchronous continuations keep the serving loop from resuming on the thread
                // that delivers the verdict.
                _round = new TaskCompletionSource<BlockFeedback>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        /// <summary>Delivers the receiver's verdict. Feedback for an earlier block is stale and
        /// ignored; feedback naming a later block means the current one arrived whole.</summary>
        public void CompleteRound(int block, BlockFeedbackKind kind, List<int>? missing)
        {
            TaskCompletionSource<BlockFeedback>? round;
            lock (_rateGate)
            {
                // An ack or NAK for an earlier block belongs to a round that is already over:
                // answering it would re-open finished work, so it is dropped.
                if (block < _roundBlock)
                {
                    return;
                }

                // Feedback naming a later block means the receiver already advanced past the
                // current one. That only happens when the current block arrived whole, so it
                // counts as an ack.
                if (block > _roundBlock)
                {
                    kind = BlockFeedbackKind.Ack;
                    missing = null;
                }

                round = _round;
            }

            // The completion happens outside the lock. The source uses asynchronous continuations,
            // so the serving loop never resumes on this handler's thread while the lock is held.
            round?.TrySetResult(new BlockFeedback(kind, missing));
        }

        /// <summary>Waits up to <see cref="BlockAckTimeout"/> for the current round's verdict.</summary>
        public async Task<BlockFeedback> AwaitFeedbackAsync(CancellationToken ct)
        {
            TaskCompletionSource<BlockFeedback>? round;
            lock (_rateGate)
            {
                round = _round;
            }

            // With no round armed yet there is nothing to wait for, so this reads as a timeout,
            // the same as a lost verdict.
            if (round is null)
            {
                return new BlockFeedback(BlockFeedbackKind.Timeout, null);
            }

            try
            {
                return await round.Task.WaitAsync(BlockAckTimeout, ct);
            }
            catch (TimeoutException)
            {
                return new BlockFeedback(BlockFeedbackKind.Timeout, null);
            }
        }

        /// <summary>Counts one chunk and, every <see cref="PacingBatchChunks"/> chunks, delays
        /// (at most half a second) when sending runs ahead of the current rate.</summary>
        public async Task PaceAsync(CancellationToken ct)
        {
            long sent;
            double rate;
            double epoch;
            lock (_rateGate)
            {
                // Every paced chunk counts as a full ChunkSize, even a short final chunk, so the
                // pacer slightly overestimates the bytes sent on the last chunk of a file.
                _pacedBytes += UdpTransferProtocol.ChunkSize;
                // The rate is checked only once per PacingBatchChunks chunks. Between checks the
                // caller returns at once without taking a timestamp.
                if (++_sinceCheck < PacingBatchChunks)
                {
                    return;
                }

                _sinceCheck = 0;
                sent = _pacedBytes;
                rate = _bytesPerSecond;
                epoch = _pacingEpochSeconds;
            }

            // Pacing compares the time this many bytes should take at the current rate with the
            // time actually spent since the epoch began. For example, after 128 chunks 153,600
            // bytes are due; at 8 MiB/s that is about 0.0183 s, so if 0.005 s have elapsed the
            // loop waits about 13 ms.
            double due = sent / rate;
            double elapsed = _clock.Elapsed.TotalSeconds - epoch;
            double ahead = due - elapsed;
            // A lead of a millisecond or less is not worth a delay. Any longer wait is capped at
            // half a second so one check never stalls a round for long.
            if (ahead > 0.001)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(ahead, 0.5)), ct);
            }
        }

        /// <summary>Adapts the send rate to a round's loss: no loss speeds up by 25 %, light loss
        /// by 5 %, heavy loss (over 10 %) slows down to 60 %; then starts a new pacing epoch.</summary>
        public void OnBlockOutcome(int missing, int blockChunks)
        {
            if (blockChunks <= 0)
            {
                return;
            }

            // Loss is the fraction of the block's chunks the receiver still lacked. For example,
            // 30 of 2048 missing is about 1.5 % (×1.05), 41 of 2048 is 2.0 % (unchanged), and 205
            // of 2048 is just over 10 % (×0.6).
            double lossRate = (double)missing / blockChunks;
            lock (_rateGate)
            {
                double next;
                // An exact zero loss (an ack) is the only case that speeds up by 25 %. A loss from
                // 2 % to 10 % inclusive keeps the current rate.
                if (lossRate <= 0)
                {
                    next = _bytesPerSecond * 1.25;
                }
                else if (lossRate < 0.02)
                {
                    next = _bytesPerSecond * 1.05;
                }
                else if (lossRate > 0.1)
                {
                    next = _bytesPerSecond * 0.6;
                }
                else
                {
                    next = _bytesPerSecond;
                }

                // The clamp keeps the rate between 256 KiB/s and 200 MiB/s, however many rounds in
                // a row speed it up or slow it down.
                _bytesPerSecond = Math.Clamp(next, MinBytesPerSecond, MaxBytesPerSecond);
                // A new epoch starts here. Bytes already sent at the old rate no longer count
                // against the new one, so a rate change never causes a long catch-up delay.
                _pacedBytes = 0;
                _pacingEpochSeconds = _clock.Elapsed.TotalSeconds;
            }
        }

        public void Dispose()
        {
            try
            {
                // Cancelling first stops the serving loop before the reader under it is closed.
                _cts.Cancel();
            }
            catch
            {
            }

            _cts.Dispose();
            Reader.Dispose();
        }
    }

    /// <summary>Monotonic send sequence for one peer/session and direction.</summary>
    private sealed class SequenceCounter
    {
        private long _value;

        public DateTime LastActivityUtc { get; private set; } = DateTime.UtcNow;

        public long Next()
        {
            LastActivityUtc = DateTime.UtcNow;
            // The first sequence handed out is 1, and each call is higher than the last, even
            // across threads.
            return Interlocked.Increment(ref _value);
        }
    }

    private enum BlockFeedbackKind
    {
        /// <summary>No verdict before the wait ran out (lost datagram either way).</summary>
        Timeout,
        /// <summary>The whole current block arrived.</summary>
        Ack,
        /// <summary>New holes: re-send the listed chunk slots.</summary>
        Nack,
    }

    /// <summary>Result of one download attempt.</summary>
    private enum DownloadOutcome
    {
        /// <summary>
        /// Ok ends the ladder with the file written; PunchFailed lets the relay be tried;
        /// TransferFailed is final for both routes.
        /// </summary>
        Ok,
        PunchFailed,
        TransferFailed,
    }

    internal delegate Task PacketSink(byte tag, ReadOnlyMemory<byte> payload, CancellationToken ct);

    /// <summary>Datagram tags and sizes of the UDP transfer protocol.</summary>
    private static class UdpTransferProtocol
    {
        public const byte HeaderMagic = 1;
        public const byte DataMagic = 2;
        public const byte DoneMagic = 3;
        public const byte ErrorMagic = 4;
        public const byte NackMagic = 5;
        public const byte BlockAckMagic = 6;
        public const byte BlockNackMagic = 7;
        public const byte RequestMagic = 16;
        public const byte BindMagic = 17;
        public const byte BindAckMagic = 18;
        public const byte ConnectMagic = 19;
        public const byte PunchMagic = 20;
        public const byte ConnectErrorMagic = 21;
        public const byte PunchPingMagic = 22;
        public const byte PunchPongMagic = 23;
        public const byte ConnectRelayMagic = 24;
        public const byte RelayReadyMagic = 25;
        public const byte RelayMagic = 26;

        /// <summary>
        /// A DATA payload is at most 4 + 1200 = 1204 bytes before the envelope is added.
        /// </summary>
        public const int ChunkSize = 1200;
        public const int ChunkIndexSize = 4;
        public const int BlockIndexSize = 4;
        /// <summary>
        /// A full block is 2048 × 1200 = 2,457,600 bytes, and its missing bitmap is 256 bytes.
        /// </summary>
        public const int BlockChunks = UdpProtocol.BlockChunks;
        public const int ProtocolVersion = 2;
        public const int SecureProtocolVersion = 2;
    }
}
