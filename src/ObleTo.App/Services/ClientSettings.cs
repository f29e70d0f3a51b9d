/*
 * Holds the user's four settings and round-trips them through one JSON file. Load never throws.
 * Save creates the folder if needed and rewrites the whole file.
 */
using System.IO;
using System.Text.Json;

namespace ObleTo.App.Services;

/// <summary>The user's settings, saved as JSON under ApplicationData.</summary>
public sealed class ClientSettings
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalnoRix Connect", "settings.json");

    public bool StartMinimized { get; set; }
    public bool AutoConnect { get; set; }
    public bool CrashReporting { get; set; }
    public string? DeviceToken { get; set; }

    /// <summary>A missing or broken file loads as defaults.</summary>
    public static ClientSettings Load()
    {
        // A missing file, unreadable JSON and a file holding JSON null all give defaults, and the
        // next Save overwrites whatever was there.
        try { return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
