namespace FileSync.Sync.Services.Media;

/// <summary>What the media loop needs of an analyser: one photo in, its analysis out.</summary>
public interface IPhotoAnalyzer : IDisposable
{
    PhotoAnalysis Analyze(byte[] bytes, string relativePath);
}
