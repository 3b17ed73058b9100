using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Gardano.Views;

/// <summary>
/// A floating window that keeps a pinned text visible. Ctrl+wheel zooms its font and
/// double-clicking the header collapses it to one line and back.
/// </summary>
public partial class PinWindow : Window
{
    // Font (pt) = width / WidthPerFontPoint, clamped, times the manual Ctrl+wheel zoom.
    private const double WidthPerFontPoint = 24;
    private const double MinFontSize = 12, MaxFontSize = 44;
    private const double ZoomStep = 1.1;
    private const double MinZoom = 0.6, MaxZoom = 2.5; // manual zoom (Ctrl+wheel)
    private const double MinResultFont = 8, MaxResultFont = 72; // final font clamp
    // Remembered across pins: size and manual zoom.
    private static double _lastWidth = 340, _lastHeight = 200;
    private static double _zoom = 1.0;

    private readonly System.Windows.Point _physicalAnchor;
    private readonly System.Windows.Threading.DispatcherTimer _hintTimer = new() { Interval = TimeSpan.FromMilliseconds(1100) };
    private bool _placed, _collapsed;
    private double _expandedHeight = 200; // restored by double-click un-collapse
    private double _maxHeightDip = 600; // auto-fit ceiling from the screen's work area
    private System.Windows.Rect _workArea; // pin's screen bounds
    /// <summary>
    /// NaN never compares within 0.5 of any height, so OnRenderSizeChanged treats every size change
    /// as manual until RefitHeightForContent writes a value.
    /// </summary>
    private double _autoHeight = double.NaN; // height RefitHeightForContent last set programmatically (NaN: no pending write)
    private bool _animating; // collapse/expand height tween running — OnRenderSizeChanged must not adopt the interim height

    public PinWindow(string text, System.Windows.Point physicalAnchor)
    {
        _physicalAnchor = physicalAnchor;
        InitializeComponent();
        Body.Text = text;
        HeaderText.Text = Loc.T("Pin_Pinned");
        CopyButton.Content = Tools.BarItems.Glyph("copy");
        // Size before Show() so the first layout pass already uses the remembered size.
        Width = Math.Clamp(_lastWidth, 160, 1600);
        Height = Math.Clamp(_lastHeight, 72, 1200);
        _expandedHeight = Height;
        ApplyScale();
        _hintTimer.Tick += (_, _) => { _hintTimer.Stop(); ZoomHint.Visibility = Visibility.Collapsed; };
        // Off-screen until the first render, then placed near the anchor.
        Left = Top = -32000;
        ContentRendered += (_, _) => PlaceFirstTime();
        Show();
    }

    /// <summary>
    /// Ctrl+wheel zooms this pin's font: each wheel notch scales the zoom by ZoomStep (×1.1 / ÷1.1),
    /// clamped to MinZoom..MaxZoom.
    /// </summary>
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        base.OnPreviewMouseWheel(e);
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        e.Handled = true;
        _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? ZoomStep : 1 / ZoomStep), MinZoom, MaxZoom);
        ApplyScale();
        ShowZoomHint();
    }

    private void ApplyScale()
    {
        // Font follows the window width, then the manual zoom.
        double baseFont = Math.Clamp(Math.Clamp(Width / WidthPerFontPoint, MinFontSize, MaxFontSize) * _zoom, MinResultFont, MaxResultFont);
        // Changes under 0.05 pt are ignored, so small width changes cause no re-layout and no
        // refit of a collapsed pin.
        if (Math.Abs(baseFont - Body.FontSize) < 0.05) return;
        Body.FontSize = baseFont;
        HeaderText.FontSize = Math.Max(10, baseFont * 0.7);
        HeaderGlyph.FontSize = Math.Max(10, baseFont * 0.7);
        CloseButton.FontSize = Math.Max(11, baseFont * 0.7);
        CopyButton.FontSize = Math.Max(11, baseFont * 0.7);
        if (_collapsed)
        {
            Body.MaxHeight = CollapsedBodyHeight(); // single line grows with the font
            FitHeight();
        }
    }

    /// <summary>One wrapped line at the current font.</summary>
    private double CollapsedBodyHeight()
    {
        var probe = new TextBlock { FontFamily = Body.FontFamily, FontSize = Body.FontSize, Text = FirstLine(Body.Text), TextWrapping = TextWrapping.Wrap };
        probe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        return probe.DesiredSize.Height > 0 ? Math.Ceiling(probe.DesiredSize.Height) : Body.FontSize * 1.4; // defensive: a 0/NaN measure would collapse to a 1px window
    }

    private static string FirstLine(string text)
    {
        var nl = text.IndexOf('\n');
        var first = (nl < 0 ? text : text[..nl]).TrimEnd('\r');
        // Empty first lines are measured with a sample string so the collapsed body keeps the
        // height of one line of text.
        return first.Length > 0 ? first : "Ag";
    }

    private void ShowZoomHint()
    {
        ZoomHint.Text = $"{Body.FontSize:0.#} pt";
        ZoomHint.Visibility = Visibility.Visible;
        _hintTimer.Stop();
        _hintTimer.Start();
    }

    private void PlaceFirstTime()
    {
        if (_placed) return;
        _placed = true;
        // The font is applied again here because the actual width is final only after the first
        // render.
        ApplyScale(); // apply size-based font before the first layout/clamp pass
        var dpi = VisualTreeHelper.GetDpi(this);
        // WorkArea comes back in physical pixels, Left/Top in DIPs: divide by the monitor's DPI.
        var wa = Gardano.Interop.ScreenHelper.GetWorkAreaAt(_physicalAnchor);
        _workArea = wa;
        // The 48 px are reserved from the work-area height before converting to DIPs; at 150%
        // scaling a 1040 px work area gives (1040 - 48) / 1.5 = 661 DIPs.
        _maxHeightDip = Math.Max(120, (wa.Height - 48) / dpi.DpiScaleY);
        FitHeight(); // auto-fit to the text so the whole text is readable by default
        var w = ActualWidth * dpi.DpiScaleX;
        var h = ActualHeight * dpi.DpiScaleY;
        // The inner Max keeps the upper bound at or above the lower one when the window is wider
        // than the work area; the pin then sits 8 px from the left edge.
        var physicalLeft = Math.Clamp(_physicalAnchor.X, wa.Left + 8, Math.Max(wa.Left + 8, wa.Right - w - 8));
        var physicalTop = Math.Clamp(_physicalAnchor.Y, wa.Top + 8, Math.Max(wa.Top + 8, wa.Bottom - h - 8));
        Left = physicalLeft / dpi.DpiScaleX;
        Top = physicalTop / dpi.DpiScaleY;
    }

    /// <summary>Fits the height to the content, capped by the screen; when expanded, the height
    /// is remembered for later pins.</summary>
    private void FitHeight()
    {
        Height = Math.Clamp(DesiredContentHeight(), 72, _maxHeightDip);
        // A collapsed height is never stored as the remembered or expanded height, so
        // un-collapsing and the next pin both return to the full size.
        if (!_collapsed) { _lastHeight = Height; _expandedHeight = Height; }
    }

    /// <summary>Content height at the current width, measured with unbounded height.</summary>
    private double DesiredContentHeight()
    {
        if (Content is not FrameworkElement content) return Height; // Content is the Border from PinWindow.xaml
        // A layout pass runs first so the Measure below sees current font sizes and text, then the
        // measure is invalidated so it is recomputed at the new width.
        content.UpdateLayout();
        content.InvalidateMeasure();
        // 16 DIPs are left for the border and the body's margins; the width never goes below 80 so
        // a very narrow window still measures wrapped text.
        content.Measure(new System.Windows.Size(Math.Max(80, Width - 16), double.PositiveInfinity));
        return content.DesiredSize.Height;
    }

    private void Body_TextChanged(object sender, TextChangedEventArgs e) => RefitHeightForContent();

    // Grows the pin when its text needs more room; never shrinks below the expanded height.
    private void RefitHeightForContent()
    {
        // Before placement no screen bounds are known; while collapsed or animating, a refit would
        // fight the single-line or tween height.
        if (!_placed || _collapsed || _animating) return;
        double limit = MaxFitHeight();
        double desired = Math.Clamp(DesiredContentHeight(), 72, limit);
        // Taking the larger of the remembered expanded height and the desired height means new
        // text only grows the pin and never shrinks it.
        double target = Math.Clamp(Math.Max(_expandedHeight, desired), 72, limit);
        if (Math.Abs(target - Height) < 0.5) return;
        _autoHeight = target;
        Height = target;
    }

    /// <summary>Height ceiling that keeps the window's bottom edge 8 px above the bottom of its screen.</summary>
    private double MaxFitHeight()
    {
        double max = _maxHeightDip;
        if (_workArea.Height > 0) // _workArea is the pin's screen — captured at PlaceFirstTime
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            // Work-area pixels are turned into DIPs and the current Top is subtracted, so a pin
            // placed low on its screen gets a smaller ceiling than one placed near the top.
            max = Math.Min(max, (_workArea.Bottom - 8) / dpi.DpiScaleY - Top);
        }
        return Math.Max(72, max);
    }

    private void AnimateHeight(double to, Action? onDone = null)
    {
        double from = Height;
        // stop any running tween and keep the current height
        BeginAnimation(HeightProperty, null);
        _animating = false;
        Height = from;
        if (Math.Abs(from - to) < 1) { Height = to; onDone?.Invoke(); return; }
        _animating = true; // OnRenderSizeChanged ignores interim heights until the animation completes
        var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(140)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        // The final value is set locally before the animation is removed, so the window stays at
        // the target and does not fall back to the pre-animation height.
        anim.Completed += (_, _) => { Height = to; BeginAnimation(HeightProperty, null); _animating = false; onDone?.Invoke(); };
        BeginAnimation(HeightProperty, anim);
    }

    /// <summary>A manual resize is remembered for the next pin.</summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        if (info.WidthChanged) ApplyScale(); // widen → bigger font; height alone never changes the font
        if (!_placed || _collapsed || _animating) return;
        // A height equal to the value RefitHeightForContent just wrote is the window's own
        // auto-fit, not a user drag, so it is not remembered; the marker is cleared either way so
        // that a later manual resize to the same height still counts.
        if (Math.Abs(Height - _autoHeight) < 0.5) { _autoHeight = double.NaN; return; } // our own write — remember nothing
        _autoHeight = double.NaN;
        if (Width >= 160) _lastWidth = Width;
        if (Height >= 72) { _lastHeight = Height; _expandedHeight = Height; }
    }

    private void ToggleCollapse()
    {
        if (!_collapsed)
        {
            _expandedHeight = Height;
            _collapsed = true;
            Body.MaxHeight = CollapsedBodyHeight();
            Body.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            AnimateHeight(Math.Clamp(DesiredContentHeight(), 72, _maxHeightDip));
        }
        else
        {
            _collapsed = false;
            Body.MaxHeight = double.PositiveInfinity;
            // The scroll bar stays hidden during the tween so the text does not reflow while the
            // body grows; it is restored when the tween completes.
            Body.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden; // no scroll bar while growing
            AnimateHeight(Math.Clamp(_expandedHeight, 72, _maxHeightDip), () =>
            {
                Body.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                RefitHeightForContent();
            });
        }
    }

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { ToggleCollapse(); return; }
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // DragMove throws when the left button is no longer down, so that case is ignored.
        try { DragMove(); } catch { /* drag ended outside a button press */ }
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        var text = Body.Text;
        if (string.IsNullOrEmpty(text)) return;
        ((App)System.Windows.Application.Current).NotifyClipboardSelfWrite();
        var ok = true;
        // The clipboard is set on an STA thread; a failure only clears the flag, and no check mark
        // is shown.
        await StaThread.RunAsync(() => { try { System.Windows.Clipboard.SetText(text); } catch { ok = false; } });
        DebugLog.LogDbg(ok ? $"pin copy: {text.Length} chars" : "pin copy: clipboard set failed");
        if (!ok) return;
        CopyButton.Content = "✓";
        CopyButton.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0xA0, 0x43));
        await System.Threading.Tasks.Task.Delay(700);
        CopyButton.Content = Gardano.Tools.BarItems.Glyph("copy");
        CopyButton.ClearValue(Control.ForegroundProperty);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
