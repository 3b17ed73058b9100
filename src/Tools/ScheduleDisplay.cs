/*
 * Builds the short day-plus-time label for a schedule item. A repeating rule replaces the date
 * with a rule description, and otherwise the due date shows as today, tomorrow or MM-dd.
 */
namespace Gardano.Tools;

internal static class ScheduleDisplay
{
    /// <summary>裸时间点的默认持续。</summary>
    public static readonly TimeSpan DefaultBlock = TimeSpan.FromMinutes(30);

    public static string When(DateTime due, DateTime? end, bool allDay, RepeatRule? repeat)
    {
        // Any repeat other than None or Once shows the rule in place of the date.
        string day = repeat is not null and not { Kind: RepeatKind.None or RepeatKind.Once } ? Repeat(repeat) : Day(due);
        string span = allDay
            ? Loc.T("Schedule_AllDay")
            : end is { } e && e > due ? $"{due:HH:mm}–{e:HH:mm}" : due.ToString("HH:mm");
        return day + " " + span;
    }

    static string Day(DateTime due)
    {
        DateTime today = DateTime.Today;
        if (due.Date == today) return Loc.T("Schedule_Today");
        if (due.Date == today.AddDays(1)) return Loc.T("Schedule_Tomorrow");
        // Dates further out show month and day without a year.
        return due.ToString("MM-dd");
    }

    static string Repeat(RepeatRule rule)
    {
        // Indexed by the DayOfWeek value, which counts from Sunday at 0, matching the order of
        // AbbreviatedDayNames.
        string[] days = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
        return rule.Kind switch
        {
            RepeatKind.Daily => Loc.T("Schedule_RepeatDaily"),
            RepeatKind.Weekly => string.Format(Loc.T("Schedule_RepeatWeekly"),
                rule.Weekdays is { Length: > 0 } wds
                    ? string.Join("/", wds.Select(d => days[(int)d]))
                    : days[(int)DateTime.Today.DayOfWeek]),
            RepeatKind.Monthly => string.Format(Loc.T("Schedule_RepeatMonthly"),
                rule.DayOfMonth ?? DateTime.Today.Day),
            _ => Loc.T("Schedule_RepeatYearly"),
        };
    }
}
