namespace FileSync.Sync.Services.Storage;

/// <summary>What a store knows of one durable file, under its share path.</summary>
public sealed record StoredFileInfo(string RelativePath, long Length, DateTime CreatedUtc, DateTime ModifiedUtc);
