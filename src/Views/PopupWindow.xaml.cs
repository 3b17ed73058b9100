using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Gardano.Interop;
using Gardano.Text;

namespace Gardano.Views;

/// <summary>
/// The answer popup beside the selection: a header (title, optional colour swatch, close) over the
/// rendered document. Esc or the close button closes it, and closing cancels <see cref="Token"/>.
/// </summary>
public partial class PopupWindow : Window
{
    /// <summary>Cancelled when the popup closes, so a request still running stops.</summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>The selection the popup sits beside, in physical pixels.</summary>
    private readonly Rect _physicalSelection;

    /// <summary>The side chosen at the first placement; later resizes keep it while it fits.</summary>
    private BarPlacement.Side? _side;

    public PopupWindow(string title, Rect physicalSelection)
    {
        InitializeComponent();
        _physicalSelection = physicalSelection;
        TitleText.Text = title;
        // The document column is ContentWidth; the scroll bar takes its own room beside it.
        Viewer.Width = MarkdownRenderer.ContentWidth + SystemParameters.VerticalScrollBarWidth;
        // Parked off screen until the first layout gives the window its size; every size change
        // (streaming text, a DPI change) places it again.
        Left = Top = -32000;
        SizeChanged += (_, e) => Place(e.NewSize);
    }

    /// <summary>Cancelled once the popup is closed.</summary>
    public CancellationToken Token => _cts.Token;

    /// <summary>Shows a document in the body, replacing the one before.</summary>
    public void ShowDocument(FlowDocument document) => Viewer.Document = document;

    /// <summary>Shows a colour swatch in the header; <paramref name="hex"/> is #RRGGBB or #RRGGBBAA.</summary>
    public void ShowSwatch(string hex)
    {
        var v = Convert.ToUInt32(hex.TrimStart('#'), 16);
        Swatch.Background = new SolidColorBrush(hex.Length == 9
            ? Color.FromArgb((byte)v, (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8))
            : Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v));
        Swatch.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Puts the popup beside the selection: physical pixels become DIPs at the selection's monitor
    /// for <see cref="BarPlacement.PlacePopup"/>, and the result goes back through the window's own DPI.
    /// </summary>
    private void Place(Size size)
    {
        var anchor = new Point(_physicalSelection.X, _physicalSelection.Y);
        var dpi = ScreenHelper.GetDpiScaleAt(anchor);
        Rect ToDips(Rect r) => new(r.X / dpi, r.Y / dpi, r.Width / dpi, r.Height / dpi);
        var (position, side) = BarPlacement.PlacePopup(ToDips(_physicalSelection),
            size, ToDips(ScreenHelper.GetWorkAreaAt(anchor)), _side);
        _side = side;
        var ownDpi = VisualTreeHelper.GetDpi(this);
        Left = position.X * dpi / ownDpi.DpiScaleX;
        Top = position.Y * dpi / ownDpi.DpiScaleY;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Not disposed: the request may still register on the token after this.
        _cts.Cancel();
        base.OnClosed(e);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
