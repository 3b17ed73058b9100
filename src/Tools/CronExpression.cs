/*
 * Turns a cron-style string into a Markdown description in Chinese, or returns null when the text
 * is rejected; it accepts five fields, six fields with a leading seconds field, or an @ macro.
 * Describe screens the text, builds a Schedule through Parse, ParseField, AddSegment and TryNum,
 * then renders one line per field, a summary sentence and the next three run times. Next walks
 * calendar days and uses DayMatch, DomMatch and DowMatch for the day-of-month and weekday rules.
 * All state lives in each call; only the read-only name tables and the compiled regex are shared.
 */
namespace Gardano.Tools;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// cron 表达式解析。Unix 5 段 / Quartz|Spring 6 段 / 宏
public static class CronExpression
{
    /// <summary>
    /// TryNum maps MonthNames index i to month i + 1, so "JAN" is 1.
    /// </summary>
    private static readonly string[] MonthNames = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
    /// <summary>
    /// DowNames index is the weekday number, 0 = SUN, which matches the integer values of
    /// DayOfWeek; DowText is indexed the same way for output.
    /// </summary>
    private static readonly string[] DowNames = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
    private static readonly string[] DowText = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
    /// <summary>
    /// Every field must consist only of these characters, or ParseField returns null and Describe
    /// returns null.
    /// </summary>
    private static readonly Regex Literal = new(@"^[0-9A-Za-z*?,/\-#]+$", RegexOptions.Compiled);

    /// <summary>
    /// Any marks a whole-field * or ?; otherwise Values holds plain numbers. The day-of-month forms
    /// (L, L-n, nW, LW) return early, so each of them is the field's only content. LastDow and
    /// NthDow stay -1 unless a weekday nL or n#k was read.
    /// </summary>
    private sealed class Field
    {
        public readonly SortedSet<int> Values = new();
        public bool Any;
        public bool Last;
        public int LastOffset;
        public bool HasLastOffset;
        public int NearestWeekday;
        public bool HasNearestWeekday;
        public bool LastWeekdayOfMonth;
        public int LastDow = -1;
        public int NthDow = -1;
        public int Nth;
        public string Raw = "";
    }

    private sealed class Schedule
    {
        public bool Reboot;
        public bool HasSeconds;
        public Field Second = new(), Minute = new(), Hour = new(), Day = new(), Month = new(), Week = new();
    }

    private enum Kind { Second, Minute, Hour, Day, Month, Week }

    // 无识别度文本(如“表达式不变”)返回 null
    public static string? Describe(string text)
    {
        var raw = text.Trim();
        if (raw.Length > 200 || raw.Length == 0) return null;
        // Plain text with no cron markers, such as a lone number, is rejected before parsing.
        if (!LooksIntentional(raw)) return null;
        var s = Parse(raw);
        if (s == null) return null;

        var sb = new StringBuilder("**cron 表达式**\n\n");
        sb.Append('`').Append(raw).Append("`\n\n");
        if (s.Reboot)
        {
            sb.Append("- **含义**：系统启动时触发一次（`@reboot` 由启动流程触发，不是定时）");
            return sb.ToString();
        }
        if (s.HasSeconds) sb.Append("- **秒**：").Append(FieldText(s, Kind.Second)).Append('\n');
        sb.Append("- **分**：").Append(FieldText(s, Kind.Minute)).Append('\n');
        sb.Append("- **时**：").Append(FieldText(s, Kind.Hour)).Append('\n');
        sb.Append("- **日**：").Append(FieldText(s, Kind.Day)).Append('\n');
        sb.Append("- **月**：").Append(FieldText(s, Kind.Month)).Append('\n');
        sb.Append("- **周**：").Append(FieldText(s, Kind.Week)).Append('\n');
        // The note appears only when both day fields are restricted, which is the case DayMatch
        // combines with OR.
        if (!s.Day.Any && !s.Week.Any) sb.Append("\n> 日和周同时限定时按「或」匹配（cron 惯例）\n");
        sb.Append("\n**含义**：").Append(Summary(s));
        // Times are searched from the local clock; an empty list (for example "0 0 30 2 *", which
        // no February matches) leaves out the next-run section.
        var next = Next(s, DateTime.Now, 3);
        if (next.Count > 0)
        {
            var fmt = s.HasSeconds ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm";
            sb.Append("\n\n**接下来**：").Append(string.Join("、", next.Select(x => x.ToString(fmt, CultureInfo.InvariantCulture))));
        }
        return sb.ToString();
    }

    private static bool LooksIntentional(string raw)
    {
        if (raw.StartsWith('@')) return true;
        foreach (var f in Split(raw))
        {
            // This is only a screen: "hello world" passes it because of its l and w, then fails
            // Parse for having two fields. "0 0 1 1 1", made of digits only, is refused here even
            // though it would parse.
            if (f.IndexOfAny(new[] { '*', '?', '/', ',', '-', '#', 'L', 'l', 'W', 'w' }) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// A null separator array splits on any whitespace, and RemoveEmptyEntries lets runs of spaces
    /// count as one gap.
    /// </summary>
    private static string[] Split(string raw) => raw.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);

    private static Schedule? Parse(string raw)
    {
        var t = raw.Trim();
        if (t.StartsWith('@')) return Macro(t);
        var fields = Split(t);
        if (fields.Length is not (5 or 6)) return null;
        var s = new Schedule();
        var i = 0;
        // With six fields the first is seconds, and i shifts every later field by one.
        if (fields.Length == 6)
        {
            s.HasSeconds = true;
            var sec = ParseField(fields[i++], 0, 59, null, false);
            if (sec == null) return null;
            s.Second = sec;
        }
        var min = ParseField(fields[i++], 0, 59, null, false);
        if (min == null) return null;
        var hour = ParseField(fields[i++], 0, 23, null, false);
        if (hour == null) return null;
        // special is true only for the day and weekday fields; ParseField tells them apart by max
        // == 7.
        var day = ParseField(fields[i++], 1, 31, null, special: true);
        if (day == null) return null;
        var month = ParseField(fields[i++], 1, 12, MonthNames, false);
        if (month == null) return null;
        // Weekday accepts 0–7 because 7 is also Sunday; AddSegment stores it as 0 and the nL and
        // n#k forms reduce it with % 7.
        var week = ParseField(fields[i++], 0, 7, DowNames, special: true);
        if (week == null) return null;
        // Fields are assigned only after all of them have parsed, so a partial schedule is never
        // returned.
        s.Minute = min; s.Hour = hour; s.Day = day; s.Month = month; s.Week = week;
        return s;
    }

    private static Schedule? Macro(string t)
    {
        // The name is lowercased, so "@Daily" works. Timed macros expand to five-field text and go
        // through Parse again.
        var name = t[1..].Trim().ToLowerInvariant();
        var expr = name switch
        {
            "yearly" or "annually" => "0 0 1 1 *",
            "monthly" => "0 0 1 * *",
            "weekly" => "0 0 * * 0",
            "midnight" or "daily" => "0 0 * * *",
            "hourly" => "0 * * * *",
            _ => null,
        };
        if (expr != null) return Parse(expr);
        return name == "reboot" ? new Schedule { Reboot = true } : null;
    }

    private static Field? ParseField(string raw, int min, int max, string[]? names, bool special)
    {
        var f = new Field { Raw = raw };
        var t = raw.Trim();
        if (t.Length == 0 || !Literal.IsMatch(t)) return null;
        // Only a whole-field * or ? sets Any. "*,5" goes through AddSegment instead, filling every
        // value while Any stays false.
        if (t == "*" || t == "?") { f.Any = true; return f; }
        // L, LW, L-n and nW belong to day-of-month; day-of-week reads only nL and n#k below.
        if (special && max != 7)
        {
            if (t.Equals("LW", StringComparison.OrdinalIgnoreCase)) { f.LastWeekdayOfMonth = true; return f; }
            if (t.Equals("L", StringComparison.OrdinalIgnoreCase)) { f.Last = true; return f; }
            // L-n matches n days before the last day: L-3 in a 31-day month matches the 28th.
            if (t.StartsWith("L-", StringComparison.OrdinalIgnoreCase) && int.TryParse(t[2..], out var off) && off >= 0)
            { f.Last = true; f.LastOffset = off; f.HasLastOffset = true; return f; }
            if (t.EndsWith('W') || t.EndsWith('w'))
            {
                // n must lie in 1–31; a lone "W" leaves an empty number and is rejected.
                if (int.TryParse(t[..^1], out var wd) && wd >= min && wd <= max) { f.NearestWeekday = wd; f.HasNearestWeekday = true; return f; }
                return null;
            }
        }
        // Day-of-month special forms are recognised only as the whole field, so "L,5" reaches
        // AddSegment and fails there.
        foreach (var seg in t.Split(','))
        {
            var p = seg.Trim();
            if (p.Length == 0) return null;
            if (special && max == 7)
            {
                // Length > 1 keeps a lone "L" out of this branch. "5L" or "FRIL" means the last
                // Friday, and "7L" becomes Sunday through % 7.
                if (p.Length > 1 && (p.EndsWith('L') || p.EndsWith('l')))
                {
                    if (!TryNum(p[..^1], out var dow, names)) return null;
                    f.LastDow = dow % 7;
                    continue;
                }
                if (p.Contains('#'))
                {
                    var parts = p.Split('#');
                    // k must be 1–5: "MON#2" sets NthDow 1 and Nth 2.
                    if (parts.Length != 2 || !TryNum(parts[0], out var dow, names) || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var nth) || nth is < 1 or > 5) return null;
                    f.NthDow = dow % 7; f.Nth = nth;
                    continue;
                }
            }
            if (!AddSegment(f, p, min, max, names)) return null;
        }
        return f.Values.Count == 0 && f.LastDow < 0 && f.NthDow < 0 && !f.Last && !f.HasNearestWeekday && !f.LastWeekdayOfMonth ? null : f;
    }

    /// <summary>
    /// Accepts *, ?, n or a-b, each optionally followed by /step. A bare start with a step runs to
    /// max: "5/15" in minutes gives 5, 20, 35 and 50. "10-20/5" gives 10, 15 and 20.
    /// </summary>
    private static bool AddSegment(Field f, string p, int min, int max, string[]? names)
    {
        var step = 1;
        var slash = p.IndexOf('/');
        if (slash >= 0)
        {
            if (!int.TryParse(p[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out step) || step < 1) return false;
            p = p[..slash];
        }
        int start, end;
        if (p == "*" || p == "?") { start = min; end = max; }
        else
        {
            var dash = p.IndexOf('-');
            // dash > 0 means a leading "-5" is not taken as a range; it falls to TryNum, which
            // rejects the sign.
            if (dash > 0)
            {
                if (!TryNum(p[..dash], out start, names) || !TryNum(p[(dash + 1)..], out end, names)) return false;
            }
            else
            {
                if (!TryNum(p, out start, names)) return false;
                end = slash >= 0 ? max : start;
            }
        }
        // Out-of-range values and reversed ranges such as "22-2" make the whole field invalid.
        if (start < min || end > max || start > end) return false;
        // Sunday may be written as 0 or 7; "5-7" stores 5, 6 and 0.
        for (var v = start; v <= end; v += step) f.Values.Add(max == 7 && v == 7 ? 0 : v);
        return true;
    }

    /// <summary>
    /// Names compare without regard to case, and numbers must be plain digits because
    /// NumberStyles.None allows no sign. Any field given a names table also accepts those names.
    /// </summary>
    private static bool TryNum(string s, out int value, string[]? names = null)
    {
        s = s.Trim();
        if (names != null)
        {
            for (var i = 0; i < names.Length; i++)
            {
                if (s.Equals(names[i], StringComparison.OrdinalIgnoreCase))
                {
                    // months 1 起,weeks 0 起
                    value = names == DowNames ? i : i + 1;
                    return true;
                }
            }
        }
        return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Scans at most 366 * 8 days from the date of from. Days go up in order, and the sorted sets
    /// keep hours, minutes and seconds ascending, so results come out in time order.
    /// </summary>
    private static List<DateTime> Next(Schedule s, DateTime from, int count)
    {
        var result = new List<DateTime>();
        var day = from.Date;
        IEnumerable<int> hours = s.Hour.Any ? Enumerable.Range(0, 24) : s.Hour.Values.ToList();
        IEnumerable<int> minutes = s.Minute.Any ? Enumerable.Range(0, 60) : s.Minute.Values.ToList();
        // In five-field schedules only second 0 is tried.
        IEnumerable<int> seconds = !s.HasSeconds ? new[] { 0 }
            : s.Second.Any ? Enumerable.Range(0, 60) : s.Second.Values.ToList();
        for (var i = 0; i < 366 * 8 && result.Count < count; i++)
        {
            var d = day.AddDays(i);
            if (!s.Month.Any && !s.Month.Values.Contains(d.Month)) continue;
            if (!DayMatch(s, d)) continue;
            foreach (var h in hours)
            {
                foreach (var m in minutes)
                {
                    foreach (var sec in seconds)
                    {
                        // Plain DateTime arithmetic on the date, with no time-zone handling.
                        var t = d.AddHours(h).AddMinutes(m).AddSeconds(sec);
                        // Only strictly later times count, so a run at exactly from is skipped.
                        if (t <= from) continue;
                        result.Add(t);
                        if (result.Count >= count) break;
                    }
                    if (result.Count >= count) break;
                }
                if (result.Count >= count) break;
            }
        }
        return result;
    }

    /// <summary>
    /// When both day fields are restricted, either one may match: "0 0 13 * FRI" fires on every
    /// 13th and every Friday. When only one is restricted, that one decides, and when neither is,
    /// every day matches.
    /// </summary>
    private static bool DayMatch(Schedule s, DateTime date)
    {
        var domAny = s.Day.Any;
        var dowAny = s.Week.Any;
        return !domAny && !dowAny ? DomMatch(s.Day, date) || DowMatch(s.Week, date)
            : domAny ? DowMatch(s.Week, date)
            : dowAny ? DomMatch(s.Day, date)
            : true;
    }

    private static bool DomMatch(Field f, DateTime d)
    {
        if (f.Any) return true;
        var last = DateTime.DaysInMonth(d.Year, d.Month);
        if (f.LastWeekdayOfMonth) return d.Day == LastWeekdayOfMonth(d.Year, d.Month);
        if (f.Last) return d.Day == last - (f.HasLastOffset ? f.LastOffset : 0);
        if (f.HasNearestWeekday)
        {
            // The target is clamped to the month length, so 31W in April works from the 30th.
            var day = Math.Min(f.NearestWeekday, last);
            return d.Day == NearestWeekday(new DateTime(d.Year, d.Month, day), last).Day;
        }
        return f.Values.Contains(d.Day);
    }

    private static int LastWeekdayOfMonth(int year, int month)
    {
        // From the last day, Saturday steps back to Friday and Sunday steps back two days to
        // Friday, because there is no later day in the month.
        var t = new DateTime(year, month, DateTime.DaysInMonth(year, month));
        return NearestWeekday(t, DateTime.DaysInMonth(year, month)).Day;
    }

    /// <summary>
    /// Never leaves the month. A Saturday 1st moves forward to Monday the 3rd, and a Sunday last
    /// day moves back to Friday.
    /// </summary>
    private static DateTime NearestWeekday(DateTime t, int last)
    {
        var daysBefore = t.Day - 1;
        var daysAfter = last - t.Day;
        return t.DayOfWeek switch
        {
            DayOfWeek.Sunday => daysAfter >= 1 ? t.AddDays(1) : t.AddDays(-2),
            DayOfWeek.Saturday => daysBefore >= 1 ? t.AddDays(-1) : t.AddDays(2),
            _ => t,
        };
    }

    private static bool DowMatch(Field f, DateTime d)
    {
        if (f.Any) return true;
        var last = DateTime.DaysInMonth(d.Year, d.Month);
        if (f.LastDow >= 0)
        {
            var lastDayDow = (int)new DateTime(d.Year, d.Month, last).DayOfWeek;
            // The weekday of the month's last day. Stepping back (lastDayDow -
            // target + 7) % 7 days gives the last target weekday. Example: day 31 is Wednesday (3)
            // and the target is Friday (5), so (3 - 5 + 7) % 7 = 5 and the result is the 26th.
            return d.Day == last - ((lastDayDow - f.LastDow + 7) % 7);
        }
        if (f.NthDow >= 0)
        {
            var firstDow = (int)new DateTime(d.Year, d.Month, 1).DayOfWeek;
            // Example: the month starts on Wednesday (3) and the rule is MON#2, so (1 - 3 + 7) % 7
            // = 5 and 1 + 5 + 7 gives the 13th.
            var nth = 1 + ((f.NthDow - firstDow + 7) % 7) + ((f.Nth - 1) * 7);
            // A fifth occurrence that a month lacks gives nth > last and never matches.
            return nth <= last && d.Day == nth;
        }
        return f.Values.Contains((int)d.DayOfWeek);
    }

    // ---- 说明 ----

    private static string FieldText(Schedule s, Kind kind)
    {
        var f = kind switch { Kind.Second => s.Second, Kind.Minute => s.Minute, Kind.Hour => s.Hour, Kind.Day => s.Day, Kind.Month => s.Month, _ => s.Week };
        if (f.Any) return kind switch { Kind.Second => "每秒", Kind.Minute => "每分钟", Kind.Hour => "每小时", Kind.Month => "每月", _ => "不限" };
        if (kind == Kind.Day)
        {
            if (f.LastWeekdayOfMonth) return "每月最后一个工作日";
            if (f.Last) return f.HasLastOffset ? $"每月倒数第 {f.LastOffset + 1} 天" : "每月最后一天";
            if (f.HasNearestWeekday) return $"每月最接近 {f.NearestWeekday} 号的工作日";
        }
        if (kind == Kind.Week)
        {
            if (f.LastDow >= 0) return "每月最后一个" + DowText[f.LastDow];
            if (f.NthDow >= 0) return $"每月第 {f.Nth} 个{DowText[f.NthDow]}";
        }
        var v = f.Values.ToList();
        // Day and month start at 1; the time fields and weekday start at 0.
        var minField = kind is Kind.Day or Kind.Month ? 1 : 0;
        // A run from the field minimum with a uniform gap reads as a step: minutes 0, 15, 30, 45
        // become "每 15 分钟". 5, 20, 35, 50 does not start at 0 and is listed as numbers.
        if (IsFullStep(v, minField))
        {
            var step = UniformStep(v);
            return kind switch
            {
                Kind.Second => $"每 {step} 秒",
                Kind.Minute => $"每 {step} 分钟",
                Kind.Hour => $"每 {step} 小时",
                Kind.Week => $"每隔 {step} 天",
                Kind.Day => $"每隔 {step} 天",
                _ => $"每隔 {step} 个月",
            };
        }
        return kind switch
        {
            Kind.Second => "第 " + CollapseNums(v) + " 秒",
            Kind.Minute => "第 " + CollapseNums(v) + " 分钟",
            Kind.Hour => PointText(v, "点"),
            Kind.Month => PointText(v, "月"),
            Kind.Week => CollapseNames(v),
            _ => "每月 " + PointText(v, "号"),
        };
    }

    private static string Summary(Schedule s)
    {
        var month = s.Month.Any ? "" : "每年 " + PointText(s.Month.Values.ToList(), "月") + " ";
        var time = TimeText(s);
        // A space goes before 触发 only after a trailing digit, as in "08:30 触发"; text like "每分钟"
        // runs on without one.
        var sep = time.Length > 0 && char.IsAsciiDigit(time[^1]) ? " " : "";
        return $"{month}{DayText(s)} {time}{sep}触发";
    }

    private static string DayText(Schedule s)
    {
        // With a restricted month, Summary has already written "每年 … 月", so the "每月 " prefix is
        // left out.
        var day = s.Day.Any ? null : DomText(s.Day, !s.Month.Any);
        var week = s.Week.Any ? null
            : s.Week.LastDow >= 0 || s.Week.NthDow >= 0 ? "每月" + CollapseNames(Array.Empty<int>(), s.Week)
            : CollapseNames(s.Week.Values.ToList());
        return (day, week) switch
        {
            (null, null) => "每天",
            (null, _) => week!,
            (_, null) => day!,
            _ => day + "，或 " + week + "（按或匹配）",
        };
    }

    private static string DomText(Field f, bool monthRestricted)
    {
        if (f.LastWeekdayOfMonth) return "每月最后一个工作日";
        if (f.Last) return f.HasLastOffset ? $"每月倒数第 {f.LastOffset + 1} 天" : "每月最后一天";
        if (f.HasNearestWeekday) return $"每月最接近 {f.NearestWeekday} 号的工作日";
        var prefix = monthRestricted ? "" : "每月 ";
        return prefix + PointText(f.Values.ToList(), "号");
    }

    private static string TimeText(Schedule s)
    {
        var minutes = s.Minute.Values.ToList();
        var hours = s.Hour.Values.ToList();
        var stepped = IsFullStep(minutes, 0);
        // The step is used only when stepped is true.
        var step = UniformStep(minutes);
        string body;
        // A single fixed second is folded into the clock text as HH:mm:ss. Any other second
        // pattern, or a nonzero one with no clock to fold into, is described separately below.
        int? sec = s.HasSeconds && !s.Second.Any && s.Second.Values.Count == 1 ? s.Second.Values.Min : null;
        // Cases are tried in order; "30 8 * * 1-5" reaches the single-clock case and gives
        // "08:30".
        if (s.Minute.Any && s.Hour.Any) body = "每分钟";
        else if (s.Minute.Any) body = PointText(hours, "点") + "期间每分钟";
        else if (s.Hour.Any) body = stepped ? $"每 {step} 分钟" : "每小时的第 " + CollapseNums(minutes) + " 分钟";
        else if (stepped) body = $"{PointText(hours, "点")}期间每 {step} 分钟";
        else if (minutes.Count == 1 && hours.Count == 1) body = Clock(hours[0], minutes[0], sec);
        else if (minutes.Count == 1) body = string.Join("、", hours.Select(h => Clock(h, minutes[0], sec)));
        else if (hours.Count == 1) body = string.Join("、", minutes.Select(m => Clock(hours[0], m, sec)));
        else body = PointText(hours, "点") + "的第 " + CollapseNums(minutes) + " 分钟";
        // Seconds get their own wording when they are not one fixed value, or when the value is
        // nonzero and there is no clock to hold it. A lone second 0 with no clock adds nothing.
        if (s.HasSeconds && (sec == null || (sec > 0 && !body.Contains(':'))))
        {
            var pre = s.Second.Any ? "每秒"
                : IsFullStep(s.Second.Values.ToList(), 0) ? $"每 {UniformStep(s.Second.Values.ToList())} 秒"
                : "第 " + CollapseNums(s.Second.Values.ToList()) + " 秒";
            // "* 30 8 * * *" yields "08:30 这一分钟内的每秒"; other bodies get the seconds text placed in
            // front.
            body = Regex.IsMatch(body, @"^\d{2}:\d{2}$") ? body + " 这一分钟内的" + pre : pre + "，" + body;
        }
        return body;
    }

    private static string Clock(int h, int m, int? s) => s == null ? $"{h:00}:{m:00}" : $"{h:00}:{m:00}:{s:00}";

    /// <summary>
    /// Three or more consecutive values become one range: hours 9–17 give "9 点到 17 点", while 1 and
    /// 2 are listed singly. An empty list gives a dash.
    /// </summary>
    private static string PointText(IReadOnlyList<int> v, string unit)
    {
        if (v.Count == 0) return "—";
        var ranges = new List<string>();
        var i = 0;
        while (i < v.Count)
        {
            var j = i;
            while (j + 1 < v.Count && v[j + 1] == v[j] + 1) j++;
            if (j - i >= 2) ranges.Add($"{v[i]} {unit}到 {v[j]} {unit}");
            else for (var k = i; k <= j; k++) ranges.Add($"{v[k]} {unit}");
            i = j + 1;
        }
        return string.Join("、", ranges);
    }

    /// <summary>
    /// Same grouping as PointText, written as "a-b" with no unit.
    /// </summary>
    private static string CollapseNums(IReadOnlyList<int> v)
    {
        if (v.Count == 0) return "—";
        var ranges = new List<string>();
        var i = 0;
        while (i < v.Count)
        {
            var j = i;
            while (j + 1 < v.Count && v[j + 1] == v[j] + 1) j++;
            if (j - i >= 2) ranges.Add($"{v[i]}-{v[j]}");
            else for (var k = i; k <= j; k++) ranges.Add(v[k].ToString(CultureInfo.InvariantCulture));
            i = j + 1;
        }
        return string.Join("、", ranges);
    }

    /// <summary>
    /// The field's nL or n#k form comes before the list. Values 1–5 give "周一至周五". Sorting puts
    /// Sunday (0) first, so SAT,SUN reads "周日、周六".
    /// </summary>
    private static string CollapseNames(IReadOnlyList<int> v, Field? f = null)
    {
        if (f != null && f.LastDow >= 0) return "最后一个" + DowText[f.LastDow];
        if (f != null && f.NthDow >= 0) return $"第 {f.Nth} 个{DowText[f.NthDow]}";
        if (v.Count == 0) return "每天";
        var ranges = new List<string>();
        var i = 0;
        while (i < v.Count)
        {
            var j = i;
            while (j + 1 < v.Count && v[j + 1] == v[j] + 1) j++;
            if (j - i >= 2) ranges.Add(DowText[v[i]] + "至" + DowText[v[j]]);
            else for (var k = i; k <= j; k++) ranges.Add(DowText[v[k]]);
            i = j + 1;
        }
        return string.Join("、", ranges);
    }

    /// <summary>
    /// Needs two or more values starting at the field minimum; a step of 1 means there is no real
    /// step.
    /// </summary>
    private static bool IsFullStep(IReadOnlyList<int> v, int fieldMin) => v.Count >= 2 && v[0] == fieldMin && UniformStep(v) > 1;

    /// <summary>
    /// Returns 1 when there are fewer than two values or when any gap differs from the first one.
    /// </summary>
    private static int UniformStep(IReadOnlyList<int> v)
    {
        if (v.Count < 2) return 1;
        var step = v[1] - v[0];
        if (step < 1) return 1;
        for (var i = 2; i < v.Count; i++)
        {
            if (v[i] - v[i - 1] != step) return 1;
        }
        return step;
    }
}
