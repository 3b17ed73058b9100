/*
 * Fires a reminder when the item is not done, reminders are on, RemindAt has passed, and no
 * notification is recorded at or after RemindAt. Example: RemindAt 9:00, seen at 9:03, is a
 * catch-up.
 */
namespace Gardano.Tools;

/// <summary>什么时候该弹提醒、是否属于补发。</summary>
internal static class ScheduleReminderPolicy
{
    /// <summary>到点后超过这个时长才弹出，算补发。</summary>
    public static readonly TimeSpan CatchUpAfter = TimeSpan.FromMinutes(2);

    public static bool ShouldFire(Schedule t, DateTime now) =>
        !t.Done && !t.NoReminder && t.RemindAt <= now
        && (t.NotifiedAt is not { } notified || notified < t.RemindAt);

    public static bool IsCatchUp(Schedule t, DateTime now) => now - t.RemindAt > CatchUpAfter;
}
