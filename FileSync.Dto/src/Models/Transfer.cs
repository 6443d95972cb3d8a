namespace FileSync.Dto.Models;

/// A requester's ask for one file over UDP (tag 16).
public sealed record FileDownloadRequest(string ClientName, string RelativePath, int Protocol, int StartBlock);

/// The holder's answer before any data (tag 1).
public sealed record FileDownloadHeader(string RelativePath, long Length, int TotalChunks, int ChunkSize, int Protocol, int BlockChunks);

/// Bind (17): the client's name and LAN endpoint, sent to the rendezvous.
public sealed record RendezvousBind(string ClientName, string LocalIp, int LocalPort);

/// BindAck (18): the endpoint the rendezvous saw the bind come from.
public sealed record RendezvousBindReply(string PublicIp, int PublicPort);

/// Connect (19) and ConnectRelay (24): introduce the requester to the holder.
public sealed record RendezvousConnect(string ClientName, string TargetClientName, string SessionId);

/// Punch (20): the other peer's endpoints, sent to both sides of a session.
public sealed record RendezvousPunch(string SessionId, string PeerIp, int PeerPort, string? PeerLocalIp, int PeerLocalPort, string? PeerClientName);

/// ConnectError (21).
public sealed record RendezvousError(string SessionId, string Reason);

/// RelayReady (25).
public sealed record RendezvousRelayReady(string SessionId);
