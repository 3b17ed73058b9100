/*
 * Polls the schedule store every 30 seconds and shows a reminder for the items that are due. The
 * timer callback runs off the UI thread and only queues Check on the dispatcher, so the store and
 * notifications are touched on the UI thread. Check selects the due items through
 * ScheduleReminderPolicy, calls Fire on each one, and then sends a single combined notification.
 * That notification tries a Windows toast first and falls back to a tray balloon. Start must be
 * called before anything happens.
 */
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows.Threading;

namespace Gardano.Tools;

/// <summary>到时弹提示。</summary>
internal sealed class ScheduleReminder : IDisposable
{
    // 轮询而不是 Task.Delay：电脑睡眠醒来后 delay 的时刻已经过了，
    // 而轮询只需要看一眼钟。
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    // 正文过长时截断，超出给省略号。
    const int MaxBodyLength = 120;

    readonly Dispatcher _ui;
    readonly Func<TaskbarIcon?> _tray;
    readonly System.Threading.Timer _timer;

    public ScheduleReminder(Dispatcher ui, Func<TaskbarIcon?> tray)
    {
        _ui = ui;
        _tray = tray;
        // The timer is created stopped (Infinite due time and period) and is only armed by Start.
        _timer = new System.Threading.Timer(_ => _ui.BeginInvoke(Check), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// The first check runs immediately, followed by one every 30 seconds.
    /// </summary>
    public void Start() => _timer.Change(TimeSpan.Zero, Interval);

    public void Dispose() => _timer.Dispose();

    /// <summary>点到提示时回调打开日程。</summary>
    public static void HookToastActivation(Action onSchedules)
    {
        try
        {
            ToastNotificationManagerCompat.OnActivated += e =>
            {
                // Matches the action=schedules argument that TryToast attaches, so only these
                // reminder toasts open the schedules.
                if (e.Argument?.Contains("action=schedules", StringComparison.OrdinalIgnoreCase) == true)
                    onSchedules();
            };
        }
        catch (Exception ex)
        {
            DebugLog.LogDbg("schedule: toast activation hook failed: " + ex.GetType().Name);
        }
    }

    void Check()
    {
        try
        {
            var now = DateTime.Now;
            // The due items are materialised into a list before Fire is called on any of them.
            var due = ScheduleStore.Current.All.Where(t => ScheduleReminderPolicy.ShouldFire(t, now)).ToList();
            if (due.Count == 0) return;
            // Every item is passed to Fire before any notification is attempted.
            foreach (var t in due) ScheduleStore.Current.Fire(t.Id, now);
            Notify(due, now);
        }
        catch (Exception ex)
        {
            DebugLog.LogDbg("schedule reminder check failed: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>同一时刻到点的多条压成一条：气泡一次只有一块。</summary>
    void Notify(IReadOnlyList<Schedule> due, DateTime now)
    {
        var t = due[0];
        // The title and timing come from the first due item only.
        string title = ScheduleReminderPolicy.IsCatchUp(t, now)
            ? Loc.T("Schedule_ToastCatchUpTitle") : Loc.T("Schedule_ToastTitle");
        string body = ScheduleDisplay.When(t.Due, t.End, t.AllDay, t.Repeat) + " · " + t.Text;
        // With three items due, the extra-items text is formatted with 2.
        if (due.Count > 1) body += " " + string.Format(Loc.T("Schedule_ToastMoreFmt"), due.Count - 1);
        // The body is cut to 120 characters plus an ellipsis.
        if (body.Length > MaxBodyLength) body = body[..MaxBodyLength] + "…";
        if (TryToast(title, body)) return;
        ShowBalloon(title, body);
    }

    /// <summary>WinRT 通知中心；未打包进程（zip 绿色版）会抛出来，落到气泡。</summary>
    static bool TryToast(string title, string body)
    {
        try
        {
            new ToastContentBuilder()
                .AddArgument("action", "schedules")
                .AddText(title).AddText(body).Show();
            DebugLog.LogDbg("schedule: toast [" + body + "]");
            return true;
        }
        catch (Exception ex)
        {
            DebugLog.LogDbg("schedule: toast unavailable, fell back to balloon: " + ex.GetType().Name + " " + ex.Message);
            return false;
        }
    }

    void ShowBalloon(string title, string body)
    {
        try
        {
            // If the tray accessor returns null, no balloon appears, but the log line is still
            // written.
            _tray()?.ShowBalloonTip(title, body, BalloonIcon.Info);
            DebugLog.LogDbg("schedule: balloon [" + body + "]");
        }
        catch (Exception ex)
        {
            DebugLog.LogDbg("schedule: balloon failed: " + ex.GetType().Name);
        }
    }
}
