using System.Net.Http.Json;
using ObleTo.App.Resources;
using ObleTo.App.Services;
using ObleTo.App.ViewModels;
using Xunit;

namespace ObleTo.Tests;

public class SignInTests
{
    /// <summary>A view model launched as MainWindow makes it, from the given saved settings.</summary>
    internal static MainViewModel Launch(ClientSettings settings, bool previewMode = false, string? url = null)
    {
        // Saving comes first because the view model reads settings in its constructor.
        settings.Save();
        return new MainViewModel(url ?? Stand.Url, previewMode);
    }

    [Fact]
    public async Task ActivationErrorsShowTheirTextAndStaySignedOut()
    {
        foreach (var (code, text, url) in new[]
                 {
                     (" ", Strings.ErrInvalidCode, Stand.Url), ("NOPE-1", Strings.ErrInvalidCode, Stand.Url),
                     ("OLD-1", Strings.ErrCodeExpired, Stand.Url), ("HELD-1", Strings.ErrNoConnection, "http://127.0.0.1:1"),
                 })
        {
            var vm = Launch(new ClientSettings(), url: url);
            vm.ActivationCode = code;
            await vm.ContinueCommand.ExecuteAsync(null);
            Assert.Equal(text, vm.Error);
            Assert.False(vm.IsSignedIn);
            Assert.Null(ClientSettings.Load().DeviceToken);
        }
    }

    [Fact]
    public async Task MoveTakesACodeFromAnotherDeviceAndRevokesIt()
    {
        using var http = new HttpClient();
        // Binds HELD-1 to another device over plain HTTP, so this view model's Continue gets a
        // Conflict.
        var other = await (await http.PostAsJsonAsync(Stand.Url + "/api/activate",
            new { code = "HELD-1", device = "other-device", move = false })).Content.ReadFromJsonAsync<Dictionary<string, string>>();
        var vm = Launch(new ClientSettings());
        vm.ActivationCode = "HELD-1";

        await vm.ContinueCommand.ExecuteAsync(null);
        Assert.True(vm.CanMove);
        Assert.False(vm.IsSignedIn);
        await vm.MoveToThisDeviceCommand.ExecuteAsync(null);
        Assert.True(vm.IsSignedIn);

        // After the move, the other device's token fails the heartbeat with 401.
        Assert.Equal(HeartbeatStatus.Revoked, await new ApiClient(Stand.Url) { Token = other!["token"] }.HeartbeatAsync());
        var launched = Launch(new ClientSettings { DeviceToken = other["token"] });
        Assert.True(launched.IsSignedIn);
        // The heartbeat reports Revoked, so this launch signs out and clears the saved token.
        await launched.MaybeAutoConnectAsync();
        Assert.False(launched.IsSignedIn);
        Assert.Null(ClientSettings.Load().DeviceToken);
    }
}
