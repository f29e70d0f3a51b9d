using ObleTo.App.Services;
using ObleTo.App.ViewModels;
using ObleTo.Shared;
using Xunit;

namespace ObleTo.Tests;

public class TunnelTests
{
    private static readonly string Conf = Path.Combine(Stand.TunnelDir, "ObleTo.conf");

    private static async Task<MainViewModel> SignedIn(string code)
    {
        var vm = SignInTests.Launch(new ClientSettings());
        vm.ActivationCode = code;
        await vm.ContinueCommand.ExecuteAsync(null);
        Assert.True(vm.IsSignedIn);
        return vm;
    }

    [Fact]
    public async Task ConnectWritesTheServedConfigAndConnectAgainRemovesIt()
    {
        var vm = await SignedIn("TUN-1");

        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.Equal(TunnelState.Connected, vm.State);
        var served = await new ApiClient(Stand.Url) { Token = ClientSettings.Load().DeviceToken }.GetConfigAsync();
        var ini = File.ReadAllText(Conf);
        Assert.Contains($"PrivateKey = {served!.ClientPrivateKey}", ini);
        Assert.Contains($"PublicKey = {served.ServerPublicKey}", ini);

        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.Equal(TunnelState.Disconnected, vm.State);
        Assert.False(File.Exists(Conf));
    }

    [Fact]
    public async Task LaunchAutoConnectsWhenSetButNeverInPreview()
    {
        await SignedIn("AUTO-1");
        var token = ClientSettings.Load().DeviceToken;

        var preview = SignInTests.Launch(new ClientSettings { AutoConnect = true, DeviceToken = token }, previewMode: true);
        await preview.MaybeAutoConnectAsync();
        Assert.Equal(TunnelState.Disconnected, preview.State);

        var launched = SignInTests.Launch(new ClientSettings { AutoConnect = true, DeviceToken = token });
        await launched.MaybeAutoConnectAsync();
        Assert.Equal(TunnelState.Connected, launched.State);
        Assert.True(File.Exists(Conf));
        await launched.ConnectCommand.ExecuteAsync(null);
    }
}
