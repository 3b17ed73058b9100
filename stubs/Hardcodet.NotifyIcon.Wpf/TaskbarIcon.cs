// Stand-in for the Hardcodet.NotifyIcon.Wpf package, which no registry here serves. It keeps the
// namespace and the members Gardano calls, and hands the work on to H.NotifyIcon.Wpf's TaskbarIcon.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>The balloon's icon, as the tray shows it beside the title.</summary>
public enum BalloonIcon
{
    None,
    Info,
    Warning,
    Error,
}

/// <summary>A tray icon: H.NotifyIcon's, with the balloon call in the form Gardano uses.</summary>
public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    /// <summary>Shows a balloon notification from the tray icon.</summary>
    public void ShowBalloonTip(string title, string message, BalloonIcon icon)
        => ShowNotification(title, message, icon switch
        {
            BalloonIcon.Info => NotificationIcon.Info,
            BalloonIcon.Warning => NotificationIcon.Warning,
            BalloonIcon.Error => NotificationIcon.Error,
            _ => NotificationIcon.None,
        });
}
