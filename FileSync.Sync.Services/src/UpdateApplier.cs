using Microsoft.Extensions.Logging;

namespace FileSync.Sync.Services;

/// <summary>
/// Launches the swap helper that completes a staged update once this process is gone. The helper has
/// to outlive the daemon because it overwrites the running binary.
/// </summary>
public static class UpdateApplier
{
    /// <summary>
    /// Writes a platform-specific script to the temp folder and starts it; the script waits on this
    /// process id, so the caller is expected to exit soon after.
    /// </summary>
    public static void LaunchHelper(string installDir, string stagingDir, ILogger logger)
    {
        var pid = Environment.ProcessId;
        var apphost = Path.Combine(
            installDir,
            OperatingSystem.IsWindows() ? "FileSync.Client.exe" : "FileSync.Client");
        if (OperatingSystem.IsWindows())
        {
            LaunchWindows(pid, installDir, stagingDir, apphost, logger);
        }
        else
        {
            LaunchUnix(pid, installDir, stagingDir, apphost, logger);
        }
    }

    private static void LaunchUnix(
        int pid, string installDir, string stagingDir, string apphost, ILogger logger)
    {
        // The process id in the name keeps two clients' helpers from overwriting each other's
        // script.
        var script = Path.Combine(Path.GetTempPath(), $"filesync-update-{pid}.sh");
        // The helper polls until the process is gone, copies staging over the install, removes
        // staging only if the copy succeeded (a failed copy shows its error and keeps the update),
        // restarts the app detached, then deletes itself.
        var body =
            "#!/usr/bin/env bash\n" +
            $"PID={pid}\n" +
            $"INSTALL={Sh(installDir)}\n" +
            $"STAGING={Sh(stagingDir)}\n" +
            $"APP={Sh(apphost)}\n" +
            "while kill -0 \"$PID\" 2>/dev/null; do sleep 0.3; done\n" +
            "if cp -a \"$STAGING/.\" \"$INSTALL/\"; then rm -rf \"$STAGING\"; fi\n" +
            "chmod +x \"$APP\" 2>/dev/null\n" +
            "nohup \"$APP\" >/dev/null 2>&1 &\n" +
            "rm -f -- \"$0\"\n";
        File.WriteAllText(script, body);
        logger.LogInformation("update: launching swap helper {Script}", script);
        // The script path is passed quoted so a temp path with spaces stays one argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/bash", "\"" + script + "\"")
        {
            UseShellExecute = false,
        });
    }

    private static void LaunchWindows(
        int pid, string installDir, string stagingDir, string apphost, ILogger logger)
    {
        // The .cmd extension lets shell execution run the script through the command interpreter.
        var script = Path.Combine(Path.GetTempPath(), $"filesync-update-{pid}.cmd");
        var body =
            "@echo off\r\n" +
            $"set PID={pid}\r\n" +
            ":wait\r\n" +
            "tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul\r\n" +
            "if not errorlevel 1 ( timeout /t 1 /nobreak >nul & goto wait )\r\n" +
            $"xcopy /E /Y /I {Cmd(stagingDir + "\\*")} {Cmd(installDir)} >nul\r\n" +
            $"if not errorlevel 1 rmdir /S /Q {Cmd(stagingDir)}\r\n" +
            $"start \"\" {Cmd(apphost)}\r\n" +
            "del \"%~f0\"\r\n";
        File.WriteAllText(script, body);
        logger.LogInformation("update: launching swap helper {Script}", script);
        // Shell execution is needed here to run a .cmd file directly; the window stays hidden.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(script)
        {
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        });
    }

    /// <summary>
    /// Wraps in single quotes and turns each embedded quote into close-quote, escaped quote,
    /// reopen; "it's" becomes 'it'\''s'.
    /// </summary>
    private static string Sh(string path) => "'" + path.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Only wraps in double quotes; no characters inside are escaped.
    /// </summary>
    private static string Cmd(string path) => "\"" + path + "\"";
}
