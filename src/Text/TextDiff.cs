using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Gardano.Text;

/// <summary>
/// Token-level diff between an original and its correction. Tokenization
/// keeps the exact separators (each whitespace run, newline+indent included,
/// is a token of its own), so concatenating the segments of one side —
/// Equal + Deleted for the original, Equal + Inserted for the correction —
/// reproduces that text exactly.
/// </summary>
public static class TextDiff
{
    /// <summary>
    /// Whitespace runs, word runs (letters, digits, apostrophe) and single other characters; every
    /// character lands in exactly one token, so no text is lost.
    /// </summary>
    private static readonly Regex TokenRegex =
        new(@"\s+|[A-Za-z0-9']+|[^\sA-Za-z0-9']", RegexOptions.Compiled);

    /// <summary>
    /// Caps the table at about 1501 × 1501 ints, roughly 9 MB, before it is allocated.
    /// </summary>
    private const int MaxTokens = 1500;

    public static IReadOnlyList<DiffSegment> Compute(string original, string corrected)
    {
        // Identical inputs skip tokenizing; an empty pair yields one Equal segment with empty
        // text.
        if (original == corrected)
        {
            return [new DiffSegment(DiffKind.Equal, original)];
        }

        string[] a = Tokenize(original);
        string[] b = Tokenize(corrected);

        // Pathological input (thousands of words): the O(n·m) table would
        // be huge — a plain delete+insert trail is the honest rendering.
        if (a.Length > MaxTokens || b.Length > MaxTokens)
        {
            return
            [
                new DiffSegment(DiffKind.Deleted, original),
                new DiffSegment(DiffKind.Inserted, corrected),
            ];
        }

        // lcs[i, j] is the longest common subsequence of a[i..] and b[j..]; the extra row and
        // column stay zero as the base case.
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

        var segments = new List<DiffSegment>();
        int x = 0;
        int y = 0;

        while (x < a.Length && y < b.Length)
        {
            if (a[x] == b[y])
            {
                Append(segments, DiffKind.Equal, a[x]);
                x++;
                y++;
            }
            else if (lcs[x + 1, y] >= lcs[x, y + 1])
            {
                Append(segments, DiffKind.Deleted, a[x]);
                x++;
            }
            else
            {
                Append(segments, DiffKind.Inserted, b[y]);
                y++;
            }
        }

        while (x < a.Length)
        {
            Append(segments, DiffKind.Deleted, a[x++]);
        }

        while (y < b.Length)
        {
            Append(segments, DiffKind.Inserted, b[y++]);
        }

        return segments;
    }

    private static void Append(List<DiffSegment> list, DiffKind kind, string token)
    {
        // Merges adjacent tokens of one kind, so the result never holds two neighbouring segments
        // with the same kind.
        if (list.Count > 0 && list[^1].Kind == kind)
        {
            list[^1] = list[^1] with { Text = list[^1].Text + token };
        }
        else
        {
            list.Add(new DiffSegment(kind, token));
        }
    }

    private static string[] Tokenize(string text)
    {
        var tokens = new List<string>();
        foreach (Match match in TokenRegex.Matches(text))
        {
            tokens.Add(match.Value);
        }

        return [.. tokens];
    }
}
