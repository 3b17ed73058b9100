/*
 * Turns one short Chinese or English message into at most one schedule candidate: a due DateTime,
 * an optional repeat rule, and flags for an implied time or a past date. Extract normalizes
 * whitespace and rejects long or link-like input. It then runs five day scanners (repeat,
 * absolute, relative, weekday, interval) whose hits compete leftmost-then-longest, and pairs the
 * winning day with the nearest clock phrase. The day and clock combine into a due time. That time
 * is rolled forward for repeats, and rejected or rounded up when it has already passed. The
 * candidate is dropped when the text left after cutting out the matched phrases carries too little
 * meaning.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Gardano.Tools;

/// <summary>Bilingual (ZH-CN + EN) natural-language schedule extractor.
/// Pure function over text and a reference "now" — no storage, no network.
/// Relative expressions resolve against <c>now</c> by local wall clock.</summary>
internal static class DateExtractor
{
    /// <summary>
    /// Measured on the normalized text; longer input yields no candidate at all rather than a
    /// partial parse.
    /// </summary>
    private const int MaxInputLength = 500;
    /// <summary>
    /// Cap keeps this many characters of the stored text and appends an ellipsis, so a
    /// 500-character message is stored as 200 characters plus "…".
    /// </summary>
    private const int MaxTextLength = 200;

    /// <summary>The hour a schedule gets when its text names a day but no time.</summary>
    public const int DefaultHour = 9;

    /// <summary>Most characters allowed between a date phrase and the time
    /// paired with it.</summary>
    private const int TimeSearchWindow = 12;
    /// <summary>
    /// Shared by AbsEnMonthDay and AbsEnDayMonth; EnMonth maps whichever form matched by its first
    /// three letters, so "sept" reads as "sep" and gives 9.
    /// </summary>
    private const string MonthNames = "january|jan|february|feb|march|mar|april|apr|may|june|jun|july|jul|august|aug|september|sept|sep|october|oct|november|nov|december|dec";

    // ── orchestration ────────────────────────────────────────────

    /// <summary>Extract a single schedule intent from <paramref name="raw"/>,
    /// or null when nothing date- or time-like is present, or when nothing
    /// meaningful is left once the date and time are taken out. Among date
    /// hits the leftmost wins, then the longest.
    /// defaultHour applies when the text gives no time.</summary>
    public static ScheduleCandidate? Extract(string? raw, DateTime now, int defaultHour = DefaultHour)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // Every Start/Length recorded later by a scanner indexes this string, and the same string
        // is what gets capped and stored.
        string t = Normalize(raw);
        if (t.Length > MaxInputLength || t.Length == 0)
        {
            return null;
        }
        if (LooksLikeUrlOrPath(t))
        {
            return null;
        }

        // The date is found first because FindTime uses its position to pick the clock phrase
        // closest to it.
        DateHit? date = FindDate(t, now);
        TimeHit? time = FindTime(t, date);
        if (date is null && time is null)
        {
            return null;
        }

        RepeatRule? repeat = null;
        bool past = false;
        DateOnly day;
        if (date is not null)
        {
            day = date.Date;
            repeat = date.Repeat;
            past = date.Past;
        }
        else
        {
            // Time-only phrase: anchor on today.
            day = DateOnly.FromDateTime(now);
        }

        // True only when neither an explicit clock nor an implied hour (今晚, tonight) was found, so
        // the time falls back to defaultHour, clamped to 0–23.
        bool timeImplied = time is null && date?.ImpliedTime is null;
        TimeOnly hm = time?.Time ?? date?.ImpliedTime
            ?? new TimeOnly(Math.Clamp(defaultHour, 0, 23), 0);
        // A bare clock after an evening word (今晚8点, tonight at 8) is in the evening.
        if (time is not null && date?.ImpliedTime is { Hour: >= 12 } && hm.Hour is >= 1 and <= 11)
        {
            hm = hm.AddHours(12);
        }
        var due = day.ToDateTime(hm);

        // If a repeating rule's time already passed, roll its first
        // occurrence forward.
        if (repeat is { Kind: not RepeatKind.None } r && due <= now)
        {
            due = ScheduleRepeat.NextDue(due, r) ?? due;
        }

        // A time-only phrase whose time has already passed today gives no
        // candidate; it is never silently rolled off into tomorrow.
        if (date is null && due <= now)
        {
            return null;
        }
        // A default-hour time that has passed is moved to the next 5-minute mark, but days flagged
        // past (昨天, last friday) keep their time. Example: "今天 买菜" at 10:02 gives 09:00, which
        // becomes 10:05.
        if (timeImplied && !past && due <= now)
        {
            due = RoundUpTo5Minutes(now);
        }

        var spans = new List<(int Start, int Length)>();
        if (date is not null)
        {
            spans.Add((date.Start, date.Length));
        }
        if (time is not null)
        {
            spans.Add((time.Start, time.Length));
        }
        // Removing the date and time must leave a task: "明天8点" alone leaves nothing and yields
        // null, while "明天8点 开会" leaves 开会.
        if (!HasMeaning(RemoveSpans(t, spans)))
        {
            return null;
        }

        // The matched date and time text, in reading order, joined with a space; the stored text
        // itself stays the whole normalized message, capped.
        string removed = string.Join(" ", spans.OrderBy(s => s.Start).Select(s => t.Substring(s.Start, s.Length)));
        return new ScheduleCandidate(Cap(t), removed, due, timeImplied, repeat, past);
    }

    /// <summary>
    /// Every scanner runs over the whole text and each hit is compared in turn, so the winner does
    /// not depend on which scanner finds it first unless two hits tie exactly.
    /// </summary>
    private static DateHit? FindDate(string t, DateTime now)
    {
        DateHit? best = null;
        foreach (DateHit h in MatchRepeat(t, now)
            .Concat(MatchAbsolute(t, now))
            .Concat(MatchRelative(t, now))
            .Concat(MatchWeekday(t, now))
            .Concat(MatchInterval(t, now)))
        {
            // A hit with the same start and length as the current best does not replace it, so the
            // earlier scanner wins ties. Example: 每周一 yields a repeat hit at 0 and a weekday hit
            // 周一 at 1, and the leftmost repeat hit wins.
            if (best is null || h.Start < best.Start || (h.Start == best.Start && h.Length > best.Length))
            {
                best = h;
            }
        }
        return best;
    }

    // ── day scanners ─────────────────────────────────────────────

    private static IEnumerable<DateHit> MatchRepeat(string t, DateTime now)
    {
        // Each repeat hit starts from today with a count from ParseCount or ParseEnCount (1 when
        // omitted, clamped to 1–99); the anchor moves off today only when a weekday, day of month
        // or month/day is named.
        var today = DateOnly.FromDateTime(now);
        // zh: every N days/weeks/months/years from today, clock from today
        foreach (Match m in CnEveryDay.Matches(t))
        {
            // 每隔两天 and 每两天 both give n = 2; a bare 每天 gives 1.
            int n = ParseCount(m.Groups["n"].Value);
            yield return new DateHit(m.Index, m.Length, today, new RepeatRule(RepeatKind.Daily, n));
        }
        foreach (Match m in CnEveryWeek.Matches(t))
        {
            int n = ParseCount(m.Groups["n"].Value);
            var wds = ParseWeekdays(m.Groups["wd"].Value);
            // With named weekdays, the anchor is the next occurrence, today included, of wds[0],
            // the earliest listed day in Monday-first order.
            DateOnly anchor = wds is { Length: > 0 } ? NextWeekday(today, wds[0]) : today;
            yield return new DateHit(m.Index, m.Length, anchor, new RepeatRule(RepeatKind.Weekly, n, wds));
        }
        foreach (Match m in CnEveryMonth.Matches(t))
        {
            int n = ParseCount(m.Groups["n"].Value);
            // Without digits, the day of month is today's; MonthDay clamps it to the month's
            // length and rolls to next month when it has passed, so 每月5号 on the 20th anchors on
            // the 5th of next month.
            int dom = m.Groups["dom"].Success ? int.Parse(m.Groups["dom"].Value) : today.Day;
            DateOnly anchor = MonthDay(today, dom, true);
            yield return new DateHit(m.Index, m.Length, anchor, new RepeatRule(RepeatKind.Monthly, n, DayOfMonth: dom));
        }
        foreach (Match m in CnEveryYear.Matches(t))
        {
            int n = ParseCount(m.Groups["n"].Value);
            DateOnly anchor = today;
            if (m.Groups["m"].Success)
            {
                int mo = int.Parse(m.Groups["m"].Value);
                int d = int.Parse(m.Groups["d"].Value);
                var ymd = YearDay(today.Year, mo, d);
                // A named month/day anchors on this year's date if still ahead (today included),
                // else on next year's; when neither year has that date (2月29日), the anchor stays
                // today.
                anchor = ymd is { } y && y >= today ? y : (YearDay(today.Year + 1, mo, d) ?? today);
            }
            yield return new DateHit(m.Index, m.Length, anchor, new RepeatRule(RepeatKind.Yearly, n));
        }
        foreach (Match m in EnEveryWeekday.Matches(t))
        {
            if (ParseWeekdayWord(m.Groups["wd"].Value) is { } wd)
            {
                yield return new DateHit(m.Index, m.Length, NextWeekday(today, wd),
                    new RepeatRule(RepeatKind.Weekly, 1, [wd]));
            }
        }
        foreach (Match m in EnEveryUnit.Matches(t))
        {
            // EnEveryUnit also matches a bare unit such as "week" in "this week"; those matches
            // carry no "every" and are skipped here.
            if (!m.Value.TrimStart().StartsWith("every", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string unit = m.Groups["unit"].Value.ToLowerInvariant();
            // "every 2 weeks" gives Weekly with n = 2; "every month" gives n = 1.
            int n = m.Groups["n"].Success ? ParseEnCount(m.Groups["n"].Value) : 1;
            RepeatKind kind = unit.StartsWith("day", StringComparison.Ordinal) ? RepeatKind.Daily
                : unit.StartsWith("week", StringComparison.Ordinal) ? RepeatKind.Weekly
                : unit.StartsWith("month", StringComparison.Ordinal) ? RepeatKind.Monthly
                : RepeatKind.Yearly;
            yield return new DateHit(m.Index, m.Length, today, new RepeatRule(kind, n));
        }
        foreach (Match m in EnEveryWord.Matches(t))
        {
            // "yearly" and "annually" both fall to the default arm, Yearly.
            RepeatKind kind = m.Groups["word"].Value.ToLowerInvariant() switch
            {
                "daily" => RepeatKind.Daily,
                "weekly" => RepeatKind.Weekly,
                "monthly" => RepeatKind.Monthly,
                _ => RepeatKind.Yearly
            };
            yield return new DateHit(m.Index, m.Length, today, new RepeatRule(kind));
        }
    }

    /// <summary>
    /// Only forms with an explicit year can be flagged past; month/day forms without a year go
    /// through MonthDayInFuture and land today or later. Impossible days such as 2026-02-30 produce
    /// no hit.
    /// </summary>
    private static IEnumerable<DateHit> MatchAbsolute(string t, DateTime now)
    {
        DateOnly today = DateOnly.FromDateTime(now);
        foreach (Match m in AbsYearFirst.Matches(t))
        {
            if (YearDay(int.Parse(m.Groups["y"].Value), int.Parse(m.Groups["m"].Value),
                    int.Parse(m.Groups["d"].Value))
                is { } d)
            {
                yield return new DateHit(m.Index, m.Length, d, Past: d < today);
            }
        }
        // Month comes first here, so 7/5/2026 is 5 July; AbsBareMonthDay's lookarounds keep it
        // from also matching the 7/5 inside this form.
        foreach (Match m in AbsSlashWithYear.Matches(t))
        {
            if (YearDay(int.Parse(m.Groups["y"].Value), int.Parse(m.Groups["m"].Value),
                    int.Parse(m.Groups["d"].Value))
                is { } d)
            {
                yield return new DateHit(m.Index, m.Length, d, Past: d < today);
            }
        }
        foreach (Match m in AbsCnMonthDay.Matches(t))
        {
            if (MonthDayInFuture(today, int.Parse(m.Groups["m"].Value),
                    int.Parse(m.Groups["d"].Value))
                is { } d)
            {
                yield return new DateHit(m.Index, m.Length, d);
            }
        }
        // Example on 8 August: "7/5" resolves to 5 July next year, and "12-25" to 25 December this
        // year.
        foreach (Match m in AbsBareMonthDay.Matches(t))
        {
            if (MonthDayInFuture(today, int.Parse(m.Groups["m"].Value),
                    int.Parse(m.Groups["d"].Value))
                is { } d)
            {
                yield return new DateHit(m.Index, m.Length, d);
            }
        }
        foreach (Match m in AbsEnMonthDay.Matches(t))
        {
            if (EnMonth(m.Groups["mon"].Value) is { } mo)
            {
                int d = int.Parse(m.Groups["d"].Value);
                // With a year, the date stands even if it has passed, and is flagged; without one,
                // it rolls forward like the Chinese month/day form.
                var ymd = m.Groups["y"].Success
                    ? YearDay(int.Parse(m.Groups["y"].Value), mo, d)
                    : MonthDayInFuture(today, mo, d);
                if (ymd is { } day)
                {
                    yield return new DateHit(m.Index, m.Length, day, Past: day < today);
                }
            }
        }
        foreach (Match m in AbsEnDayMonth.Matches(t))
        {
            if (EnMonth(m.Groups["mon"].Value) is { } mo)
            {
                int d = int.Parse(m.Groups["d"].Value);
                var ymd = m.Groups["y"].Success
                    ? YearDay(int.Parse(m.Groups["y"].Value), mo, d)
                    : MonthDayInFuture(today, mo, d);
                if (ymd is { } day)
                {
                    yield return new DateHit(m.Index, m.Length, day, Past: day < today);
                }
            }
        }
    }

    /// <summary>
    /// Each table word counts only at its first occurrence, found by ordinal search
    /// (case-insensitive for English). The hit's day is today plus the table offset, and the table
    /// hour, if any, becomes ImpliedTime. Example: 大后天 yields hits for 大后天 at 0 and 后天 at 1, and
    /// FindDate keeps the leftmost.
    /// </summary>
    private static IEnumerable<DateHit> MatchRelative(string t, DateTime now)
    {
        DateOnly today = DateOnly.FromDateTime(now);
        foreach ((string word, int offset, bool past, int? hour) in CnRelative)
        {
            int at = t.IndexOf(word, StringComparison.Ordinal);
            if (at < 0)
            {
                continue;
            }
            yield return new DateHit(at, word.Length, today.AddDays(offset), null, past, hour is { } h ? new TimeOnly(h, 0) : null);
        }
        foreach ((string word, int offset, bool past, int? hour) in EnRelative)
        {
            int at = t.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
            {
                continue;
            }
            yield return new DateHit(at, word.Length, today.AddDays(offset), null, past, hour is { } h ? new TimeOnly(h, 0) : null);
        }
    }

    /// <summary>
    /// Chinese weekdays need 周, 星期 or 礼拜 before the numeral; English ones can be full names,
    /// abbreviations or prefixed, and both go through ResolveWeekday.
    /// </summary>
    private static IEnumerable<DateHit> MatchWeekday(string t, DateTime now)
    {
        DateOnly today = DateOnly.FromDateTime(now);
        foreach (Match m in CnWeekdayRe.Matches(t))
        {
            if (TryCnWeekday(m.Groups["wd"].Value[0], out DayOfWeek wd))
            {
                var (d, past) = ResolveWeekday(today, m.Groups["pre"].Value, wd);
                yield return new DateHit(m.Index, m.Length, d, null, past);
            }
        }
        foreach (Match m in EnWeekdayRe.Matches(t))
        {
            if (ParseWeekdayWord(m.Groups["wd"].Value) is { } wd)
            {
                // A bare token of three letters or fewer (sat, sun, wed) is skipped unless a dot
                // follows it. The dot is checked both inside and just after the match because \b
                // after the optional dot holds only when a word character follows, so "fri." at
                // the end leaves the dot outside.
                if (m.Groups["pre"].Value.Length == 0
                    && m.Groups["wd"].Value.Length <= 3
                    && !m.Value.EndsWith('.')
                    && (m.Index + m.Length >= t.Length || t[m.Index + m.Length] != '.'))
                {
                    continue; // a bare 3-letter token is usually an acronym
                }
                // English prefixes are mapped to Chinese ones so one resolver serves both
                // languages; "coming" maps to none and resolves as the next occurrence, today
                // included.
                var (d, past) = ResolveWeekday(today, m.Groups["pre"].Value.ToLowerInvariant() switch
                {
                    "last" => "上", "this" => "这", "next" => "下", _ => ""
                }, wd);
                yield return new DateHit(m.Index, m.Length, d, null, past);
            }
        }
    }

    /// <summary>
    /// The Chinese form needs a trailing 后 (3天后, 两个月之后); the English form is "in N units" or "next
    /// week/month/year". Months go through AddMonthsClamped, so from 31 January "1个月后" gives the
    /// last day of February.
    /// </summary>
    private static IEnumerable<DateHit> MatchInterval(string t, DateTime now)
    {
        DateOnly today = DateOnly.FromDateTime(now);
        foreach (Match m in CnInterval.Matches(t))
        {
            // ParseCount clamps to 1–99, so 0天后 means tomorrow and 两个星期后 means 14 days.
            int n = ParseCount(m.Groups["n"].Value);
            string unit = m.Groups["unit"].Value;
            // 天/日 shift days, 周/星期 weeks, 月 months, 年 years.
            DateOnly d = unit is "天" or "日" ? today.AddDays(n)
                : unit.Contains('周') || unit.Contains("星期") ? today.AddDays(7 * n)
                : unit.Contains('月') ? AddMonthsClamped(today, n)
                : today.AddYears(n);
            yield return new DateHit(m.Index, m.Length, d);
        }
        foreach (Match m in EnInterval.Matches(t))
        {
            if (m.Groups["unit2"].Success)
            {
                DateOnly d = m.Groups["unit2"].Value.ToLowerInvariant() switch
                {
                    "week" => ThisWeekWeekday(today, DayOfWeek.Monday).AddDays(7),
                    "month" => AddMonthsClamped(today, 1),
                    _ => today.AddYears(1),
                };
                yield return new DateHit(m.Index, m.Length, d);
            }
            else
            {
                // "in a week" reads the article as 1 through ParseEnCount.
                int n = ParseEnCount(m.Groups["n"].Value);
                string unit = m.Groups["unit"].Value.ToLowerInvariant();
                DateOnly d = unit.StartsWith("day") ? today.AddDays(n)
                    : unit.StartsWith("week") ? today.AddDays(7 * n)
                    : unit.StartsWith("month") ? AddMonthsClamped(today, n)
                    : today.AddYears(n);
                yield return new DateHit(m.Index, m.Length, d);
            }
        }
    }

    // ── time ─────────────────────────────────────────────────────

    private static TimeHit? FindTime(string t, DateHit? date)
    {
        // Every clock phrase from the four time regexes goes into one list before one is chosen.
        // With a date, only clocks within TimeSearchWindow of it count, so a clock far away in a
        // long message leaves time null and the day takes the implied or default hour.
        var hits = new List<TimeHit>();
        foreach (Match m in CnHm.Matches(t))
        {
            // Reads 24-hour h:mm or h：mm with an optional Chinese period, so 下午3:30 gives 15:30.
            if (ParseClock(int.Parse(m.Groups["h"].Value), int.Parse(m.Groups["m"].Value), m.Groups["period"].Value, null, out TimeOnly tm))
            {
                hits.Add(new TimeHit(m.Index, m.Length, tm));
            }
        }
        foreach (Match m in CnClock.Matches(t))
        {
            string period = m.Groups["period"].Value;
            bool frac = m.Groups["frac"].Success;
            string hour = m.Groups["h"].Value;
            // Digit hours such as 5点 count alone; numeral hours need a period such as 下午, or a
            // fraction such as 半.
            if (!char.IsDigit(hour[0]) && period.Length == 0 && !frac)
            {
                continue; // 五点 alone is prose, not a time
            }
            // TryCnHour reads numerals only up to 十二, so 二十点 gives no hit; digits pass through,
            // and ParseClock rejects hours above 23.
            if (TryCnHour(hour, out int h))
            {
                // Digits after 点 set the minutes directly, so 3点15 gives 3:15.
                int min = m.Groups["mi"].Success ? int.Parse(m.Groups["mi"].Value)
                    : m.Groups["frac"].Value switch { "半" => 30, "一刻" => 15, "三刻" => 45, _ => 0 };
                if (ParseClock(h, min, period, null, out TimeOnly tm))
                {
                    hits.Add(new TimeHit(m.Index, m.Length, tm));
                }
            }
        }
        // Needs am/pm; a leading "at" is part of the span and is removed with it, while a bare
        // "3:30" is left to CnHm.
        foreach (Match m in EnClock.Matches(t))
        {
            if (ParseClock(int.Parse(m.Groups["h"].Value),
                    m.Groups["m"].Success ? int.Parse(m.Groups["m"].Value) : 0,
                    null, m.Groups["ap"].Value, out TimeOnly tm))
            {
                hits.Add(new TimeHit(m.Index, m.Length, tm));
            }
        }
        // Midnight is 00:00 of the chosen day, so "tomorrow midnight" is the very start of
        // tomorrow.
        foreach (Match m in EnWordClock.Matches(t))
        {
            bool noon = m.Groups["w"].Value.Equals("noon", StringComparison.OrdinalIgnoreCase);
            hits.Add(new TimeHit(m.Index, m.Length, new TimeOnly(noon ? 12 : 0, 0)));
        }
        if (hits.Count == 0)
        {
            return null;
        }
        // Example: in "明天 下午3点 开会" the date ends at index 2 and the clock starts at 3, a distance
        // of 1, so it is paired.
        if (date is not null)
        {
            // Nearest candidate to the date phrase, within the search window.
            return hits.Where(h => Near(h, date)).OrderBy(h => DistanceTo(h, date)).ThenBy(h => h.Start)
                .ThenByDescending(h => h.Length).FirstOrDefault();
        }
        // On a shared start the longer hit wins, so "3:30 pm" beats the bare "3:30" inside it.
        return hits.OrderBy(h => h.Start).ThenByDescending(h => h.Length).First();
    }

    /// <summary>
    /// A clock starting before the date's end is measured from its own start to the date's start,
    /// and a later one from the date's end to its start. So "3pm tomorrow" gives 4, and a clock
    /// starting inside the date scores zero or less and ranks nearest.
    /// </summary>
    private static int DistanceTo(TimeHit h, DateHit d) =>
        h.Start < d.Start + d.Length ? d.Start - h.Start : h.Start - (d.Start + d.Length);

    private static bool Near(TimeHit h, DateHit d) => DistanceTo(h, d) <= TimeSearchWindow;

    /// <summary>Validate h:mm with an optional zh/en period or a.m./p.m. suffix.</summary>
    private static bool ParseClock(int hour, int minute, string? period, string? ampm, out TimeOnly time)
    {
        time = default;
        // Minutes are validated first, hours only after the period shift, so 下午13点 stays 13:00 and
        // 下午25点 fails.
        if (minute is < 0 or > 59)
        {
            return false;
        }
        // Dots are stripped so "p.m." and "pm" read alike; 下午/傍晚/晚上/夜里 count as pm and 凌晨 through
        // 上午 as am.
        bool pm = ampm?.Replace(".", "").StartsWith("p", StringComparison.OrdinalIgnoreCase) == true
            || period is "下午" or "傍晚" or "晚上" or "夜里";
        bool am = ampm?.Replace(".", "").StartsWith("a", StringComparison.OrdinalIgnoreCase) == true
            || period is "凌晨" or "清晨" or "早晨" or "早上" or "上午";
        // 12 a.m. is hour 0.
        if (hour == 12 && am)
        {
            hour = 0;
        }
        if (hour is >= 1 and <= 11 && pm)
        {
            // 3 p.m. or 下午3点 becomes 15; 12 p.m. is already in range and stays 12.
            hour += 12;
        }
        // 中午 is neither am nor pm: it moves 1–11 to the afternoon (中午1点 gives 13:00) and leaves 12
        // at noon.
        if (period == "中午" && hour is >= 1 and <= 11)
        {
            hour += 12;
        }
        if (hour is < 0 or > 23)
        {
            return false;
        }
        time = new TimeOnly(hour, minute);
        return true;
    }

    // ── normalization ────────────────────────────────────────────

    /// <summary>Collapse whitespace; keep everything else verbatim so match
    /// indices stay simple. Runs of spaces, tabs and line breaks become one space.</summary>
    private static string Normalize(string raw)
    {
        // Only space, tab, CR and LF are collapsed; other whitespace such as the ideographic space
        // is kept. A space is written only once sb holds something, so leading whitespace
        // disappears, and trailing whitespace is never flushed.
        var sb = new System.Text.StringBuilder(raw.Length);
        bool pendingSpace = false;
        foreach (char c in raw)
        {
            if (c is ' ' or '\t' or '\r' or '\n')
            {
                pendingSpace = true;
                continue;
            }
            if (pendingSpace && sb.Length > 0)
            {
                sb.Append(' ');
                pendingSpace = false;
            }
            sb.Append(c);
            pendingSpace = false;
        }
        // TrimEnd also drops trailing whitespace characters that the loop kept.
        return sb.ToString().TrimEnd();
    }

    private static string Cap(string s) => s.Length > MaxTextLength ? s[..MaxTextLength] + "…" : s;

    /// <summary>True when text should go to the link-entry flow instead:
    /// a scheme, www., or a backslash path (forward slashes are left to the
    /// date matchers — 7/5 is a date, not a path).</summary>
    private static bool LooksLikeUrlOrPath(string t) =>
        t.Contains("://", StringComparison.Ordinal)
        || t.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
        || (t.Contains('\\') && !t.Contains(' '));

    /// <summary>A candidate carries meaning beyond its date and time when it
    /// has Han characters (two or more) or at least three other letters.</summary>
    private static bool HasMeaning(string s)
    {
        // Example: "gym" (3 letters) and 买菜 (2 Han) count; "go" or a lone 去 does not; digits and
        // punctuation never count.
        int han = 0, letters = 0;
        foreach (char c in s)
        {
            // '一' is U+4E00, so this is the basic CJK Unified Ideographs block; letters outside
            // it, kana included, fall to char.IsLetter.
            if (c >= '一' && c <= '\u9FFF')
            {
                han++;
            }
            else if (char.IsLetter(c))
            {
                letters++;
            }
        }
        return han >= 2 || letters >= 3;
    }

    /// <summary>
    /// Spans are taken in start order and the cursor only moves forward, so overlapping spans are
    /// cut once. Example: "明天下午3点 开会" with spans (0,2) and (2,4) leaves " 开会".
    /// </summary>
    private static string RemoveSpans(string t, List<(int Start, int Length)> spans)
    {
        if (spans.Count == 0)
        {
            return t;
        }
        var sb = new System.Text.StringBuilder(t.Length);
        int cursor = 0;
        foreach ((int start, int length) in spans.OrderBy(s => s.Start))
        {
            if (start > cursor)
            {
                sb.Append(t, cursor, start - cursor);
            }
            cursor = Math.Max(cursor, start + length);
        }
        if (cursor < t.Length)
        {
            sb.Append(t, cursor, t.Length - cursor);
        }
        return sb.ToString();
    }

    private static DateTime RoundUpTo5Minutes(DateTime now)
    {
        // Seconds are dropped, then the time moves to the next multiple of 5 minutes strictly
        // after the trimmed minute: 10:02:40 gives 10:05 and 10:05:30 gives 10:10, which is always
        // after now and can cross midnight.
        var trimmed = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, now.Kind);
        return trimmed.AddMinutes(5 - trimmed.Minute % 5);
    }

    // ── parsing helpers ──────────────────────────────────────────

    private static int ParseCount(string s)
    {
        // An empty group means the count was omitted, as in 每天, so it is 1.
        if (string.IsNullOrEmpty(s))
        {
            return 1;
        }
        if (int.TryParse(s, out int v))
        {
            // Digit counts are clamped, so 每100天 repeats every 99 days.
            return Math.Clamp(v, 1, 99);
        }
        // Numerals with 十 (十五, 二十, 三十五) are read here; any other that TryCnHour rejects falls
        // back to 1.
        int ten = s.IndexOf('十'), tens = 1;
        // Computes tens*10 + ones: in 三十五, 三 before 十 gives 3 and 五 after gives 5, making 35; with
        // 十 first, tens stays 1, so 十五 is 15.
        if (ten >= 0 && (ten == 0 || TryCnHour(s[..ten], out tens)))
        {
            return Math.Clamp(tens * 10 + (ten + 1 < s.Length && TryCnHour(s[(ten + 1)..], out int ones) ? ones : 0), 1, 99);
        }
        // Without 十, a single numeral such as 两 gives 2; anything TryCnHour rejects becomes 1.
        return Math.Clamp(TryCnHour(s, out int n) ? n : 1, 1, 99);
    }

    /// <summary>
    /// Digits are clamped to 1–99; a, an and one through ten map to their values; any other word
    /// gives 1.
    /// </summary>
    private static int ParseEnCount(string s) =>
        int.TryParse(s, out int v) ? Math.Clamp(v, 1, 99) : s.ToLowerInvariant() switch
        {
            "a" or "an" or "one" => 1,
            "two" => 2,
            "three" => 3,
            "four" => 4,
            "five" => 5,
            "six" => 6,
            "seven" => 7,
            "eight" => 8,
            "nine" => 9,
            "ten" => 10,
            _ => 1
        };

    /// <summary>Decimal digits, or the Chinese numerals 一–十 (两 for 2)
    /// and 十一/十二.</summary>
    private static bool TryCnHour(string s, out int value)
    {
        // Returns 0 for characters outside 一–九 and 两, which the checks below treat as failure.
        int Digit(char c) => c switch
        {
            '一' => 1, '二' => 2, '两' => 2, '三' => 3, '四' => 4,
            '五' => 5, '六' => 6, '七' => 7, '八' => 8, '九' => 9, _ => 0
        };
        value = 0;
        if (s.Length == 0)
        {
            return false;
        }
        // Any decimal string is accepted here without a range check; callers apply their own
        // limits, with ParseClock rejecting hours above 23 and ParseCount clamping.
        if (int.TryParse(s, out int v))
        {
            value = v;
            return true;
        }
        if (s == "十")
        {
            value = 10;
            return true;
        }
        if (s == "两")
        {
            value = 2;
            return true;
        }
        if (s.Length == 2 && s[0] == '十')
        {
            value = 10 + Digit(s[1]);
            // 十一 and 十二 pass; a second character outside 一–九 adds 0 and yields 十 = 10.
            return value > 0 && value <= 12;
        }
        // A single numeral must be one of 一–九 or 两, giving 1–9.
        if (s.Length == 1)
        {
            value = Digit(s[0]);
            return value > 0;
        }
        return false;
    }

    private static bool TryCnWeekday(char c, out DayOfWeek wd)
    {
        // -1 is no DayOfWeek member, so it marks a character with no weekday.
        wd = c switch
        {
            '一' => DayOfWeek.Monday,
            '二' => DayOfWeek.Tuesday,
            '三' => DayOfWeek.Wednesday,
            '四' => DayOfWeek.Thursday,
            '五' => DayOfWeek.Friday,
            '六' => DayOfWeek.Saturday,
            '天' or '日' => DayOfWeek.Sunday,
            _ => (DayOfWeek)(-1)
        };
        return (int)wd >= 0;
    }

    /// <summary>Weekday numerals after 每周 (每周一三), ordered Monday..Sunday;
    /// null when none were given.</summary>
    private static DayOfWeek[]? ParseWeekdays(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }
        var list = new List<DayOfWeek>();
        foreach (char c in s)
        {
            if (TryCnWeekday(c, out DayOfWeek d) && !list.Contains(d))
            {
                list.Add(d);
            }
        }
        // The key (d+6)%7 puts Monday at 0 and Sunday at 6, so 每周日一 gives [Monday, Sunday];
        // repeated numerals were already dropped.
        return list.Count > 0 ? list.OrderBy(d => ((int)d + 6) % 7).ToArray() : null;
    }

    private static DayOfWeek? ParseWeekdayWord(string s) => s.ToLowerInvariant() switch
    {
        "monday" or "mon" => DayOfWeek.Monday,
        "tue" or "tuesday" or "tues" => DayOfWeek.Tuesday,
        "wed" or "wednesday" => DayOfWeek.Wednesday,
        "thu" or "thur" or "thursday" or "thurs" => DayOfWeek.Thursday,
        "friday" or "fri" => DayOfWeek.Friday,
        "sat" or "saturday" => DayOfWeek.Saturday,
        "sunday" or "sun" => DayOfWeek.Sunday,
        _ => null
    };

    private static int? EnMonth(string s)
    {
        // Only the first three letters are parsed against invariant "MMM" abbreviations, so
        // "september", "sept" and "sep" all give 9.
        string three = s.Length >= 3 ? s[..3] : s;
        return DateTime.TryParseExact(three, "MMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt)
            ? dt.Month
            : null;
    }

    /// <summary>Resolve wd against today: no prefix means the next occurrence
    /// (today included); prefixes use Monday-start weeks.
    /// 下 = this week + 1, 上 = this week - 1, 这/本 = this week (flagged
    /// past when already gone).</summary>
    private static (DateOnly Date, bool Past) ResolveWeekday(DateOnly today, string pre, DayOfWeek wd)
    {
        // Example on a Wednesday: 上周五 is this week's Friday minus 7, five days ago and flagged
        // past; 这周一 is two days ago and flagged past; a plain 周三 is today.
        switch (pre)
        {
            case "next":
            case "coming":
            case "下":
                return (ThisWeekWeekday(today, wd).AddDays(7), false);
            case "last":
            case "上":
                return (ThisWeekWeekday(today, wd).AddDays(-7), true);
            case "this":
            case "本":
            case "这":
                DateOnly d = ThisWeekWeekday(today, wd);
                return (d, d < today);
            default:
                return (NextWeekday(today, wd), false);
        }
    }

    /// <summary>
    /// Moves 0–6 days forward, today included: from Wednesday (3) to Monday (1) is (1 − 3 + 7) % 7
    /// = 5 days.
    /// </summary>
    private static DateOnly NextWeekday(DateOnly today, DayOfWeek wd) =>
        today.AddDays(((int)wd - (int)today.DayOfWeek + 7) % 7);

    /// <summary>
    /// Steps back (dow+6)%7 days to Monday, then forward to wd; because weeks start on Monday,
    /// "this Monday" on a Sunday is six days back.
    /// </summary>
    private static DateOnly ThisWeekWeekday(DateOnly today, DayOfWeek wd) =>
        today.AddDays(-(((int)today.DayOfWeek + 6) % 7)).AddDays(((int)wd + 6) % 7);

    /// <summary>Valid y/m/d → date, else null (2026-02-30).</summary>
    private static DateOnly? YearDay(int year, int month, int day)
    {
        // Month is checked first because DateTime.DaysInMonth throws for a month outside 1–12.
        if (month is < 1 or > 12)
        {
            return null;
        }
        if (day < 1 || day > DateTime.DaysInMonth(year, month))
        {
            return null;
        }
        return new DateOnly(year, month, day);
    }

    /// <summary>m月d日 / m/d style: this year if not yet past, else next year.</summary>
    private static DateOnly? MonthDayInFuture(DateOnly today, int month, int day)
    {
        DateOnly? thisYear = YearDay(today.Year, month, day);
        // Today counts as upcoming, so a date equal to today stays in this year.
        if (thisYear is { } d && d >= today)
        {
            return d;
        }
        // Next year may lack the day too (2月29日 before a common year), giving null and no hit.
        return YearDay(today.Year + 1, month, day);
    }

    /// <summary>N号/N日 clamped to the current month; when rollIfPast and the
    /// dom have already passed this month, the same day in the next month.</summary>
    private static DateOnly MonthDay(DateOnly today, int day, bool rollIfPast)
    {
        // The day is clamped to the month's length, so 31 in April becomes the 30th.
        var sameMonth = new DateOnly(today.Year, today.Month,
            Math.Clamp(day, 1, DateTime.DaysInMonth(today.Year, today.Month)));
        if (!rollIfPast || sameMonth >= today)
        {
            return sameMonth;
        }
        // The requested day is clamped again against next month's length rather than reusing this
        // month's clamped value.
        DateOnly next = today.AddMonths(1);
        return new DateOnly(next.Year, next.Month, Math.Clamp(day, 1, DateTime.DaysInMonth(next.Year, next.Month)));
    }

    private static DateOnly AddMonthsClamped(DateOnly d, int months)
    {
        DateOnly moved = d.AddMonths(months);
        // From 31 January, one month gives 28 February, or 29 in a leap year.
        int day = Math.Min(d.Day, DateTime.DaysInMonth(moved.Year, moved.Month));
        return new DateOnly(moved.Year, moved.Month, day);
    }

    // ── data ─────────────────────────────────────────────────────

    /// <summary>One date match for the greedy "leftmost, longest" choice in
    /// <see cref="FindDate"/>. Repeat carries a multi-day rule; Past marks a
    /// date already gone (昨天, last friday, an earlier absolute date);
    /// ImpliedTime is a morning/night modifier (明早/今晚) that seeds the clock
    /// when the message gave none.</summary>
    private sealed record DateHit(int Start, int Length, DateOnly Date, RepeatRule? Repeat = null,
        bool Past = false, TimeOnly? ImpliedTime = null);

    /// <summary>
    /// Start and Length index the normalized text, as DateHit's do.
    /// </summary>
    private sealed record TimeHit(int Start, int Length, TimeOnly Time);

    /// <summary>
    /// Accepts 每隔N天 as well as 每N天, and 日 as well as 天.
    /// </summary>
    private static readonly Regex CnEveryDay = new(@"每\s*(?:隔\s*)?(?<n>[一二两三四五六七八九十\d]+)?\s*[天日]", RegexOptions.Compiled);
    /// <summary>
    /// Several weekday numerals may follow, as in 每周一三五, and 礼拜 works like 周.
    /// </summary>
    private static readonly Regex CnEveryWeek = new(@"每\s*(?:隔\s*)?(?<n>[一二两三四五六七八九十\d]+)?\s*个?\s*(?:周|星期|礼拜)\s*(?<wd>[一二三四五六日天]+)?", RegexOptions.Compiled);
    /// <summary>
    /// Day of month is read from digits only: 每月15号 gives 15, while 每个月 falls back to today's day.
    /// </summary>
    private static readonly Regex CnEveryMonth = new(@"每\s*(?:隔\s*)?(?<n>[一二两三四五六七八九十\d]+)?\s*个?\s*月\s*(?<dom>\d{1,2})?\s*[日号]?", RegexOptions.Compiled);
    /// <summary>
    /// The optional month and day are digits only, as in 每年3月8日.
    /// </summary>
    private static readonly Regex CnEveryYear = new(@"每\s*(?:隔\s*)?(?<n>[一二两三四五六七八九十\d]+)?\s*个?\s*年\s*(?:(?<m>\d{1,2})\s*月\s*(?<d>\d{1,2})\s*[日号]?)?", RegexOptions.Compiled);
    private static readonly Regex EnEveryWeekday = new(@"\bevery\s+(?<wd>monday|tuesday|wednesday|thursday|friday|saturday|sunday|mon|tue|tues|wed|thu|thur|thurs|fri|sat|sun)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>day|week|month|year with an optional "every" prefix — only counted as
    /// a repeat when the match starts with "every".</summary>
    private static readonly Regex EnEveryUnit = new(@"\b(?:every\s+(?:(?<n>\d+|one|two|three|four|five|six|seven|eight|nine|ten|a|an)\s+)?)?(?<unit>days?|weeks?|months?|years?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex EnEveryWord = new(@"\b(?<word>daily|weekly|monthly|yearly|annually)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>2026-7-5 / 2026.7.5 / 2026年7月5日; valid day required via YearDay.</summary>
    private static readonly Regex AbsYearFirst = new(@"(?<y>\d{4})\s*[-/.年]\s*(?<m>\d{1,2})\s*[-/.月]\s*(?<d>\d{1,2})\s*[日号]?", RegexOptions.Compiled);
    /// <summary>7月5日 / 7月5号 — this year if upcoming, else next.</summary>
    private static readonly Regex AbsCnMonthDay = new(@"(?<m>\d{1,2})\s*月\s*(?<d>\d{1,2})\s*[日号]", RegexOptions.Compiled);
    /// <summary>7/5/2026 — month first, four-digit year last.</summary>
    private static readonly Regex AbsSlashWithYear = new(@"(?<m>\d{1,2})/(?<d>\d{1,2})/(?<y>\d{4})", RegexOptions.Compiled);
    /// <summary>7/5 or 7-5 not inside a longer digit/slash run; a trailing
    /// 的/%/人 reads as a ratio or count, not a date.</summary>
    private static readonly Regex AbsBareMonthDay = new(@"(?<![\d/])(?<m>\d{1,2})\s*[/\-]\s*(?<d>\d{1,2})(?![\d/])(?!\s*[的%％人])", RegexOptions.Compiled);
    /// <summary>
    /// The day may carry an ordinal suffix and a year may follow after a comma: "July 5th, 2026".
    /// </summary>
    private static readonly Regex AbsEnMonthDay = new($@"\b(?<mon>{MonthNames})\.?\s+(?<d>\d{{1,2}})(?:st|nd|rd|th)?(?:\s*,?\s*(?<y>\d{{4}}))?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The day-first form, as in "5 July 2026" or "5th jul.".
    /// </summary>
    private static readonly Regex AbsEnDayMonth = new($@"\b(?<d>\d{{1,2}})(?:st|nd|rd|th)?\s+(?<mon>{MonthNames})\.?(?:\s*,?\s*(?<y>\d{{4}}))?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>word, day offset, past flag, hour. Longest word first at each
    /// position (the scanner takes the leftmost start, then the longest).
    /// 明早/明晚/今早/今晚 carry their implied hour inline; explicit clocks
    /// supply their own times (明天7点, tomorrow 8pm).</summary>
    private static readonly (string Word, int Offset, bool Past, int? Hour)[] CnRelative =
        [("大后天", 3, false, null), ("大前天", -3, true, null), ("后天", 2, false, null), ("前天", -2, true, null),
         ("明早", 1, false, 8), ("明晚", 1, false, 20), ("明天", 1, false, null), ("明日", 1, false, null),
         ("今早", 0, false, 8), ("今晚", 0, false, 20), ("今天", 0, false, null), ("今日", 0, false, null),
         ("昨天", -1, true, null), ("昨日", -1, true, null)];
    /// <summary>
    /// "tonight" carries 20:00 like 今晚, so a bare clock after it is read as evening.
    /// </summary>
    private static readonly (string Word, int Offset, bool Past, int? Hour)[] EnRelative =
        [("tomorrow", 1, false, null), ("tonight", 0, false, 20), ("today", 0, false, null), ("yesterday", -1, true, null)];
    /// <summary>
    /// 本 and 这 both select the current Monday-start week.
    /// </summary>
    private static readonly Regex CnWeekdayRe = new(@"(?<pre>上|下|这|本)?\s*(?:周|星期|礼拜)\s*(?<wd>[一二三四五六日天])", RegexOptions.Compiled);
    /// <summary>A weekday word counts as a date when spelled out, preceded by
    /// last/this/next/coming, or followed by a dot (fri.); bare three-letter
    /// tokens are usually acronyms and don't count.</summary>
    private static readonly Regex EnWeekdayRe = new(@"\b(?<pre>last|this|next|coming)?\s*(?<wd>monday|tuesday|wednesday|thursday|friday|saturday|sunday|mon|tue|tues|wed|thu|thur|thurs|fri|sat|sun)\.?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The unit must come right before an optional 之 and then 后, so 两个星期后 reads 个星期 with n = 2,
    /// giving 14 days.
    /// </summary>
    private static readonly Regex CnInterval = new(@"(?<n>[一二两三四五六七八九十\d]+)\s*(?<unit>天|日|个月|个星期|周|月|年)\s*(?:之)?后", RegexOptions.Compiled);
    /// <summary>
    /// Either "in N unit" fills n and unit, or "next week/month/year" fills unit2, never both.
    /// </summary>
    private static readonly Regex EnInterval = new(@"\b(?:in\s+(?<n>\d+|one|two|three|four|five|six|seven|eight|nine|ten|a|an)\s+(?<unit>days?|weeks?|months?|years?)|next\s+(?<unit2>week|month|year))\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Accepts 時 and 时 as well as 点; the hour is digits or up to three numerals, later limited by
    /// TryCnHour.
    /// </summary>
    private static readonly Regex CnClock = new(@"(?<period>凌晨|清晨|早晨|早上|上午|中午|下午|傍晚|晚上|夜里)?\s*(?<h>\d{1,2}|[一二两三四五六七八九十]{1,3})\s*[点時时](?:(?<mi>\d{1,2})|(?<frac>半|一刻|三刻))?", RegexOptions.Compiled);
    /// <summary>
    /// The lookbehind sits after the optional period and keeps the hour from being the tail of a
    /// longer number or an earlier h:mm, so in 10:30:45 only 10:30 matches.
    /// </summary>
    private static readonly Regex CnHm = new(@"(?:(?<period>凌晨|清晨|早晨|早上|上午|中午|下午|傍晚|晚上|夜里)\s*)?(?<![\d:])(?<h>\d{1,2})[:：](?<m>\d{2})(?!\d)", RegexOptions.Compiled);
    /// <summary>
    /// Needs am/pm: "3pm" and "at 3:30 p.m." match, a bare "3" does not.
    /// </summary>
    private static readonly Regex EnClock = new(@"(?:\bat\s+)?(?<h>\d{1,2})(?::(?<m>\d{2}))?\s*(?<ap>a\.?m\.?|p\.?m\.?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A leading "at" is optional and, when present, is removed along with the word.
    /// </summary>
    private static readonly Regex EnWordClock = new(@"\b(?:at\s+)?(?<w>noon|midnight)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
