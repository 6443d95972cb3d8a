namespace FileSync.Client.ViewModels;

/// <summary>
/// Represents a row of peer data in the UI.
/// </summary>
/// <param name="Name">The name of the peer.</param>
/// <param name="ShareName">The share name of the peer.</param>
/// <param name="IpAddress">The IP address of the peer.</param>
/// <param name="Port">The port of the peer.</param>
/// <param name="CreatedUtc">The UTC creation date of the peer.</param>
/// <param name="ModifiedUtc">The UTC modification date of the peer.</param>
public sealed record PeerRow(string Name, string ShareName, string IpAddress, int Port, DateTime CreatedUtc, DateTime ModifiedUtc);
