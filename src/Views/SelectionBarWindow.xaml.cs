/*
 * A small floating toolbar appears near a text selection and passes the selected text to lookup,
 * translate, or keyed item handlers. ShowFor starts each round: it stores any text already
 * captured, bumps ShowSerial, rebuilds the item buttons, measures the bar, places it with
 * BarPlacement from physical-pixel geometry, shows it, and restarts the auto-hide timer. When no
 * text came with the selection, EnsureTextAsync captures it lazily once per round. Work that
 * finishes after a newer ShowFor is discarded by comparing serials. Hints are tooltips above Bulb
 * that close on a timer or when the bar hides.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Gardano.Interop;
using Gardano.Tools;

namespace Gardano.Views;

/// <summary>
/// 划词后浮出的小工具条。
/// </summary>
/// <remarks>
/// 定位基于物理像素、按 DPI 换算成逻辑像素后再摆放。
/// </remarks>
public partial class SelectionBarWindow : Window
{
    /// <summary>
    /// Counted from the latest ShowFor or Reshow, because both restart the timer.
    /// </summary>
    private const int AutoHideSeconds = 8;

    /// <summary>
    /// One timer hides the bar when idle. The other closes the current hint after HintSeconds.
    /// </summary>
    private readonly DispatcherTimer _autoHideTimer;
    private readonly DispatcherTimer _hintTimer;

    /// <summary>提示浮层的自动关闭时间。</summary>
    private const int HintSeconds = 2;

    /// <summary>第一个按钮开始淡入前的延迟。</summary>
    private const int ItemFadeDelayMs = 140;
    /// <summary>按钮淡入的时长。</summary>
    private const int ItemFadeMs = 220;
    /// <summary>条目成功后停留多久再收起，好让人看一眼「✓」。</summary>
    private const int CloseAfterMs = 320;

    /// <summary>闲置时的图标颜色：琥珀色。</summary>
    private static readonly Color IdleColor = Color.FromRgb(0xF5, 0xA6, 0x23);

    /// <summary>每个图标和按钮边缘的留白。</summary>
    private static readonly Thickness GlyphMargin = new(5, 3, 5, 3);

    /// <summary>图标尺寸。</summary>
    private const double GlyphSize = 14.0;

    /// <summary>用 AI 的条目统一画成这个颜色。</summary>
    private static readonly Brush AiGlyphBrush = new SolidColorBrush(IdleColor);

    /// <summary>
    /// 划词时未能取到文本时，用它懒取选区文本。
    /// </summary>
    public Func<Task<string>>? CaptureSelectionAsync;

    /// <summary>
    /// 一个条目被点中时请求处理：参数是条目键和选区文本；由 App 接通。
    /// </summary>
    internal Func<string, string, Task<BarItemResult>>? ItemInvoked;

    /// <summary>
    /// 一个条目跑完之后交还条上的结果：是否成功、要显示的提示、是否收起本条。
    /// </summary>
    internal sealed record BarItemResult(bool Ok, string? Hint, bool CloseBar = false);

    /// <summary>这一轮的文字取回任务，同一轮只取一次。</summary>
    private Task<string>? _captureTask;

    /// <summary>
    /// Records whether the first ShowFor has run. That first call takes the off-screen placement
    /// path, and Reshow does nothing until then.
    /// </summary>
    private bool _everShown;

    /// <summary>
    /// Both events are raised after the bar hides. The text can be empty when neither the selection
    /// nor the lazy capture produced any.
    /// </summary>
    public event Action<string>? LookupRequested;
    public event Action<string>? TranslateRequested;

    /// <summary>
    /// 每次显示递增。
    /// </summary>
    /// <remarks>
    /// 懒取和条目处理都带代次校验：期间可能已经划了下一处，晚到的结果不能污染新的一轮。
    /// </remarks>
    private int ShowSerial { get; set; }

    /// <summary>
    /// Empty or whitespace means no text yet, and EnsureTextAsync then falls back to lazy capture.
    /// </summary>
    private string _selectedText = "";

    public SelectionBarWindow()
    {
        InitializeComponent();

        _autoHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(AutoHideSeconds) };
        _autoHideTimer.Tick += (_, _) => Hide();

        _hintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(HintSeconds) };
        _hintTimer.Tick += (_, _) => CloseHint();

        // Whatever hides the bar (the timer, CloseIfOutside, or a finished item) also closes an
        // open hint, so a hint never outlives the bar.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
                CloseHint();
        };
    }

    /// <summary>
    /// 在给定的物理像素矩形附近显示本条。
    /// </summary>
    /// <remarks>
    /// <paramref name="text"/>：划词时顺带取回的选区文本；传空表示未能获取，随后靠懒取补上。
    /// <paramref name="physicalRect"/>：物理像素基准的选区矩形（<see cref="LastSelectionRect"/> 存的就是它）。
    /// </remarks>
    public void ShowFor(string text, Rect physicalRect,
        Point? physicalAnchor = null, Rect physicalFirstLine = default, Rect physicalLastLine = default)
    {
        _selectedText = text;
        _captureTask = null;
        // The serial is bumped before any await can compare against it. Captures or item results
        // still pending from the previous round then see a mismatch.
        ShowSerial++;
        LastSelectionRect = physicalRect;
        CloseHint();
        // Buttons are rebuilt before measuring so the measured size includes them.
        BuildItems();

        // This fallback size is used only when the content is not a FrameworkElement.
        var size = new Size(120, 40);
        if (Content is FrameworkElement root)
        {
            // Measuring with infinite space gives the content's natural size, even before the
            // window has been shown.
            root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            size = root.DesiredSize;
        }

        // Without an explicit anchor, the selection's top-left corner picks the monitor whose DPI
        // and work area are used.
        var anchor = physicalAnchor ?? new Point(physicalRect.X, physicalRect.Y);
        var dpi = ScreenHelper.GetDpiScaleAt(anchor);
        // 物理像素换成 DIP 来算落位，算完再换回物理像素。
        Rect ToDips(Rect r) => new(r.X / dpi, r.Y / dpi, r.Width / dpi, r.Height / dpi);
        // 不传行几何的入口把整块选区当单行。
        var selection = ToDips(physicalRect);
        // A line rectangle with zero width or height, such as the default, counts as absent and
        // falls back to the whole selection.
        var firstLine = physicalFirstLine.Width > 0 && physicalFirstLine.Height > 0 ? ToDips(physicalFirstLine) : selection;
        var lastLine = physicalLastLine.Width > 0 && physicalLastLine.Height > 0 ? ToDips(physicalLastLine) : selection;
        var work = ToDips(ScreenHelper.GetWorkAreaAt(anchor));
        // The active-end test runs only when a real anchor point was passed; otherwise it is
        // false.
        var activeEndAtStart = physicalAnchor is { } a
                               && BarPlacement.ActiveEndAtStart(firstLine, lastLine, new Point(a.X / dpi, a.Y / dpi));
        var placed = BarPlacement.Place(firstLine, lastLine, size, work, activeEndAtStart);
        var physical = new Point(placed.X * dpi, placed.Y * dpi);

        if (!_everShown)
        {
            _everShown = true;
            // 首显先挪到屏幕外，等内容渲染出来（ContentRendered）再摆到位置上。
            Left = -32000;
            Top = -32000;
            void OnContentRendered(object? sender, EventArgs e)
            {
                // The handler removes itself, so only the first render repositions the window.
                // Later shows use the else branch.
                ContentRendered -= OnContentRendered;
                SetPositionPhysical(physical);
            }
            ContentRendered += OnContentRendered;
            Show();
        }
        else
        {
            // 位置在 Show 之前就定好。
            SetPositionPhysical(physical);
            Show();
        }

        _autoHideTimer.Stop();
        // Stopping first makes Start count the full interval again.
        _autoHideTimer.Start();
    }

    private void SetPositionPhysical(Point physical)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Window Left and Top are in DIPs, so physical pixels are divided by the window's own DPI
        // scale on each axis.
        Left = physical.X / dpi.DpiScaleX;
        Top = physical.Y / dpi.DpiScaleY;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // 还没有窗口句柄时跳过。
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
            return;
        // 工具窗口、不抢焦点。
        var exStyle = User32.GetWindowLongPtr(hwnd, User32.GWL_EXSTYLE);
        // OR-ing keeps the existing extended style bits and only adds the two flags.
        User32.SetWindowLongPtr(hwnd, User32.GWL_EXSTYLE,
            exStyle | User32.WS_EX_TOOLWINDOW | User32.WS_EX_NOACTIVATE);
    }

    /// <summary>当前显示所对应的选区矩形（物理像素）。</summary>
    public Rect LastSelectionRect { get; private set; }

    /// <summary>
    /// 在条仍显示着时补上一份选区文字。
    /// </summary>
    public void UpdateText(string text)
    {
        // Text arriving after the bar has hidden is dropped, and the next ShowFor replaces the
        // text anyway.
        if (IsVisible)
            _selectedText = text;
    }

    /// <summary>
    /// 条已隐藏时重新显示，并重新开始自动隐藏计时。
    /// </summary>
    public void Reshow()
    {
        // An already visible bar is left alone, so its auto-hide countdown is not extended; a bar
        // that ShowFor never placed stays unshown.
        if (IsVisible || !_everShown) return;
        _autoHideTimer.Stop();
        _autoHideTimer.Start();
        Show();
    }

    /// <summary>
    /// 给定的物理像素点落在条之外时收起本条。
    /// </summary>
    public void CloseIfOutside(Point physicalPoint)
    {
        // GetWindowRect gives the window in physical screen pixels, the same units as the point.
        // The edges count as inside, and a failed call leaves the bar shown.
        if (!IsVisible) return;
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        if (!User32.GetWindowRect(hwnd, out var r))
            return;
        if (physicalPoint.X >= r.Left && physicalPoint.X <= r.Right
            && physicalPoint.Y >= r.Top && physicalPoint.Y <= r.Bottom)
            return;
        Hide();
    }

    /// <summary>
    /// 点击时取这一刻的选区文本（见 <see cref="EnsureTextAsync"/>），收起本条后转出去。
    /// </summary>
    private async void Lookup_Click(object sender, RoutedEventArgs e)
    {
        // The text is awaited before hiding, so the bar stays visible while a lazy capture runs.
        var text = await EnsureTextAsync();
        Hide();
        LookupRequested?.Invoke(text);
    }

    private async void Translate_Click(object sender, RoutedEventArgs e)
    {
        var text = await EnsureTextAsync();
        Hide();
        TranslateRequested?.Invoke(text);
    }

    /// <summary>
    /// 拿这一次要处理的文本：划词时已取到则直接返回；否则懒取。
    /// </summary>
    private Task<string> EnsureTextAsync()
    {
        if (!string.IsNullOrWhiteSpace(_selectedText))
            return Task.FromResult(_selectedText);
        // With no capture delegate there is nothing to fall back on, and an empty string is
        // returned.
        if (CaptureSelectionAsync is null)
            return Task.FromResult("");
        // ??= makes concurrent clicks in the same round share one capture task. The serial is
        // fixed when that task starts.
        return _captureTask ??= CaptureOnceAsync(ShowSerial);
    }

    private async Task<string> CaptureOnceAsync(int serial)
    {
        // Any exception from the delegate is swallowed and handled like an empty result: the
        // round's task is cleared and an empty string is returned.
        try
        {
            var text = await CaptureSelectionAsync!();
            // 取回完成时可能已划了下一处，结果不能晚到污染新的一轮。
            if (serial != ShowSerial)
                return "";
            if (!string.IsNullOrWhiteSpace(text))
            {
                _selectedText = text;
                return text;
            }
        }
        catch
        {
        }
        // 没取到就清掉这一轮的任务，下次点按钮再取。
        _captureTask = null;
        return "";
    }

    /// <summary>
    /// 条目的按钮：每次显示重建一次。
    /// </summary>
    private void BuildItems()
    {
        // Only the buttons recorded in _itemButtons are removed, so other children of ItemPanel
        // stay.
        ClearItems();
        // If the current application is not App, the bar shows no item buttons.
        if (Application.Current is not App app)
            return;
        var i = 0;
        foreach (var key in BarItems.Enabled(app.Settings.ToolbarItems))
        {
            var glyph = new System.Windows.Controls.TextBlock
            {
                Text = BarItems.Glyph(key),
                FontSize = GlyphSize,
                Margin = GlyphMargin
            };
            // Items that use AI get the amber glyph, and the others keep the default foreground.
            if (BarItems.UsesAi(key))
                glyph.Foreground = AiGlyphBrush;
            var button = new System.Windows.Controls.Button
            {
                Style = (Style)FindResource("PopupButton"),
                Content = glyph,
                Tag = key,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                ToolTip = BarItems.Name(key),
                // 按钮逐个错开淡入。
                Opacity = 0
            };
            button.Click += Item_Click;
            ItemPanel.Children.Add(button);
            _itemButtons[key] = button;
            // With i = 0, 1, 2 the fades begin at 140, 200 and 260 ms, and each lasts 220 ms.
            button.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ItemFadeMs))
            {
                BeginTime = TimeSpan.FromMilliseconds(ItemFadeDelayMs + i * 60)
            });
            i++;
        }
    }

    private void ClearItems()
    {
        foreach (var button in _itemButtons.Values)
            ItemPanel.Children.Remove(button);
        _itemButtons.Clear();
    }

    /// <summary>
    /// Maps each item key to its button so ClearItems removes exactly the buttons BuildItems added.
    /// </summary>
    private readonly Dictionary<string, System.Windows.Controls.Button> _itemButtons = new();

    private async void Item_Click(object sender, RoutedEventArgs e)
    {
        // Tag 存条目键，由 ItemInvoked 按键分派。
        if (sender is not System.Windows.Controls.Button { Tag: string key } button || ItemInvoked is null)
            return;
        // The serial is taken before any await so a result from an older round can be recognised
        // later.
        var serial = ShowSerial;
        CloseHint();
        // 处理期间先禁用按钮，避免重复点击。
        button.IsEnabled = false;
        try
        {
            var text = await EnsureTextAsync();
            // With no text the handler is not called. The button is re-enabled and a hint is
            // shown.
            if (string.IsNullOrWhiteSpace(text))
            {
                button.IsEnabled = true;
                ShowHint(Loc.T("Error_NoSelection"));
                return;
            }
            var result = await ItemInvoked(key, text);
            // For a stale round the method returns without touching the button, because BuildItems
            // has already replaced it.
            if (serial != ShowSerial)
                return;
            if (!result.Ok)
            {
                button.IsEnabled = true;
                ShowHint(result.Hint ?? Loc.T("Bar_ItemFailed"));
                return;
            }
            // 成功后按钮换成「✓」，需要时再收起。
            button.Content = new System.Windows.Controls.TextBlock
            {
                Text = "✓",
                FontSize = GlyphSize,
                Margin = GlyphMargin,
                Foreground = new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x43))
            };
            // Without CloseBar the button stays disabled and shows the check until the next
            // ShowFor rebuilds the items.
            if (!result.CloseBar)
            {
                if (result.Hint is { } hint)
                    ShowHint(hint);
                return;
            }
            await Task.Delay(CloseAfterMs);
            // The serial is checked again after the delay so a round shown during the wait is not
            // hidden.
            if (serial == ShowSerial)
                Hide();
        }
        catch (Exception ex)
        {
            // Failures re-enable the button and are only logged, with no hint shown.
            button.IsEnabled = true;
            DebugLog.LogDbg("bar item failed: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>
    /// Holds at most one hint, because ShowHint closes the previous one first.
    /// </summary>
    private System.Windows.Controls.ToolTip? _hintTip;

    /// <summary>
    /// 贴在灯泡图标上方的一小块提示文字，几秒后自动关闭。
    /// </summary>
    private void ShowHint(string text)
    {
        CloseHint();
        // Opened in code rather than by hovering, and anchored above Bulb.
        _hintTip = new System.Windows.Controls.ToolTip
        {
            Content = text,
            PlacementTarget = Bulb,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            StaysOpen = true,
            IsOpen = true
        };
        _hintTimer.Stop();
        // Restarting the timer makes the two seconds count from the newest hint.
        _hintTimer.Start();
    }

    private void CloseHint()
    {
        // The timer is stopped even when no hint is open, so a pending tick does nothing.
        _hintTimer.Stop();
        if (_hintTip is null)
            return;
        _hintTip.IsOpen = false;
        _hintTip = null;
    }
}
