namespace FileSync.Sync.Data;

/// <summary>
/// A server's acknowledgement of one index row: the row's capture time that the server
/// stored. A row is reported again once it changes after this.
/// </summary>
public class FileAck
{
	public int ShareId { get; set; }
	public int ServerId { get; set; }
	public string RelativePath { get; set; } = "";
	public DateTime CapturedOnServerUtc { get; set; }
}
