using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace ObleTo.App.Services;

/// <summary>Reads the update feed <c>{version, url}</c>, stages the installer in the temp folder and starts it.</summary>
public sealed class UpdateService(string? updateUrl)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private Uri? _downloadUrl;

    public bool IsConfigured => updateUrl is not null;
    public bool IsAvailable { get; private set; }
    public string? AvailableVersion { get; private set; }
    public string? StagedPath { get; private set; }

    /// <summary>An update is available when the feed's version is newer than this assembly's.</summary>
    public async Task CheckAsync()
    {
        var feed = await Http.GetFromJsonAsync<Feed>(updateUrl);
        IsAvailable = Version.TryParse(feed?.Version, out var v) && v > typeof(UpdateService).Assembly.GetName().Version;
        AvailableVersion = IsAvailable ? feed!.Version : null;
        var url = IsAvailable ? new Uri(new Uri(updateUrl!), feed!.Url) : null;
        if (url != _downloadUrl) StagedPath = null;
        _downloadUrl = url;
    }

    public async Task DownloadAndStageAsync()
    {
        if (StagedPath is not null || _downloadUrl is null) return;
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(_downloadUrl.LocalPath));
        await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(_downloadUrl));
        StagedPath = path;
    }

    /// <summary>Stages the installer if needed and starts it.</summary>
    public async Task InstallAsync()
    {
        await DownloadAndStageAsync();
        if (StagedPath is not null) Process.Start(new ProcessStartInfo(StagedPath) { UseShellExecute = true });
    }

    private sealed record Feed(string Version, string Url);
}
