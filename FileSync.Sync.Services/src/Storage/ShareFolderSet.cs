namespace FileSync.Sync.Services.Storage;

/// <summary>The folder that owns a share path, and the path below that folder.</summary>
public readonly record struct ShareFolderMatch(ShareFolder Folder, string Rest);

/// <summary>
/// A share's folder descriptor: one folder per line, either <c>prefix=path</c> (the folder
/// serves the share paths under <c>prefix/</c>) or a bare absolute path (the unnamed root that
/// serves everything no prefix claims). A plain folder path is therefore a share of one
/// unnamed root.
/// </summary>
public static class ShareFolderSet
{
    public static IReadOnlyList<ShareFolder> Parse(string? descriptor)
    {
        var folders = new List<ShareFolder>();
        foreach (var raw in (descriptor ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var eq = line.IndexOf('=');
            // A rooted line is a bare path even when the path itself holds an '='.
            if (eq <= 0 || Path.IsPathRooted(line))
                folders.Add(new ShareFolder("", line));
            else
                folders.Add(new ShareFolder(line[..eq].Trim().Trim('/'), line[(eq + 1)..].Trim()));
        }
        return folders;
    }

    public static string Format(IReadOnlyList<ShareFolder> folders)
        => string.Join("\n", folders.Select(f => f.Prefix.Length == 0 ? f.Path : $"{f.Prefix}={f.Path}"));

    /// <returns>Why the set cannot serve a share, or null when it can.</returns>
    public static string? Validate(IReadOnlyList<ShareFolder> folders)
    {
        if (folders.Count == 0)
            return "Add at least one folder.";
        foreach (var folder in folders)
        {
            if (string.IsNullOrWhiteSpace(folder.Path) || !Path.IsPathRooted(folder.Path))
                return $"'{folder.Path}' is not an absolute folder path.";
            if (folder.Prefix.Length > 0
                && (folder.Prefix.Contains('\\') || folder.Prefix.Split('/').Any(s => s is "" or "." or "..")))
                return $"'{folder.Prefix}' is not a valid folder name.";
            if (SyncPaths.IsReserved(folder.Prefix))
                return $"'{folder.Prefix}' is reserved for the sync's own use.";
        }
        if (folders.GroupBy(f => f.Prefix, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } twice)
            return twice.Key.Length == 0 ? "Only one folder can be the share's root." : $"The name '{twice.Key}' is used twice.";
        if (folders.GroupBy(f => Path.TrimEndingDirectorySeparator(Path.GetFullPath(f.Path))).FirstOrDefault(g => g.Count() > 1) is { } same)
            return $"'{same.Key}' is listed twice.";
        return null;
    }

    public static string ToSharePath(ShareFolder folder, string folderRelativePath)
        => folder.Prefix.Length == 0 ? folderRelativePath : folder.Prefix + "/" + folderRelativePath;

    /// <summary>
    /// The folder with the longest prefix that covers <paramref name="sharePath"/>; the unnamed
    /// root covers every path. Null when no folder does.
    /// </summary>
    public static ShareFolderMatch? Resolve(IReadOnlyList<ShareFolder> folders, string sharePath)
    {
        ShareFolder? best = null;
        foreach (var folder in folders)
        {
            var covers = folder.Prefix.Length == 0
                || sharePath.StartsWith(folder.Prefix + "/", StringComparison.OrdinalIgnoreCase);
            if (covers && (best is null || folder.Prefix.Length > best.Prefix.Length))
                best = folder;
        }
        if (best is null) return null;
        var rest = best.Prefix.Length == 0 ? sharePath : sharePath[(best.Prefix.Length + 1)..];
        return rest.Length == 0 ? null : new ShareFolderMatch(best, rest);
    }
}
