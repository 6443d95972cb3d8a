/*
 * A cached peer from one server's listing, keyed by share, server and name; PeerStore.SaveAsync
 * refreshes or removes it.
 */
namespace FileSync.Sync.Data;

public class Peer
{
	public int ShareId { get; set; }
	public int ServerId { get; set; }
	public string Name { get; set; } = "";
	public string IpAddress { get; set; } = "";
	public int Port { get; set; }
	public DateTime CreatedUtc { get; set; }
	public DateTime ModifiedUtc { get; set; }
}
