/*
 * Computes a SHA-256 of a stream or file as lowercase hex, so hashes compare by plain string
 * equality. The async form opens the file shared for reading, with a 64 KiB buffer.
 */
using System.Security.Cryptography;

namespace FileSync.Sync.Services.Storage;

/// <summary>A file's identity on the wire: the SHA-256 of its bytes as lowercase hex.</summary>
public static class ContentHash
{
    /// <summary>
    /// Hashes from the stream's current position to its end.
    /// </summary>
    public static string OfStream(Stream stream) => Hex(SHA256.HashData(stream));

    public static string OfFile(string path)
    {
        using var stream = File.OpenRead(path);
        return OfStream(stream);
    }

    public static async Task<string> OfFileAsync(string path, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Hex(await SHA256.HashDataAsync(stream, ct));
    }

    private static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
}
