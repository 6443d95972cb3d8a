namespace FileSync.Dto;

/// The newest client a server hosts (GET /api/update/manifest).
public sealed record UpdateManifest(string Version, IReadOnlyList<UpdateArtifact> Artifacts);

/// One package of that version, per runtime identifier (GET /api/update/{rid}).
public sealed record UpdateArtifact(string Rid, string Sha256);
