/*
 * Shows an About dialog that binds to itself for its version label and support contacts, and fills
 * a text box with bundled notices. The constructor reads the assembly version, overrides the
 * default contacts from appsettings.json beside the exe, then builds the UI and sets itself as
 * DataContext. Read failures fall back to defaults or to a message shown in place of the notices.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace ObleTo.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        VersionLabel = $"Version {ver}";

        LoadSupportContacts();

        InitializeComponent();
        DataContext = this;

        // NoticesText exists only after InitializeComponent has run.
        NoticesText.Text = LoadNotices();
    }

    public string VersionLabel { get; }

    public string SupportEmail { get; private set; } = "support@vpn-support.example";
    public string SupportPhone { get; private set; } = "";

    private void LoadSupportContacts()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!File.Exists(path)) return;
            using var stream = File.OpenRead(path);
            using var doc = JsonDocument.Parse(stream);
            // A JSON null keeps the default, while a non-string value makes GetString throw, which
            // skips any later keys.
            if (doc.RootElement.TryGetProperty("SupportEmail", out var email) && email.GetString() is { } e)
                SupportEmail = e;
            if (doc.RootElement.TryGetProperty("SupportPhone", out var phone) && phone.GetString() is { } p)
                SupportPhone = p;
        }
        catch
        {
            // Fall back to defaults.
        }
    }

    private static string LoadNotices()
    {
        try
        {
            var stream = Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/NOTICES.txt", UriKind.Absolute));
            if (stream is null) return "(notices file missing)";
            using var reader = new StreamReader(stream.Stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            return $"(could not load notices: {ex.Message})";
        }
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
