using Gardano.Selection;
using Gardano.Tools;

namespace Gardano.Tests;

public class CalendarTargetsTests
{
    [Fact]
    public void ICalendarAndGoogleLink_CarryTimesRepeatAndReminder()
    {
        var s = new Schedule
        {
            Id = "abc", Text = "Stand-up; team, room", Due = new(2026, 3, 16, 9, 0, 0), End = new(2026, 3, 16, 9, 15, 0),
            Repeat = new RepeatRule(RepeatKind.Weekly, 2, [DayOfWeek.Monday, DayOfWeek.Wednesday]), RemindBefore = 10,
        };
        // The stamp time is passed in so DTSTAMP is fixed; it must be UTC to come out with the
        // trailing Z.
        var ics = CalendarTargets.ICalendar(s, new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc));
        // iCalendar lines end in CRLF, including the last one, so splitting on CRLF leaves an
        // empty final element.
        Assert.EndsWith("\r\n", ics);
        var lines = ics.Split("\r\n");
        Assert.Equal(["BEGIN:VCALENDAR", "VERSION:2.0"], lines[..2]);
        Assert.Contains("UID:abc@gardano", lines);
        Assert.Contains("DTSTAMP:20260301T120000Z", lines);
        // Semicolons and commas in text values are backslash-escaped.
        Assert.Contains(@"SUMMARY:Stand-up\; team\, room", lines);
        // Start and end carry no Z, so the times stay local to whoever imports them.
        Assert.Contains("DTSTART:20260316T090000", lines);
        Assert.Contains("DTEND:20260316T091500", lines);
        Assert.Contains("RRULE:FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE", lines);
        // The alarm is these five lines in this order; RemindBefore 10 becomes TRIGGER:-PT10M.
        Assert.Equal(["BEGIN:VALARM", "ACTION:DISPLAY", @"DESCRIPTION:Stand-up\; team\, room", "TRIGGER:-PT10M", "END:VALARM"],
            lines.SkipWhile(l => l != "BEGIN:VALARM").Take(5));
        // The link percent-encodes both the title and the whole RRULE, including its colons,
        // equals signs and commas.
        Assert.Equal(
            "https://calendar.google.com/calendar/render?action=TEMPLATE&text=Stand-up%3B%20team%2C%20room"
            + "&dates=20260316T090000/20260316T091500&recur=RRULE%3AFREQ%3DWEEKLY%3BINTERVAL%3D2%3BBYDAY%3DMO%2CWE",
            CalendarTargets.GoogleLink(s));

        // No end: the default half-hour block; a schedule with its reminder off has no alarm.
        s = new Schedule { Id = "m", Text = "rent", Due = new(2026, 3, 31, 8, 0, 0),
            Repeat = new RepeatRule(RepeatKind.Monthly, DayOfMonth: 31), RemindBefore = 0, NoReminder = true };
        lines = CalendarTargets.ICalendar(s, DateTime.UnixEpoch).Split("\r\n");
        // With no End, the event is half an hour long: 08:00 to 08:30.
        Assert.Contains("DTEND:20260331T083000", lines);
        Assert.Contains("RRULE:FREQ=MONTHLY;BYMONTHDAY=31", lines);
        // NoReminder suppresses the alarm.
        Assert.DoesNotContain("BEGIN:VALARM", lines);
    }

    [Fact]
    public void AllDayEvents_EndOnTheNextDay()
    {
        var s = new Schedule { Id = "d", Text = "Holiday", Due = new(2026, 12, 31, 9, 0, 0), AllDay = true };
        var lines = CalendarTargets.ICalendar(s, DateTime.UnixEpoch).Split("\r\n");
        Assert.Contains("DTSTART;VALUE=DATE:20261231", lines);
        // An all-day end is the following date and is exclusive, so 31 Dec 2026 ends on 1 Jan
        // 2027, across the year boundary.
        Assert.Contains("DTEND;VALUE=DATE:20270101", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("RRULE") || l.StartsWith("BEGIN:VALARM"));
        Assert.EndsWith("&text=Holiday&dates=20261231/20270101", CalendarTargets.GoogleLink(s));

        // Normalize trims and lower-cases; "ical" and null both map to "outlook".
        Assert.Equal(["google", "outlook", "outlook", "outlook"],
            new[] { " Google ", "OUTLOOK", "ical", null }.Select(CalendarTargets.Normalize));
    }
}

/// <summary>
/// XDG_CONFIG_HOME is process-wide, so every test that changes it shares this collection and runs
/// one at a time.
/// </summary>
[Collection("AppData")]
public sealed class AppSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gardano-appdata-").FullName;
    /// <summary>
    /// The previous value is kept so Dispose can restore it, even when it was unset.
    /// </summary>
    private readonly string? _saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _saved);
        Directory.Delete(_dir, recursive: true);
    }

    private string WriteSettings(string json)
    {
        string file = Path.Combine(_dir, "Gardano", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, json);
        return file;
    }

    [Fact]
    public void Load_MigratesAnOlderFile()
    {
        // The redirect works only where ApplicationData is read from XDG_CONFIG_HOME; elsewhere
        // this fails with the message rather than touching the real settings.
        Assert.True(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) == _dir,
            "ApplicationData does not follow XDG_CONFIG_HOME on this host");
        string file = WriteSettings("""
            {
              "todoDefaultHour": 7,
              "ScheduleDefaultHour": 11,
              "ToolbarItems": [ { "Key": "translate", "Enabled": true }, { "Key": "pin", "Enabled": false } ],
              "CalendarTarget": "ical",
              "PrimaryLanguage": "ja"
            }
            """);

        var settings = AppSettings.Load();
        Assert.Equal(7, settings.ScheduleDefaultHour);
        Assert.Null(settings.LegacyScheduleDefaultHour);
        Assert.Equal([("pin", false), ("copy", true), ("schedule", true)],
            settings.ToolbarItems.Select(i => (i.Key, i.Enabled)));
        Assert.Equal("outlook", settings.CalendarTarget);
        Assert.Equal("ja", settings.PrimaryLanguage);

        // Saving drops the legacy name, and the file reads back the same.
        settings.Save();
        Assert.DoesNotContain("todoDefaultHour", File.ReadAllText(file));
        Assert.Equal(7, AppSettings.Load().ScheduleDefaultHour);

        File.WriteAllText(file, "{ broken");
        // Unparseable JSON loads defaults instead of throwing.
        Assert.Equal(DateExtractor.DefaultHour, AppSettings.Load().ScheduleDefaultHour);
    }

    [Fact]
    public void Load_ReadsTheCamelCaseNamesTheReadmeDocuments()
    {
        // README: point the app at the gateway with "gatewayUrl" in settings.json.
        WriteSettings("""{ "gatewayUrl": "http://127.0.0.1:5080", "calendarTarget": "google", "scheduleDefaultHour": 8 }""");
        var settings = AppSettings.Load();
        Assert.Equal("http://127.0.0.1:5080", settings.GatewayUrl);
        Assert.Equal("google", settings.CalendarTarget);
        Assert.Equal(8, settings.ScheduleDefaultHour);
    }
}

public sealed class LearnedPathsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gardano-learned-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void LearnSaveLoad_RoundTripsIgnoringTheAppNamesCase()
    {
        // The "sub" folder does not exist yet, so Load must accept a missing file and Save must
        // create the folder.
        string file = Path.Combine(_dir, "sub", "learned-paths.json");
        var paths = LearnedPaths.Load(file);
        Assert.Null(paths.Lookup("WINWORD"));
        paths.Learn("WINWORD", LearnedPaths.Uia);
        paths.Learn("winword", LearnedPaths.Clipboard); // the last one wins, whatever the case
        paths.Learn("Code", LearnedPaths.Uia);
        // Null and empty app names are ignored rather than stored.
        paths.Learn(null, LearnedPaths.Uia);
        paths.Learn("", LearnedPaths.Uia);
        paths.Save();

        var again = LearnedPaths.Load(file);
        Assert.Equal(LearnedPaths.Clipboard, again.Lookup("WinWord"));
        Assert.Equal(LearnedPaths.Uia, again.Lookup("CODE"));
        Assert.Null(again.Lookup(null));
        Assert.Null(again.Lookup("notepad"));

        // A malformed file loads as empty.
        File.WriteAllText(file, "[1,2");
        Assert.Null(LearnedPaths.Load(file).Lookup("Code"));
    }
}
