using System.Reflection;

namespace FileSync.Sync.Services;

/// <summary>The client version stamp: <c>MAJOR.MINOR.PATCH</c>, no build metadata.</summary>
public static class AppInfo
{
    /// <summary>
    /// The baked informational version with any <c>+…</c> revision suffix stripped; the
    /// fallback only applies when the entry assembly lacks the attribute.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        string full = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion is { Length: > 0 } raw ? raw : "0.0.0";
        // Drops build metadata, so "1.4.2+abc123" becomes "1.4.2". A version with no '+' passes
        // through unchanged.
        int plus = full.IndexOf('+');
        return plus < 0 ? full : full[..plus];
    }
}
