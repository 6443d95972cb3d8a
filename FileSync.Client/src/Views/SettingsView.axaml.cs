/*
 * Lets the user add local folders to the selected share, point an existing folder row at a new
 * folder, or remove a row after a modal confirmation. Each handler takes the SettingsViewModel
 * from DataContext, opens a platform folder picker or dialog, and passes the outcome back to the
 * view model. Because the pickers are awaited, both picker handlers recheck the view state
 * afterwards and drop the result if it changed in the meantime.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using FileSync.Client.ViewModels;

namespace FileSync.Client.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private async void OnAddFoldersClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing while a save is in progress, so the folder list is not edited during a
        // save.
        if (DataContext is not SettingsViewModel viewModel || viewModel.IsSaving)
            return;

        // Captured before the await so that the picked folders can be thrown away if the user
        // switches shares while the picker is open.
        var share = viewModel.SelectedShare;
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider is null)
            return;

        var results = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Add Sync Folders",
            AllowMultiple = true
        });

        // Applies the results only if the DataContext and the selected share are both unchanged
        // since the picker opened, so folders cannot land on a different share.
        if (ReferenceEquals(DataContext, viewModel) && ReferenceEquals(share, viewModel.SelectedShare))
        {
            // Folders with no local file-system path are skipped, and a cancelled pick gives an
            // empty sequence.
            viewModel.AddFolders(results
                .Select(folder => folder.TryGetLocalPath())
                .Where(path => path is not null)
                .Select(path => path!));
        }
    }

    private async void OnBrowseFolderClick(object? sender, RoutedEventArgs e)
    {
        // The row comes from the clicked button's own DataContext, which is the list item it was
        // templated for.
        if (sender is not Button { DataContext: FolderRowViewModel row } ||
            DataContext is not SettingsViewModel viewModel ||
            viewModel.IsSaving)
            return;

        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider is null)
            return;

        var results = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Sync Folder",
            AllowMultiple = false
        });

        var path = results.FirstOrDefault()?.TryGetLocalPath();
        // Rechecked after the picker closes, since the row may have been removed or a save started
        // in the meantime, and a cancelled picker gives no path.
        if (path is not null && viewModel.Folders.Contains(row) && !viewModel.IsSaving)
            row.Path = path;
    }

    private async void OnRemoveFolderClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: FolderRowViewModel row } ||
            DataContext is not SettingsViewModel viewModel ||
            TopLevel.GetTopLevel(this) is not Window owner)
            return;

        // The view model gets the confirmation as a callback instead of the view prompting first.
        await viewModel.RemoveFolderAsync(row, () => ConfirmRemovalAsync(owner, row));
    }

    /// <summary>
    /// Cancel, which is also triggered by Escape through IsCancel, closes the dialog with false,
    /// and Remove closes it with true. Closing the window any other way returns the default, false.
    /// </summary>
    private static Task<bool> ConfirmRemovalAsync(Window owner, FolderRowViewModel row)
    {
        var dialog = new Window
        {
            Title = "Remove folder from share?",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        var remove = new Button { Content = "Remove" };
        cancel.Click += (_, _) => dialog.Close(false);
        remove.Click += (_, _) => dialog.Close(true);

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock
                {
                    // An empty prefix stands for the share root, so the message shows "Share root"
                    // instead of a blank name.
                    Text = $"Remove {(row.Prefix.Length == 0 ? "Share root" : row.Prefix)} ({row.Path}) from this share?" +
                        "\n\nThis change takes effect when you save. Files on disk and other clients will not be deleted.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, remove }
                }
            }
        };

        return dialog.ShowDialog<bool>(owner);
    }
}
