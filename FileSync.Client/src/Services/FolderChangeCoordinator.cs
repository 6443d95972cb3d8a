namespace FileSync.Client.Services;

/// <summary>
/// Applies a watched-folder edit bracketed by drains: sync work is stopped and its
/// outcome observed; if it does not stop, the edit is refused and sync stays paused
/// until a later edit drains and restarts it.
/// </summary>
public sealed class FolderChangeCoordinator(
    Func<TimeSpan, Task<bool>> stopSync,
    Func<TimeSpan, Task<bool>> stopHub,
    Action startSync,
    Action startHub,
    TimeSpan timeout)
{
    private readonly SemaphoreSlim _gate = new(1);

    /// <summary>
    /// Set while an edit is in progress, and left set when sync work did not stop,
    /// until a later edit has drained and restarted it.
    /// </summary>
    public bool NeedsDrain { get; private set; }

    public async Task ApplyAsync(Func<Task> apply)
    {
        // A second edit must not close the gate while an applied edit is still draining.
        await _gate.WaitAsync();
        // Set only once both stops report true. A refused or failed stop leaves sync paused with
        // NeedsDrain still set.
        var drained = false;

        try
        {
            NeedsDrain = true;

            // Both stops run together and are both awaited. One false refuses the edit, and an
            // exception from either also skips the restart.
            if ((await Task.WhenAll(stopSync(timeout), stopHub(timeout))).Any(stopped => !stopped))
            {
                throw new InvalidOperationException(
                    "Sync work has not stopped yet. No folder changes were applied. " +
                    "Sync is paused; retry Save to resume.");
            }

            drained = true;
            // If apply throws, drained is already true, so sync is still restarted before the
            // exception propagates.
            await apply();
        }
        finally
        {
            try
            {
                if (drained)
                {
                    // Inside `finally` so a failing start cannot leak the gate and wedge every
                    // later folder edit. Hubs restart last.
                    startSync();
                    startHub();
                    // Cleared only when both starts return without throwing.
                    NeedsDrain = false;
                }
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
