using System.Net;

namespace FileSync.Sync.Services;

public enum PublicEndpointChange
{
    Unchanged,
    Learned,
    Changed,
}

/// <summary>How a rendezvous' newest echo of this client's public endpoint relates to its last one.</summary>
public static class PublicEndpointChanges
{
    public static PublicEndpointChange Of(IPEndPoint? previous, IPEndPoint current)
        => previous is null ? PublicEndpointChange.Learned
            : previous.Equals(current) ? PublicEndpointChange.Unchanged
            : PublicEndpointChange.Changed;
}
