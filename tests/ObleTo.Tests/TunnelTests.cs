using ObleTo.App.Services;
using ObleTo.Shared;
using Xunit;

namespace ObleTo.Tests;

public class TunnelTests
{
    private static readonly string Conf = Path.Combine(Stand.TunnelDir, "ObleTo.conf");

    [Fact]
    public async Task ConnectWritesTheServedConfigAndConnectAgainRemovesIt()
    {
        var vm = SignInTests.Launch(new ClientSettings());
        vm.ActivationCode = "TUN-1";
        await vm.ContinueCommand.ExecuteAsync(null);

        // ConnectCommand toggles: this first press connects, and the second press below
        // disconnects.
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
        // One activation's token is shared by both launches.
        var (_, token) = await new ApiClient(Stand.Url).ActivateAsync("AUTO-1", move: false);

        var preview = SignInTests.Launch(new ClientSettings { AutoConnect = true, DeviceToken = token }, previewMode: true);
        await preview.MaybeAutoConnectAsync();
        // Preview mode returns before any heartbeat or connect.
        Assert.Equal(TunnelState.Disconnected, preview.State);

        var launched = SignInTests.Launch(new ClientSettings { AutoConnect = true, DeviceToken = token });
        await launched.MaybeAutoConnectAsync();
        Assert.Equal(TunnelState.Connected, launched.State);
        // Disconnects again, removing ObleTo.conf so later tests start with no tunnel.
        await launched.ConnectCommand.ExecuteAsync(null);
    }
}
