using Gardano.Text;
using Gardano.Tools;

namespace Gardano.Tests;

public class TextToolsTests
{
    [Fact]
    public void CronDescribe_ExplainsFiveAndSixFieldsAndMacros()
    {
        // A five-field expression has no seconds, so no seconds line is shown.
        var five = CronExpression.Describe("*/15 9-17 * * 1-5")!;
        Assert.Contains("- **分**：每 15 分钟", five);
        Assert.Contains("- **时**：9 点到 17 点", five);
        Assert.Contains("**含义**：周一至周五 9 点到 17 点期间每 15 分钟触发", five);
        Assert.Contains("**接下来**：", five);
        Assert.DoesNotContain("**秒**", five);

        // Six fields put seconds first; L means the last day of the month, and ? leaves the
        // weekday open.
        var six = CronExpression.Describe("30 0 9 L * ?")!;
        Assert.Contains("- **秒**：第 30 秒", six);
        Assert.Contains("**含义**：每月最后一天 09:00:30 触发", six);

        Assert.Contains("**含义**：周日 00:00 触发", CronExpression.Describe("@weekly"));
        Assert.Contains("系统启动时", CronExpression.Describe("@reboot"));
        // Out-of-range values, a wrong field count, unknown macros and non-cron text all give
        // null.
        foreach (var bad in new[] { "61 * * * *", "* * * *", "1 2 3 4 5", "@sometimes", "表达式 不变" })
            Assert.Null(CronExpression.Describe(bad));
    }

    [Fact]
    public void TextDiff_EachSideGivesBackItsText()
    {
        // The double space checks that whitespace survives the round trip.
        const string a = "The cat  sat on the mat.\nBye";
        const string b = "The cat sits on a mat!\nBye";
        var segs = TextDiff.Compute(a, b);
        // Equal plus Deleted segments rebuild a, and Equal plus Inserted rebuild b.
        Assert.Equal(a, string.Concat(segs.Where(s => s.Kind != DiffKind.Inserted).Select(s => s.Text)));
        Assert.Equal(b, string.Concat(segs.Where(s => s.Kind != DiffKind.Deleted).Select(s => s.Text)));
        Assert.Contains(segs, s => s.Kind == DiffKind.Deleted && s.Text.Trim() == "sat");
        Assert.Contains(segs, s => s.Kind == DiffKind.Inserted && s.Text.Trim() == "sits");
        // Neighbouring segments never share a kind.
        Assert.All(segs.Zip(segs.Skip(1)), p => Assert.NotEqual(p.First.Kind, p.Second.Kind));
        Assert.Equal([new DiffSegment(DiffKind.Equal, "same")], TextDiff.Compute("same", "same"));
    }

    [Fact]
    public void UnifiedDiff_PairsChangedLinesAndKeepsTheirText()
    {
        // CRLF, lone CR and LF all split lines.
        var lines = UnifiedDiff.Build("line one\r\nline two\rline three", "line one\nline 2\nline three\nline four");
        Assert.Equal(
            [(DiffLineKind.Context, "line one"), (DiffLineKind.Removed, "line two"), (DiffLineKind.Added, "line 2"),
             (DiffLineKind.Context, "line three"), (DiffLineKind.Added, "line four")],
            lines.Select(l => (l.Kind, l.Text)));
        // Only a paired removed/added line gets inline segments; the unpaired "line four" has
        // none.
        foreach (var l in lines.Where(l => l.Kind != DiffLineKind.Context && l.Text != "line four"))
            Assert.Equal(l.Text, string.Concat(l.Inline!.Select(s => s.Text)));
        Assert.Null(lines[^1].Inline);
    }

    [Fact]
    public void CodeHighlighter_ClassifiesTokensAndLosesNoText()
    {
        const string code = "#include <x>\n// say \"hi\"\nif (total > 0x1F) return \"it's\"; /* a\nb */ Foo # x 'open";
        var tokens = CodeHighlighter.Highlight(code);
        // Concatenating the tokens gives back the input exactly.
        Assert.Equal(code, string.Concat(tokens.Select(t => t.Text)));
        Assert.Contains(new CodeToken(CodeTokenKind.Comment, "#include <x>"), tokens);
        Assert.Contains(new CodeToken(CodeTokenKind.Comment, "// say \"hi\""), tokens);
        Assert.Contains(new CodeToken(CodeTokenKind.Comment, "/* a\nb */"), tokens);
        Assert.Contains(new CodeToken(CodeTokenKind.Keyword, "if"), tokens);
        Assert.Contains(new CodeToken(CodeTokenKind.Number, "0x1F"), tokens);
        Assert.Contains(new CodeToken(CodeTokenKind.String, "\"it's\""), tokens);
        Assert.Contains(new CodeToken(CodeTokenKind.Type, "Foo"), tokens);
        Assert.Contains(new CodeToken(CodeTokenKind.Plain, "total"), tokens);
        // A lone apostrophe, as in 'open, does not start a string.
        Assert.DoesNotContain(tokens, t => t.Kind == CodeTokenKind.String && t.Text.StartsWith('\''));
    }

    [Fact]
    public void Languages_PickTheTargetAndTellSentencesFromTerms()
    {
        // The result is (source, target). The target is the other language when the text is
        // already in the first one, and zh-CN when both are en.
        Assert.Equal(("en", "zh-CN"), Languages.Direction("hello", "en", "zh-CN"));
        Assert.Equal(("zh-CN", "en"), Languages.Direction("你好", "en", "zh-CN"));
        Assert.Equal(("ja", "en"), Languages.Direction("日本語のテキスト", "en", "zh-CN"));
        Assert.Equal(("ko", "zh-CN"), Languages.Direction("안녕하세요", "zh-CN", "en"));
        Assert.Equal(("en", "zh-CN"), Languages.Direction("hello", "en", "en"));

        // End punctuation, a newline or a long CJK run makes a sentence; an abbreviation, a short
        // phrase or blank text does not.
        foreach (var sentence in new[] { "see the docs.", "Really?", "你好。", "今天天气很好我们出去", "a\nb" })
            Assert.True(Languages.LooksLikeSentence(sentence), sentence);
        foreach (var term in new[] { "e.g.", "serendipity", "人工智能", "  ", "machine learning" })
            Assert.False(Languages.LooksLikeSentence(term), term);
    }
}
