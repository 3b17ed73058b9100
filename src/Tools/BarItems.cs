namespace Gardano.Tools;

/// <summary>
/// The selection bar's optional items ("copy", "pin", "schedule"): their order and switches as
/// stored in <see cref="ToolbarItemSetting"/> rows, and how each one looks.
/// </summary>
public static class BarItems
{
    public const string Copy = "copy";
    public const string Pin = "pin";
    public const string Schedule = "schedule";

    /// <summary>Every known key, in the default order.</summary>
    private static readonly string[] Known = [Copy, Pin, Schedule];

    /// <summary>Every known item, in the default order, all enabled.</summary>
    public static List<ToolbarItemSetting> CreateDefault()
        => Known.Select(k => new ToolbarItemSetting { Key = k, Enabled = true }).ToList();

    /// <summary>
    /// The stored rows in a form the app handles: null gives the defaults; unknown and repeated
    /// keys are dropped (the first of a repeat stays); known keys the list lacks are appended,
    /// enabled.
    /// </summary>
    public static List<ToolbarItemSetting> Normalize(List<ToolbarItemSetting>? items)
    {
        if (items is null) return CreateDefault();
        var result = items
            .Where(i => i is not null && Known.Contains(i.Key))
            .DistinctBy(i => i.Key)
            .ToList();
        foreach (var key in Known)
            if (!result.Any(i => i.Key == key))
                result.Add(new ToolbarItemSetting { Key = key, Enabled = true });
        return result;
    }

    /// <summary>The enabled keys, in the stored order.</summary>
    public static IEnumerable<string> Enabled(IEnumerable<ToolbarItemSetting> items)
        => items.Where(i => i.Enabled).Select(i => i.Key);

    /// <summary>Switches one item; true when that changed something.</summary>
    public static bool SetEnabled(List<ToolbarItemSetting> items, string key, bool enabled)
    {
        var item = items.FirstOrDefault(i => i.Key == key);
        if (item is null || item.Enabled == enabled) return false;
        item.Enabled = enabled;
        return true;
    }

    public static bool ScheduleEnabled(IEnumerable<ToolbarItemSetting> items)
        => items.Any(i => i.Key == Schedule && i.Enabled);

    /// <summary>The item's name in the UI language, for tooltips and the Settings list.</summary>
    public static string Name(string key) => Loc.T("BarItem_" + key);

    /// <summary>The single character the bar's button shows; "copy" also serves PinWindow.</summary>
    public static string Glyph(string key) => key switch
    {
        Copy => "⧉",
        Pin => "📌",
        Schedule => "⏰",
        _ => "?",
    };

    /// <summary>True for items that ask the AI (the schedule sheet refines its date with it).</summary>
    public static bool UsesAi(string key) => key == Schedule;
}
