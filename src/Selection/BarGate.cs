namespace Gardano.Selection;

/// <summary>
/// Decides whether a finished gesture is a REAL text-selection gesture.
/// Apps that draw their own text never expose a text range through UIA, so
/// the read stack says "no selection" even after a proper drag/shift-select —
/// that false negative is what <see cref="Action.Verify"/> exists for.
/// </summary>
/// <remarks>
/// This gate never starts a capture off window or layout movement or a
/// sizing cursor, and only lets a gesture without text evidence reach the
/// verify replay when the press itself was over a text cursor and the
/// pointer did not move.
/// </remarks>
internal static class BarGate
{
    internal enum Verdict
    {
        /// <summary>Positive disqualification — never start a capture.</summary>
        NotText,

        /// <summary>I-beam cursor seen during the trail — text.</summary>
        Text,

        /// <summary>No disqualifier, no text evidence. UIA first, then verify.</summary>
        Unknown,
    }

    internal enum Action
    {
        Show,

        Silent,

        Verify,
    }

    internal readonly record struct Result(Verdict Verdict, string Reason);

    /// <summary>
    /// Gesture-level verdict from whole-gesture evidence: window/layout
    /// movement positively disqualifies regardless of cursor kind.
    /// Precedence: window-moved beats layout beats sizing cursor beats text
    /// cursor, because a title-bar drag also reports layout movement.
    /// </summary>
    public static Result Classify(
        bool windowMoved,
        bool layoutResized,
        bool sizingCursor,
        bool dragMoved,
        bool trailHadTextCursor)
    {
        // Order matters: a title-bar drag also reports layout movement, so window movement is
        // checked first to report the more specific reason.
        if (windowMoved)
        {
            return new Result(Verdict.NotText, "top-level window moved during gesture (title-bar/border drag)");
        }

        if (layoutResized)
        {
            return new Result(Verdict.NotText, "child layout changed during gesture (splitter drag)");
        }

        if (sizingCursor)
        {
            return new Result(Verdict.NotText, "sizing cursor (splitter / scrollbar / window edge)");
        }

        // A text cursor only counts after all three disqualifiers fail; movement or sizing
        // overrides it.
        if (trailHadTextCursor)
        {
            return new Result(Verdict.Text, "text cursor seen during the drag");
        }

        // No disqualifier, no evidence: Decide settles what happens next.
        return new Result(Verdict.Unknown, dragMoved ? "no text cursor during the drag" : "no movement (click/double-click) and no trail");
    }

    /// <summary>
    /// Gesture-level decision. A text verdict shows immediately and a
    /// not-text verdict stays silent; otherwise the release-time UIA answer
    /// wins when it has one. Without either, the verify replay runs only for
    /// a press without movement whose own cursor was the text I-beam.
    /// </summary>
    /// <param name="verdict"><see cref="Classify"/>'s release-time verdict.</param>
    /// <param name="a11yHasSelection">
    /// The UIA read's answer, or <c>null</c> when it had none.
    /// </param>
    /// <param name="dragMoved">Press and release points differed.</param>
    /// <param name="pressCursorText">
    /// The cursor at the press point was a text I-beam.
    /// </param>
    public static Action Decide(
        Verdict verdict,
        bool? a11yHasSelection,
        bool dragMoved,
        bool pressCursorText)
    {
        // The gesture verdict outranks UIA, so a NotText verdict stays silent even when UIA
        // reports a selection.
        if (verdict == Verdict.Text)
        {
            return Action.Show;
        }

        if (verdict == Verdict.NotText)
        {
            return Action.Silent;
        }

        // A definite UIA answer, true or false, settles it; only null falls through to the
        // movement checks.
        if (a11yHasSelection is not null)
        {
            return a11yHasSelection.Value ? Action.Show : Action.Silent;
        }

        // Verify replays a capture, so it is reserved for a still press over an I-beam, where a
        // drawn-text app may hide its selection from UIA.
        if (!dragMoved)
        {
            return pressCursorText ? Action.Verify : Action.Silent;
        }

        // A drag with no text cursor and no UIA answer: leave the clipboard alone.
        return Action.Silent;
    }
}

/// <summary>
/// Decides whether the user's previous clipboard content should be put back
/// after a capture.
/// </summary>
internal static class ClipboardRestorePolicy
{
    /// <summary>
    /// Restore when the clipboard is now empty or still holds the captured
    /// content.
    /// </summary>
    public static bool ShouldRestore(string? current, string captured)
    {
        // An empty or whitespace-only clipboard counts as restorable as well as one still holding
        // the captured text; anything else is treated as newer content and kept.
        return string.IsNullOrWhiteSpace(current) || SameContent(current, captured);
    }

    public static bool ShouldClearWhenEmpty(bool captureOk)
    {
        return captureOk;
    }

    public static bool SameContent(string? current, string captured)
    {
        if (current is null)
        {
            return false;
        }

        string a = Normalize(current);
        string b = Normalize(captured);

        // Compared after CRLF to LF and trimming, so line-ending or edge-whitespace differences
        // still match.
        if (a == b)
        {
            return true;
        }

        // Ordinal prefix relation, only when the shorter text is long enough
        // and not far shorter than the longer one.
        int shorter = Math.Min(a.Length, b.Length);
        int longer = Math.Max(a.Length, b.Length);
        // Example: 10 vs 15 characters passes (10 ≥ 9), 10 vs 20 fails (10 < 12); texts under 8
        // characters must match exactly.
        return shorter >= 8 && shorter >= longer * 0.6
            && (a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal));
    }

    public static string Normalize(string s)
    {
        return s.Replace("\r\n", "\n").Trim();
    }
}

/// <summary>The user-copy guard predicate.</summary>
internal static class ClipboardCapturePolicy
{
    /// <summary>
    /// Grace after the user's last copy during which a clipboard change is
    /// treated as the user's own rather than the capture's.
    /// </summary>
    public const int UserCopyGraceMs = 600;

    /// <summary>
    /// A clipboard event during an armed capture that falls within the grace
    /// after the user's last copy.
    /// </summary>
    public static bool IsUserCopyDuringCapture(bool armed, long nowTick, long lastUserCopyTick)
    {
        return armed && IsRecentUserCopy(nowTick, lastUserCopyTick);
    }

    public static bool IsRecentUserCopy(long nowTick, long lastUserCopyTick)
    {
        // Ticks are in milliseconds here; zero means no recorded copy, and a copy tick later than
        // now never counts.
        return lastUserCopyTick > 0 && nowTick >= lastUserCopyTick && nowTick - lastUserCopyTick < UserCopyGraceMs;
    }
}

/// <summary>
/// Content plausibility for a capture: recognizes a copied single-line local
/// path from a tall gesture. Pure: no UI automation, no clipboard reads.
/// </summary>
internal static class CapturePlausibilityPolicy
{
    public const double MultiLineGestureMinHeight = 32;

    private const int MaxPathLength = 400;

    public static bool LooksLikeCopiedReference(string text, double gestureHeight)
    {
        // A short gesture never qualifies; a path only counts as suspicious from a gesture at
        // least 32 tall, one spanning several lines.
        if (gestureHeight < MultiLineGestureMinHeight)
        {
            return false;
        }

        string t = text.Trim();
        if (t.Length > MaxPathLength || t.Length == 0)
        {
            return false;
        }

        // Any line break means real multi-line text, not a single copied path.
        if (t.Contains('\n') || t.Contains('\r'))
        {
            return false;
        }

        return IsLocalAbsolutePath(t);
    }

    private static bool IsLocalAbsolutePath(string t)
    {
        if (t.Length < 4)
        {
            return false;
        }

        // Two leading backslashes mark a UNC path; the length check above keeps the index reads in
        // range.
        if (t[0] == '\\' && t[1] == '\\')
        {
            return true; // UNC
        }

        // Drive-letter form such as "C:\x" or "C:/x"; a relative "C:x" does not match.
        return char.IsLetter(t[0]) && t[1] == ':' && (t[2] == '\\' || t[2] == '/');
    }
}
