/*
 * Places the toolbar and popup panels next to a selection without leaving the work area. Both
 * Place overloads and PlacePopup first turn rectangles under one unit tall into a 24-unit line
 * box, then try sides in a preference order and clamp the result into the work area.
 * ActiveEndAtStart picks which end of a selection is being dragged by comparing squared distances.
 */
using System.Windows;

namespace Gardano.Views;

/// <summary>
/// 工具栏位置计算：工具栏接在选中范围的上方或下方，始终完整落在所在屏工作区内；
/// 纯计算，无 WPF 窗口依赖。
/// </summary>
internal static class BarPlacement
{
    /// <summary>
    /// Gap separates the selection from the panel, in the same units as the rectangles passed in.
    /// </summary>
    public const double Gap = 3;
    public const double PointLineHeight = 24;

    /// <summary>单矩形选区（点坐标或单行）：优先下方，放不下才上方。</summary>
    public static Point Place(Rect selection, Size bar, Rect workArea)
        => Place(selection, selection, bar, workArea, backward: false);

    /// <summary>
    /// 多行选区（接驳条用）：横向按"最终产生"一端对齐——正向选区以选区末端（右端）为准，
    /// 反向选区（backward）以选区起点（左端）为准；
    /// 纵向：反向选区优先放在首行上方，正向选区优先放在末行下方，放不下换另一侧，
    /// 两侧都放不下时取空间较大的一侧。
    /// </summary>
    public static Point Place(Rect firstLine, Rect lastLine, Size bar, Rect workArea, bool backward)
    {
        if (firstLine.Height < 1) firstLine = PointToLine(firstLine);
        if (lastLine.Height < 1) lastLine = PointToLine(lastLine);
        var anchorLine = backward ? firstLine : lastLine;
        var need = bar.Height + Gap;
        var spaceAbove = firstLine.Top - workArea.Top;
        var spaceBelow = workArea.Bottom - lastLine.Bottom;
        var above = firstLine.Top - Gap - bar.Height;
        var below = lastLine.Bottom + Gap;
        double top;
        // The order is the side the selection's direction prefers, then above, then below, then
        // whichever side has more room. For a 30-unit bar, need is 33, so a forward selection with
        // 20 below and 100 above gets top = firstLine.Top − 33.
        if (backward && spaceAbove >= need) top = above;
        else if (!backward && spaceBelow >= need) top = below;
        else if (spaceAbove >= need) top = above;
        else if (spaceBelow >= need) top = below;
        else
            top = spaceAbove >= spaceBelow ? above : below;
        // Forward selections align the bar's right edge with the last line's right edge; backward
        // ones align its left edge with the first line's left edge.
        var left = backward ? anchorLine.Left : anchorLine.Right - bar.Width;
        // If the bar is wider than the work area, Max wins and the bar starts at the left edge;
        // when neither side fits, the vertical clamp may push the bar over the selection.
        left = Math.Max(workArea.Left, Math.Min(left, workArea.Right - bar.Width));
        top = Math.Max(workArea.Top, Math.Min(top, workArea.Bottom - bar.Height));
        return new Point(left, top);
    }

    /// <summary>
    /// 当前可变端判定：true 表示拖动的是选区起点（靠近选区首行起点）。
    /// 两端正好等距时按末端。
    /// </summary>
    public static bool ActiveEndAtStart(Rect firstLine, Rect lastLine, Point activeEnd)
    {
        var start = new Point(firstLine.Left, firstLine.Top);
        var end = new Point(lastLine.Right, lastLine.Bottom);
        return Dist2(activeEnd, start) < Dist2(activeEnd, end);
    }

    /// <summary>
    /// Squared distance keeps the comparison while skipping the square root.
    /// </summary>
    private static double Dist2(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    public enum Side { Above, Below, Left, Right }

    /// <summary>
    /// 气泡面板（放大镜 / 翻译结果）摆位：优先贴在选中文本右侧，
    /// 右侧放不下依次换左侧 / 下方 / 上方，最后再退化成最大可用面积；
    /// 始终钳在工作区内。<paramref name="prefer"/> 给出时（拖尺寸时锁住初始靠边，
    /// 避免尺寸过渡期气泡跨越选区串来串去）只试该侧，放得下就锁住；
    /// 真正放不下时再回到完整策略重选。
    /// </summary>
    public static (Point Position, Side Side) PlacePopup(
        Rect selection, Size popup, Rect workArea, Side? prefer = null)
    {
        if (selection.Height < 1) selection = PointToLine(selection);
        // A hint is used only when the popup fits on that side; otherwise the full order runs.
        if (prefer is { } hinted
            && TryFit(hinted, selection, popup, workArea, out var locked))
            return (locked, hinted);
        // 符号选区是一个单字符取字框（宽近 0），右侧贴着它会直接盖住原文——宁可放下方 / 上方
        var order = selection.Width < 8
            ? new[] { Side.Below, Side.Above, Side.Right, Side.Left }
            : new[] { Side.Right, Side.Left, Side.Below, Side.Above };
        foreach (var side in order)
            if (TryFit(side, selection, popup, workArea, out var position))
                return (position, side);
        // When nothing fits, the side with the most raw space is taken, ignoring the
        // narrow-selection order; ties keep the earlier side because the comparison is strict.
        Span<(Side side, double space)> spaces =
        [
            (Side.Right, workArea.Right - selection.Right),
            (Side.Left, selection.Left - workArea.Left),
            (Side.Below, workArea.Bottom - selection.Bottom),
            (Side.Above, selection.Top - workArea.Top),
        ];
        var chosen = spaces[0];
        foreach (var candidate in spaces)
            if (candidate.space > chosen.space) chosen = candidate;
        return (Clamp(Candidate(chosen.side, selection, popup), popup, workArea), chosen.side);
    }

    private static bool TryFit(Side side, Rect selection, Size popup, Rect workArea, out Point pos)
    {
        pos = default;
        switch (side)
        {
            // A side fits only when the whole popup plus Gap fits past that edge; Clamp then keeps
            // it inside on the other axis too, so a tall Right popup is pushed up from the bottom.
            case Side.Right when selection.Right + Gap + popup.Width <= workArea.Right:
                pos = Clamp(new Point(selection.Right + Gap, selection.Top), popup, workArea);
                return true;
            case Side.Left when selection.Left - Gap - popup.Width >= workArea.Left:
                pos = Clamp(new Point(selection.Left - Gap - popup.Width, selection.Top), popup, workArea);
                return true;
            case Side.Below when selection.Bottom + Gap + popup.Height <= workArea.Bottom:
                pos = Clamp(new Point(selection.Left, selection.Bottom + Gap), popup, workArea);
                return true;
            case Side.Above when selection.Top - Gap - popup.Height >= workArea.Top:
                pos = Clamp(new Point(selection.Left, selection.Top - Gap - popup.Height), popup, workArea);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Gives the same positions as TryFit, without the fit test, for the fallback.
    /// </summary>
    private static Point Candidate(Side side, Rect selection, Size popup) => side switch
    {
        Side.Right => new Point(selection.Right + Gap, selection.Top),
        Side.Left => new Point(selection.Left - Gap - popup.Width, selection.Top),
        Side.Below => new Point(selection.Left, selection.Bottom + Gap),
        _ => new Point(selection.Left, selection.Top - Gap - popup.Height),
    };

    private static Point Clamp(Point p, Size size, Rect workArea) => new(
        Math.Max(workArea.Left, Math.Min(p.X, workArea.Right - size.Width)),
        Math.Max(workArea.Top, Math.Min(p.Y, workArea.Bottom - size.Height)));

    /// <summary>
    /// 点坐标矩形（Height=0）转成行视觉框：以该点为纵向中心、高一行（24 逻辑像素），
    /// 单矩形放置时视为最小一行。
    /// </summary>
    private static Rect PointToLine(Rect point)
        => new(point.X, point.Y - PointLineHeight / 2, Math.Max(point.Width, 1), PointLineHeight);
}
