/*
 * Runs one engine's photo pipeline end to end against the replacement server. A Run starts a
 * server with a test model set, writes photos and a fake photo into the engine's share, and starts
 * a SyncService built from the engine's parts with its own model store and mains power. Tests then
 * poll the server's media endpoint with the share key until metadata, thumbnails or analyses
 * appear. The first test keeps photo analysis off and checks extraction, orientation and
 * thumbnails. The second makes the served detector fail verification, checks that it is refused,
 * then restores it and checks the analysis.
 */
using System.Buffers.Binary;
using System.Net.Http.Json;
using FileSync.Dto;
using FileSync.Sync.Data;
using FileSync.Sync.Services;
using FileSync.Sync.Services.Media;
using FileSync.Sync.Services.Storage;
using SkiaSharp;

namespace FileSync.Tests;

/// <summary>One engine's photos extracted and analysed through the sync loop against the replacement server.</summary>
public class MediaEndToEndTests
{
    /// <summary>
    /// Fixed modified time; a file without EXIF takes its date from it.
    /// </summary>
    private static readonly DateTime Monday = new(2024, 5, 6, 9, 30, 0, DateTimeKind.Utc);
    /// <summary>
    /// A 96-pixel square in the 640×480 face photo: 320/640 = 0.5 and 96/640 = 0.15 across, 192/480
    /// = 0.4 and 96/480 = 0.2 down, the box the analysis must report.
    /// </summary>
    private static readonly SKRectI FaceSquare = new(320, 192, 416, 288);

    /// <summary>What the replacement server shows for a hash.</summary>
    private sealed record Stored(MediaExtractResult? Metadata, int? SmallBytes, int? LargeBytes, List<MediaAnalysisResult> Analyses);

    private sealed class Run : IAsyncDisposable
    {
        public required StubHost Stub { get; init; }
        public required Engine Engine { get; init; }
        public required SyncService Sync { get; init; }
        public required string ModelsDir { get; init; }
        /// <summary>
        /// Every media request carries the share's key.
        /// </summary>
        public HttpClient Http { get; } = new() { DefaultRequestHeaders = { { "X-Api-Key", StubHost.Key } } };

        /// <summary>
        /// A server serving the test model set (version "v1" from <paramref name="serverModels"/>), and
        /// an engine holding a JPEG with EXIF date, GPS and orientation 6, a JPEG with a face, a PNG and
        /// a text file named .jpg. The sync service is joined from the engine's parts (the engine's own
        /// is never started) with its models beside the share and mains power, through the internal
        /// init seams; UDP and the loop start as the program starts them.
        /// </summary>
        public static async Task<Run> StartAsync(string serverModels, bool analyze, Action? beforeEngine = null)
        {
            TestModels.Write(serverModels);
            File.WriteAllText(Path.Combine(serverModels, "version.txt"), "v1");
            var stub = await StubHost.StartAsync(o => o.ModelsDir = serverModels);
            // Runs after the server has read its model files but before any engine exists, so
            // changes here affect only what is served.
            beforeEngine?.Invoke();
            var engine = new Engine("alpha", [stub.Url], s => s.AnalyzePhotos = analyze);
            var exif = TestPhotos.Exif(6, "2021:06:15 14:30:00", "+02:00", (48.8584, 2.2945, new DateTime(2021, 6, 15, 12, 30, 5)));
            engine.Write("camera/portrait.jpg", TestPhotos.Encode(SKEncodedImageFormat.Jpeg, 1600, 1200, exif: exif), Monday);
            engine.Write("camera/face.jpg", TestPhotos.Encode(SKEncodedImageFormat.Jpeg, 640, 480, FaceSquare), Monday);
            engine.Write("shots/plain.png", TestPhotos.Encode(SKEncodedImageFormat.Png, 300, 200), Monday.AddHours(2));
            engine.Write("notes.jpg", "not a photo at all"u8.ToArray(), Monday);
            var models = Path.Combine(Path.GetDirectoryName(engine.Folder)!, "models");
            // A second SyncService shares the engine's databases, UDP service and stores; it is
            // stopped in DisposeAsync before the engine is disposed.
            var sync = new SyncService(engine.Db.Files, engine.Settings, new PeerStore(engine.Db.Peers), engine.Udp, engine.Sync.Stores, engine.Log)
            {
                Models = new ModelStore(models),
                OnBattery = () => false,
            };
            engine.Udp.Start();
            sync.Start();
            return new Run { Stub = stub, Engine = engine, Sync = sync, ModelsDir = models };
        }

        public async Task<Stored?> StoredAsync(string relativePath)
        {
            using var response = await Http.GetAsync($"{Stub.Url}/api/media/{ContentHash.OfFile(Engine.PathOf(relativePath))}");
            // Not found and other failures read as null, so UntilStored keeps polling.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<Stored>() : null;
        }

        public async Task<SKBitmap> ThumbnailAsync(string relativePath, string part, int maxBytes)
        {
            var bytes = await Http.GetByteArrayAsync($"{Stub.Url}/api/media/{ContentHash.OfFile(Engine.PathOf(relativePath))}/{part}");
            // Each thumbnail must be non-empty and within its byte cap.
            Assert.InRange(bytes.Length, 1, maxBytes);
            return SKBitmap.Decode(bytes);
        }

        /// <summary>Polls the server until what it stored for the path meets <paramref name="done"/>.</summary>
        public async Task<Stored> UntilStored(string relativePath, Func<Stored, bool> done, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                // A hash the server does not know yet, or a record that does not meet done, causes
                // another poll after 100 ms.
                if (await StoredAsync(relativePath) is { } stored && done(stored))
                    return stored;
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException($"Timed out waiting for {what}.");
                await Task.Delay(100);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Reverse order of start: this sync loop, then the engine (its UDP and databases),
            // then the server.
            await Sync.StopAsync(TimeSpan.FromSeconds(10));
            await Engine.DisposeAsync();
            await Stub.DisposeAsync();
            Http.Dispose();
        }
    }

    [Fact]
    public async Task Photos_are_extracted_and_uploaded_with_upright_thumbnails_and_not_analysed_while_analyze_photos_is_off()
    {
        using var dir = new TempDir();
        await using var run = await Run.StartAsync(dir.Path, analyze: false);

        foreach (var path in new[] { "camera/portrait.jpg", "camera/face.jpg", "shots/plain.png", "notes.jpg" })
            await run.UntilStored(path, s => s.Metadata is not null, $"the extraction of {path}");

        var portrait = (await run.StoredAsync("camera/portrait.jpg"))!;
        var m = portrait.Metadata!;
        // Orientation 6 swaps the sides, so the 1600×1200 image is recorded as 1200 wide and 1600
        // tall.
        Assert.Equal((false, 1200, 1600, 6), (m.Failed, m.Width, m.Height, m.Orientation));
        // 14:30 at +02:00 gives 12:30 UTC and an offset of 120 minutes, taken from the EXIF
        // offset.
        Assert.Equal((new DateTime(2021, 6, 15, 12, 30, 0), 120, "exif-offset"), (m.TakenUtc, m.OffsetMinutes, m.DateSource));
        Assert.Equal(48.8584, m.Latitude!.Value, 4);
        Assert.Equal(2.2945, m.Longitude!.Value, 4);
        Assert.InRange(portrait.SmallBytes!.Value, 1, MediaProtocol.MaxSmallThumbnailBytes);
        Assert.InRange(portrait.LargeBytes!.Value, 1, MediaProtocol.MaxLargeThumbnailBytes);
        // Upright portrait, its longer edge at the limit; the stored top-left red block is now top-right.
        foreach (var (part, edge, cap) in new[] { ("small", MediaProtocol.SmallThumbnailEdge, MediaProtocol.MaxSmallThumbnailBytes), ("large", MediaProtocol.LargeThumbnailEdge, MediaProtocol.MaxLargeThumbnailBytes) })
        {
            using var thumb = await run.ThumbnailAsync("camera/portrait.jpg", part, cap);
            // A 3:4 portrait whose long edge is the limit has a width of edge × 3 / 4.
            Assert.Equal((edge * 3 / 4, edge), (thumb.Width, thumb.Height));
            Assert.True(thumb.GetPixel(thumb.Width - 4, 4).Red > 200 && thumb.GetPixel(4, 4).Red < 60, $"{part} is not turned upright");
        }

        var png = (await run.StoredAsync("shots/plain.png"))!.Metadata!;
        // The PNG has no EXIF date, so the file's modified time is used, with source "file".
        Assert.Equal((300, 200, Monday.AddHours(2), "file"), (png.Width, png.Height, png.TakenUtc, png.DateSource));

        var notes = (await run.StoredAsync("notes.jpg"))!;
        Assert.True(notes.Metadata!.Failed);
        Assert.Contains("notes.jpg", notes.Metadata.Error);
        // A failed extraction is stored with its error and no thumbnails.
        Assert.Equal((0, 0), (notes.SmallBytes, notes.LargeBytes));

        // Further cycles: the server has a model set, but nothing fetches or analyses it.
        await Task.Delay(2500);
        Assert.Empty((await run.StoredAsync("camera/face.jpg"))!.Analyses);
        // Without analysis, the engine never creates its models folder.
        Assert.False(Directory.Exists(run.ModelsDir));
    }

    [Fact]
    public async Task With_analyze_photos_on_a_model_set_that_fails_verification_is_not_loaded_and_the_verified_set_analyses_each_photo()
    {
        using var dir = new TempDir();
        var detector = Path.Combine(dir.Path, PhotoAnalyzer.FaceDetectorFile);
        byte[] good = [];
        // The server took each file's SHA-256 when it started; the detector it then serves differs.
        await using var run = await Run.StartAsync(dir.Path, analyze: true, beforeEngine: () =>
        {
            good = File.ReadAllBytes(detector);
            // Flipping every bit of the last byte means the file is sure to differ from the hash
            // the server took.
            File.WriteAllBytes(detector, [.. good[..^1], (byte)(good[^1] ^ 0xFF)]);
        });

        // Waits for the engine to log the refused set.
        await Engine.Until(() => run.Engine.Log.Lines.Any(l => l.Contains("failed verification")), "the refusal");
        var set = new ModelStore(run.ModelsDir).DirectoryFor("v1");
        Assert.False(File.Exists(Path.Combine(set, PhotoAnalyzer.FaceDetectorFile)));
        Assert.Empty((await run.StoredAsync("camera/face.jpg"))!.Analyses);

        // With the original bytes back, a later cycle downloads a set that passes verification.
        File.WriteAllBytes(detector, good);

        var face = Assert.Single((await run.UntilStored("camera/face.jpg", s => s.Analyses.Count > 0, "the analysis of face.jpg")).Analyses);
        var plain = Assert.Single((await run.UntilStored("shots/plain.png", s => s.Analyses.Count > 0, "the analysis of plain.png")).Analyses);
        Assert.Equal(("v1", false), (face.ModelSetVersion, face.Failed));
        var embedding = Convert.FromBase64String(face.Embedding!);
        // The embedding is EmbeddingDimensions little-endian floats, 4 bytes each.
        Assert.Equal(MediaProtocol.EmbeddingDimensions * sizeof(float), embedding.Length);
        var norm = Enumerable.Range(0, MediaProtocol.EmbeddingDimensions).Sum(i => Math.Pow(BinaryPrimitives.ReadSingleLittleEndian(embedding.AsSpan(i * 4)), 2));
        // The squares sum to about 1, so the embedding has unit length.
        Assert.Equal(1, norm, 3);
        var found = Assert.Single(face.Faces!);
        // The detected box matches FaceSquare as a fraction of the image size.
        Assert.Equal((0.5f, 0.4f, 0.15f, 0.2f), (found.X, found.Y, found.W, found.H));
        Assert.InRange(found.AgeEstimate, 50, 65);
        Assert.Empty(plain.Faces!);
        // The failed extraction is never leased for analysis.
        Assert.Empty((await run.StoredAsync("notes.jpg"))!.Analyses);
        Assert.All(PhotoAnalyzer.RequiredFiles, f => Assert.True(File.Exists(Path.Combine(set, f))));
    }
}
