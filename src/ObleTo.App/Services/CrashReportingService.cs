/*
 * Opt-in crash logging. When the setting is on, an UnhandledException handler writes the
 * exception's text to a timestamped file, and Shutdown detaches that handler.
 */
using System.IO;

namespace ObleTo.App.Services;

/// <summary>Writes each unhandled exception to a text file under LocalApplicationData.</summary>
public static class CrashReportingService
{
    public static void InitializeIfEnabled(ClientSettings settings)
    {
        // The setting is read only here, so changing CrashReporting later does not attach or
        // detach the handler.
        if (settings.CrashReporting) AppDomain.CurrentDomain.UnhandledException += Write;
    }

    public static void Shutdown() => AppDomain.CurrentDomain.UnhandledException -= Write;

    private static void Write(object sender, UnhandledExceptionEventArgs e)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoRix Connect", "crashes");
        Directory.CreateDirectory(dir);
        // File names carry UTC time to the second, and WriteAllText replaces a file of the same
        // name.
        File.WriteAllText(Path.Combine(dir, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}.txt"), e.ExceptionObject.ToString());
    }
}
