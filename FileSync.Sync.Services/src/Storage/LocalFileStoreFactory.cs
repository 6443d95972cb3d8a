namespace FileSync.Sync.Services.Storage;

/// <summary>
/// Resolves local descriptors: one folder without a prefix is the plain local folder store,
/// any other valid set of roots is a composite store over them.
/// </summary>
public sealed class LocalFileStoreFactory : ISyncFileStoreFactory
{
    public ISyncFileStore? Resolve(string descriptor)
    {
        var roots = ShareFolderSet.Parse(descriptor);
        // Any validation message means the descriptor is rejected and no store is returned.
        if (ShareFolderSet.Validate(roots) is not null)
        {
            return null;
        }

        // One root and no prefix is the plain local folder store; everything else is the composite.
        if (roots.Count == 1 && roots[0] is { Prefix: { Length: 0 } } plain)
        {
            return new LocalFileStore(plain.Path);
        }

        return new MultiRootFileStore(descriptor, roots);
    }
}
