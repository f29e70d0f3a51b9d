using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using ObleTo.App.ViewModels;
using ObleTo.App.Views;

namespace ObleTo.App;

public partial class MainWindow : Window
{
    private bool _reallyClosing;
    private bool _balloonShown;
    public MainViewModel ViewModel { get; }
    public Services.UpdateService Updates { get; }

    public MainWindow()
    {
        InitializeComponent();

        var (serverUrl, updateUrl) = LoadConfig();

        // A modified install on disk could supply a missing or plaintext
        // URL. Refuse to start instead of sending credentials over HTTP.
        if (string.IsNullOrEmpty(serverUrl) ||
            !Uri.TryCreate(serverUrl, UriKind.Absolute, out var configured) ||
            !string.Equals(configured.Scheme, "https", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(
                "CalnoRix Connect is missing its server configuration. " +
                "This usually means the installation is incomplete or corrupted.\n\n" +
                "Please reinstall CalnoRix Connect or contact support at 1-800-555-0100.",
                "CalnoRix Connect - Configuration Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // The properties are non-nullable but unset on this path; nothing may touch them once
            // the constructor returns early.
            ViewModel = null!;
            Updates = null!;
            // Exit code 2 distinguishes a configuration refusal from a normal quit (0).
            Application.Current.Shutdown(2);
            return;
        }

        // Preview mode both tags the title and suppresses the background update loop below.
        var previewMode = Environment.GetCommandLineArgs()
            .Any(a => a.Equals("--preview", StringComparison.OrdinalIgnoreCase));
        Updates = new Services.UpdateService(updateUrl);
        ViewModel = new MainViewModel(serverUrl, previewMode) { Updates = Updates };
        DataContext = ViewModel;

        if (previewMode)
        {
            Title += " (preview)";
        }

        // Kick off the first update check + background refresh loop.
        // We do this on a thread-pool task so the UI doesn't block on
        // network. The loop re-checks every 6 hours while the process
        // runs, which is enough to catch a release that ships while
        // the user leaves the client open all day.
        if (Updates.IsConfigured && !previewMode)
        {
            _ = Task.Run(async () =>
            {
                // Small initial delay so the WPF event loop is up
                // before the first check can post a balloon.
                await Task.Delay(TimeSpan.FromSeconds(5));
                while (true)
                {
                    try
                    {
                        await Updates.CheckAsync();
                    }
                    catch
                    {
                        // Ignore — we'll retry on the next tick.
                    }
                    // The balloon is posted even when staging fails, so the user still learns of
                    // the update and can install from Settings.
                    if (Updates.IsAvailable)
                    {
                        // Pre-warm the download so installing
                        // later is instant. Silent on failure
                        // so we don't disturb the UI just
                        // because one mirror is down.
                        try { await Updates.DownloadAndStageAsync(); }
                        catch { /* defer to user click */ }
                        // ShowUpdateBalloon touches the tray icon, which belongs to the UI thread,
                        // so it must run through the dispatcher rather than on this pool thread.
                        Dispatcher.Invoke(ShowUpdateBalloon);
                    }
                    // The six-hour wait sits after the check, so the first check runs five seconds
                    // after start and each later one six hours after the previous finished.
                    await Task.Delay(TimeSpan.FromHours(6));
                }
            });
        }

        ViewModel.ShowWindowRequested += ShowWindowFromTray;
        ViewModel.OpenSettingsRequested += OpenSettings;
        ViewModel.OpenAboutRequested += OpenAbout;
        ViewModel.QuitRequested += () =>
        {
            // Set before Shutdown so OnClosing lets the window close instead of hiding it to the
            // tray.
            _reallyClosing = true;
            Application.Current.Shutdown();
        };

        var launchedMinimized = Environment.GetCommandLineArgs()
            .Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)) ||
            ViewModel.StartMinimized;

        if (launchedMinimized)
        {
            // Hiding is deferred to SourceInitialized so the window handle exists, and with it the
            // tray icon, before the window disappears.
            SourceInitialized += (_, _) =>
            {
                Hide();
                ShowInTaskbar = false;
            };
        }

        // Kick off silent reconnect-at-launch once the window is up
        // (and tray icon is visible).
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            // ContextIdle priority runs this only after layout and rendering have settled, so the
            // tray icon is visible first.
            try { await ViewModel.MaybeAutoConnectAsync(); }
            catch
            {
                // A failed auto-connect leaves the user to connect manually.
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void Tray_DoubleClick(object sender, RoutedEventArgs e)
    {
        ShowWindowFromTray();
    }

    /// <summary>
    /// Pops a one-shot balloon above the tray icon telling the user a
    /// new version is ready. Guards against repeat calls so ticking
    /// the background check doesn't re-pop every 6 hours while the
    /// user has already seen the prompt.
    /// </summary>
    private void ShowUpdateBalloon()
    {
        // _balloonShown is only touched on the UI thread via the dispatcher, so no lock is needed.
        if (_balloonShown || Tray == null) return;
        _balloonShown = true;
        try
        {
            Tray.ShowBalloonTip(
                title: "CalnoRix Connect update ready",
                message: $"Version {Updates.AvailableVersion} is ready to install. Open Settings to apply.",
                symbol: Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }
        catch
        {
            // Tray balloons can fail on some systems — if it
            // throws, the Settings window still surfaces the
            // update the next time the user opens it.
        }
    }

    public void ShowWindowFromTray()
    {
        Show();
        ShowInTaskbar = true;
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // Toggling Topmost on and off brings the window above others when Activate alone does not
        // take foreground.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void OpenSettings()
    {
        var w = new SettingsWindow
        {
            Owner = IsVisible ? this : null,
            DataContext = ViewModel
        };
        w.ShowDialog();
    }

    private void OpenAbout()
    {
        var w = new AboutWindow
        {
            Owner = IsVisible ? this : null
        };
        w.ShowDialog();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_reallyClosing)
        {
            // Only a Quit from the tray menu reaches the real close; every other close request is
            // turned into a hide.
            base.OnClosing(e);
            return;
        }

        // Close → minimise to tray. The user can still right-click the
        // tray icon → Quit to truly exit.
        e.Cancel = true;
        Hide();
        ShowInTaskbar = false;
    }

    /// <summary>
    /// Reads the client config from <c>appsettings.json</c> next to
    /// the exe. Returns two values:
    /// <list type="bullet">
    /// <item><c>serverUrl</c> — HTTPS base URL of the server. Required.</item>
    /// <item><c>updateUrl</c> — optional URL where the client looks for
    /// new-version metadata. Absent or empty = auto-update disabled.</item>
    /// </list>
    /// A missing or malformed file falls back to empty values that the
    /// window constructor refuses and quits on.
    /// </summary>
    private static (string serverUrl, string? updateUrl) LoadConfig()
    {
        string? serverUrl = null;
        string? updateUrl = null;
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        try
        {
            if (File.Exists(path))
            {
                using var stream = File.OpenRead(path);
                using var doc = JsonDocument.Parse(stream);
                if (doc.RootElement.TryGetProperty("ServerUrl", out var url)
                    && url.GetString() is { } s)
                {
                    serverUrl = s;
                }
                if (doc.RootElement.TryGetProperty("UpdateUrl", out var upd)
                    && upd.GetString() is { Length: > 0 } u)
                {
                    updateUrl = u;
                }
            }
        }
        catch
        {
            // Fall through; the caller validates and refuses to start.
        }
        // The server URL is returned empty rather than null so the caller's single check covers
        // missing file, missing key and parse failure.
        return (serverUrl ?? "", updateUrl);
    }
}
