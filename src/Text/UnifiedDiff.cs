using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardano.Text;

/// <summary>
/// Line-level diff between an original and its correction for a unified
/// view: whole lines that changed, with the token-level detail carried
/// along inside each changed line. Deliberately a picture rather than a
/// patch format.
/// </summary>
public static class UnifiedDiff
{
    public static IReadOnlyList<DiffLine> Build(string original, string corrected)
    {
        // Each side always yields at least one line: an empty string splits into one empty line.
        string[] a = Lines(original);
        string[] b = Lines(corrected);
        List<DiffLine> ops = LineOps(a, b);
        var result = new List<DiffLine>();

        int i = 0;
        while (i < ops.Count)
        {
            if (ops[i].Kind == DiffLineKind.Context)
            {
                result.Add(ops[i]);
                i++;

                continue;
            }

            // A maximal changed run: removed lines pair with added lines in
            // order, so an edited line is one removed + one added row.
            var removed = new List<string>();
            var added = new List<string>();
            while (i < ops.Count && ops[i].Kind != DiffLineKind.Context)
            {
                if (ops[i].Kind == DiffLineKind.Removed)
                {
                    removed.Add(ops[i].Text);
                }
                else
                {
                    added.Add(ops[i].Text);
                }
                i++;
            }

            int paired = Math.Min(removed.Count, added.Count);

            // All removed rows come before all added rows of the same run, matching the usual
            // unified layout.
            for (int k = 0; k < removed.Count; k++)
            {
                result.Add(new DiffLine(
                    DiffLineKind.Removed,
                    removed[k],
                    k < paired ? Side(removed[k], added[k], keepDeleted: true) : null));
            }

            for (int k = 0; k < added.Count; k++)
            {
                result.Add(new DiffLine(
                    DiffLineKind.Added,
                    added[k],
                    k < paired ? Side(removed[k], added[k], keepDeleted: false) : null));
            }
        }

        return result;
    }

    private static IReadOnlyList<DiffSegment> Side(string removed, string added, bool keepDeleted)
    {
        // The removed row keeps Equal and Deleted segments and the added row keeps Equal and
        // Inserted, so each row's segments concatenate back to its own line text.
        DiffKind drop = keepDeleted ? DiffKind.Inserted : DiffKind.Deleted;

        // The token diff runs twice per paired line, once for each side.
        return
        [
            .. TextDiff.Compute(removed, added).Where(s => s.Kind != drop),
        ];
    }

    /// <summary>
    /// Line split that normalizes CRLF and lone CR line breaks to LF first.
    /// </summary>
    private static string[] Lines(string text)
    {
        // CRLF must be replaced before lone CR, otherwise "\r\n" would become two line breaks and
        // add an empty line.
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');

        return normalized.Split('\n');
    }

    private static List<DiffLine> LineOps(string[] a, string[] b)
    {
        // No size cap here as in TextDiff; the table is (lines + 1) squared.
        int[,] lcs = new int[a.Length + 1, b.Length + 1];
        for (int i = a.Length - 1; i >= 0; i--)
        {
            for (int j = b.Length - 1; j >= 0; j--)
            {
                lcs[i, j] = a[i] == b[j]
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            }
        }

        var ops = new List<DiffLine>();
        int x = 0;
        int y = 0;

        while (x < a.Length && y < b.Length)
        {
            if (a[x] == b[y])
            {
                ops.Add(new DiffLine(DiffLineKind.Context, a[x]));
                x++;
                y++;
            }
            else if (lcs[x + 1, y] >= lcs[x, y + 1])
            {
                ops.Add(new DiffLine(DiffLineKind.Removed, a[x]));
                x++;
            }
            else
            {
                ops.Add(new DiffLine(DiffLineKind.Added, b[y]));
                y++;
            }
        }

        while (x < a.Length)
        {
            ops.Add(new DiffLine(DiffLineKind.Removed, a[x++]));
        }

        while (y < b.Length)
        {
            ops.Add(new DiffLine(DiffLineKind.Added, b[y++]));
        }

        return ops;
    }
}
