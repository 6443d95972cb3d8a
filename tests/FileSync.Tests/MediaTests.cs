/*
 * Checks the photo pipeline and its helper services against inputs built in memory or in a
 * TempDir. MediaExtractor turns encoded images from TestPhotos into upright dimensions, capture
 * dates, GPS coordinates and two size-capped thumbnails, and Orient is checked pixel by pixel for
 * all eight EXIF origins. PhotoAnalyzer runs models written by TestModels, and its DecodeYuNet and
 * Suppress steps get hand-built tensors and boxes. ModelStore downloads a manifest through an
 * in-process HttpMessageHandler that honours Range, so resuming and hash refusal can be observed.
 * PowerStatus reads a tree of small power-supply files.
 */
using System.Net;
using System.Security.Cryptography;
using FileSync.Dto;
using FileSync.Sync.Services.Media;
using SkiaSharp;

namespace FileSync.Tests;

public class MediaExtractorTests
{
    /// <summary>
    /// Fallback time passed to Extract and ReadMetadata. A photo without an EXIF date reports it
    /// back as TakenUtc, with DateSource "file".
    /// </summary>
    private static readonly DateTime FileTime = new(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    [Fact]
    public void Extract_reads_exif_facts_and_draws_upright_thumbnails()
    {
        // Stored landscape 1600×1200 with orientation 6: upright it is portrait 1200×1600.
        var exif = TestPhotos.Exif(6, "2021:06:15 14:30:00", "+02:00", (48.8584, -2.2945, new DateTime(2021, 6, 15, 12, 30, 5)));
        var photo = MediaExtractor.Extract(TestPhotos.Encode(SKEncodedImageFormat.Jpeg, 1600, 1200, exif: exif), "a/b.jpg", FileTime, out var reason);

        Assert.Null(reason);
        var m = photo!.Metadata;
        // Width and Height are the upright 1200×1600, swapped from the stored 1600×1200, while
        // Orientation keeps the raw tag value 6.
        Assert.Equal((1200, 1600, 6), (m.Width, m.Height, m.Orientation));
        // Local 14:30:00 minus the +02:00 offset gives 12:30:00 UTC and 120 minutes. The GPS
        // clock's 12:30:05 is not used, because the explicit offset takes precedence.
        Assert.Equal((new DateTime(2021, 6, 15, 14, 30, 0), new DateTime(2021, 6, 15, 12, 30, 0), 120, "exif-offset"), (m.TakenLocal, m.TakenUtc, m.OffsetMinutes, m.DateSource));
        Assert.Equal(DateTimeKind.Utc, m.TakenUtc!.Value.Kind);
        Assert.Equal(48.8584, m.Latitude!.Value, 4);
        Assert.Equal(-2.2945, m.Longitude!.Value, 4);

        // The red block of the stored top-left corner is at the upright top-right.
        foreach (var (bytes, edge, cap) in new[] { (photo.Small!, MediaProtocol.SmallThumbnailEdge, MediaProtocol.MaxSmallThumbnailBytes), (photo.Large!, MediaProtocol.LargeThumbnailEdge, MediaProtocol.MaxLargeThumbnailBytes) })
        {
            using var thumb = SKBitmap.Decode(bytes);
            Assert.True(bytes.Length <= cap);
            // The upright image is a 3:4 portrait, so the height is the size's edge and the width
            // is edge·3/4, for example 192×256 with an edge of 256.
            Assert.Equal((edge * 3 / 4, edge), (thumb.Width, thumb.Height));
            var corner = thumb.GetPixel(thumb.Width - 4, 4);
            Assert.True(corner.Red > 200 && corner.Blue < 60, $"top-right is {corner}");
            Assert.True(thumb.GetPixel(4, 4).Red < 60);
        }
    }

    [Fact]
    public void Extract_dates_a_photo_without_exif_by_its_file_and_refuses_what_is_not_an_image()
    {
        var png = MediaExtractor.Extract(TestPhotos.Encode(SKEncodedImageFormat.Png, 300, 200), "p.png", FileTime, out _)!;
        Assert.Equal((300, 200, 1, FileTime, "file"), (png.Metadata.Width, png.Metadata.Height, png.Metadata.Orientation, png.Metadata.TakenUtc, png.Metadata.DateSource));
        // The small thumbnail scales the long edge to 256: 200·256/300 = 170.67, rounded to 171.
        using (var small = SKBitmap.Decode(png.Small)) Assert.Equal((256, 171), (small.Width, small.Height));
        // The large thumbnail is not upscaled, so a 300×200 source stays 300×200.
        using (var large = SKBitmap.Decode(png.Large)) Assert.Equal((300, 200), (large.Width, large.Height));

        Assert.Null(MediaExtractor.Extract("not a photo at all"u8.ToArray(), "notes.jpg", FileTime, out var reason));
        Assert.Contains("notes.jpg", reason);
    }

    /// <summary>
    /// Four date cases. With +02:00, 14:30 − 2h = 12:30 UTC, even when GPS is present. With −05:30,
    /// 14:30 + 5h30 = 20:00 UTC and −330 minutes. With no offset but GPS, TakenUtc is the GPS clock
    /// 12:31:10 itself, and the offset inferred from the 1h58m50s gap is reported as 120, coarser
    /// than whole minutes. With neither, only the local time is known.
    /// </summary>
    [Theory]
    [InlineData("+02:00", false, "exif-offset", "2021-06-15T12:30:00", 120)]
    [InlineData("-05:30", true, "exif-offset", "2021-06-15T20:00:00", -330)]
    [InlineData(null, true, "exif-gps", "2021-06-15T12:31:10", 120)]
    [InlineData(null, false, "exif-local", null, null)]
    public void The_capture_date_comes_from_the_offset_else_the_gps_clock(string? offset, bool gps, string source, string? utc, int? minutes)
    {
        var exif = TestPhotos.Exif(1, "2021:06:15 14:30:00", offset, gps ? (1, 2, new DateTime(2021, 6, 15, 12, 31, 10)) : null);
        var m = MediaExtractor.ReadMetadata(TestPhotos.Encode(SKEncodedImageFormat.Jpeg, 40, 30, exif: exif), FileTime);
        Assert.Equal((source, new DateTime(2021, 6, 15, 14, 30, 0), minutes), (m.DateSource, m.TakenLocal, m.OffsetMinutes));
        // DateTime.Parse yields Kind Unspecified, which still equals the Utc values because
        // DateTime equality ignores Kind.
        Assert.Equal(utc is null ? null : DateTime.Parse(utc), m.TakenUtc);
    }

    /// <summary>
    /// A 4×2 blue bitmap with one red pixel at (0,0) is oriented by each origin. Mirror and
    /// half-turn origins keep 4×2 and move red to (3,0), (3,1) or (0,1). Origins from LeftTop
    /// onward transpose the bitmap to 2×4, landing red at (0,0), (1,0), (1,3) or (0,3).
    /// </summary>
    [Theory]
    [InlineData(SKEncodedOrigin.TopLeft, 0, 0)]
    [InlineData(SKEncodedOrigin.TopRight, 3, 0)]
    [InlineData(SKEncodedOrigin.BottomRight, 3, 1)]
    [InlineData(SKEncodedOrigin.BottomLeft, 0, 1)]
    [InlineData(SKEncodedOrigin.LeftTop, 0, 0)]
    [InlineData(SKEncodedOrigin.RightTop, 1, 0)]
    [InlineData(SKEncodedOrigin.RightBottom, 1, 3)]
    [InlineData(SKEncodedOrigin.LeftBottom, 0, 3)]
    public void Each_orientation_moves_the_stored_top_left_pixel_where_exif_says(SKEncodedOrigin origin, int x, int y)
    {
        using var stored = new SKBitmap(4, 2);
        stored.Erase(SKColors.Blue);
        stored.SetPixel(0, 0, SKColors.Red);
        using var upright = MediaExtractor.Orient(stored, origin);
        Assert.Equal((int)origin >= 5 ? (2, 4) : (4, 2), (upright.Width, upright.Height));
        Assert.Equal(SKColors.Red, upright.GetPixel(x, y));
        // All eight pixels are walked row-major in whichever shape came back. Exactly one red
        // pixel proves that nothing was duplicated or smeared.
        Assert.Equal(1, Enumerable.Range(0, 8).Count(i => upright.GetPixel(i % upright.Width, i / upright.Width) == SKColors.Red));
    }
}

public class PhotoAnalyzerTests
{
    [Fact]
    public void Analyze_runs_the_three_models_on_a_photo()
    {
        using var dir = new TempDir();
        TestModels.Write(dir.Path);
        using var analyzer = new PhotoAnalyzer(dir.Path);

        // The white square spans 320–416 by 192–288 in a 640×480 image. Normalised, that is x
        // 320/640 = 0.5, y 192/480 = 0.4, w 96/640 = 0.15 and h 96/480 = 0.2, as asserted below.
        var analysis = analyzer.Analyze(TestPhotos.Encode(SKEncodedImageFormat.Jpeg, 640, 480, new SKRectI(320, 192, 416, 288)), "face.jpg");

        Assert.Equal(MediaProtocol.EmbeddingDimensions, analysis.Embedding.Length);
        Assert.Equal(1, Math.Sqrt(analysis.Embedding.Sum(v => v * (double)v)), 4);
        var face = Assert.Single(analysis.Faces);
        Assert.Equal((0.5f, 0.4f, 0.15f, 0.2f), (face.X, face.Y, face.W, face.H));
        Assert.InRange(face.Confidence, PhotoAnalyzer.FaceThreshold, 1);
        // The test age model reads the crop's mean blue: the white square and the ground around it.
        Assert.InRange(face.AgeEstimate, 50, 65);
    }

    [Fact]
    public void DecodeYuNet_reads_cells_row_major_and_maps_back_by_the_scale()
    {
        const int n = 80 * 80;
        var cls = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>([1, n, 1]);
        var obj = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>([1, n, 1]);
        var box = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>([1, n, 4]);
        // Cell 85 is column 5, row 1; cls above 1 is clamped; cell 86 scores sqrt(0.9·0.5) < threshold.
        (cls[0, 85, 0], obj[0, 85, 0]) = (2f, 0.81f);
        (cls[0, 86, 0], obj[0, 86, 0]) = (0.9f, 0.5f);
        (box[0, 85, 0], box[0, 85, 1], box[0, 85, 2], box[0, 85, 3]) = (0.5f, 0.5f, MathF.Log(2), MathF.Log(4));

        var outputs = new Dictionary<string, Microsoft.ML.OnnxRuntime.Tensors.Tensor<float>> { ["cls_8"] = cls, ["obj_8"] = obj, ["bbox_8"] = box };
        var face = Assert.Single(PhotoAnalyzer.DecodeYuNet(outputs, 0.5f, PhotoAnalyzer.FaceThreshold));

        // Centre (44, 12), size 16×32 on the canvas; source pixels are twice that.
        Assert.Equal((72f, -8f, 32f, 64f), (face.X, face.Y, face.W, face.H));
        Assert.Equal(0.9f, face.Score, 5);
    }

    [Fact]
    public void Suppress_keeps_the_best_of_overlapping_faces()
    {
        // weak and strong share a 9×9 area, 81 pixels of a 119-pixel union, so the lower-scored
        // weak is dropped.
        var weak = new PhotoAnalyzer.Face(0, 0, 10, 10, 0.9f);
        var strong = new PhotoAnalyzer.Face(1, 1, 10, 10, 0.95f);
        var apart = new PhotoAnalyzer.Face(20, 20, 10, 10, 0.5f);
        var touching = new PhotoAnalyzer.Face(8, 0, 10, 10, 0.7f); // IoU with strong 18/182, kept
        Assert.Equal([strong, touching, apart], PhotoAnalyzer.Suppress([weak, apart, strong, touching], PhotoAnalyzer.NmsIoU));
    }
}

public class ModelStoreTests
{
    private static readonly byte[] Big = RandomNumberGenerator.GetBytes(300_000);
    private static readonly byte[] Small = "model"u8.ToArray();

    /// <summary>
    /// Builds a two-file manifest with SHA-256 hex digests. bigAs swaps in the digest of other
    /// content while keeping Big's length, so the file downloads in full but fails verification.
    /// </summary>
    private static MediaModelManifest Manifest(string version, byte[]? bigAs = null)
        => new(version, [new("big.onnx", Big.Length, Convert.ToHexString(SHA256.HashData(bigAs ?? Big))), new("small.onnx", Small.Length, Convert.ToHexString(SHA256.HashData(Small)))]);

    /// <summary>Serves the two files under /api/media/models/{version}/, honouring Range.</summary>
    private sealed class Server : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        /// <summary>
        /// Logs each request as its path, range start and API key. It then answers 200 with the
        /// whole file, or 206 with the bytes from the range start on.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var from = request.Headers.Range?.Ranges.First().From ?? 0;
            Requests.Add($"{request.RequestUri!.AbsolutePath} {from} {request.Headers.GetValues("X-Api-Key").Single()}");
            var body = request.RequestUri.AbsolutePath.EndsWith("big.onnx") ? Big : Small;
            return Task.FromResult(new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = new ByteArrayContent(body[(int)from..]) });
        }
    }

    private static Task<bool> Download(ModelStore store, MediaModelManifest manifest, Server server, DateTime deadline)
        => store.DownloadAsync(manifest, new HttpClient(server), "http://127.0.0.1:5000/",
            url => new HttpRequestMessage(HttpMethod.Get, url) { Headers = { { "X-Api-Key", "k" } } }, deadline, CancellationToken.None);

    [Fact]
    public async Task A_download_cut_by_the_deadline_resumes_from_its_part_file()
    {
        using var dir = new TempDir();
        var store = new ModelStore(dir.Path);
        var server = new Server();
        var manifest = Manifest("v 1");

        // A deadline already in the past makes DownloadAsync return false after part of big.onnx
        // is written to its .part file.
        Assert.False(await Download(store, manifest, server, DateTime.UtcNow.AddSeconds(-1)));
        var part = Path.Combine(store.DirectoryFor("v 1"), "big.onnx.part");
        var cut = new FileInfo(part).Length;
        Assert.InRange(cut, 1, Big.Length - 1);
        Assert.False(store.IsReady(manifest));

        Assert.True(await Download(store, manifest, server, DateTime.UtcNow.AddMinutes(1)));
        Assert.True(store.IsReady(manifest));
        Assert.Equal(Big, File.ReadAllBytes(Path.Combine(store.DirectoryFor("v 1"), "big.onnx")));
        // The second run asks for big.onnx from the cut, then fetches small.onnx from 0; the first
        // run never reached small.onnx. The space in "v 1" is escaped as %20.
        Assert.Equal(["/api/media/models/v%201/big.onnx 0 k", $"/api/media/models/v%201/big.onnx {cut} k", "/api/media/models/v%201/small.onnx 0 k"], server.Requests);

        // A verified set is not fetched again; other sets are pruned.
        Assert.True(await Download(store, manifest, server, DateTime.UtcNow.AddMinutes(1)));
        Assert.Equal(3, server.Requests.Count);
        Directory.CreateDirectory(store.DirectoryFor("old"));
        store.PruneExcept("v 1");
        Assert.Equal([store.DirectoryFor("v 1")], Directory.GetDirectories(dir.Path));
    }

    [Fact]
    public async Task A_file_whose_hash_differs_is_refused_and_not_kept()
    {
        using var dir = new TempDir();
        var store = new ModelStore(dir.Path);
        var manifest = Manifest("v1", bigAs: Small);

        await Assert.ThrowsAsync<InvalidDataException>(() => Download(store, manifest, new Server(), DateTime.UtcNow.AddMinutes(1)));
        // The version directory exists but holds no file, not even a leftover .part file.
        Assert.Empty(Directory.GetFiles(store.DirectoryFor("v1")));
        Assert.False(store.IsReady(manifest));
    }
}

public class PowerStatusTests
{
    /// <summary>
    /// Each supply string is name:type:online:status, written as files under a folder named for the
    /// supply, and an empty field writes no file. The rows are: nothing, mains online, mains
    /// offline with a discharging battery, a discharging battery alone, mains online beside a
    /// discharging battery, and a full battery. Only the third and fourth rows are on battery.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(false, "AC:Mains:1:")]
    [InlineData(true, "AC:Mains:0:", "BAT0:Battery::Discharging")]
    [InlineData(true, "BAT0:Battery::Discharging")]
    [InlineData(false, "AC:Mains:1:", "BAT0:Battery::Discharging")]
    [InlineData(false, "BAT0:Battery::Full")]
    public void On_battery_when_a_battery_discharges_and_no_mains_is_online(bool expected, params string[] supplies)
    {
        using var dir = new TempDir();
        foreach (var supply in supplies)
        {
            var parts = supply.Split(':');
            foreach (var (name, value) in new[] { ("type", parts[1]), ("online", parts[2]), ("status", parts[3]) })
                if (value != "") dir.File($"{parts[0]}/{name}", value + "\n");
        }
        Assert.Equal(expected, PowerStatus.OnBattery(dir.Path));
    }
}
