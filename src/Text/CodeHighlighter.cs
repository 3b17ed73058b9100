using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Gardano.Text;

/// <summary>Semantic code-token classes.</summary>
public enum CodeTokenKind { Plain, Keyword, String, Number, Comment, Type }

/// <summary>One lexeme handed to the renderer, which owns the actual coloring.</summary>
public readonly record struct CodeToken(CodeTokenKind Kind, string Text);

/// <summary>
/// Tokenizes rendered answers' code blocks deterministically: pure, fast, and stable.
/// </summary>
public static class CodeHighlighter
{
    /// <summary>
    /// Alternation order decides precedence. Comments win over strings, so quotes inside comments
    /// stay comment, and strings win over identifiers, so words in strings are never keywords. #
    /// and -- count as comments only at line start, so a #include line is a comment. Only backtick
    /// strings may span lines, and an unterminated quote stays plain text.
    /// </summary>
    private static readonly Regex Token = new(
        @"(?<comment>^[ \t]*\#[^\n]*|^[ \t]*--[^\n]*|//[^\n]*|/\*[\s\S]*?\*/)" +
        @"|(?<string>""(?:\\.|[^""\\\n])*""|'(?:\\.|[^'\\\n])*'|`(?:\\.|[^`\\])*`)" +
        @"|(?<number>\b0[xX][0-9a-fA-F]+\b|\b\d+(?:\.\d+)?\b)" +
        @"|(?<ident>[A-Za-z_][A-Za-z0-9_]*)",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Approximate cross-language keyword set (c, cs, cpp, go, java, js, lua, php, py, ruby,
    /// rust, swift, ts, sql, shell) — not a complete grammar, just enough to make code and
    /// comments visually distinct.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        // general
        "if", "else", "for", "foreach", "while", "do", "switch", "case", "default", "break",
        "continue", "return", "function", "class", "extends", "implements", "interface", "import",
        "export", "package", "const", "let", "var", "new", "delete", "typeof", "instanceof",
        "await", "async", "yield", "try", "catch", "finally", "throw", "this", "super", "static",
        "public", "private", "protected", "readonly", "void", "null", "undefined", "true", "false",
        // cs/cpp/java/etc.
        "int", "long", "short", "float", "double", "decimal", "bool", "string", "char", "byte",
        "object", "dynamic", "struct", "enum", "namespace", "using",
        // python/ruby
        "def", "lambda", "pass", "raise", "with", "as", "global", "nonlocal", "None", "True",
        "False", "self", "elif", "not", "and", "or", "is",
        // sql
        "select", "insert", "update", "delete", "create", "alter", "drop", "truncate", "table",
        "view", "index", "into", "values", "set", "where", "from", "join", "left", "right",
        "inner", "outer", "group", "order", "by", "having", "limit", "offset", "union", "distinct",
        "on", "like", "between", "exists", "count", "sum", "avg", "min", "max",
        // shell snippets
        "echo", "export", "cd", "sudo", "apt", "npm", "git", "then", "fi", "done",
    };

    public static IReadOnlyList<CodeToken> Highlight(string code)
    {
        var tokens = new List<CodeToken>();
        int cursor = 0;
        foreach (Match m in Token.Matches(code))
        {
            // Gaps between matches are emitted as Plain, so concatenating every Text reproduces
            // the input exactly.
            if (m.Index > cursor) tokens.Add(new(CodeTokenKind.Plain, code[cursor..m.Index]));
            tokens.Add(Classify(m));
            cursor = m.Index + m.Length;
        }
        if (cursor < code.Length) tokens.Add(new(CodeTokenKind.Plain, code[cursor..]));
        return tokens;
    }

    private static CodeToken Classify(Match m)
    {
        if (m.Groups["comment"].Success) return new(CodeTokenKind.Comment, m.Value);
        if (m.Groups["string"].Success) return new(CodeTokenKind.String, m.Value);
        if (m.Groups["number"].Success) return new(CodeTokenKind.Number, m.Value);
        // Only the identifier group remains here, and it is never empty, so word[0] is always
        // valid.
        string word = m.Value;
        // The keyword test comes before the capital-letter test, so True and None are keywords.
        if (Keywords.Contains(word)) return new(CodeTokenKind.Keyword, word);
        // A capitalized identifier reads as a type name — a rough heuristic.
        if (char.IsUpper(word[0])) return new(CodeTokenKind.Type, word);
        return new(CodeTokenKind.Plain, word);
    }
}
