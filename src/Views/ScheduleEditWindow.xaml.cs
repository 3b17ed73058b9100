/*
 * Edits a schedule to-do drafted from a piece of text. The constructor fills the pickers at once
 * from a local date parse, then starts an AI lookup whose result may overwrite only what the user
 * has not edited yet. Touch flags, set by control events, decide which AI fields still apply, and
 * a local parse that returned a result keeps precedence over the AI's time. SetTime is the one
 * path that pushes a time, end, repeat and reminder into the controls, and the Effective helpers
 * read them back. Save builds a ScheduleDraft, raises Saved and closes; the other close paths
 * raise nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Gardano.Tools;

namespace Gardano.Views;

/// <summary>Edit sheet for a Schedule-node to-do: title, time, repeat.</summary>
public partial class ScheduleEditWindow : Window
{
    /// <summary>
    /// The original text is the AI's input and the fallback title when the title box is left empty.
    /// </summary>
    private readonly string _source;
    /// <summary>
    /// Gives the hour of every all-day due time in EffectiveDue, and is passed to the local parser.
    /// </summary>
    private readonly int _defaultHour;
    /// <summary>
    /// _localHadTime is true whenever the local parser returned any result, and then the AI may no
    /// longer replace the due time.
    /// </summary>
    private bool _titleTouched, _timeTouched, _localHadTime;
    internal sealed record ScheduleDraft(string Title, DateTime Due, DateTime? End,
        bool AllDay, RepeatRule? Repeat, int? RemindBefore, string? CalendarTarget);
    /// <summary>
    /// Raised at most once, from Save, just before the window closes.
    /// </summary>
    internal event Action<ScheduleDraft>? Saved;

    /// <summary>
    /// Array order is RepeatCombo's index order, and index 0 (None) makes Save produce no repeat
    /// rule.
    /// </summary>
    private static readonly (string Label, RepeatKind Kind)[] RepeatItems =
    [
        ("Schedule_RepeatNone", RepeatKind.None),
        ("Schedule_FreqDaily", RepeatKind.Daily),
        ("Schedule_FreqWeekly", RepeatKind.Weekly),
        ("Schedule_FreqMonthly", RepeatKind.Monthly),
        ("Schedule_FreqYearly", RepeatKind.Yearly),
    ];

    /// <summary>Reminder choices; <c>null</c> means "don't remind".</summary>
    private static readonly (string Label, int? Minutes)[] RemindItems =
    [
        ("Schedule_RemindNone", null),
        ("Schedule_RemindAtTime", 0),
        ("Schedule_RemindMinutesFmt", 5),
        ("Schedule_RemindMinutesFmt", 10),
        ("Schedule_RemindMinutesFmt", 15),
        ("Schedule_RemindMinutesFmt", 30),
        ("Schedule_RemindHourFmt", 60),
        ("Schedule_RemindDayFmt", 1440),
    ];
    /// <summary>
    /// Runs parallel to RemindCombo's items, index for index; SetTime inserts custom values into
    /// both at the same index to keep them aligned.
    /// </summary>
    private readonly List<int?> _remindValues = [];
    // Long enough to register as a deliberate "thinking" beat.
    private const int MinPulseMs = 1000;

    public ScheduleEditWindow(string text, int defaultHour)
    {
        _source = text;
        _defaultHour = defaultHour;
        InitializeComponent();

        HeaderText.Text = Loc.T("Schedule_Title");
        TitleBox.Text = text.Trim();

        // Each item's index equals its hour or minute, so SetTime can select by value.
        for (var h = 0; h < 24; h++) HourCombo.Items.Add($"{h:00}");
        for (var m = 0; m < 60; m++) MinuteCombo.Items.Add($"{m:00}");

        // End time mirrors the start pickers, with a leading "no end" choice.
        EndHourCombo.Items.Add(Loc.T("Schedule_NoEnd"));
        // End-hour index is hour + 1 because index 0 is "no end"; an end at 14:00 selects index
        // 15.
        for (var h = 0; h < 24; h++) EndHourCombo.Items.Add($"{h:00}");
        for (var m = 0; m < 60; m++) EndMinuteCombo.Items.Add($"{m:00}");
        EndHourCombo.SelectedIndex = 0;
        EndMinuteCombo.SelectedIndex = 0;

        foreach (var (label, _) in RepeatItems) RepeatCombo.Items.Add(Loc.T(label));
        RepeatCombo.SelectedIndex = 0;

        foreach (var (label, minutes) in RemindItems)
        {
            // Label and value are added together so each combo index maps to its minutes in
            // _remindValues.
            RemindCombo.Items.Add(RemindLabel(label, minutes));
            _remindValues.Add(minutes);
        }
        RemindCombo.SelectedIndex = 0;

        // Instant local prefill; the AI then refines it live.
        var now = DateTime.Now;
        // When nothing is found, the due time falls back to the next full hour.
        var local = DateExtractor.Extract(text, now, defaultHour);
        _localHadTime = local is not null;
        SetTime(local?.Due ?? NextHour(now), local?.AllDay ?? false,
                local?.Repeat, local?.End, local?.RemindBefore);

        // Anything the user edits from here always wins over the AI.
        TitleBox.TextChanged += (_, _) => _titleTouched = true;
        // Hooked up after the prefill so it doesn't count as an edit. A later SetTime from
        // AnalyzeAsync fires these too, so it also sets _timeTouched.
        DateBox.SelectedDateChanged += (_, _) => _timeTouched = true;
        HourCombo.SelectionChanged += (_, _) => _timeTouched = true;
        MinuteCombo.SelectionChanged += (_, _) => _timeTouched = true;
        AllDayCheck.Checked += (_, _) => _timeTouched = true;
        AllDayCheck.Unchecked += (_, _) => _timeTouched = true;
        RepeatCombo.SelectionChanged += (_, _) => _timeTouched = true;
        RemindCombo.SelectionChanged += (_, _) => _timeTouched = true;
        EndHourCombo.SelectionChanged += (_, _) => { _timeTouched = true; SyncEndRow(); };
        EndMinuteCombo.SelectionChanged += (_, _) => _timeTouched = true;
        // Registered after the touch handlers, so toggling all-day both marks the time touched and
        // hides or shows the end row.
        AllDayCheck.Checked += (_, _) => SyncEndRow();
        AllDayCheck.Unchecked += (_, _) => SyncEndRow();

        // Not awaited; AnalyzeAsync catches its own exceptions.
        _ = AnalyzeAsync();
    }

    /// <summary>
    /// 14:37 gives 15:00 the same day; 23:10 adds 24 hours to midnight and gives 00:00 the next
    /// day.
    /// </summary>
    private static DateTime NextHour(DateTime now)
        => now.Date.AddHours(now.Hour + 1);

    private void SetTime(DateTime due, bool allDay, RepeatRule? repeat, DateTime? end = null,
        int? remindBefore = null)
    {
        DateBox.SelectedDate = due.Date;
        HourCombo.SelectedIndex = due.Hour;
        MinuteCombo.SelectedIndex = due.Minute;
        AllDayCheck.IsChecked = allDay;
        EndHourCombo.SelectedIndex = end is { } e ? e.Hour + 1 : 0;
        // The end minute changes only when an end is given; otherwise it keeps its previous
        // selection.
        if (end is { } en) EndMinuteCombo.SelectedIndex = en.Minute;

        // An AI/parsed offset that isn't one of the presets still gets a slot.
        var remindIndex = _remindValues.IndexOf(remindBefore);
        // A 20-minute offset, not in the presets, is inserted at index 1 under the minutes format;
        // a later call with 20 finds it through IndexOf. A null reminder matches the leading null
        // entry at index 0.
        if (remindIndex < 0 && remindBefore is { } custom)
        {
            RemindCombo.Items.Insert(1, string.Format(Loc.T("Schedule_RemindMinutesFmt"), custom));
            _remindValues.Insert(1, custom);
            remindIndex = 1;
        }
        RemindCombo.SelectedIndex = remindIndex < 0 ? 0 : remindIndex;

        // Matches on Kind only, so interval and other rule fields are not shown.
        var repeatIndex = 0;
        if (repeat is { } r)
            for (var i = 0; i < RepeatItems.Length; i++)
                if (RepeatItems[i].Kind == r.Kind) { repeatIndex = i; break; }
        RepeatCombo.SelectedIndex = repeatIndex;
        SyncEndRow();
    }

    private void SyncEndRow()
    {
        EndRow.Visibility = AllDayCheck.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        // Minutes only make sense once an end hour is chosen.
        EndMinuteCombo.IsEnabled = EndHourCombo.SelectedIndex > 0;
    }

    private async Task AnalyzeAsync()
    {
        var started = Environment.TickCount64;
        StartAiPulse();
        try
        {
            var result = await Ai.AiLookupService.ScheduleAsync(
                ((App)Application.Current).Settings, _source, DateTime.Now);
            await FinishPulseAsync(started);
            if (!IsVisible) return;   // user closed the window

            // A result title is used only if the user hasn't typed in the title box.
            if (!_titleTouched && result.Title.Length > 0)
                TitleBox.Text = result.Title;

            if (!_timeTouched)
            {
                // Prefer the local parse's time; the AI fills only gaps.
                if (!_localHadTime && result.Due is { } due)
                    SetTime(due, result.AllDay,
                            result.Repeat == RepeatKind.None ? null
                            : new RepeatRule(result.Repeat, 1, null), result.End,
                            result.RemindBefore);
                else if (result.Repeat != RepeatKind.None && RepeatCombo.SelectedIndex == 0)
                    SetTime(EffectiveDue(), AllDayCheck.IsChecked == true,
                            new RepeatRule(result.Repeat, 1, null));
            }
        }
        catch (Exception ex)
        {
            // Runs the pulse for its full minimum here too, so failure text doesn't flash in
            // mid-pulse.
            await FinishPulseAsync(started);
            DebugLog.LogDbg($"schedule ai failed: {ex.GetType().Name} {ex.Message}");
            if (!IsVisible) return;
            // Local prefill still stands; just say the AI part failed.
            StatusGlyph.Visibility = Visibility.Collapsed;
            // The glyph is hidden, so the row shows text only.
            StatusText.Text = Loc.T("Schedule_AiFailed");
            StatusRow.Visibility = Visibility.Visible;
        }
    }

    private async Task FinishPulseAsync(long startedTick)
    {
        // A lookup taking 300 ms waits 700 ms more; one taking longer than MinPulseMs stops at
        // once.
        var remainingMs = MinPulseMs - (int)(Environment.TickCount64 - startedTick);
        if (remainingMs > 0) await Task.Delay(remainingMs);
        StopAiPulse();
    }

    private void StartAiPulse()
    {
        StatusGlyph.Visibility = Visibility.Visible;
        StatusText.Text = Loc.T("Schedule_Analyzing");
        StatusRow.Visibility = Visibility.Visible;
        // Opacity swings between 0.45 and 1, 650 ms each way, until StopAiPulse removes it.
        StatusRow.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
            0.45, 1, TimeSpan.FromMilliseconds(650)) {
                AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
            });
        // One animation object drives both axes so the glyph scales evenly.
        var scale = new System.Windows.Media.Animation.DoubleAnimation(
            0.75, 1.15, TimeSpan.FromMilliseconds(650)) {
                AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
            };
        StatusGlyphScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scale);
        StatusGlyphScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scale);
    }

    private void StopAiPulse()
    {
        // Returns without action when the row is already hidden.
        if (StatusRow.Visibility != Visibility.Visible) return;
        // Passing null removes the animation so the local value set next takes effect.
        StatusRow.BeginAnimation(OpacityProperty, null);
        StatusRow.Opacity = 1;
        StatusGlyphScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        StatusGlyphScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        StatusRow.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// 30 formats as 30, 60 as 1 with the hour format, and 1440 as 1 with the day format; null and
    /// 0 use their labels unformatted.
    /// </summary>
    private static string RemindLabel(string labelKey, int? minutes) =>
        minutes is null or 0 ? Loc.T(labelKey) :
        minutes < 60 ? string.Format(Loc.T(labelKey), minutes) :
        minutes < 1440 ? string.Format(Loc.T(labelKey), minutes / 60) :
        string.Format(Loc.T(labelKey), minutes / 1440);

    private int? EffectiveRemind()
        => RemindCombo.SelectedIndex is >= 0 and var i && i < _remindValues.Count
            ? _remindValues[i] : null;

    private DateTime EffectiveDue()
    {
        var date = DateBox.SelectedDate ?? DateTime.Today;
        var allDay = AllDayCheck.IsChecked == true;
        // All-day due times sit at _defaultHour:00; Math.Max turns an unselected combo's -1 into
        // 0.
        var hour = allDay ? _defaultHour : Math.Max(0, HourCombo.SelectedIndex);
        var minute = allDay ? 0 : Math.Max(0, MinuteCombo.SelectedIndex);
        return new DateTime(date.Year, date.Month, date.Day, hour, minute, 0);
    }

    /// <summary>End of the block; <c>null</c> when "no end" is chosen.</summary>
    private DateTime? EffectiveEnd(DateTime due)
    {
        if (EndHourCombo.SelectedIndex <= 0) return null;   // 0 = "no end"
        // The end always falls on the due date and uses the stored hour + 1 offset.
        var end = new DateTime(due.Year, due.Month, due.Day,
            EndHourCombo.SelectedIndex - 1, Math.Max(0, EndMinuteCombo.SelectedIndex), 0);
        // An end not after the start gives due plus ScheduleDisplay.DefaultBlock; a 15:00 start
        // with a 14:00 end gives 15:00 plus that block.
        return end > due ? end : due + ScheduleDisplay.DefaultBlock;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Save(null);

    /// <summary>Split menu: pick a calendar target, then save to it.</summary>
    private void Calendar_Click(object sender, RoutedEventArgs e)
        => CalendarTargets.ShowMenu((UIElement)sender, key => Save(key));

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Save(string? calendarTarget)
    {
        var title = TitleBox.Text.Trim();
        // An emptied title box falls back to the original text, and with no text at all the window
        // closes without raising Saved.
        if (title.Length == 0) title = _source.Trim();
        if (title.Length == 0) { Close(); return; }

        // Every saved repeat has interval 1.
        var repeat = RepeatCombo.SelectedIndex > 0
            ? new RepeatRule(RepeatItems[RepeatCombo.SelectedIndex].Kind, 1, null) : null;
        var due = EffectiveDue();
        // All-day drafts never carry an end.
        Saved?.Invoke(new ScheduleDraft(title, due,
            AllDayCheck.IsChecked == true ? null : EffectiveEnd(due),
            AllDayCheck.IsChecked == true, repeat, EffectiveRemind(), calendarTarget));
        Close();
    }

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // Any exception from DragMove is swallowed so a stray drag can't crash the window.
        try { DragMove(); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Esc = Cancel; Ctrl+Enter = save to the default calendar target.
        if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
        // Unlike the Save button, which passes null, Ctrl+Enter passes the configured calendar
        // target from settings.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        { e.Handled = true; Save(((App)Application.Current).Settings.CalendarTarget); }
    }
}
