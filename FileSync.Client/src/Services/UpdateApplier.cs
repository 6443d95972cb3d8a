using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace FileSync.Client.Services;

/// <summary>
/// Finishes an update after the app exits: rather than replacing files while
/// running, it launches a tiny per-OS helper that waits for this process to
/// die, copies the staged publish output over the install dir, then starts
/// the new version.
/// </summary>
public static class UpdateApplier
{
	/// <summary>
	/// Spawns the detached swap helper. The caller is responsible for exiting
	/// the app afterwards; the helper waits for this process to end.
	/// </summary>
	public static void LaunchHelper(string installDir, string stagingDir, ILogger logger)
	{
		var pid = Environment.ProcessId;
		var apphost = Path.Combine(installDir, OperatingSystem.IsWindows() ? "FileSync.Client.exe" : "FileSync.Client");

		if (OperatingSystem.IsWindows())
		{
			LaunchWindows(pid, installDir, stagingDir, apphost, logger);
		}
		else
		{
			LaunchUnix(pid, installDir, stagingDir, apphost, logger);
		}
	}

	// A running executable (and its .so/.dll) can be renamed/unlinked on Unix
	// even while it's open — the old mapping stays valid until the process
	// exits — so cp straight over the live files is safe here.
	private static void LaunchUnix(int pid, string installDir, string stagingDir, string apphost, ILogger logger)
	{
		// The process id in the name keeps helpers of different instances from overwriting each
		// other.
		var script = Path.Combine(Path.GetTempPath(), $"filesync-update-{pid}.sh");
		var body = "#!/usr/bin/env bash\n"
			+ $"PID={pid}\n"
			+ $"INSTALL={Sh(installDir)}\n"
			+ $"STAGING={Sh(stagingDir)}\n"
			+ $"APP={Sh(apphost)}\n"
			+ "while kill -0 \"$PID\" 2>/dev/null; do sleep 0.3; done\n"
			+ "if cp -a \"$STAGING/.\" \"$INSTALL/\"; then rm -rf \"$STAGING\"; fi\n"
			+ "chmod +x \"$APP\" 2>/dev/null\n"
			+ "nohup \"$APP\" >/dev/null 2>&1 &\n"
			+ "rm -f -- \"$0\"\n";
		File.WriteAllText(script, body);
		logger.LogInformation("update: launching swap helper {Script}", script);
		// The script path is quoted so a temp dir containing spaces still runs.
		Process.Start(new ProcessStartInfo("/bin/bash", "\"" + script + "\"")
		{
			UseShellExecute = false,
		});
	}

	// On Windows a running exe/dlls are file-locked until the process exits,
	// hence the exit-then-copy helper rather than copying first.
	private static void LaunchWindows(int pid, string installDir, string stagingDir, string apphost, ILogger logger)
	{
		var script = Path.Combine(Path.GetTempPath(), $"filesync-update-{pid}.cmd");
		var body = "@echo off\r\n"
			+ $"set PID={pid}\r\n"
			+ ":wait\r\n"
			+ "tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul\r\n"
			+ "if not errorlevel 1 ( timeout /t 1 /nobreak >nul & goto wait )\r\n"
			+ $"xcopy /E /Y /I {Cmd(stagingDir + "\\*")} {Cmd(installDir)} >nul\r\n"
			+ "if not errorlevel 1 rmdir /S /Q " + Cmd(stagingDir) + "\r\n"
			+ "start \"\" " + Cmd(apphost) + "\r\n"
			+ "del \"%~f0\"\r\n";
		File.WriteAllText(script, body);
		logger.LogInformation("update: launching swap helper {Script}", script);
		// UseShellExecute lets the OS open the .cmd file with its associated interpreter.
		Process.Start(new ProcessStartInfo(script)
		{
			UseShellExecute = true,
			CreateNoWindow = true,
			WindowStyle = ProcessWindowStyle.Hidden,
		});
	}

	/// <summary>
	/// Wraps in single quotes and turns each embedded quote into '\'' so bash takes the path
	/// literally.
	/// </summary>
	private static string Sh(string path) => "'" + path.Replace("'", "'\\''") + "'";
	private static string Cmd(string path) => "\"" + path + "\"";
}
