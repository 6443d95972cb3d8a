namespace FileSync.Sync.Services;

/// <summary>Aggregate connection/sync state used for tray coloring and hints.</summary>
public enum AppState
{
    /// <summary>Server connected and synced, or not in use — blue.</summary>
    Idle,
    /// <summary>Upload/download activity — green.</summary>
    Transferring,
    /// <summary>Server disconnected and at least one enabled share folder is missing — red.</summary>
    Disconnected,
}
