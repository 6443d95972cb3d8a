using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileSync.Dto;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace FileSync.Sync.Services.Media {
/// <summary>
/// The readable face of a photo: its CLIP vector for semantic search, and one record per face
/// with a normalised rectangle and an estimated age. Every face is an independent record.
/// </summary>
public sealed record PhotoAnalysis(float[] Embedding, IReadOnlyList<MediaFaceResult> Faces);

/// <summary>
/// Reads photos with three models that ship beside the binary:
/// - CLIP visual tower - image embedding for text search.
/// - YuNet - face detection.
/// - An age regressor over a square face crop.
/// No per-image identity model is used.
/// </summary>
public sealed class PhotoAnalyzer : IPhotoAnalyzer, IDisposable {
    public const string ClipVisualFile = "clip-visual.onnx";
    public const string FaceDetectorFile = "face-yunet.onnx";
    public const string AgeEstimatorFile = "face-age.onnx";
    public static readonly IReadOnlyList<string> RequiredFiles =
        [ClipVisualFile, FaceDetectorFile, AgeEstimatorFile];

    // CLIP normalisation constants.
    private static readonly float[] ClipMean = [0.48145466f, 0.4578275f, 0.40821072f];
    private static readonly float[] ClipStd = [0.26862955f, 0.26130258f, 0.27577711f];

    internal const int ClipSize = 224;
    internal const int DetectorSize = 640;
    internal const int AgeSize = 96;
    internal const float FaceThreshold = 0.85f;
    internal const float NmsIoU = 0.3f;
    internal const float AgeCropScale = 1.5f;
    internal const float MinFacePixels = 16;

    /// <summary>
    /// One detected face. Pixel coordinates in the decoded oriented image; <see cref="Analyze" />
    /// normalises to 0..1 of that image.
    /// </summary>
    internal readonly record struct Face(float X, float Y, float W, float H, float Score);

    private readonly InferenceSession _clip;
    private readonly InferenceSession _detector;
    private readonly InferenceSession _age;

    /// <param name="modelDirectory">Directory holding the model files.</param>
    public PhotoAnalyzer(string modelDirectory) {
        // One set of options serves all three sessions. Intra-op threads leave one core free but
        // never drop below 1.
        var options = new SessionOptions {
            IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount - 1),
            InterOpNumThreads = 1,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
        };
        this._clip = new InferenceSession(Path.Combine(modelDirectory, ClipVisualFile), options);
        this._detector = new InferenceSession(Path.Combine(modelDirectory, FaceDetectorFile), options);
        this._age = new InferenceSession(Path.Combine(modelDirectory, AgeEstimatorFile), options);
    }

    /// <param name="bytes">Encoded image bytes (photo).</param>
    /// <param name="relativePath">Relative path, used to give RAW files a fighting chance.</param>
    public PhotoAnalysis Analyze(byte[] bytes, string relativePath) {
        using var bitmap = MediaExtractor.DecodeOriented(bytes, relativePath, DetectorSize);

        float[] embedding = this.Embed(bitmap);

        var faces = this.DetectFaces(bitmap);
        // The age model is not run when there are no faces. ages[i] lines up with faces[i] by
        // index.
        float[] ages = faces.Count == 0 ? [] : this.EstimateAges(bitmap, faces);
        // One age per face, estimated from its crop.
        var results = faces
            .Select((f, i) => new MediaFaceResult(
                X: f.X / bitmap.Width,
                Y: f.Y / bitmap.Height,
                W: f.W / bitmap.Width,
                H: f.H / bitmap.Height,
                AgeEstimate: ages[i],
                Confidence: f.Score))
            .ToList();
        return new PhotoAnalysis(embedding, results);
    }

    // --- CLIP ---------------------------------------------------------------------------------

    /// <summary>Runs the CLIP visual model and returns the L2-normalised image embedding.</summary>
    private float[] Embed(SKBitmap bitmap) {
        DenseTensor<float> input = ClipTensor(bitmap);
        // The first input name and the first output are used, so the embedding must be the model's
        // first output.
        using var result = this._clip.Run([NamedOnnxValue.CreateFromTensor(this._clip.InputMetadata.Keys.First(), input)]);
        return Normalize(result.First().AsEnumerable<float>().ToArray());
    }

    /// <summary>Short side to 224, centre-cropped, as the (1,3,224,224) tensor CLIP's visual tower takes.</summary>
    internal static DenseTensor<float> ClipTensor(SKBitmap bitmap) {
        float scale = (float)ClipSize / Math.Min(bitmap.Width, bitmap.Height);
        // Math.Max keeps both sides at least 224 after rounding, so the 224 crop below never reads
        // past the resized image. Example: 1000×750 gives scale 0.29867, so 299×224 and left = 37.
        int resizedWidth = Math.Max(ClipSize, (int)Math.Round(bitmap.Width * scale));
        int resizedHeight = Math.Max(ClipSize, (int)Math.Round(bitmap.Height * scale));
        using var resized = bitmap.Resize(
            new SKImageInfo(resizedWidth, resizedHeight, SKColorType.Rgba8888, SKAlphaType.Premul),
            SKFilterQuality.High);
        int left = (resizedWidth - ClipSize) / 2;
        int top = (resizedHeight - ClipSize) / 2;
        var tensor = new DenseTensor<float>([1, 3, ClipSize, ClipSize]);
        ReadOnlySpan<byte> pixels = resized.GetPixelSpan();
        int stride = resized.RowBytes;
        for (int y = 0; y < ClipSize; y++) {
            for (int x = 0; x < ClipSize; x++) {
                // Four bytes per Rgba8888 pixel. Rows use RowBytes, which can exceed width × 4.
                int source = ((y + top) * stride) + ((x + left) * 4);
                for (int c = 0; c < 3; c++) {
                    tensor[0, c, y, x] = ((pixels[source + c] / 255f) - ClipMean[c]) / ClipStd[c];
                }
            }
        }
        return tensor;
    }

    internal static float[] Normalize(float[] vector) {
        float norm = MathF.Sqrt(vector.Sum(v => v * v));
        // A zero vector is returned unchanged rather than divided into NaN.
        return norm > 0 ? vector.Select(v => v / norm).ToArray() : vector;
    }

    // --- Face detection -----------------------------------------------------------------------

    /// <summary>YuNet at two scales, then IoU suppression and a minimum-size cut.</summary>
    private List<Face> DetectFaces(SKBitmap bitmap) {
        var detected = new List<Face>();
        var scales = new[] { DetectorSize, 320 };
        foreach (int longEdge in scales) {
            // Fits the long edge. Example: 1280×960 gives 640×480 at scale 0.5 and 320×240 at
            // 0.25.
            float scale = Math.Min((float)longEdge / bitmap.Width, (float)longEdge / bitmap.Height);
            DenseTensor<float> input = DetectorTensor(bitmap, scale);
            using var result = this._detector.Run(new[] { NamedOnnxValue.CreateFromTensor(
                this._detector.InputMetadata.Keys.First(), input) });
            detected.AddRange(DecodeYuNet(result.ToDictionary(o => o.Name, o => o.AsTensor<float>()), scale,
                FaceThreshold));
        }
        // Suppression runs over both scales together, so one face found twice merges into one. The
        // size cut is in source pixels, and at most 64 faces are kept, largest area first.
        return Suppress(detected, NmsIoU)
            .Where(f => f.W >= MinFacePixels && f.H >= MinFacePixels)
            .OrderByDescending(f => f.W * f.H)
            .Take(MediaProtocol.MaxFaces)
            .ToList();
    }

    /// <summary>
    /// The image on a square canvas, BGR, NCHW, without normalisation: YuNet takes
    /// pixels 0..255 as floats.
    /// </summary>
    internal static DenseTensor<float> DetectorTensor(SKBitmap bitmap, float scale) {
        // Truncation can reach zero on thin images, so Max(1, ...) keeps the resize size valid.
        int width = Math.Max(1, (int)(bitmap.Width * scale));
        int height = Math.Max(1, (int)(bitmap.Height * scale));
        using var resized = bitmap.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul),
            SKFilterQuality.Medium);
        var tensor = new DenseTensor<float>([1, 3, DetectorSize, DetectorSize]);
        ReadOnlySpan<byte> pixels = resized.GetPixelSpan();
        int stride = resized.RowBytes;
        // The image is drawn in the top-left corner; the rest of the 640 canvas stays zero. The
        // Min bounds keep the loop inside both the tensor and the resized pixels.
        for (int y = 0; y < Math.Min(height, DetectorSize); y++) {
            for (int x = 0; x < Math.Min(width, DetectorSize); x++) {
                int source = (y * stride) + (x * 4);
                // RGBA bytes are written in reverse as B, G, R, and values stay 0..255.
                tensor[0, 0, y, x] = pixels[source + 2];
                tensor[0, 1, y, x] = pixels[source + 1];
                tensor[0, 2, y, x] = pixels[source];
            }
        }
        return tensor;
    }

    /// <summary>
    /// YuNet decode. Per stride s, cells row-major over a (DetectorSize/s)² grid: score
    /// sqrt(cls·obj), centre (cell+offset)·s, size exp(offset)·s, then map back to source pixels
    /// by dividing the fitted-image scale out.
    /// </summary>
    internal static IEnumerable<Face> DecodeYuNet(IReadOnlyDictionary<string, Tensor<float>> outputs, float scale,
        float threshold) {
        foreach (int stride in (int[])[8, 16, 32]) {
            if (!outputs.TryGetValue($"cls_{stride}", out var cls) ||
                !outputs.TryGetValue($"obj_{stride}", out var obj) ||
                !outputs.TryGetValue($"bbox_{stride}", out var box)) {
                // If a stride's output is missing, that stride yields no faces; it is not an
                // error.
                continue;
            }
            int cols = DetectorSize / stride;
            int rows = DetectorSize / stride;
            for (int i = 0; i < rows * cols; i++) {
                // Clamping both values to 0..1 keeps the product non-negative, so the sqrt never
                // yields NaN and the score stays in 0..1.
                float score = MathF.Sqrt(Math.Clamp(cls.GetValue(i), 0, 1) * Math.Clamp(obj.GetValue(i), 0, 1));
                if (score < threshold) {
                    continue;
                }
                // Each cell has four box values in order: x offset, y offset, log width, log
                // height. Example: stride 8, i = 85, cols 80 gives column 5, row 1; an x offset of
                // 0.5 gives cx = 44.
                float cx = ((i % cols) + box.GetValue(i * 4)) * stride;
                float cy = ((i / cols) + box.GetValue((i * 4) + 1)) * stride;
                float w = MathF.Exp(box.GetValue((i * 4) + 2)) * stride;
                float h = MathF.Exp(box.GetValue((i * 4) + 3)) * stride;
                // The image sits at the canvas origin, so dividing by the fit scale alone maps the
                // box back to source pixels. The centre is also turned into a top-left corner
                // here.
                yield return new Face((cx - w / 2) / scale, (cy - h / 2) / scale, w / scale, h / scale, score);
            }
        }
    }

    internal static List<Face> Suppress(IEnumerable<Face> faces, float iou) {
        var kept = new List<Face>();
        foreach (var face in faces.OrderByDescending(f => f.Score)) {
            // Greedy, highest score first: a face is kept only if it overlaps every kept face
            // below the IoU limit. Empty input gives an empty list.
            if (kept.All(k => IoU(k, face) < iou)) {
                kept.Add(face);
            }
        }
        return kept;
    }

    internal static float IoU(Face a, Face b) {
        float left = Math.Max(a.X, b.X), top = Math.Max(a.Y, b.Y);
        float right = Math.Min(a.X + a.W, b.X + b.W), bottom = Math.Min(a.Y + a.H, b.Y + b.H);
        float intersection = Math.Max(0, right - left) * Math.Max(0, bottom - top);
        float union = (a.W * a.H) + (b.W * b.H) - intersection;
        // Degenerate boxes with no area give 0, not a division by zero.
        return union <= 0 ? 0 : intersection / union;
    }

    // --- Age ----------------------------------------------------------------------------------

    /// <summary>Crops each face (square, 1.5× scaled) and reads its age.</summary>
    private float[] EstimateAges(SKBitmap bitmap, IReadOnlyList<Face> faces) {
        var batch = new DenseTensor<float>([faces.Count, 3, AgeSize, AgeSize]);
        for (int n = 0; n < faces.Count; n++) {
            using var crop = AgeCrop(bitmap, faces[n]);
            ReadOnlySpan<byte> pixels = crop.GetPixelSpan();
            int stride = crop.RowBytes;
            for (int y = 0; y < AgeSize; y++) {
                for (int x = 0; x < AgeSize; x++) {
                    int source = (y * stride) + (x * 4);
                    // Unlike the detector, channels stay in R, G, B order with values 0..255.
                    batch[n, 0, y, x] = pixels[source];
                    batch[n, 1, y, x] = pixels[source + 1];
                    batch[n, 2, y, x] = pixels[source + 2];
                }
            }
        }
        using var result = this._age.Run([NamedOnnxValue.CreateFromTensor(
            this._age.InputMetadata.Keys.First(), batch)]);
        var output = result.First().AsTensor<float>();
        return Enumerable.Range(0, faces.Count)
            .Select(n => Math.Clamp(output[n, 2] * 100f, 0, 120))
            .ToArray();
    }

    /// <summary>Square crop centred on the box, side = max(W,H) × scale.</summary>
    internal static SKBitmap AgeCrop(SKBitmap bitmap, Face face) {
        // Example: W = 40, H = 60 gives a 90-pixel square centred on the box.
        float side = Math.Max(face.W, face.H) * AgeCropScale;
        float cx = face.X + (face.W / 2), cy = face.Y + (face.H / 2);
        var source = new SKRect(cx - (side / 2), cy - (side / 2), cx + (side / 2), cy + (side / 2));
        var output = new SKBitmap(new SKImageInfo(AgeSize, AgeSize, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.Black); // regions outside the image read as black
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.Medium };
        canvas.DrawBitmap(bitmap, source, new SKRect(0, 0, AgeSize, AgeSize), paint);
        canvas.Flush();
        return output;
    }

    public void Dispose() {
        this._clip.Dispose();
        this._detector.Dispose();
        this._age.Dispose();
    }
}
}
