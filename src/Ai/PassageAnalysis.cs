/*
 * Holds a passage's translation, correction and notes; a correction counts only when it differs
 * from the original after trimming.
 */
namespace Gardano.Ai;

/// <summary>划词分析结构化结果：原文、译文、修正后的原文（无修正时为空）与注释。</summary>
public sealed record PassageAnalysis(string Original, string Translation, string Corrected, IReadOnlyList<string> Notes)
{
    public bool HasCorrection => Corrected.Length > 0 && !string.Equals(Corrected.Trim(), Original.Trim(), StringComparison.Ordinal);
}
