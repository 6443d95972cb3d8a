namespace FileSync.Dto;

/// One indexed file as a client reports it.
public sealed record FileMetadata(
        string RelativePath,
        DateTime CreatedUtc,
        DateTime ModifiedUtc,
        string Hash,
        bool Deleted,
        long? SizeBytes);

/// A client's report of its index rows (POST /api/files).
public sealed record StoreFilesRequest(string ClientName, IReadOnlyList<FileMetadata> Files);

/// The paths a server holds for the asking client (GET /api/files/held).
public sealed record HeldFilesResponse(IReadOnlyList<string> RelativePaths);

/// Paths the client no longer holds (POST /api/files/release).
public sealed record ReleaseFilesRequest(string ClientName, IReadOnlyList<string> RelativePaths);

public sealed record ReleaseFilesResponse(int Released);

/// What the asking client should change (GET /api/files/reconcile).
public sealed record ReconcileResponse(IReadOnlyList<ReconcileAction> Files);

/// One path to delete, or to fetch from the named peer that holds it.
public sealed record ReconcileAction(
        string ClientName,
        string RelativePath,
        DateTime CreatedUtc,
        DateTime ModifiedUtc,
        string Hash,
        bool Deleted,
        long? SizeBytes = null);

/// Registration of one client for one share (POST /api/clients).
public sealed record RegisterClientRequest(
        string ClientName,
        string FileShareName,
        int UdpPort,
        int ScanIntervalSeconds,
        string Version,
        string? ClientId = null);

public sealed record RegisterClientResponse(
        bool ResyncRequired,
        int FileShareId,
        string FileShareName,
        IReadOnlyList<ClientInfo> Clients,
        int RendezvousUdpPort);

/// A peer of the share as the server knows it.
public sealed record ClientInfo(
        string Name,
        string IpAddress,
        int Port,
        DateTime CreatedUtc,
        DateTime ModifiedUtc);
