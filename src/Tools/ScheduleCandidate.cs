/*
 * Holds one matched schedule entry from text, with a helper deciding whether it has already
 * passed.
 */
namespace Gardano.Tools;

internal sealed record ScheduleCandidate(
    string Text,
    string Matched,
    DateTime Due,
    bool AllDay,
    RepeatRule? Repeat,
    bool Past,
    DateTime? End = null,
    int? RemindBefore = null)
{
    /// <summary>
    /// An entry counts as past only once its end, or its due time if there is no end, is before
    /// now. For example, due 9:00, end 11:00 and now 10:00 gives false.
    /// </summary>
    public static bool IsPast(DateTime due, DateTime? end, DateTime now) =>
        (end ?? due) < now;
}
