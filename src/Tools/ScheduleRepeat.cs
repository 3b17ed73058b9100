using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardano.Tools;

/// <summary>
/// Calendar-aware next-occurrence math.
/// </summary>
internal static class ScheduleRepeat
{
    /// <summary>
    /// The next occurrence after <paramref name="previousDue"/> (already the current one done),
    /// hopping over any date recorded as skipped. Null when the rule is non-repeating;
    /// monotonically forward, so skipping all the rest of the series ends the series.
    /// </summary>
    public static DateTime? NextDue(DateTime previousDue, RepeatRule rule,
                                    IReadOnlyList<DateTime>? skipped = null)
    {
        // The first step always runs, even when previousDue itself is a skipped date. Each skipped
        // candidate is then stepped from again. After 400 re-steps the last candidate is returned
        // whether or not it is skipped.
        DateTime? next = Next(previousDue, rule);
        int guard = 0; // defend against a rule that can't progress
        while (next is { } d && IsSkipped(skipped, d) && guard++ < 400)
            next = Next(d, rule);
        return next;
    }

    /// <summary>
    /// Only the date is compared, so a skip entry at any time of day covers that whole day. A null
    /// or empty list skips nothing.
    /// </summary>
    private static bool IsSkipped(IReadOnlyList<DateTime>? skipped, DateTime when)
        => skipped is { Count: > 0 }
           && skipped.Any(s => s.Date == when.Date);

    private static DateTime? Next(DateTime previousDue, RepeatRule rule)
    {
        if (rule.Kind == RepeatKind.None) return null;
        // An Interval of zero or below behaves as 1.
        int n = Math.Max(1, rule.Interval);
        // The monthly branch rebuilds the date at midnight, so the original time of day is kept
        // here and added back afterwards.
        TimeSpan time = previousDue.TimeOfDay;

        switch (rule.Kind)
        {
            case RepeatKind.Daily:
                return previousDue.AddDays(n);

            case RepeatKind.Weekly:
            {
                // Specific weekdays win: the soonest chosen weekday strictly after the due date
                // (interval is ignored for that pick).
                DayOfWeek[]? days = rule.Weekdays;
                if (days is { Length: > 0 })
                {
                    // Every weekday occurs within steps 1–7. This means a single chosen weekday
                    // lands exactly a week later.
                    for (int step = 1; step <= 7; step++)
                    {
                        DateTime cand = previousDue.AddDays(step);
                        if (days.Contains(cand.DayOfWeek))
                            return cand;
                    }
                    return previousDue.AddDays(7);
                }
                return previousDue.AddDays(7 * n);
            }

            case RepeatKind.Monthly:
            {
                // The chosen day-of-month survives short months: Mar 31 → Apr 30 → May 31.
                int wantedDay = rule.DayOfMonth ?? previousDue.Day;
                // Without DayOfMonth the wanted day comes from previousDue. So Mar 31 → Apr 30 →
                // May 30: the clamp sticks.
                DateTime target = previousDue.AddMonths(n);
                int day = Math.Min(wantedDay, DateTime.DaysInMonth(target.Year, target.Month));
                return new DateTime(target.Year, target.Month, day, 0, 0, 0, previousDue.Kind)
                        .Add(time);
            }

            case RepeatKind.Yearly:
                // AddYears clamps Feb 29 to Feb 28 in a common year. Later steps then start from
                // the 28th.
                return previousDue.AddYears(n);

            default:
                return null;
        }
    }

    /// <summary>
    /// Is there an actual occurrence of a repeating rule on <paramref name="day"/>?
    /// Drives which dates get a mark. Null for a one-off (exact date match only) or a
    /// skipped day. A day before the series began is never an occurrence.
    /// </summary>
    public static DateTime? OccurrenceOn(DateTime due, DateTime createdAt,
                                         RepeatRule? rule, DateTime day,
                                         IReadOnlyList<DateTime>? skipped = null)
    {
        DateTime d = day.Date;
        // A day before the creation date is rejected before the one-off check too.
        if (d < createdAt.Date) return null;

        if (rule is null || rule.Kind == RepeatKind.None)
            return d == due.Date ? due : null;

        if (IsSkipped(skipped, d)) return null;

        // Counting is relative to the current Due, which is already the next occurrence. Because
        // C# % keeps the sign, earlier days match as well. With n = 3 and origin Jan 10, Jan 7
        // gives -3 % 3 = 0 (a hit) and Jan 8 gives -2 (a miss).
        DateTime origin = due.Date;
        int n = Math.Max(1, rule.Interval);
        bool hit = rule.Kind switch
        {
            RepeatKind.Daily => (d - origin).Days % n == 0,
            RepeatKind.Weekly when rule.Weekdays is { Length: > 0 } =>
                rule.Weekdays.Contains(d.DayOfWeek),
            RepeatKind.Weekly => (d - origin).Days % (7 * n) == 0,
            RepeatKind.Monthly =>
                ((d.Year - origin.Year) * 12 + d.Month - origin.Month) % n == 0
                && d.Day == Math.Min(rule.DayOfMonth ?? origin.Day,
                                     DateTime.DaysInMonth(d.Year, d.Month)),
            RepeatKind.Yearly =>
                (d.Year - origin.Year) % n == 0 && d.Month == origin.Month
                && d.Day == Math.Min(origin.Day, DateTime.DaysInMonth(d.Year, origin.Month)),
            _ => false,
        };
        // A hit returns that day at Due's time of day.
        return hit ? d + due.TimeOfDay : null;
    }
}
