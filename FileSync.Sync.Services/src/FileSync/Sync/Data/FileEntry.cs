/*
 * One file index row per share and relative path; the same path may appear in several shares.
 */
namespace FileSync.Sync.Data;

public class FileEntry
{
	public int ShareId { get; set; }
	public string RelativePath { get; set; } = "";
	public string Hash { get; set; } = "";
	public DateTime CreatedUtc { get; set; }
	public DateTime ModifiedUtc { get; set; }
	public long? SizeBytes { get; set; }
	public DateTime CapturedOnClientUtc { get; set; }
	/// <summary>
	/// Upgrades move any value here into FileAcks for the legacy server, then set it to null.
	/// </summary>
	public DateTime? CapturedOnServerUtc { get; set; }
	public bool Deleted { get; set; }
}
