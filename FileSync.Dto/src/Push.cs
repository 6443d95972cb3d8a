namespace FileSync.Dto;

/// A server's announcement that it has a file staged for this client.
public sealed record FilePushCommand(
        string RequestId,
        string RelativePath,
        string Hash,
        long TotalBytes,
        DateTime CreatedUtc,
        DateTime ModifiedUtc);

/// The client's verdict on a push (POST /api/files/push/{id}/complete).
public sealed record FilePushResult(bool Success, string? Error);

public static class FilePushProtocol
{
    /// The name of the hub method that carries a <see cref="FilePushCommand"/>.
    public const string PushMethod = "FilePush";

    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(10);
}

/// The shape rules a share path must keep before it is placed anywhere.
public static class SafeRelativePath
{
    public static bool IsValid(string? path, out string? error)
    {
        error = path switch
        {
            null or "" => "The path is empty.",
            _ when path.StartsWith('/') || path.StartsWith('\\') || path.Contains(':') => "The path is not relative.",
            _ when path.Contains('\\') || path.Contains('\0') => "The path contains a forbidden character.",
            _ when path.Split('/').Any(s => s is "" or "." or "..") => "The path has an empty, '.' or '..' segment.",
            _ => null,
        };
        return error is null;
    }
}
