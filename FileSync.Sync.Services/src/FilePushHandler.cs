using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using FileSync.Dto;
using FileSync.Sync.Services.Storage;
using Microsoft.Extensions.Logging;

namespace FileSync.Sync.Services;

/// <summary>
/// The receiving half of a server-initiated file push. The server announces <b>intent</b>;
/// this client decides the destination with its own
/// <see cref="SyncFileWriter.TryResolveDest">resolver</see>, then pulls the body with an
/// authenticated GET — verify → place → stamp — heartbeating the server while it verifies
/// and acknowledging with a small POST.
/// </summary>
internal sealed class FilePushHandler
{
    private readonly HttpClient _http;
    private readonly ILogger _logger;
    private readonly Func<FilePushCommand, Task>? _indexStored;

    /// <summary>Shared-secret header.</summary>
    public const string ApiKeyHeader = "X-Api-Key";
    private const string OpaqueFailure = "The client could not store the file; see the client log for details.";

    /// <param name="indexStored">When set, runs after a verified, placed push — the
    /// client indexes its own write so the rest of the sync loop sees the file.
    /// Exceptions are reported rather than thrown.</param>
    public FilePushHandler(HttpClient http, ILogger logger, Func<FilePushCommand, Task>? indexStored = null)
    {
        _http = http;
        _logger = logger;
        _indexStored = indexStored;
    }

    /// <summary>
    /// Handles one announced push and always returns an acknowledgement the caller posts
    /// back. Cancelled only when the whole sync loop is going away; a transfer or storage
    /// failure resolves into a <c>Success = false</c> acknowledgement instead.
    /// </summary>
    public async Task<FilePushResult> ReceiveAsync(
        string syncFolder, string apiUrl, string apiKey, FilePushCommand cmd, CancellationToken ct = default)
    {
        // RequestId is escaped so it stays a single path segment.
        string baseUrl = $"{apiUrl.TrimEnd('/')}/api/files/push/{Uri.EscapeDataString(cmd.RequestId)}";

        // The client decides the destination: the server's path is data to verify, not a
        // location to trust.
        if (!SafeRelativePath.IsValid(cmd.RelativePath, out string? placeError))
        {
            _logger.LogWarning(
                "push: rejected '{Path}': {Error}", cmd.RelativePath, placeError);
            return await AckAsync(baseUrl, apiKey, new FilePushResult(false, placeError), ct);
        }
        // This second check confirms the resolved absolute path stays inside the sync folder.
        if (!SyncFileWriter.TryResolveDest(syncFolder, cmd.RelativePath, _logger, out string dest))
            return await AckAsync(
                baseUrl, apiKey, new FilePushResult(false, "The path escapes the sync folder."), ct);

        string dir = Path.Combine(syncFolder, ".filesync.tmp");
        Directory.CreateDirectory(dir);
        // The part file is named by hash, so a later push of the same content resumes the same
        // file.
        string part = PartFile.PushPathFor(dir, cmd.Hash);

        try
        {
            await FetchAsync(baseUrl, apiKey, part, cmd, ct);

            // Heartbeats keep the server waiting while the hash is verified.
            using var beating = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Heartbeats run on a linked token so they can be stopped without cancelling the whole
            // push.
            Task heartbeats = SendHeartbeatsAsync($"{baseUrl}/heartbeat", apiKey, beating.Token);
            string actual;
            try
            {
                // Hashing uses the caller's token, not the heartbeat token, so stopping heartbeats
                // never aborts verification.
                actual = await ContentHash.OfFileAsync(part, ct);
            }
            finally
            {
                // Heartbeats are stopped and awaited in finally, so none outlive verification,
                // even when hashing throws.
                await beating.CancelAsync();
                await heartbeats;
            }
            // The comparison is case-insensitive, so hex digests differing only in letter case
            // still match.
            if (!string.Equals(actual, cmd.Hash, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatched part is deleted so no later fetch resumes from wrong bytes.
                PartFile.Delete(part);
                _logger.LogWarning("push: '{Path}' failed hash verification", cmd.RelativePath);
                return await AckAsync(baseUrl, apiKey,
                    new FilePushResult(false, "The received content did not match the expected hash."), ct);
            }

            if (!SyncFileWriter.MoveIntoPlace(part, dest, cmd.CreatedUtc, cmd.ModifiedUtc, _logger))
            {
                PartFile.Delete(part);
                return await AckAsync(baseUrl, apiKey,
                    new FilePushResult(false, "The file could not be written to the sync folder."), ct);
            }
            // If indexing fails, the file is already placed in the sync folder, yet the
            // acknowledgement reports failure.
            if (_indexStored is not null)
                try
                {
                    await _indexStored(cmd);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "push: could not index '{Path}'", cmd.RelativePath);
                    return await AckAsync(baseUrl, apiKey,
                        new FilePushResult(
                            false, OpaqueFailure),
                        ct);
                }
            _logger.LogInformation(
                "push: stored '{Path}' ({Bytes} bytes) from the server", cmd.RelativePath, cmd.TotalBytes);
            return await AckAsync(baseUrl, apiKey, new FilePushResult(true, null), ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other fault is reported to the server with an opaque message.
            _logger.LogWarning(ex, "push: receiving '{Path}' failed", cmd.RelativePath);
            return await AckAsync(
                baseUrl, apiKey, new FilePushResult(false, OpaqueFailure), ct);
        }
    }

    /// <summary>
    /// Pulls the body verbatim into <paramref name="part"/>, resuming with an authenticated
    /// partial GET after a dropped stream. A <c>.part</c> that already covers the body skips
    /// the transfer.
    /// </summary>
    private async Task FetchAsync(
        string baseUrl, string apiKey, string part, FilePushCommand cmd, CancellationToken ct)
    {
        const int maxAttempts = 3;
        Exception? lastError = null;
        // A zero-byte push writes an empty part without any request, and it is still hash-verified
        // afterwards.
        if (cmd.TotalBytes == 0)
        {
            await File.WriteAllBytesAsync(part, [], ct); // an empty body, nothing to pull
            return;
        }
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // Resumes from whatever part exists, including one left by an earlier push of the same
            // hash.
            long resume = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (resume > cmd.TotalBytes) // a stale part of another transfer
            {
                PartFile.Delete(part);
                resume = 0;
            }
            // A part of exactly the full length skips the transfer. The hash check still validates
            // its content.
            if (resume == cmd.TotalBytes)
                return;
            try
            {
                await FetchOnceAsync(baseUrl, apiKey, part, resume, cmd.TotalBytes, ct);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
                if (attempt < maxAttempts)
                {
                    _logger.LogWarning(ex,
                        "push: '{Path}' body transfer failed at {Offset}; retry {Attempt}/{Max}",
                        cmd.RelativePath, resume, attempt + 1, maxAttempts);
                    // Back-off is 500 ms after the first failure and 1000 ms after the second; the
                    // third failure is not delayed.
                    await Task.Delay(TimeSpan.FromMilliseconds(500L * attempt), ct);
                }
            }
        }
        // The last failure is kept as the inner exception.
        throw new IOException($"Could not receive '{cmd.RelativePath}' after {maxAttempts} attempts.", lastError);
    }

    /// <summary>
    /// One GET leg: written sequentially at the resume offset, with the file cut to it
    /// first. A read with no progress for <see cref="FilePushProtocol.StallTimeout"/> aborts
    /// the leg, so a vanished server fails the push instead of hanging it; a cancellation
    /// that is the caller's own still propagates as caller-driven.
    /// </summary>
    private async Task FetchOnceAsync(
        string baseUrl, string apiKey, string part, long resume, long total, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl);
        request.Headers.Add(ApiKeyHeader, apiKey);
        if (resume > 0)
            request.Headers.Range = new RangeHeaderValue(resume, null);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 404 is turned into HttpRequestException so FetchAsync retries it like any other
        // transient failure.
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new HttpRequestException("The server no longer has this upload staged."); // transient → retried
        response.EnsureSuccessStatusCode();

        await using var body = await response.Content.ReadAsStreamAsync(ct);
        await using var output = new FileStream(
            part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 64 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Truncating to the resume offset discards any bytes past it from an interrupted leg.
        output.SetLength(resume);
        output.Position = resume;

        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var buffer = new byte[64 * 1024];
        long received = resume;
        while (received < total)
        {
            // The timer is re-armed before every read, so it measures silence on one read, not the
            // whole leg.
            stall.CancelAfter(FilePushProtocol.StallTimeout);
            int read = await body.ReadAsync(buffer, stall.Token);
            // An early end of stream breaks the loop. The short-length check below then throws,
            // and FetchAsync retries.
            if (read == 0)
                break;
            // Writes use the caller's token, so the stall timer only limits reads.
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            received += read;
        }
        // The timer is disarmed so it cannot fire during the flush.
        stall.CancelAfter(Timeout.InfiniteTimeSpan);
        await output.FlushAsync(ct);
        if (received < total)
            throw new EndOfStreamException($"The push body ended at {received} of {total} bytes.");
    }

    /// <summary>The verification heartbeat: never propagates a failure.</summary>
    private async Task SendHeartbeatsAsync(string url, string apiKey, CancellationToken ct)
    {
        // Each pass waits first, so a verification shorter than one interval sends no heartbeat.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(FilePushProtocol.HeartbeatInterval, ct);
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add(ApiKeyHeader, apiKey);
                using var response = await _http.SendAsync(request, ct);
                if (!response.IsSuccessStatusCode)
                    _logger.LogWarning("push: verification heartbeat returned {Status}", (int)response.StatusCode);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "push: verification heartbeat failed");
            }
        }
    }

    /// <summary>Posts the acknowledgement, best effort; returns the verdict unchanged.</summary>
    private async Task<FilePushResult> AckAsync(
        string baseUrl, string apiKey, FilePushResult result, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/complete")
            {
                Content = JsonContent.Create(result),
            };
            request.Headers.Add(ApiKeyHeader, apiKey);
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                _logger.LogWarning("push: completion ack returned {Status}", (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "push: could not send the completion ack");
        }
        // The verdict is returned even when the acknowledgement could not be delivered.
        return result;
    }
}
