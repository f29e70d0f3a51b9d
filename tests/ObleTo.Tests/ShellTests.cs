using ObleTo.App.Resources;
using ObleTo.App.Services;
using ObleTo.Shared;
using Xunit;

namespace ObleTo.Tests;

public class ShellTests
{
    [Fact]
    public async Task SecondInstanceIsNotFirstAndSignalsTheFirst()
    {
        // A fresh GUID name keeps this mutex and pipe apart from other runs and from a running
        // app.
        var name = "ObleToTest" + Guid.NewGuid().ToString("N");
        using var first = new SingleInstance(name);
        // The same name in the same process opens the existing mutex, so the second instance's
        // created flag is false.
        using var second = new SingleInstance(name);
        var signalled = new TaskCompletionSource();
        // The event is raised on the listener's thread, so a TaskCompletionSource carries it back
        // to the test.
        first.SecondInstanceLaunched += () => signalled.TrySetResult();
        first.StartListener();

        // The client waits up to 2000 ms to connect, which gives the listener task time to create
        // its pipe.
        second.SignalFirstInstance();

        Assert.True(first.IsFirstInstance);
        Assert.False(second.IsFirstInstance);
        // Fails with a TimeoutException if no signal arrives within five seconds.
        await signalled.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void SettingsLoadBackAndABrokenFileLoadsAsDefaults()
    {
        new ClientSettings { AutoConnect = true, DeviceToken = "t1" }.Save();
        var loaded = ClientSettings.Load();
        Assert.True(loaded.AutoConnect);
        Assert.Equal("t1", loaded.DeviceToken);

        // This path repeats the one ClientSettings uses privately. An unparsable file must load as
        // defaults, so the token comes back null.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CalnoRix Connect", "settings.json"), "{ broken");
        Assert.Null(ClientSettings.Load().DeviceToken);
    }

    [Fact]
    public async Task NewerFeedVersionIsAvailableAndStagesTheInstaller()
    {
        // The assembly's own version makes the same.json feed equal rather than newer, so that
        // feed must report no update.
        var own = typeof(UpdateService).Assembly.GetName().Version!.ToString();
        // The feed's url is relative and resolves against the feed's own URL, so it points at
        // setup.exe in the same web root.
        File.WriteAllText(Path.Combine(Stand.WebRoot, "newer.json"), """{"version":"99.1","url":"setup.exe"}""");
        File.WriteAllText(Path.Combine(Stand.WebRoot, "same.json"), $$"""{"version":"{{own}}","url":"setup.exe"}""");
        File.WriteAllBytes(Path.Combine(Stand.WebRoot, "setup.exe"), [1, 2, 3]);

        var newer = new UpdateService(Stand.Url + "/newer.json");
        await newer.CheckAsync();
        // Stages the file in the temp folder under the URL's file name, setup.exe.
        await newer.DownloadAndStageAsync();
        Assert.True(newer.IsAvailable);
        Assert.Equal("99.1", newer.AvailableVersion);
        // The three bytes written above show that the staged file is the served one.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(newer.StagedPath!));

        var same = new UpdateService(Stand.Url + "/same.json");
        await same.CheckAsync();
        Assert.False(same.IsAvailable);
    }

    [Fact]
    public void StringsReadTheirResxText() =>
        Assert.Equal("That activation code has expired.", Strings.ErrCodeExpired);

    [Fact]
    public void ConfigValidatesAndWritesEachFieldOrNamesTheFirstFault()
    {
        var key = Convert.ToBase64String(new byte[32]);
        var good = new WireGuardConfig(key, "10.8.0.2/32", key, "vpn.test:51820", "0.0.0.0/0", "");
        Assert.Null(good.Validate());
        var ini = good.ToIniFormat();
        foreach (var line in new[] { $"PrivateKey = {key}", "Address = 10.8.0.2/32", $"PublicKey = {key}",
                     "Endpoint = vpn.test:51820", "AllowedIPs = 0.0.0.0/0", "PersistentKeepalive = 25" })
            Assert.Contains(line, ini);
        Assert.DoesNotContain("DNS", ini);

        // Each altered copy breaks one field, and Validate returns the message for that fault.
        Assert.Equal("ClientPrivateKey is not a valid 32-byte base64 WireGuard key", (good with { ClientPrivateKey = "short=" }).Validate());
        Assert.Equal("ServerEndpoint is not host:port", (good with { ServerEndpoint = "vpn.test" }).Validate());
        Assert.Equal("Config field contains illegal newline", (good with { ClientAddress = "10.8.0.2/32\n" }).Validate());
    }
}
