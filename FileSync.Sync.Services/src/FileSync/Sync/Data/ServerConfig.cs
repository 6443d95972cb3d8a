namespace FileSync.Sync.Data;

/// <summary>One coordination server; the lowest <see cref="SortOrder"/> is asked first.</summary>
public class ServerConfig
{
	public int Id { get; set; }
	public string ApiUrl { get; set; } = "";
	public int SortOrder { get; set; }
}

/// <summary>The id a server gave a share when it registered there.</summary>
public class ServerShare
{
	public int ShareId { get; set; }
	public int ServerId { get; set; }
	public int ServerShareId { get; set; }
}
