/*
 * Shows the client's log files from a logs folder under the app directory, with the selected
 * file's lines reversed so the last entries come first. Refresh lists the matching files, keeps or
 * picks a selection, then loads the content. Changing the selection also loads the content. Files
 * over the size limit are read only from their tail.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FileSync.Client.ViewModels;

public partial class LogViewModel : ObservableObject
{
    private static readonly string LogDir = Path.Combine(AppContext.BaseDirectory, "logs");
    /// <summary>
    /// The tail limit is 262,144 bytes.
    /// </summary>
    private const long MaxTailBytes = 256 * 1024;

    [ObservableProperty] private ObservableCollection<string> _logFiles = new();
    [ObservableProperty] private string? _selectedFile;
    [ObservableProperty] private string _logText = "";

    [RelayCommand]
    private async Task Refresh()
    {
        LoadFiles();
        await LoadContentAsync();
    }

    private void LoadFiles()
    {
        if (!Directory.Exists(LogDir))
        {
            LogFiles = new ObservableCollection<string>();
            SelectedFile = null;
            LogText = "No log files found.";
            return;
        }

        // Names are sorted in descending ordinal order, so names[0] is the greatest name and the
        // default selection.
        var names = Directory.EnumerateFiles(LogDir, "filesync-client-*.log")
                             .Select(Path.GetFileName)
                             .Where(n => n is not null)
                             .Select(n => n!)
                             .OrderByDescending(n => n, StringComparer.Ordinal)
                             .ToList();
        LogFiles = new ObservableCollection<string>(names);

        if (names.Count == 0)
        {
            SelectedFile = null;
            LogText = "No log files found.";
        }
        else if (SelectedFile is null || !names.Contains(SelectedFile))
        {
            SelectedFile = names[0];
        }
    }

    partial void OnSelectedFileChanged(string? value) => _ = LoadContentAsync();

    private async Task LoadContentAsync()
    {
        var name = SelectedFile;
        if (name is null) return;
        try
        {
            var path = Path.Combine(LogDir, name);
            // FileShare.ReadWrite lets the file open even while another handle has it open for
            // writing.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var truncated = stream.Length > MaxTailBytes;
            // Seeking back 262,144 bytes from the end can land inside a line.
            if (truncated)
                stream.Seek(-MaxTailBytes, SeekOrigin.End);

            using var reader = new StreamReader(stream);
            var text = await reader.ReadToEndAsync();

            if (truncated)
            {
                var nl = text.IndexOf('\n');
                // Drops the partial first line that the seek may have cut.
                if (nl >= 0) text = text[(nl + 1)..];
            }

            // Normalizing CRLF and trimming trailing newlines keeps a blank entry from appearing
            // first after the reverse.
            var lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            Array.Reverse(lines);
            text = string.Join('\n', lines);
            // 262,144 / 1024 shows as "256 KB".
            if (truncated) text += $"\n… (showing last {MaxTailBytes / 1024} KB) …";
            // A file picked while this one was read shows its own text instead.
            if (name != SelectedFile) return;
            LogText = text;
        }
        catch (Exception ex)
        {
            // A read failure is shown in place of the log text.
            LogText = $"Failed to read log '{name}': {ex.Message}";
        }
    }
}
