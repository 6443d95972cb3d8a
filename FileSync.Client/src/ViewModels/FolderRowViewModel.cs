/*
 * Holds an editable prefix and path whose generated properties notify bound views, then converts
 * them into a ShareFolder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FileSync.Sync.Services.Storage;

namespace FileSync.Client.ViewModels;

public partial class FolderRowViewModel : ObservableObject
{
    [ObservableProperty] private string _prefix;
    [ObservableProperty] private string _path;

    public FolderRowViewModel(string prefix, string path)
    {
        _prefix = prefix;
        _path   = path;
    }

    /// <summary>
    /// Only the path is trimmed; the prefix passes through unchanged.
    /// </summary>
    public ShareFolder ToFolder() => new(Prefix, Path.Trim());
}
