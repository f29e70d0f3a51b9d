/*
 * Drives the main window and tray: sign-in by activation code, connecting the tunnel, sign-out and
 * updates. Settings load once at construction, and each change is saved at once. A connect fetches
 * a config from the account server and hands it to the tunnel service, whose reply becomes State.
 * Entering Connected starts a heartbeat loop, and any other state cancels it. A revoked token,
 * whether seen by a heartbeat or by the config fetch, goes through SignOutAsync, which clears the
 * token in the client and on disk.
 */
using System.Net;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObleTo.App.Resources;
using ObleTo.App.Services;
using ObleTo.Shared;

namespace ObleTo.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ClientSettings _settings = ClientSettings.Load();
    private readonly ApiClient _api;
    private readonly bool _previewMode;
    private CancellationTokenSource? _heartbeat;

    public MainViewModel(string serverUrl, bool previewMode)
    {
        _previewMode = previewMode;
        _api = new ApiClient(serverUrl) { Token = _settings.DeviceToken };
        // A saved token counts as signed in without asking the server. MaybeAutoConnectAsync
        // checks it later.
        IsSignedIn = _settings.DeviceToken is not null;
    }

    public UpdateService? Updates { get; init; }

    public event Action? ShowWindowRequested;
    public event Action? OpenSettingsRequested;
    public event Action? OpenAboutRequested;
    public event Action? QuitRequested;

    // Bound two-way from the Settings window; each change is saved at once.
    public bool StartMinimized { get => _settings.StartMinimized; set { _settings.StartMinimized = value; _settings.Save(); } }
    public bool AutoConnect { get => _settings.AutoConnect; set { _settings.AutoConnect = value; _settings.Save(); } }
    public bool CrashReporting { get => _settings.CrashReporting; set { _settings.CrashReporting = value; _settings.Save(); } }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSignedOut))] private bool _isSignedIn;
    public bool IsSignedOut => !IsSignedIn;

    [ObservableProperty] private string _activationCode = "";
    [ObservableProperty] private string? _error;
    // The code is held by another device: offer to move it here.
    [ObservableProperty] private bool _canMove;

    /// <summary>
    /// The generated setter raises these two notifications and calls OnStateChanged, but only when
    /// the value actually changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(ConnectText))]
    private TunnelState _state = TunnelState.Disconnected;

    public string StatusText => State switch
    {
        TunnelState.Connected => Strings.Connected,
        TunnelState.Connecting => Strings.Connecting,
        TunnelState.Error => Strings.ConnectError,
        _ => Strings.NotConnected,
    };

    /// <summary>
    /// Connecting and Error both show Connect, and pressing it runs a fresh connect.
    /// </summary>
    public string ConnectText => State == TunnelState.Connected ? Strings.Disconnect : Strings.Connect;

    [RelayCommand] private void Open() => ShowWindowRequested?.Invoke();
    [RelayCommand] private void Settings() => OpenSettingsRequested?.Invoke();
    [RelayCommand] private void About() => OpenAboutRequested?.Invoke();
    [RelayCommand] private void Quit() => QuitRequested?.Invoke();
    [RelayCommand] private Task ContinueAsync() => ActivateAsync(move: false);
    [RelayCommand] private Task MoveToThisDeviceAsync() => ActivateAsync(move: true);

    private async Task ActivateAsync(bool move)
    {
        // Clearing both first means each attempt shows only its own outcome.
        Error = null;
        CanMove = false;
        // A blank code fails here with the invalid-code text and never reaches the server.
        if (string.IsNullOrWhiteSpace(ActivationCode))
        {
            Error = Strings.ErrInvalidCode;
            return;
        }
        try
        {
            var (status, token) = await _api.ActivateAsync(ActivationCode.Trim(), move);
            switch (status)
            {
                case HttpStatusCode.OK:
                    // The client, the settings and the file all get the token before IsSignedIn
                    // flips, so a restart finds the same sign-in.
                    _api.Token = _settings.DeviceToken = token;
                    _settings.Save();
                    IsSignedIn = true;
                    break;
                // Conflict sets no error text. CanMove offers MoveToThisDevice, which resends with
                // move true.
                case HttpStatusCode.Conflict: CanMove = true; break;
                case HttpStatusCode.Gone: Error = Strings.ErrCodeExpired; break;
                case HttpStatusCode.NotFound: Error = Strings.ErrInvalidCode; break;
                // Any other status, such as 500, reads as a connection failure.
                default: Error = Strings.ErrNoConnection; break;
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Only network failures and timeouts are caught here. Other exceptions propagate.
            Error = Strings.ErrNoConnection;
        }
    }

    // Connects, or disconnects when connected; a revoked token signs out.
    [RelayCommand]
    private async Task ConnectAsync()
    {
        // A press while Connected disconnects instead, and the tunnel service's reply sets State.
        if (State == TunnelState.Connected)
        {
            await SendAsync(new IpcRequest("Disconnect"));
            return;
        }
        State = TunnelState.Connecting;
        WireGuardConfig? config;
        // Any fetch failure, whether a network error or a non-401 error status, ends in Error
        // without contacting the tunnel service.
        try { config = await _api.GetConfigAsync(); }
        catch
        {
            State = TunnelState.Error;
            return;
        }
        // A null config means 401, so the user is signed out instead of connected.
        if (config is null) await SignOutAsync();
        else await SendAsync(new IpcRequest("Connect", config));
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // When this runs from the heartbeat loop, the Disconnect reply changes State.
        // OnStateChanged then cancels that same loop, which ends quietly.
        if (State is TunnelState.Connected or TunnelState.Connecting) await SendAsync(new IpcRequest("Disconnect"));
        _api.Token = _settings.DeviceToken = null;
        _settings.Save();
        IsSignedIn = false;
    }

    // Stages the update if needed, starts the installer, then quits.
    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        // Returns when Updates is null or when CheckAsync has not found a newer version.
        if (Updates is not { IsAvailable: true }) return;
        try { await Updates.InstallAsync(); }
        catch { return; } // The user can try again from Settings.
        // Reached only when InstallAsync returns without throwing, after the installer has
        // started.
        QuitRequested?.Invoke();
    }

    /// <summary>Nothing in preview mode; when signed in, one heartbeat (Revoked signs out), then connect if AutoConnect.</summary>
    public async Task MaybeAutoConnectAsync()
    {
        if (_previewMode || !IsSignedIn) return;
        // Only Revoked signs out. On Transient, with the server unreachable, auto-connect still
        // runs, and its config fetch then ends in Error.
        if (await _api.HeartbeatAsync() == HeartbeatStatus.Revoked) await SignOutAsync();
        else if (AutoConnect) await ConnectAsync();
    }

    private async Task SendAsync(IpcRequest request)
    {
        // Every failure, including a pipe connect timeout or no reply, becomes Error.
        try { State = (await TunnelClient.SendAsync(request)).State; }
        catch { State = TunnelState.Error; }
    }

    // While connected a heartbeat runs every few minutes; Revoked disconnects and signs out.
    partial void OnStateChanged(TunnelState value)
    {
        // The old loop is cancelled on every change, and a new loop starts only on entering
        // Connected.
        _heartbeat?.Cancel();
        if (value != TunnelState.Connected) return;
        _heartbeat = new CancellationTokenSource();
        _ = HeartbeatLoopAsync(_heartbeat.Token);
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        // PeriodicTimer does not tick at once, so the first heartbeat comes five minutes after
        // connecting.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        try
        {
            // Transient results are ignored until the next tick.
            while (await timer.WaitForNextTickAsync(ct))
                if (await _api.HeartbeatAsync() == HeartbeatStatus.Revoked) await SignOutAsync();
        }
        catch (OperationCanceledException) { }
    }
}
