namespace FileSync.Sync.Data;

/// <summary>
/// App-wide preferences. Per-share state (share name, sync folder) lives in
/// <see cref="ShareConfig"/>.
/// </summary>
public class AppSettings
{
	/// <summary>Start with the OS.</summary>
	public bool RunAtStartup { get; set; } = false;

	/// <summary>Keep local copies of files deleted remotely instead of removing them.</summary>
	public bool KeepDeletedFiles { get; set; } = false;

	/// <summary>Client name used to identify this device in listings.</summary>
	public string ClientName { get; set; } = "";

	/// <summary>Interval between automatic scans.</summary>
	public TimeSpan ScanInterval { get; set; } = TimeSpan.FromMinutes(5);

	/// <summary>
	/// Whether downloaded updates are installed automatically.
	/// </summary>
	public bool AutoUpdate { get; set; } = true;

	/// <summary>Start hidden to the tray instead of showing the window.</summary>
	public bool StartMinimized { get; set; } = true;

	/// <summary>Base URL of the file server.</summary>
	public string ApiUrl { get; set; } = "";

	/// <summary>Analyse photos with the server's models (never on battery).</summary>
	public bool AnalyzePhotos { get; set; } = false;
}
