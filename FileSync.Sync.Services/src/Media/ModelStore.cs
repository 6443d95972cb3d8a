using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using FileSync.Dto;

namespace FileSync.Sync.Services.Media;

/// <summary>
/// The server's model sets on local disk, one folder per version. A file counts once it was
/// downloaded in full and its SHA-256 matched the manifest; a download cut short by the
/// deadline resumes from its <c>.part</c> on the next pass.
/// </summary>
public sealed class ModelStore(string directory)
{
    private const string PartSuffix = ".part";
    private const string VerifiedSuffix = ".sha256";

    public string DirectoryFor(string version)
    {
        var name = string.Concat(version.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(directory, name is "" or "." or ".." ? "_" : name);
    }

    /// <summary>Every file of the set is present, of the listed size, and was verified.</summary>
    public bool IsReady(MediaModelManifest manifest)
        => manifest.Files.All(f => IsVerified(Path.Combine(DirectoryFor(manifest.Version), f.Name), f));

    /// <returns>True once the whole set is in place; false when the deadline came first.</returns>
    /// <exception cref="InvalidDataException">A file did not hash to what the manifest lists.</exception>
    public async Task<bool> DownloadAsync(MediaModelManifest manifest, HttpClient http, string apiUrl,
        Func<string, HttpRequestMessage> newRequest, DateTime deadline, CancellationToken ct)
    {
        var folder = DirectoryFor(manifest.Version);
        Directory.CreateDirectory(folder);
        foreach (var file in manifest.Files)
        {
            if (Path.GetFileName(file.Name) != file.Name)
                throw new InvalidDataException($"The model file name '{file.Name}' is not a plain file name.");
            var target = Path.Combine(folder, file.Name);
            if (IsVerified(target, file))
                continue;

            var url = $"{apiUrl.TrimEnd('/')}/api/media/models/{Uri.EscapeDataString(manifest.Version)}/{Uri.EscapeDataString(file.Name)}";
            var part = target + PartSuffix;
            if (!await FetchAsync(http, newRequest(url), part, file.Size, deadline, ct))
                return false;

            var actual = Convert.ToHexString(await HashAsync(part, ct)).ToLowerInvariant();
            if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new InvalidDataException($"{file.Name} hashed to {actual}, not {file.Sha256}.");
            }
            File.Move(part, target, overwrite: true);
            await File.WriteAllTextAsync(target + VerifiedSuffix, actual, ct);
        }
        return true;
    }

    /// <summary>Deletes every model set but <paramref name="version"/>.</summary>
    public void PruneExcept(string version)
    {
        if (!Directory.Exists(directory))
            return;
        var keep = Path.GetFullPath(DirectoryFor(version));
        foreach (var other in Directory.GetDirectories(directory))
        {
            if (Path.GetFullPath(other) != keep)
                Directory.Delete(other, recursive: true);
        }
    }

    private static bool IsVerified(string path, MediaModelFile file)
        => File.Exists(path) && new FileInfo(path).Length == file.Size
           && File.Exists(path + VerifiedSuffix)
           && string.Equals(File.ReadAllText(path + VerifiedSuffix).Trim(), file.Sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>Appends the rest of the file to <paramref name="part"/>; false when the deadline stops it.</summary>
    private static async Task<bool> FetchAsync(HttpClient http, HttpRequestMessage request, string part, long size,
        DateTime deadline, CancellationToken ct)
    {
        using var _ = request;
        var have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have > size)
        {
            File.Delete(part);
            have = 0;
        }
        if (have == size)
            return true;
        if (have > 0)
            request.Headers.Range = new RangeHeaderValue(have, null);

        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // A server that ignores the range sends the whole file again.
        if (have > 0 && response.StatusCode != HttpStatusCode.PartialContent)
            have = 0;

        await using var body = await response.Content.ReadAsStreamAsync(ct);
        await using var output = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
        output.SetLength(have);
        output.Position = have;
        var buffer = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            if (DateTime.UtcNow >= deadline && output.Length < size)
                return false;
        }
        return true;
    }

    private static async Task<byte[]> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return await SHA256.HashDataAsync(stream, ct);
    }
}
