/*
 * Settings are edited in place on the shared AppSettings object. The constructor copies each value
 * into its control once, then the change handlers write values back to that same object. Hotkey,
 * theme and UI-language changes are also pushed straight to the App. The toolbar list, the
 * schedule checkbox and the schedule panel are kept in step by SyncScheduleSettings, and the
 * _loadingToolbarItems flag stops handlers from reacting to changes the code makes itself.
 * Activating a license goes through LicenseService, after which the key box may be masked and made
 * read-only.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Gardano.Tools;

namespace Gardano.Views
{
    /// <summary>设置窗口（分区侧边栏式：通用/浮钮/语言/账号/定时复盘/关于）</summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The same object is the DataContext, so XAML bindings and the handlers below write to one
        /// shared settings instance.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// May be null; CheckUpdate_Click then reports that updates are not configured, and the
        /// version shows as "?".
        /// </summary>
        private readonly UpdateService? _updater;
        /// <summary>
        /// Set to true while code changes the toolbar list or the schedule checkbox, so the toolbar
        /// and schedule handlers return early instead of reacting to those changes.
        /// </summary>
        private bool _loadingToolbarItems;

        public SettingsWindow(AppSettings settings, UpdateService? updater = null)
        {
            _settings = settings;
            _updater = updater;

            // Set before InitializeComponent so bindings created from the XAML, and the
            // "LicenseKey" binding restored later, resolve against the settings object.
            DataContext = _settings;
            InitializeComponent();

            // 复选框的初值显式赋入一次
            SelectionBarCheck.IsChecked = _settings.SelectionBarEnabled;
            // Normalizes the stored toolbar items and also sets the schedule checkbox and panel to
            // match them.
            LoadToolbarItems();
            UpdateHotkeyBox();
            // An error the App kept from registering the hotkey is shown in preference to the
            // normal hint, so a startup failure stays visible.
            HotkeyHint.Text = (Application.Current as App)?.HotkeyError ?? Loc.T("Settings_HotkeyHint");

            AutoStartCheck.IsChecked = _settings.AutoStart;
            AutoUpdateCheck.IsChecked = _settings.AutoUpdateEnabled;

            VersionText.Text = Loc.T("Settings_Version") + ": " + (updater?.CurrentVersion ?? "?");
            string notes = Gardano.Text.ReleaseNotes.Embedded;
            ReleaseNotesViewer.Document = string.IsNullOrWhiteSpace(notes)
                ? Gardano.Text.MarkdownRenderer.TextDocument(Loc.T("Settings_NoReleaseNotes"), true)
                : Gardano.Text.MarkdownRenderer.Render(notes, null);

            DebugLogCheck.IsChecked = _settings.DebugLogEnabled;
            GrammarCheckCheck.IsChecked = _settings.GrammarCheckEnabled;
            TermImageCheck.IsChecked = _settings.ShowTermImages;
            NeverTouchClipboardCheck.IsChecked = _settings.NeverTouchClipboard;

            // The 24 entries "00:00" to "23:00" make the combo index equal to the hour. The clamp
            // maps a stored 25 to 23 and a stored -1 to 0.
            for (int h = 0; h < 24; h++)
                ScheduleHourCombo.Items.Add($"{h:00}:00");
            ScheduleHourCombo.SelectedIndex = Math.Clamp(_settings.ScheduleDefaultHour, 0, 23);

            // Only the exact value "dark" selects index 1; any other stored theme shows as light.
            ThemeCombo.SelectedIndex = _settings.Theme == "dark" ? 1 : 0;
            PrimaryLangCombo.SelectedIndex = Gardano.Text.Languages.Index(_settings.PrimaryLanguage);
            SecondaryLangCombo.SelectedIndex = Gardano.Text.Languages.Index(_settings.SecondaryLanguage);
            UiLangCombo.SelectedIndex = Gardano.Text.Languages.Index(_settings.UiLanguage);

            // Does nothing unless LicenseKeyLocked is set.
            ApplyLicenseKeyMask();

            ScheduleEnableLabel.Text = BarItems.Name("schedule");
            // Selecting the first section runs Section_Changed, which leaves only the first page
            // visible.
            SectionList.SelectedIndex = 0;
        }

        // ---- 划词浮钮 ----
        private void SelectionBar_Changed(object? sender, RoutedEventArgs e)
        {
            _settings.SelectionBarEnabled = SelectionBarCheck.IsChecked == true;
        }

        // ---- 全局热键 ----
        private void UpdateHotkeyBox()
        {
            HotkeyBox.Text = string.IsNullOrWhiteSpace(_settings.Hotkey)
                ? Loc.T("Settings_HotkeyOff") : _settings.Hotkey;
        }

        private void HotkeyBox_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey; for
            // example, Alt+F arrives as System with SystemKey F.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // 修饰键本身：忽略，攒下去等主键一起组合
            if (key == Key.None || key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
                return;
            if (key is Key.Tab)
                return; // 留给默认行为（焦点切换）

            // Marking the event handled keeps the key from being typed into the text box as
            // ordinary text.
            e.Handled = true;
            var spec = HotkeySpec.FromKey(key, Keyboard.Modifiers);
            // An invalid combination leaves the stored hotkey unchanged and shows the "taken"
            // hint.
            if (!spec.IsValid)
            {
                HotkeyHint.Text = Loc.T("Settings_HotkeyTaken");
                return;
            }
            _settings.Hotkey = spec.ToString();
            UpdateHotkeyBox();
            // TryRegisterHotkey returns an error message or null; null falls back to the normal
            // hint.
            HotkeyHint.Text = ((App)Application.Current).TryRegisterHotkey() ?? Loc.T("Settings_HotkeyHint");
        }

        private void HotkeyClear_Click(object sender, RoutedEventArgs e)
        {
            // An empty string means no hotkey; UpdateHotkeyBox then shows the "off" text.
            _settings.Hotkey = "";
            UpdateHotkeyBox();
            ((App)Application.Current).TryRegisterHotkey();
            HotkeyHint.Text = Loc.T("Settings_HotkeyHint");
        }

        // ---- 分区导航（左侧列表） ----
        private void Section_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The order must match the items of SectionList: index 2 shows PageLanguage, and so
            // on.
            var pages = new[] { PageGeneral, PageBar, PageLanguage, PageAccount, PageSchedule, PageAbout };
            // When nothing is selected, SelectedIndex is -1, which clamps to 0 and shows the first
            // page.
            int idx = Math.Clamp(SectionList.SelectedIndex, 0, pages.Length - 1);
            for (int i = 0; i < pages.Length; i++)
                pages[i].Visibility = (i == idx) ? Visibility.Visible : Visibility.Collapsed;
            PageScroll.ScrollToTop();
        }

        // ---- 工具栏定时复盘开关 ----
        private void ScheduleEnable_Changed(object? sender, RoutedEventArgs e)
        {
            if (_loadingToolbarItems) return;
            bool enabled = ScheduleEnableCheck.IsChecked == true;
            var items = _settings.ToolbarItems;
            // A false return means the list was not changed, so nothing is reassigned.
            if (!BarItems.SetEnabled(items, "schedule", enabled))
                return;
            // A fresh list is assigned so both the setter and ItemsSource receive a new instance
            // rather than the same object.
            _settings.ToolbarItems = items.ToList();
            ToolbarItemList.ItemsSource = _settings.ToolbarItems;
            SyncScheduleSettings();
        }

        // ---- 工具栏项目 ----
        private void LoadToolbarItems()
        {
            // The flag stays up only around the list reset; SyncScheduleSettings raises and clears
            // it itself.
            _loadingToolbarItems = true;
            _settings.ToolbarItems = BarItems.Normalize(_settings.ToolbarItems);
            ToolbarItemList.ItemsSource = _settings.ToolbarItems;
            _loadingToolbarItems = false;
            SyncScheduleSettings();
        }

        private void SyncScheduleSettings()
        {
            // Both the panel's visibility and the checkbox are derived from the toolbar items, so
            // the list stays the single source for the schedule switch.
            bool enabled = BarItems.ScheduleEnabled(_settings.ToolbarItems);
            ScheduleSettingsPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            // Guarded so that setting IsChecked here does not run ScheduleEnable_Changed, which
            // would write the list back.
            _loadingToolbarItems = true;
            ScheduleEnableCheck.IsChecked = enabled;
            _loadingToolbarItems = false;
        }

        private void ToolbarItem_Changed(object? sender, RoutedEventArgs e)
        {
            if (_loadingToolbarItems) return;
            // A copy holding the same items is passed through the ToolbarItems setter. The
            // schedule checkbox then follows, in case the schedule item itself was toggled in the
            // list.
            _settings.ToolbarItems = _settings.ToolbarItems.ToList();
            SyncScheduleSettings();
        }

        private void ToolbarItemUp_Click(object sender, RoutedEventArgs e)
        {
            MoveToolbarItem(sender, -1);
        }

        private void ToolbarItemDown_Click(object sender, RoutedEventArgs e)
        {
            MoveToolbarItem(sender, 1);
        }

        private void MoveToolbarItem(object sender, int delta)
        {
            // The button's DataContext is the row's ToolbarItemSetting, which locates the item in
            // the list.
            if (_loadingToolbarItems || sender is not FrameworkElement { DataContext: ToolbarItemSetting item }) return;
            var items = _settings.ToolbarItems;
            int from = items.IndexOf(item);
            int to = from + delta;
            // Moving the first item up gives to = -1, and moving the last item down gives to =
            // Count; both return. So does an item that is not in the list (from = -1).
            if (from < 0 || to < 0 || to >= items.Count) return;
            (items[from], items[to]) = (items[to], items[from]);
            _settings.ToolbarItems = items.ToList();
            ToolbarItemList.ItemsSource = _settings.ToolbarItems;
        }

        // ---- 自启动 ----
        private void AutoStart_Changed(object? sender, RoutedEventArgs e)
        {
            _settings.AutoStart = AutoStartCheck.IsChecked == true;
        }

        private void AutoUpdate_Changed(object? sender, RoutedEventArgs e)
        {
            _settings.AutoUpdateEnabled = AutoUpdateCheck.IsChecked == true;
        }

        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled during the check; finally re-enables it on every exit,
            // including the null-updater return and exceptions.
            CheckUpdateButton.IsEnabled = false;
            UpdateStatusText.Text = Loc.T("Settings_Checking");
            try
            {
                if (_updater is null)
                {
                    UpdateStatusText.Text = Loc.T("Settings_UpdateNotConfigured");
                    return;
                }
                // The updater reports progress through this callback, which writes each message
                // into the status text.
                await _updater.CheckNowAsync(msg => UpdateStatusText.Text = msg);
            }
            finally
            {
                CheckUpdateButton.IsEnabled = true;
            }
        }

        private void DebugLog_Changed(object? sender, RoutedEventArgs e)
        {
            _settings.DebugLogEnabled = DebugLogCheck.IsChecked == true;
        }

        private void GrammarCheck_Changed(object? sender, RoutedEventArgs e)
        {
            _settings.GrammarCheckEnabled = GrammarCheckCheck.IsChecked == true;
        }

        private void TermImage_Changed(object? sender, RoutedEventArgs e)
        {
            _settings.ShowTermImages = TermImageCheck.IsChecked == true;
        }

        private void NeverTouchClipboard_Changed(object? sender, RoutedEventArgs e)
        {
            _settings.NeverTouchClipboard = NeverTouchClipboardCheck.IsChecked == true;
        }

        private void ScheduleHour_Changed(object? sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared; that case is ignored rather than
            // stored.
            if (ScheduleHourCombo.SelectedIndex >= 0)
                _settings.ScheduleDefaultHour = ScheduleHourCombo.SelectedIndex;
        }

        // ---- 外观/语言 ----
        private void Theme_Changed(object? sender, SelectionChangedEventArgs e)
        {
            string theme = ThemeCombo.SelectedIndex == 1 ? "dark" : "light";
            // Returning early when the theme is unchanged skips reapplying the theme, for example
            // when the constructor sets the initial selection.
            if (_settings.Theme == theme) return;
            _settings.Theme = theme;
            ((App)Application.Current).ApplyTheme(theme);
        }

        private void PrimaryLang_Changed(object? sender, SelectionChangedEventArgs e)
        {
            _settings.PrimaryLanguage = Gardano.Text.Languages.All[PrimaryLangCombo.SelectedIndex];
        }

        private void SecondaryLang_Changed(object? sender, SelectionChangedEventArgs e)
        {
            _settings.SecondaryLanguage = Gardano.Text.Languages.All[SecondaryLangCombo.SelectedIndex];
        }

        private void UiLang_Changed(object? sender, SelectionChangedEventArgs e)
        {
            _settings.UiLanguage = Gardano.Text.Languages.All[UiLangCombo.SelectedIndex];
            // Applies the new UI language at once instead of waiting for a restart.
            Loc.Apply(_settings.UiLanguage);
        }

        // ---- 关于 ----
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        // ---- 账号（AI 服务授权码）----
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // With no key entered, only an informational message is shown and no request is made.
            if (string.IsNullOrWhiteSpace(_settings.LicenseKey))
            {
                MessageBox.Show(Loc.T("Settings_ActivateEmpty"), Loc.T("Settings_Activate"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The wait cursor is set for the whole activation call and is cleared in finally,
            // whatever the outcome.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var result = await Gardano.Ai.LicenseService.ActivateNowAsync(_settings);
                // The stored expiry is a local date or "". An empty value makes the success
                // message say the license is perpetual.
                _settings.LicenseExpiresAt = FormatExpiry(result.ExpiresAt);
                _settings.LicenseActivated = true;
                ApplyLicenseKeyMask();
                MessageBox.Show(
                    string.Format(Loc.T("Settings_ActivateOk"), string.IsNullOrEmpty(_settings.LicenseExpiresAt)
                        ? Loc.T("Settings_LicensePerpetual")
                        : string.Format(Loc.T("Settings_LicenseUntil"), _settings.LicenseExpiresAt)),
                    Loc.T("Settings_Activate"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Gardano.Ai.LicenseException ex)
            {
                // A LicenseException's own message is shown; any other exception gets the generic
                // "unavailable" text.
                MessageBox.Show(string.Format(Loc.T("Settings_ActivateFailed"), ex.Message),
                    Loc.T("Settings_Activate"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception)
            {
                MessageBox.Show(Loc.T("Error_LicenseUnavailable"),
                    Loc.T("Settings_Activate"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private static string FormatExpiry(string? iso)
        {
            // A timestamp with an offset is converted to local time, and only its date is kept as
            // yyyy-MM-dd. Empty or unparseable input yields "", which callers treat as no expiry.
            if (string.IsNullOrEmpty(iso) || !DateTimeOffset.TryParse(iso, out var dt))
                return "";
            return dt.LocalDateTime.ToString("yyyy-MM-dd");
        }

        private void ChangeLicense_Click(object sender, RoutedEventArgs e)
        {
            var ask = MessageBox.Show(Loc.T("Settings_ChangeLicenseConfirm"),
                Loc.T("Settings_ChangeLicense"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ask != MessageBoxResult.Yes) return;
            Gardano.Ai.LicenseService.SignOut();
            // The binding is restored first, so the box is bound and editable again before the key
            // is cleared.
            RestoreLicenseKeyBinding();
            _settings.LicenseKey = "";
        }

        private void ApplyLicenseKeyMask()
        {
            if (!_settings.LicenseKeyLocked) return;
            // Text binds two-way by default, so the binding is removed first. Otherwise the masked
            // text would be written back into LicenseKey.
            BindingOperations.ClearBinding(LicenseKeyBox, TextBox.TextProperty);
            LicenseKeyBox.Text = MaskKey(_settings.LicenseKey);
            LicenseKeyBox.IsReadOnly = true;
        }

        private void RestoreLicenseKeyBinding()
        {
            LicenseKeyBox.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("LicenseKey"));
            LicenseKeyBox.IsReadOnly = false;
        }

        internal static string MaskKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "";
            // "ABCD-EFGH-IJKL" has three parts and becomes "ABCD-••••-IJKL". "ABCDEFGH" has one
            // part and becomes "AB••GH". A key of four characters or fewer becomes "••••".
            string[] parts = key.Split('-');
            if (parts.Length < 3)
                return key.Length <= 4 ? "••••" : key[..2] + "••" + key[^2..];
            return string.Join("-", parts.Select((p, i) =>
                i == 0 || i == parts.Length - 1 ? p : "••••"));
        }
    }
}
