namespace FileSync.Sync.Data;

/// <summary>One share: its name on the servers, its folder descriptor and its API key.</summary>
public class ShareConfig
{
	public int Id { get; set; }
	public string FileShareName { get; set; } = "";

	/// <summary>The share's folders, as <see cref="Services.Storage.ShareFolderSet"/> writes them.</summary>
	public string SyncFolder { get; set; } = "";
	public string ApiKey { get; set; } = "";

	/// <summary>The share's id on the first server.</summary>
	public int? ServerShareId { get; set; }
}
