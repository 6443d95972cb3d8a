using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace FileSync.Sync.Services;

/// <summary>
/// Naming and durability for resumable downloads.
/// Downloads stream to <c>{hash}.part</c> in the client temp directory, so a
/// dropped connection leaves the bytes received so far on disk, which the next
/// download can continue from instead of starting over.
///
/// The sidecar state file holds what resuming validates: the hash being
/// downloaded, the partial's length and how many whole blocks it holds.
/// </summary>
public static class PartFile
{
    public const string PartSuffix = ".part";
    public const string StateSuffix = ".part.state";

    public static string PathFor(string tempDir, string hash) =>
        Path.Combine(tempDir, hash + PartSuffix);

    // Push ops stream the whole file into temp; without this marker a client
    // could later resume one as if it were a download partial.
    public static string PushPathFor(string tempDir, string hash) =>
        Path.Combine(tempDir, "push-" + hash + PartSuffix);

    public static string StatePathFor(string partPath)
    {
        // Stripping ".part" keeps the sidecar beside the partial, e.g. "abc.part" becomes
        // "abc.part.state"; any other path just gets ".part.state" appended.
        return partPath.EndsWith(PartSuffix, StringComparison.Ordinal)
            ? partPath[..^PartSuffix.Length] + StateSuffix
            : partPath + StateSuffix;
    }

    /// <summary>
    /// How many leading blocks of an existing partial can be trusted for a resumed
    /// download of <paramref name="hash"/>: 0 when there's no usable sidecar or the
    /// partial's length no longer matches.
    /// </summary>
    public static int ResumeBlock(string partPath, string hash, ILogger? logger = null)
    {
        try
        {
            var statePath = StatePathFor(partPath);
            if (!File.Exists(statePath) || !File.Exists(partPath))
            {
                return 0;
            }

            var state = JsonSerializer.Deserialize<PartState>(File.ReadAllText(statePath));
            // A sidecar claiming zero blocks, or one recorded for a different hash, gives nothing
            // to resume; the hash match ignores case.
            if (state == null || state.CompletedBlocks <= 0
                || !string.Equals(state.Hash, hash, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            // The sidecar only vouches for the exact bytes it recorded.
            if (state.PartLength != new FileInfo(partPath).Length)
            {
                return 0;
            }

            logger?.LogInformation(
                "download: resuming a partial download at block {Block}",
                state.CompletedBlocks);
            // The count is trusted as recorded; this method never checks it against the partial's
            // length or re-verifies block contents.
            return state.CompletedBlocks;
        }
        catch (Exception ex)
        {
            // Any failure, including unreadable or malformed JSON, falls back to a fresh download
            // rather than throwing.
            logger?.LogDebug(ex, "download: could not read resume state for '{Part}'", partPath);
            return 0;
        }
    }

    /// <summary>
    /// Records that <paramref name="partPath"/> is durable through
    /// <paramref name="completedBlocks"/> whole blocks, along with its current length.
    /// The sidecar must be written <em>after</em> the part file itself is flushed.
    /// </summary>
    public static void SaveProgress(string partPath, string hash, int completedBlocks)
    {
        try
        {
            // The length is read at save time, so it only describes durable bytes if the part file
            // was flushed first.
            var length = new FileInfo(partPath).Length;
            File.WriteAllText(
                StatePathFor(partPath),
                JsonSerializer.Serialize(new PartState(hash, length, completedBlocks)));
        }
        catch
        {
            // Progress is a recovery optimization; a failed write only costs resume progress.
        }
    }

    /// <summary>Removes a partial download and its sidecar.</summary>
    public static void Delete(string partPath)
    {
        // The part goes first, so an interruption can leave an orphaned sidecar, which SweepStale
        // later removes.
        TryDelete(partPath);
        TryDelete(StatePathFor(partPath));
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Removes partials last written before <paramref name="maxAge"/> ago, together
    /// with their sidecars. Orphaned sidecars are swept regardless of age.
    /// </summary>
    public static void SweepStale(string tempDir, TimeSpan maxAge, ILogger? logger = null)
    {
        try
        {
            if (!Directory.Exists(tempDir))
            {
                return;
            }

            // Files written exactly at the cutoff are kept, since only strictly older ones are
            // dropped.
            var cutoff = DateTime.UtcNow - maxAge;
            foreach (var part in Directory.EnumerateFiles(
                         tempDir, "*" + PartSuffix))
            {
                // Push partials also end in ".part", so this sweeps them by the same age rule.
                if (File.GetLastWriteTimeUtc(part) >= cutoff)
                {
                    continue;
                }

                logger?.LogDebug("download: dropping stale partial '{Part}'", Path.GetFileName(part));
                // Delete also removes the partial's sidecar, so the orphan pass below does not see
                // it.
                Delete(part);
            }

            // A sidecar without its part (interrupted between the two writes) is noise.
            foreach (var state in Directory.EnumerateFiles(
                         tempDir, "*" + StateSuffix))
            {
                // This mirrors StatePathFor, e.g. "abc.part.state" maps back to "abc.part".
                var partPath = state[..^StateSuffix.Length] + PartSuffix;
                if (!File.Exists(partPath))
                {
                    TryDelete(state);
                }
            }
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "download: temp sweep skipped for '{Dir}'", tempDir);
        }
    }
}
