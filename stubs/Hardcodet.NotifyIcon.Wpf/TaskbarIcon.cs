// Stand-in for Hardcodet.NotifyIcon.Wpf, which no registry here serves: hands the tray calls to H.NotifyIcon.Wpf.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>Same order as H.NotifyIcon's <see cref="NotificationIcon"/>.</summary>
public enum BalloonIcon { None, Info, Warning, Error }

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    /// <summary>Creates the icon when initialised, so a window hidden at start still has one.</summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        ForceCreate(enablesEfficiencyMode: false);
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
        ShowNotification(title, message, (NotificationIcon)symbol);
}
