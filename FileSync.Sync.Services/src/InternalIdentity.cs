namespace FileSync.Sync.Services;

/// <summary>
/// The token of a process that a server launched itself: it is shown only to that server,
/// never to any other this client works with.
/// </summary>
public sealed class InternalIdentity(string serverApiUrl, string token)
{
    public string? TokenFor(string apiUrl)
        => string.Equals(apiUrl.TrimEnd('/'), serverApiUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) ? token : null;
}
