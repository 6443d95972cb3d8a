/*
 * Sets up a global Serilog logger that writes to the console and to rolling files, then runs the
 * Avalonia app on the classic desktop lifetime, logging any exception that escapes it as fatal and
 * flushing the log on the way out.
 */
using Avalonia;
using Serilog;
using System;
using System.IO;

namespace FileSync.Client;

static class Program
{
    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";

    [STAThread]
    public static void Main(string[] args)
    {
        // The logger has to exist before the app starts because App hands Log.Logger to dependency
        // injection; the files roll daily or at 10 MB, and ten are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.Console(outputTemplate: OutputTemplate)
            .WriteTo.File(
                Path.Combine(AppContext.BaseDirectory, "logs", "filesync-client-.log"),
                outputTemplate: OutputTemplate,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 10)
            .CreateLogger();

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Client terminated unexpectedly");
        }
        finally
        {
            // Runs after the catch as well, so buffered entries, including the fatal one, reach
            // the file before the process ends.
            Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
