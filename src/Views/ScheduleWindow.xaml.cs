/*
 * Lists the entries of the shared ScheduleStore and lets the user change the selected entry's due
 * date and hour, toggle it done, skip it once, delete it, or hand it to a calendar target. Every
 * action only calls the store. The list is re-read in full whenever the store raises Changed. The
 * handler is detached on Closed so the store stops calling into a closed window.
 */
using System.Windows;
using System.Windows.Controls;
using Gardano.Tools;

namespace Gardano.Views;

/// <summary>
/// 定时列表窗口：按到期时间列出，可改时间、标记完成、删除 / 跳过。
/// </summary>
public partial class ScheduleWindow : Window
{
    public ScheduleWindow()
    {
        InitializeComponent();

        // The combo holds exactly 24 entries, so SelectedIndex equals the hour.
        // List_SelectionChanged and Reschedule_Click both rely on that mapping.
        for (var h = 0; h < 24; h++)
            HourCombo.Items.Add($"{h:00}:00");
        // Index 9 is the 09:00 entry, which is the default hour for a new reschedule.
        HourCombo.SelectedIndex = 9;
        DuePicker.SelectedDate = DateTime.Today;

        ScheduleStore.Current.Changed += Refresh;
        Closed += (_, _) => ScheduleStore.Current.Changed -= Refresh;
        Refresh();
    }

    private void Refresh()
    {
        // Changed 可能不在 UI 线程触发，界面只能在 UI 线程碰。
        if (!Dispatcher.CheckAccess())
        {
            // The refresh is queued to the UI thread without waiting, and this call returns at
            // once.
            Dispatcher.BeginInvoke(Refresh);
            return;
        }

        // Replacing ItemsSource drops the selection, so the selected Id is kept and looked up
        // again after rebinding. If that entry is gone, FirstOrDefault yields null and nothing
        // stays selected.
        var keepId = (List.SelectedItem as Schedule)?.Id;
        var items = ScheduleStore.Current.All;
        List.ItemsSource = items;
        HeaderText.Text = string.Format(Loc.T("Schedule_CountFmt"), items.Count(s => !s.Done), items.Count);
        EmptyText.Text = Loc.T("Schedule_Empty");
        EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (keepId != null)
            List.SelectedItem = items.FirstOrDefault(s => s.Id == keepId);
    }

    // 选中一行就把改期区对到它的到期时间上。
    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (List.SelectedItem is not Schedule item)
            return;
        DuePicker.SelectedDate = item.Due.Date;
        // The clamp only keeps the index inside the 0–23 range of the combo.
        HourCombo.SelectedIndex = Math.Clamp(item.Due.Hour, 0, 23);
    }

    private void RowExport_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Schedule item)
            return;

        // 成功交给所选目标后才删掉这一行。
        var app = (App)Application.Current;
        // The callback receives the key of the chosen target. The row is removed only when
        // HandOffToCalendar returns true, so a failed or cancelled hand-off leaves it in the list.
        CalendarTargets.ShowMenu((UIElement)sender, key =>
        {
            if (app.HandOffToCalendar(item, key, this))
                ScheduleStore.Current.Remove(item.Id);
        });
    }

    private void RowSkip_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is Schedule item)
            ScheduleStore.Current.SkipOnce(item.Id, item.Due);
    }

    private void RowDone_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is Schedule item)
            ScheduleStore.Current.Complete(item.Id, !item.Done);
    }

    private void RowDelete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is Schedule item)
            ScheduleStore.Current.Remove(item.Id);
    }

    private void Reschedule_Click(object sender, RoutedEventArgs e)
    {
        // Both a selected row and a picked date are required; otherwise nothing changes.
        if (List.SelectedItem is not Schedule item || DuePicker.SelectedDate is not { } date)
            return;
        var hour = Math.Clamp(HourCombo.SelectedIndex, 0, 23);
        // Minutes and seconds are zeroed. For example, hour index 14 on the picked day gives
        // 14:00:00.
        ScheduleStore.Current.Reschedule(item.Id, new DateTime(date.Year, date.Month, date.Day, hour, 0, 0));
    }
}
