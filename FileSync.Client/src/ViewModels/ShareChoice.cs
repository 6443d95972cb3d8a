namespace FileSync.Client.ViewModels;

public sealed record ShareChoice(int Id, string Label)
{
    public bool IsNew => Id == 0;

    /// <summary>
    /// Builds the dropdown entries, labelling a share by the folders it maps,
    /// since a <c>FileShareName</c> repeated across shares could only be told apart by Id.
    /// </summary>
    public static List<ShareChoice> From(IEnumerable<FileSync.Sync.Data.ShareConfig> shares)
    {
        // Materialised once because the list is enumerated twice, once for grouping and once for
        // the projection.
        var list = shares.ToList();

        // Ordinal comparison, so names differing only in case are not ambiguous and keep their
        // bare label.
        var ambiguous = list.GroupBy(s => s.FileShareName, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.Ordinal);

        return list.Select(s => new ShareChoice(
            s.Id,
            ambiguous.Contains(s.FileShareName) ? Qualify(s.FileShareName, s.SyncFolder) : s.FileShareName)).ToList();
    }

    /// <summary>
    /// Folders are device-local, so the mapping is the only thing that tells two same-named
    /// shares apart — the dropdown shows it instead of their shared name and unstable Id.
    /// </summary>
    private static string Qualify(string name, string descriptor)
    {
        var folders = FileSync.Sync.Services.Storage.ShareFolderSet.Parse(descriptor);
        // With no parsed folders the bare name is returned, so such duplicates still share one
        // label.
        if (folders.Count == 0) return name;

        var mapping = string.Join("; ", folders.Select(Describe));

        return folders.Count == 1
            ? $"{name} — {mapping}"
            : $"{name} — {folders.Count} folders: {mapping}";
    }

    /// <summary>
    /// One folder shown as the client sees it: the virtual prefix the remote side uses, or
    /// just the path for the unnamed folder. A single line, since the combo renders one.
    /// </summary>
    private static string Describe(FileSync.Sync.Services.Storage.ShareFolder folder) =>
        (folder.Prefix.Length == 0 ? folder.Path : $"{folder.Prefix}={folder.Path}").ReplaceLineEndings(" ");
}
