using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Gardano.Tools;

/// <summary>
/// Where a schedule can be handed off: Outlook (through an iCalendar file that the shell opens)
/// or Google Calendar (through its event-template link in the browser).
/// </summary>
internal static class CalendarTargets
{
    public const string Outlook = "outlook";
    public const string Google = "google";

    private static readonly string[] All = [Outlook, Google];

    /// <summary>A stored target in a form the app knows: unknown or blank gives Outlook.</summary>
    public static string Normalize(string? target)
    {
        var t = target?.Trim().ToLowerInvariant();
        return t is not null && All.Contains(t) ? t : Outlook;
    }

    /// <summary>A context menu of the targets at the anchor; a pick calls back with its key.</summary>
    public static void ShowMenu(System.Windows.UIElement anchor, Action<string> onPick)
    {
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        foreach (var key in All)
        {
            var item = new System.Windows.Controls.MenuItem { Header = Loc.T("Calendar_" + key) };
            item.Click += (_, _) => onPick(key);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Hands the schedule to the target: an .ics file in the temporary folder opened through the
    /// shell for Outlook, the event link opened in the browser for Google. Throws when the shell
    /// cannot open it.
    /// </summary>
    public static void HandOff(Schedule s, string target)
    {
        string open;
        if (Normalize(target) == Google)
            open = GoogleLink(s);
        else
        {
            open = Path.Combine(Path.GetTempPath(), $"gardano-{s.Id}.ics");
            File.WriteAllText(open, ICalendar(s, DateTime.UtcNow), new UTF8Encoding(false));
        }
        Process.Start(new ProcessStartInfo(open) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// The schedule as one iCalendar event: summary, start, end (or whole days), the repeat as an
    /// RRULE and the reminder as a VALARM. Times are local (floating).
    /// </summary>
    public static string ICalendar(Schedule s, DateTime stampUtc)
    {
        var (start, end) = Span(s);
        var lines = new List<string>
        {
            "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//Gardano//Schedule//EN", "BEGIN:VEVENT",
            $"UID:{s.Id}@gardano",
            "DTSTAMP:" + stampUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture),
            "SUMMARY:" + Escape(s.Text),
            (s.AllDay ? "DTSTART;VALUE=DATE:" : "DTSTART:") + start,
            (s.AllDay ? "DTEND;VALUE=DATE:" : "DTEND:") + end,
        };
        if (RRule(s.Repeat) is { } rule) lines.Add("RRULE:" + rule);
        if (s.RemindBefore is { } minutes && !s.NoReminder)
            lines.AddRange(["BEGIN:VALARM", "ACTION:DISPLAY", "DESCRIPTION:" + Escape(s.Text),
                $"TRIGGER:-PT{minutes}M", "END:VALARM"]);
        lines.AddRange(["END:VEVENT", "END:VCALENDAR"]);
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>Google Calendar's event-template link for the schedule.</summary>
    public static string GoogleLink(Schedule s)
    {
        var (start, end) = Span(s);
        var link = "https://calendar.google.com/calendar/render?action=TEMPLATE"
                   + "&text=" + Uri.EscapeDataString(s.Text)
                   + "&dates=" + start + "/" + end;
        if (RRule(s.Repeat) is { } rule) link += "&recur=" + Uri.EscapeDataString("RRULE:" + rule);
        return link;
    }

    /// <summary>
    /// Start and end in iCalendar form: dates for an all-day event (the end is the day after),
    /// local date-times otherwise, a missing end being the default block after the start.
    /// </summary>
    private static (string Start, string End) Span(Schedule s)
    {
        if (s.AllDay)
            return (s.Due.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                s.Due.Date.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        var end = s.End is { } e && e > s.Due ? e : s.Due + ScheduleDisplay.DefaultBlock;
        return (Stamp(s.Due), Stamp(end));
    }

    private static string Stamp(DateTime t) => t.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);

    private static string? RRule(RepeatRule? rule)
    {
        var freq = rule?.Kind switch
        {
            RepeatKind.Daily => "DAILY",
            RepeatKind.Weekly => "WEEKLY",
            RepeatKind.Monthly => "MONTHLY",
            RepeatKind.Yearly => "YEARLY",
            _ => null,
        };
        if (freq is null) return null;
        var text = "FREQ=" + freq;
        if (rule!.Interval > 1) text += ";INTERVAL=" + rule.Interval;
        if (rule.Weekdays is { Length: > 0 } days)
            text += ";BYDAY=" + string.Join(",", days.Select(d => d.ToString()[..2].ToUpperInvariant()));
        if (rule.DayOfMonth is { } dom) text += ";BYMONTHDAY=" + dom;
        return text;
    }

    /// <summary>RFC 5545 text escaping: backslash, semicolon, comma and line breaks.</summary>
    private static string Escape(string text) => text
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r\n", "\\n").Replace("\n", "\\n");
}
