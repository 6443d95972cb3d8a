/*
 * Turns launch-at-login on or off and reports whether the system will currently start the client
 * at login. Apply and IsEnabled choose between a registry Run value on Windows and a desktop entry
 * under the user's config folder elsewhere. Both catch every exception and only log it, so a
 * failed read reports false. Both platforms point at the same executable beside the app's base
 * directory.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace FileSync.Client.Services;

/// <summary>
/// Launch-at-login: a per-user <c>HKCU\...\CurrentVersion\Run</c> value on Windows and a
/// <c>~/.config/autostart/filesync.desktop</c> entry on Linux.
/// </summary>
public static class AutostartService
{
    private const string AppName = "FileSync";

    /// <summary>
    /// Quoted in both the registry value and the Exec line, so a base directory containing spaces
    /// still launches as one path.
    /// </summary>
    private static string ExePath => Path.Combine(
        AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? $"{AppName}.Client.exe" : $"{AppName}.Client");

    /// <summary>Applies the desired state at startup (best effort: the setting is user intent).</summary>
    public static void Apply(bool enabled, ILogger logger)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                ApplyWindows(enabled);
            else
                ApplyLinux(enabled);
            logger.LogInformation("autostart: {State}", enabled ? "enabled" : "disabled");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "autostart: failed to {Action}", enabled ? "enable" : "disable");
        }
    }

    /// <summary>The live OS state, not the stored preference.</summary>
    public static bool IsEnabled(ILogger logger)
    {
        try
        {
            return OperatingSystem.IsWindows() ? IsEnabledWindows() : IsEnabledLinux();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "autostart: failed to read system state");
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void ApplyWindows(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
        // A missing Run key leaves autostart untouched without an error, and Apply still logs the
        // requested state.
        if (key is null)
            return;
        if (enabled)
            key.SetValue(AppName, $"\"{ExePath}\"");
        else
            key.DeleteValue(AppName, throwOnMissingValue: false);
    }

    private static void ApplyLinux(bool enabled)
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "autostart");
        string file = Path.Combine(dir, "filesync.desktop");
        if (enabled)
        {
            Directory.CreateDirectory(dir);
            // The entry is rewritten in full each time, so enabling also restores an edited or
            // stale entry.
            File.WriteAllText(file,
                $"[Desktop Entry]\nType=Application\nName=FileSync\nExec=\"{ExePath}\"\nTerminal=false\nX-GNOME-Autostart-enabled=true\n");
        }
        else if (File.Exists(file))
        {
            File.Delete(file);
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool IsEnabledWindows()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run");
        return key?.GetValue(AppName) is not null;
    }

    private static bool IsEnabledLinux()
    {
        string file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "autostart", "filesync.desktop");
        if (!File.Exists(file))
            return false;
        foreach (string line in File.ReadLines(file))
        {
            // Spaces are stripped first, so "Hidden = true" also matches, and the comparison
            // ignores case.
            string trimmed = line.Trim().Replace(" ", "");
            if (trimmed.Equals("Hidden=true", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("X-GNOME-Autostart-enabled=false", StringComparison.OrdinalIgnoreCase))
                return false;
        }
        // A file with neither disabling line counts as enabled, even if ApplyLinux did not write
        // it.
        return true;
    }
}
