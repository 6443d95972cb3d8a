// Stands in for the coordination server's HTTP API and its realtime hub (/hubs/sync), on
// 127.0.0.1. Every call is authenticated by the share's X-Api-Key; answers come from what the
// clients reported (StubState) and what the rendezvous has seen (Rendezvous).
using System.Net;
using System.Text.Json;
using FileSync.Dto;
using FileSync.Sync.Services.Storage;
using Microsoft.AspNetCore.SignalR;

namespace FileSync.Stubs;

public static class StubServer
{
    public const string HubPath = "/hubs/sync";

    /// <summary>Builds the server; <c>RunAsync</c> or <c>StartAsync</c> it. Ports of 0 are picked by the system.</summary>
    public static WebApplication Create(StubOptions options)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, options.HttpPort);
            // A first report after a resync carries the whole index.
            k.Limits.MaxRequestBodySize = null;
        });
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<StubState>();
        builder.Services.AddSingleton<Rendezvous>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<Rendezvous>());
        builder.Services.AddSignalR();

        var app = builder.Build();
        var state = app.Services.GetRequiredService<StubState>();
        var rendezvous = app.Services.GetRequiredService<Rendezvous>();

        // The hub takes the share's key and the client's name, or nothing.
        app.Use(async (http, next) =>
        {
            if (http.Request.Path.StartsWithSegments(HubPath))
            {
                if (state.ShareFor(http) is null) { http.Response.StatusCode = 401; return; }
                if (string.IsNullOrWhiteSpace(http.Request.Query["clientName"])) { http.Response.StatusCode = 400; return; }
            }
            await next();
        });
        app.MapHub<SyncHub>(HubPath);

        app.MapPost("/api/clients", (RegisterClientRequest request, HttpContext http) =>
            state.ShareFor(http) is not { } share ? Results.Unauthorized()
            : string.IsNullOrWhiteSpace(request.ClientName) ? Results.BadRequest("A client name is required.")
            : Results.Ok(state.Register(share, request, http.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "", rendezvous.Port)));

        app.MapPost("/api/files", (StoreFilesRequest request, HttpContext http) =>
        {
            if (state.ShareFor(http) is not { } share) return Results.Unauthorized();
            state.Report(share, request);
            return Results.Ok();
        });

        app.MapGet("/api/files/held", (string clientName, HttpContext http) =>
            state.ShareFor(http) is not { } share ? Results.Unauthorized()
            : Results.Ok(new HeldFilesResponse(state.Held(share, clientName))));

        app.MapPost("/api/files/release", (ReleaseFilesRequest request, HttpContext http) =>
            state.ShareFor(http) is not { } share ? Results.Unauthorized()
            : Results.Ok(new ReleaseFilesResponse(state.Release(share, request))));

        app.MapGet("/api/files/reconcile", (string clientName, HttpContext http) =>
            state.ShareFor(http) is not { } share ? Results.Unauthorized()
            : Results.Ok(new ReconcileResponse(state.Reconcile(share, clientName, holder => rendezvous.IsBound(share.Name, holder)))));

        MapMedia(app, state);
        MapUpdate(app, state);
        MapPush(app, state);
        return app;
    }

    private static void MapMedia(WebApplication app, StubState state)
    {
        app.MapGet("/api/media/work", (string kind, int? max, string clientName, HttpContext http) =>
            state.ShareFor(http) is not { } share ? Results.Unauthorized()
            : !Enum.TryParse<MediaWorkKind>(kind, ignoreCase: true, out var parsed) ? Results.BadRequest("kind is extract or analyze.")
            : Results.Ok(state.LeaseMedia(share, clientName, parsed, max ?? MediaProtocol.MaxWorkItems)));

        app.MapPost("/api/media/{hash}/extract", async (string hash, HttpRequest request) =>
        {
            if (state.ShareFor(request.HttpContext) is not { } share) return Results.Unauthorized();
            if (!request.HasFormContentType) return Results.BadRequest("A multipart form is expected.");
            var form = await request.ReadFormAsync();
            if (form.Files[MediaProtocol.MetadataPart] is not { Length: <= MediaProtocol.MaxMetadataBytes } metaPart)
                return Results.BadRequest("The metadata part is missing or too large.");
            await using var metaStream = metaPart.OpenReadStream();
            var metadata = await JsonSerializer.DeserializeAsync<MediaExtractResult>(metaStream, JsonSerializerOptions.Web);
            if (metadata is null) return Results.BadRequest("The metadata part is empty.");
            var small = await ReadPartAsync(form, MediaProtocol.SmallThumbnailPart, MediaProtocol.MaxSmallThumbnailBytes);
            var large = await ReadPartAsync(form, MediaProtocol.LargeThumbnailPart, MediaProtocol.MaxLargeThumbnailBytes);
            if (!metadata.Failed && (small is null || large is null))
                return Results.BadRequest("Both thumbnails are needed, each within its size limit.");
            state.StoreExtraction(share, hash, new Extraction(metadata, small ?? [], large ?? []));
            return Results.Ok();
        });

        app.MapPost("/api/media/{hash}/analysis", (string hash, MediaAnalysisResult result, HttpContext http) =>
        {
            if (state.ShareFor(http) is not { } share) return Results.Unauthorized();
            state.StoreAnalysis(share, hash, result);
            return Results.Ok();
        });

        app.MapGet("/api/media/models", (HttpContext http) =>
            state.ShareFor(http) is null ? Results.Unauthorized()
            : state.Models is { } models ? Results.Ok(models) : Results.NotFound());

        app.MapGet("/api/media/models/{version}/{name}", (string version, string name, HttpContext http) =>
            state.ShareFor(http) is null ? Results.Unauthorized()
            : state.Models is { } models && models.Version == version && models.Files.Any(f => f.Name == name)
                ? Results.File(Path.Combine(state.ModelsDir!, name), "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound());

        // What the library holds for a hash, so a run can be checked.
        app.MapGet("/api/media/{hash}", (string hash, HttpContext http) =>
        {
            if (state.ShareFor(http) is not { } share) return Results.Unauthorized();
            lock (share)
            {
                var extraction = share.Extractions.GetValueOrDefault(hash);
                var analyses = share.Analyses.Where(a => a.Key.Hash == hash).Select(a => a.Value).ToList();
                return extraction is null && analyses.Count == 0 ? Results.NotFound()
                    : Results.Ok(new { extraction?.Metadata, SmallBytes = extraction?.Small.Length, LargeBytes = extraction?.Large.Length, Analyses = analyses });
            }
        });
        app.MapGet("/api/media/{hash}/{part}", (string hash, string part, HttpContext http) =>
        {
            if (state.ShareFor(http) is not { } share) return Results.Unauthorized();
            lock (share)
                return share.Extractions.GetValueOrDefault(hash) is not { } e ? Results.NotFound()
                    : part == MediaProtocol.SmallThumbnailPart ? Results.File(e.Small, "image/webp")
                    : part == MediaProtocol.LargeThumbnailPart ? Results.File(e.Large, "image/webp")
                    : Results.NotFound();
        });
    }

    private static async Task<byte[]?> ReadPartAsync(IFormCollection form, string name, int limit)
    {
        if (form.Files[name] is not { } part || part.Length > limit)
            return null;
        using var buffer = new MemoryStream();
        await part.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private static void MapUpdate(WebApplication app, StubState state)
    {
        app.MapGet("/api/update/manifest", (HttpContext http) =>
            state.ShareFor(http) is null ? Results.Unauthorized()
            : state.Update is { } update ? Results.Ok(update.Manifest) : Results.NotFound());

        app.MapGet("/api/update/{rid}", (string rid, HttpContext http) =>
            state.ShareFor(http) is null ? Results.Unauthorized()
            : state.Update is { } update && rid == StubState.ThisRid
                ? Results.File(update.Package, "application/zip")
                : Results.NotFound());
    }

    /// <summary>
    /// A user's push: <c>POST /api/push?clientName=X&amp;relativePath=Y</c> with the share's key and
    /// the file as the body. The hub announces it to the client, which pulls the body and
    /// acknowledges; the call answers with the client's verdict.
    /// </summary>
    private static void MapPush(WebApplication app, StubState state)
    {
        app.MapPost("/api/push", async (string clientName, string relativePath, HttpContext http, IHubContext<SyncHub> hub) =>
        {
            if (state.ShareFor(http) is not { } share) return Results.Unauthorized();
            var group = StubState.GroupFor(share, clientName);
            if (!state.IsOnHub(group)) return Results.NotFound($"{clientName} is not connected to the hub.");

            using var buffer = new MemoryStream();
            await http.Request.Body.CopyToAsync(buffer, http.RequestAborted);
            var body = buffer.ToArray();
            buffer.Position = 0;
            var now = DateTime.UtcNow;
            var command = new FilePushCommand(Guid.NewGuid().ToString("N"), relativePath, ContentHash.OfStream(buffer), body.Length, now, now);
            var job = state.Pushes[command.RequestId] = new PushJob(share, command, body);
            try
            {
                await hub.Clients.Group(group).SendAsync(FilePushProtocol.PushMethod, command, http.RequestAborted);
                // The client heartbeats while it verifies; silence twice as long as its stall timeout ends the wait.
                while (!job.Done.Task.IsCompleted && DateTime.UtcNow - job.LastActivityUtc < 2 * FilePushProtocol.StallTimeout)
                    await Task.WhenAny(job.Done.Task, Task.Delay(500, http.RequestAborted));
                return job.Done.Task.IsCompleted ? Results.Ok(job.Done.Task.Result)
                    : Results.Problem($"{clientName} did not complete the push.", statusCode: 504);
            }
            finally
            {
                state.Pushes.TryRemove(command.RequestId, out _);
            }
        });

        app.MapGet("/api/files/push/{requestId}", (string requestId, HttpContext http) =>
        {
            if (JobFor(state, requestId, http) is not { } job) return Results.NotFound();
            job.LastActivityUtc = DateTime.UtcNow;
            return Results.File(job.Body, "application/octet-stream", enableRangeProcessing: true);
        });

        app.MapPost("/api/files/push/{requestId}/heartbeat", (string requestId, HttpContext http) =>
        {
            if (JobFor(state, requestId, http) is not { } job) return Results.NotFound();
            job.LastActivityUtc = DateTime.UtcNow;
            return Results.Ok();
        });

        app.MapPost("/api/files/push/{requestId}/complete", (string requestId, FilePushResult result, HttpContext http) =>
        {
            if (JobFor(state, requestId, http) is not { } job) return Results.NotFound();
            job.Done.TrySetResult(result);
            return Results.Ok();
        });
    }

    /// <summary>The staged push, if the caller holds its share's key.</summary>
    private static PushJob? JobFor(StubState state, string requestId, HttpContext http)
        => state.Pushes.TryGetValue(requestId, out var job) && state.ShareFor(http) == job.Share ? job : null;
}

/// <summary>The realtime hub: one connection per (share, client); the server calls <c>FilePush</c> on it.</summary>
public sealed class SyncHub(StubState state) : Hub
{
    public override async Task OnConnectedAsync()
    {
        var http = Context.GetHttpContext()!;
        var group = StubState.GroupFor(state.ShareFor(http)!, http.Request.Query["clientName"].ToString());
        state.HubConnected(Context.ConnectionId, group);
        await Groups.AddToGroupAsync(Context.ConnectionId, group);
        await base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        state.HubDisconnected(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
