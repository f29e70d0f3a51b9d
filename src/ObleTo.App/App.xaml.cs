using System.Windows;
using ObleTo.App.Services;
using ObleTo.App.ViewModels;

namespace ObleTo.App;

public partial class App : Application
{
    private SingleInstance? _instance;
    private MainWindow? _main;

    [STAThread]
    public static void Main(string[] args)
    {
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Arm crash reporting according to the user's saved settings
        // before anything else can throw.
        try
        {
            var settings = ClientSettings.Load();
            CrashReportingService.InitializeIfEnabled(settings);
        }
        catch
        {
            // Never block the app from starting because of a
            // bug in loading settings or arming crash reporting.
        }

        // Single-instance gate. If another copy is running, signal it
        // to come to the foreground (it owns the tray icon + state)
        // and bail.
        _instance = new SingleInstance("CalnoRixConnect");
        // A second copy hands off to the first and exits with code 0, so it never creates a window
        // or tray icon of its own.
        if (!_instance.IsFirstInstance)
        {
            _instance.SignalFirstInstance();
            _instance.Dispose();
            Shutdown(0);
            return;
        }

        // The callback arrives on the listener's thread, so the window call is marshalled to the
        // UI dispatcher; _main may still be null if a signal lands before the window is created.
        _instance.SecondInstanceLaunched += () => Dispatcher.Invoke(() => _main?.ShowWindowFromTray());
        _instance.StartListener();

        _main = new MainWindow();
        _main.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Dispose the instance gate before shutting down crash reporting so a relaunch during exit
        // can become the first instance.
        _instance?.Dispose();
        CrashReportingService.Shutdown();
        base.OnExit(e);
    }
}
