// Stands in for the coordination server's store: what each client of each share reported, the
// image library's leases and uploads, and the pushes in flight. Memory only; a restart forgets
// it all, and registration then asks every client to resend its index.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using FileSync.Dto;

namespace FileSync.Stubs;

public sealed class StubState
{
    public const string ApiKeyHeader = "X-Api-Key";

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp", ".heic",
        ".cr2", ".cr3", ".nef", ".arw", ".dng", ".orf", ".rw2", ".raf", ".pef", ".srw",
    };

    private readonly Dictionary<string, Share> _byKey = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _hubConnections = new();

    public StubState(StubOptions options)
    {
        foreach (var (name, key) in options.Shares)
            _byKey[key] = new Share(_byKey.Count + 1, name, key);
        if (options.ModelsDir is { } dir)
            (Models, ModelsDir) = (ReadModelSet(dir), Path.GetFullPath(dir));
        if (options.UpdatePackage is { } package)
            Update = (new UpdateManifest(options.UpdateVersion!, [new UpdateArtifact(ThisRid, Sha256Of(package))]), Path.GetFullPath(package));
    }

    /// <summary>The package is for the machine the server runs on, which is the clients' machine too.</summary>
    public static string ThisRid => OperatingSystem.IsWindows() ? "win-x64" : "linux-x64";

    public MediaModelManifest? Models { get; }
    public string? ModelsDir { get; }
    /// <summary>The SHA-256 is taken at start; the package is read at each download.</summary>
    public (UpdateManifest Manifest, string Package)? Update { get; }
    public ConcurrentDictionary<string, PushJob> Pushes { get; } = new(StringComparer.Ordinal);

    public IEnumerable<Share> Shares => _byKey.Values;

    public Share? ShareFor(HttpContext http)
        => _byKey.GetValueOrDefault(http.Request.Headers[ApiKeyHeader].ToString());

    public RegisterClientResponse Register(Share share, RegisterClientRequest request, string ipAddress, int rendezvousPort)
    {
        lock (share)
        {
            var client = share.ClientFor(request.ClientName);
            // A client not registered since this server started (or one whose install changed)
            // holds acknowledgements for an index this server does not have: it resends it all.
            var resync = !client.Registered || (request.ClientId is not null && client.Id is not null && request.ClientId != client.Id);
            client.Registered = true;
            client.Id = request.ClientId ?? client.Id;
            client.IpAddress = ipAddress;
            client.UdpPort = request.UdpPort;
            client.ModifiedUtc = DateTime.UtcNow;
            var peers = share.Clients.Values.Where(c => c.Registered && c != client)
                .Select(c => new ClientInfo(c.Name, c.IpAddress, c.UdpPort, c.CreatedUtc, c.ModifiedUtc)).ToList();
            return new RegisterClientResponse(resync, share.Id, share.Name, peers, rendezvousPort);
        }
    }

    public void Report(Share share, StoreFilesRequest request)
    {
        lock (share)
        {
            var client = share.ClientFor(request.ClientName);
            foreach (var file in request.Files)
                client.Files[file.RelativePath] = file;
        }
    }

    public string[] Held(Share share, string clientName)
    {
        lock (share)
            return share.Clients.TryGetValue(clientName, out var client) ? client.Files.Keys.ToArray() : [];
    }

    public int Release(Share share, ReleaseFilesRequest request)
    {
        lock (share)
            return share.Clients.TryGetValue(request.ClientName, out var client)
                ? request.RelativePaths.Count(client.Files.Remove) : 0;
    }

    /// <summary>
    /// What <paramref name="asker"/> should change: per path, the other clients' newest entry
    /// (at an equal time a deletion outranks the copy it removed). A newer live version whose
    /// hash the asker lacks is fetched from every reachable client holding that hash; a deletion
    /// removes the asker's live copy unless that copy is newer.
    /// </summary>
    public List<ReconcileAction> Reconcile(Share share, string asker, Func<string, bool> reachable)
    {
        var actions = new List<ReconcileAction>();
        lock (share)
        {
            share.Clients.TryGetValue(asker, out var me);
            var others = share.Clients.Values.Where(c => c != me).ToList();
            foreach (var path in others.SelectMany(c => c.Files.Keys).Distinct(StringComparer.Ordinal))
            {
                var entries = others
                    .Select(c => (Client: c, File: c.Files.GetValueOrDefault(path)!))
                    .Where(e => e.File is not null)
                    .OrderByDescending(e => e.File.ModifiedUtc).ThenByDescending(e => e.File.Deleted)
                    .ToList();
                var newest = entries[0].File;
                var mine = me?.Files.GetValueOrDefault(path);
                if (newest.Deleted)
                {
                    if (mine is { Deleted: false } && mine.ModifiedUtc <= newest.ModifiedUtc)
                        actions.Add(ActionFor(entries[0].Client, newest));
                }
                else if (mine is null || (mine.Hash != newest.Hash && mine.ModifiedUtc < newest.ModifiedUtc))
                {
                    actions.AddRange(entries
                        .Where(e => !e.File.Deleted && e.File.Hash == newest.Hash && reachable(e.Client.Name))
                        .Select(e => ActionFor(e.Client, e.File)));
                }
            }
        }
        return actions;
    }

    private static ReconcileAction ActionFor(Client holder, FileMetadata f)
        => new(holder.Name, f.RelativePath, f.CreatedUtc, f.ModifiedUtc, f.Hash, f.Deleted, f.SizeBytes);

    /// <summary>
    /// Leases the asker's own image files as work: extraction for a hash with no extraction
    /// yet, analysis for an extracted hash with no analysis under the current model set.
    /// </summary>
    public MediaWorkResponse LeaseMedia(Share share, string clientName, MediaWorkKind kind, int max)
    {
        var version = kind == MediaWorkKind.Analyze ? Models?.Version : null;
        var items = new List<MediaWorkItem>();
        lock (share)
        {
            if (!share.Clients.TryGetValue(clientName, out var client) || (kind == MediaWorkKind.Analyze && version is null))
                return new MediaWorkResponse(items, version);
            var now = DateTime.UtcNow;
            foreach (var f in client.Files.Values.Where(f => !f.Deleted && ImageExtensions.Contains(Path.GetExtension(f.RelativePath))))
            {
                if (items.Count >= Math.Clamp(max, 1, MediaProtocol.MaxWorkItems))
                    break;
                var done = kind == MediaWorkKind.Extract
                    ? share.Extractions.ContainsKey(f.Hash)
                    : !share.Extractions.TryGetValue(f.Hash, out var extracted) || extracted.Metadata.Failed
                        || share.Analyses.ContainsKey((f.Hash, version!));
                if (done || items.Any(i => i.Hash == f.Hash)
                    || (share.Leases.TryGetValue((kind, f.Hash), out var until) && until > now))
                    continue;
                share.Leases[(kind, f.Hash)] = now + MediaProtocol.LeaseDuration;
                items.Add(new MediaWorkItem(f.RelativePath, f.Hash));
            }
        }
        return new MediaWorkResponse(items, version);
    }

    public void StoreExtraction(Share share, string hash, Extraction extraction)
    {
        lock (share)
        {
            share.Extractions[hash] = extraction;
            share.Leases.Remove((MediaWorkKind.Extract, hash));
        }
    }

    public void StoreAnalysis(Share share, string hash, MediaAnalysisResult analysis)
    {
        lock (share)
        {
            share.Analyses[(hash, analysis.ModelSetVersion)] = analysis;
            share.Leases.Remove((MediaWorkKind.Analyze, hash));
        }
    }

    public void HubConnected(string connectionId, string group) => _hubConnections[connectionId] = group;

    public void HubDisconnected(string connectionId) => _hubConnections.TryRemove(connectionId, out _);

    public bool IsOnHub(string group) => _hubConnections.Values.Contains(group);

    /// <summary>The hub group of one client of one share.</summary>
    public static string GroupFor(Share share, string clientName) => $"{share.Id}/{clientName.ToLowerInvariant()}";

    private static MediaModelManifest ReadModelSet(string dir)
    {
        var versionFile = Path.Combine(dir, "version.txt");
        var version = File.Exists(versionFile) ? File.ReadLines(versionFile).FirstOrDefault()?.Trim() : null;
        var files = Directory.GetFiles(dir, "*.onnx").Order(StringComparer.Ordinal)
            .Select(f => new MediaModelFile(Path.GetFileName(f), new FileInfo(f).Length, Sha256Of(f))).ToList();
        return new MediaModelManifest(string.IsNullOrEmpty(version) ? new DirectoryInfo(dir).Name : version, files);
    }

    private static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}

public sealed class Share(int id, string name, string key)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public string Key { get; } = key;
    public Dictionary<string, Client> Clients { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Extraction> Extractions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<(string Hash, string Version), MediaAnalysisResult> Analyses { get; } = new();
    public Dictionary<(MediaWorkKind Kind, string Hash), DateTime> Leases { get; } = new();

    public Client ClientFor(string name)
    {
        if (!Clients.TryGetValue(name, out var client))
            Clients[name] = client = new Client(name);
        return client;
    }
}

public sealed class Client(string name)
{
    public string Name { get; } = name;
    public string? Id { get; set; }
    public bool Registered { get; set; }
    public string IpAddress { get; set; } = "";
    public int UdpPort { get; set; }
    public DateTime CreatedUtc { get; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>The client's index as it reported it, tombstones included.</summary>
    public Dictionary<string, FileMetadata> Files { get; } = new(StringComparer.Ordinal);
}

public sealed record Extraction(MediaExtractResult Metadata, byte[] Small, byte[] Large);

/// <summary>One file staged for a client: the hub announced it, the client pulls and acknowledges it.</summary>
public sealed class PushJob(Share share, FilePushCommand command, byte[] body)
{
    public Share Share { get; } = share;
    public FilePushCommand Command { get; } = command;
    public byte[] Body { get; } = body;
    public TaskCompletionSource<FilePushResult> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public DateTime LastActivityUtc { get; set; } = DateTime.UtcNow;
}
