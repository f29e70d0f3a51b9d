/*
 * Window code-behind whose single click handler only closes the window.
 */
using System.Windows;

namespace ObleTo.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        // Loads the XAML-defined layout; named controls stay null until this runs.
        InitializeComponent();
    }

    private void DoneClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
