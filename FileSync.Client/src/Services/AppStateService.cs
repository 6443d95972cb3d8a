using FileSync.Sync.Services;

namespace FileSync.Client.Services;

/// <summary>
/// The tray's 3-state aggregation: disconnected (no server registration or the hub
/// down), transferring (a UDP stream in flight, debounced so back-to-back sessions do not
/// flicker), idle otherwise.
/// </summary>
public sealed class AppStateService : IDisposable
{
    /// <summary>
    /// A new transfer that starts within this window cancels the pending clear, so back-to-back
    /// sessions stay Transferring.
    /// </summary>
    private static readonly TimeSpan TransferSettle = TimeSpan.FromMilliseconds(600);

    private readonly object _gate = new();
    private readonly SyncService _sync;
    private readonly HubConnectionService _hub;
    private readonly UdpPeerService _udp;

    private bool _registered;
    private bool _hubUp;
    private bool _transferring;
    private CancellationTokenSource? _settleCts;

    /// <summary>The current aggregated state.</summary>
    public AppState Current { get; private set; }

    /// <summary>Raised when the state changes.</summary>
    public event Action<AppState>? StateChanged;

    /// <summary>Wires the three services through their state events.</summary>
    public AppStateService(SyncService sync, HubConnectionService hub, UdpPeerService udp)
    {
        _sync = sync;
        _hub = hub;
        _udp = udp;
        _sync.ConnectionChanged += OnRegistration;
        _hub.HubConnectionChanged += OnHub;
        _udp.TransferActiveChanged += OnTransfer;
    }

    private void OnRegistration(bool ok)
    {
        lock (_gate) _registered = ok;
        Recompute();
    }

    private void OnHub(bool ok)
    {
        lock (_gate) _hubUp = ok;
        Recompute();
    }

    private void OnTransfer(bool active)
    {
        lock (_gate)
        {
            // Any pending clear is cancelled first. Otherwise a delay from an earlier session
            // could reset the flag after a new session has started.
            _settleCts?.Cancel();
            if (active)
            {
                _transferring = true;
            }
            else
            {
                var cts = _settleCts = new CancellationTokenSource();
                Task.Delay(TransferSettle, cts.Token).ContinueWith(
                    t =>
                    {
                        // A cancelled delay means a later transfer event superseded this one, so
                        // the flag is left alone. Cancellation is checked again under the lock,
                        // since a transfer may start after the delay ends.
                        if (t.IsCanceled) return;
                        lock (_gate)
                        {
                            if (cts.IsCancellationRequested) return;
                            _transferring = false;
                        }
                        Recompute();
                    },
                    TaskScheduler.Default);
                // Returns without recomputing. The state only leaves Transferring when the settle
                // delay elapses.
                return;
            }
        }
        Recompute();
    }

    /// <summary>The aggregation rule as a pure function over its three flags.</summary>
    internal static AppState Resolve(bool registered, bool hubUp, bool transferring) =>
        !registered || !hubUp ? AppState.Disconnected
            : transferring ? AppState.Transferring
            : AppState.Idle;

    private void Recompute()
    {
        AppState next;
        lock (_gate)
        {
            next = Resolve(_registered, _hubUp, _transferring);
            // Unchanged aggregates raise no event, so handlers see only real transitions.
            if (next == Current)
                return;
            Current = next;
        }
        // Raised outside the lock, so handlers never run while holding _gate.
        StateChanged?.Invoke(next);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _sync.ConnectionChanged -= OnRegistration;
        _hub.HubConnectionChanged -= OnHub;
        _udp.TransferActiveChanged -= OnTransfer;
    }
}
