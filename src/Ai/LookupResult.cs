namespace Gardano.Ai;

/// <summary>词条查询的结构化结果：
/// 正文 + 词条样式相关字段（Term/Phonetic/WikiTitle/CnTitle/Examples；自由文本时全为空）+ 可选修正 + 注释 + 来源卡
/// + 本次所用 prompt 模板指纹（issue #90-A）。</summary>
public sealed record LookupResult(
    string Content,
    string Term,
    string Phonetic,
    IReadOnlyList<string> Examples,
    string WikiTitle,
    string CnTitle,
    string Corrected,
    IReadOnlyList<string> Notes,
    IReadOnlyList<SourceRef> Sources,
    string PromptVersion = "")
{
    /// <summary>词条样式字段是否存在（自由文本时全为空）。
    /// 存在 → 结构化词条渲染；不存在 → 自由文本渲染。</summary>
    public bool HasWordStyle => Term.Length > 0 || Phonetic.Length > 0 || Examples.Count > 0;
}
