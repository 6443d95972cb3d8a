namespace FileSync.Sync;

/// <summary>What the status bar says about the servers.</summary>
public enum ConnectionStatus
{
    /// <summary>Nothing has been reported yet.</summary>
    Pending,
    Connected,
    Unreachable,
}
