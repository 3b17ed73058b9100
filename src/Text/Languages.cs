using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardano.Text;

/// <summary>
/// Language helpers: the supported language tags, script detection, and the translation
/// direction derived from it.
/// </summary>
public static class Languages
{
    public const string Chinese = "zh-CN";
    public const string English = "en";
    public const string Japanese = "ja";
    public const string Korean = "ko";

    /// <summary>Display order in every combo (zh-CN · English · Japanese · Korean).</summary>
    public static readonly IReadOnlyList<string> All = [Chinese, English, Japanese, Korean];

    /// <summary>The combo index for a language tag — unknown tags fall back to the first entry.</summary>
    public static int Index(string code)
    {
        for (int i = 0; i < All.Count; i++)
            if (All[i] == code) return i;
        // Unknown tags map to index 0, which is Chinese.
        return 0;
    }

    /// <summary>How a prompt names the target: "简体中文" / "English" / "日本語" / "한국어".</summary>
    public static string PromptName(string code) => code switch
    {
        Chinese => "简体中文",
        Japanese => "日本語",
        Korean => "한국어",
        _ => "English",
    };

    /// <summary>
    /// Rough per-language script sniff: any kana → Japanese; any Hangul syllable / jamo →
    /// Korean; any Han without those → Chinese; otherwise English.
    /// </summary>
    public static string Detect(string text)
    {
        if (string.IsNullOrEmpty(text)) return English;
        int kana = 0, hangul = 0, han = 0;
        foreach (char c in text)
        {
            if (IsKana(c)) kana++;
            else if (IsHangul(c)) hangul++;
            else if (IsHan(c)) han++;
        }
        // Kana is checked first because Japanese mixes kanji with kana. An all-kanji Japanese text
        // therefore reads as Chinese. Hangul likewise wins over any hanja.
        if (kana > 0) return Japanese;
        if (hangul > 0) return Korean;
        if (han > 0) return Chinese;
        return English;
    }

    /// <summary>
    /// Detect the SOURCE and derive the TARGET from it: the primary language, unless the
    /// source already is the primary one, in which case the secondary.
    /// </summary>
    public static (string Source, string Target) Direction(string text, string primary, string secondary)
    {
        string source = Detect(text);
        // For example, with primary zh-CN and a Korean source, the target is zh-CN. With primary
        // and secondary both en and an English source, the target comes out en and falls back to
        // Chinese.
        string target = source == primary ? secondary : primary;
        // If source and target coincide, fall back to Chinese ↔ English.
        if (target == source) target = source == Chinese ? English : Chinese;
        return (source, target);
    }

    /// <summary>Is the text's detected language other than the primary one?</summary>
    public static bool NeedsCheck(string text, string primary) => Detect(text) != primary;

    /// <summary>
    /// Word-vs-sentence rule, script-aware: a text reads as a sentence when it carries sentence
    /// punctuation, or ends with "." after at least three words — otherwise it's a term.
    /// </summary>
    public static bool LooksLikeSentence(string text)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0) return false;
        // Full-width sentence punctuation or any line break anywhere makes the text a sentence.
        if (trimmed.AsSpan().IndexOfAny("。！？；\n\r") >= 0) return true;
        if (trimmed.EndsWith('!') || trimmed.EndsWith('?')) return true;
        // Words are counted by spaces, so "e.g." alone stays a term while "see the docs." is a
        // sentence.
        if (trimmed.EndsWith('.') && trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3)
            return true;
        // Eight or more characters of a space-less script read as a sentence too.
        int cjk = 0;
        foreach (char c in trimmed)
            if (IsHan(c) || IsKana(c) || IsHangul(c)) cjk++;
        return cjk >= 8;
    }

    /// <summary>
    /// The Hiragana and Katakana blocks. Other ranges are not counted.
    /// </summary>
    private static bool IsKana(char c) => c is >= '\u3040' and <= '\u30ff';
    private static bool IsHangul(char c) => c is (>= '\uac00' and <= '\ud7a3') or (>= '\u1100' and <= '\u11ff');
    /// <summary>
    /// Pattern `and` binds tighter than `or`, so this is two ranges: CJK Unified Ideographs and
    /// Extension A.
    /// </summary>
    private static bool IsHan(char c) => c is >= '\u4e00' and <= '\u9fff' or >= '\u3400' and <= '\u4dbf';
}
