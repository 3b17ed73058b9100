/*
 * Formats a repeat rule as a compact string: Weekly with Interval 2, Monday and Friday, gives
 * "每2Weekly[Mon,Fri]", and a DayOfMonth of 15 adds "(15号)".
 */
namespace Gardano.Tools;

/// <summary>
/// 待办的重复规则。
/// </summary>
internal sealed record RepeatRule(
    RepeatKind Kind,
    int Interval = 1,
    DayOfWeek[]? Weekdays = null,
    int? DayOfMonth = null)
{
    public override string ToString()
    {
        string s = Interval <= 1 ? Kind.ToString() : $"每{Interval}{Kind}";
        if (Weekdays is { Length: > 0 })
            s += "[" + string.Join(",", Weekdays.Select(d => d.ToString()[..3])) + "]";
        if (DayOfMonth is { } day)
            s += $"({day}号)";

        return s;
    }
}
