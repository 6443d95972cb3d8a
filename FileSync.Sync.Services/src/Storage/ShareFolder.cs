namespace FileSync.Sync.Services.Storage;

/// <summary>One shell folder's slice of the share namespace.</summary>
public sealed record ShareFolder(string Prefix, string Path);
