namespace FileSync.Sync.Services;

/// <summary>One share's UDP credentials and folder, as the datagram dispatcher needs them.</summary>
internal sealed record UdpShareSettings(int ShareId, string FileShareName, string SyncFolder, string ApiKey);
