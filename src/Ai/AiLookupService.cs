/*
 * Turns selected text into a structured lookup result or schedule suggestion by streaming a reply
 * from the gateway and parsing the <<KEY:value>> markers inside it. LookupModeAsync and
 * ScheduleAsync pick the licensed or trial channel by whether a license key is set, and send the
 * same payload shape, with the trial one adding the product code. They then hand the complete raw
 * reply to ParseMarkers or ParseSchedule. The shared Marker regex drives both parsers and
 * VisibleText, which cleans partial streaming output for display, while example filtering,
 * wiki-title cleanup and image picking refine the parsed result.
 */
using System.Text.RegularExpressions;

namespace Gardano.Ai;

/// <summary>解读服务：通过 gateway 调 AI。分片格式：<<TERM:...>>、<<EXAMPLES:...||...>>、<<WIKI:...>>。</summary>
public static class AiLookupService
{
    /// <summary>
    /// Collapses any run of whitespace, newlines included, into one space when ParseSchedule builds
    /// a title from the prose left after markers are removed.
    /// </summary>
    static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Matches one marker: a letters-only key in any case, a colon with optional spaces, then the
    /// shortest value up to the first "&gt;&gt;", where [\s\S] lets values span lines;
    /// "&lt;&lt;TERM: apple&gt;&gt;" gives key TERM and val " apple", and a value containing
    /// "&gt;&gt;" is cut there.
    /// </summary>
    internal static readonly Regex Marker = new(
        @"<<(?<key>[A-Z]+)\s*:\s*(?<val>[\s\S]*?)>>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// CompleteImgTag removes whole &lt;img ...&gt; tags, while PartialImgTag finds an &lt;img tag
    /// still unclosed at the end of a buffer, as happens mid-stream.
    /// </summary>
    static readonly Regex CompleteImgTag = new(@"<img\s[^>]*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    static readonly Regex PartialImgTag = new(@"<img\s[^>]*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>填了授权码即走授权通道，否则走试用通道。</summary>
    public static bool IsConfigured(AppSettings settings) => !string.IsNullOrWhiteSpace(settings.LicenseKey);

    /// <summary>
    /// Passes "assistant" as both mode and lang in the gateway payload.
    /// </summary>
    public static Task<LookupResult> LookupAssistantAsync(AppSettings settings, string text,
        Action<string>? onDelta = null, CancellationToken ct = default)
        => LookupModeAsync(settings, text, "assistant", onDelta, ct);

    /// <summary>
    /// Same path as the assistant lookup, with "translate" as mode and lang.
    /// </summary>
    public static Task<LookupResult> LookupTranslateAsync(AppSettings settings, string text,
        Action<string>? onDelta = null, CancellationToken ct = default)
        => LookupModeAsync(settings, text, "translate", onDelta, ct);

    /// <summary>丢掉语言不对的例句：例句该是"划词原话"那边的语言。</summary>
    internal static LookupResult DropWrongLanguageExamples(LookupResult result, string text, AppSettings settings)
    {
        // With no examples there is nothing to filter, and the same instance is returned.
        if (result.Examples.Count == 0) return result;
        // Only the second language of the pair is used: examples detected as that language are
        // dropped, so examples in any other language, or with no detected language, are kept.
        var (_, target) = Text.Languages.Direction(text, settings.PrimaryLanguage, settings.SecondaryLanguage);
        var kept = result.Examples.Where(e => Text.Languages.Detect(e) != target).ToList();
        // Returning the original instance when nothing was removed skips the copy and the log
        // line.
        if (kept.Count == result.Examples.Count) return result;
        DebugLog.LogDbg($"ai: 丢掉 {result.Examples.Count - kept.Count} 条例句（目标语言，例句该是原文语言）");
        return result with { Examples = kept };
    }

    /// <summary>流式解读：MODE（assistant=系统词典 / translate=翻译）由调用方给。onDelta 收渐进纯文本。</summary>
    static async Task<LookupResult> LookupModeAsync(AppSettings settings, string text,
        string mode, Action<string>? onDelta, CancellationToken ct)
    {
        // These locals are filled by callbacks while the stream is awaited, and stay empty if the
        // gateway never reports sources or a prompt version.
        IReadOnlyList<SourceRef> sources = [];
        var promptVersion = "";
        // Local wall-clock time in sortable form with no zone offset, taken from the machine's
        // clock.
        var localTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        string raw;
        if (IsConfigured(settings))
        {
            raw = await GatewayLookup.StreamAsync(settings,
                new { text, mode, localTime, lang = mode, primaryLanguage = settings.PrimaryLanguage, secondaryLanguage = settings.SecondaryLanguage },
                onDelta, list => sources = list, v => promptVersion = v, ct);
        }
        else
        {
            raw = await GatewayLookup.TrialStreamAsync(settings,
                new { text, mode, localTime, lang = mode, primaryLanguage = settings.PrimaryLanguage, secondaryLanguage = settings.SecondaryLanguage, productCode = settings.ProductCode },
                onDelta, list => sources = list, v => promptVersion = v, ct);
        }
        // Markers are parsed first, then wrong-language examples are dropped, and last the
        // streamed sources and prompt version replace the empty values ParseMarkers sets.
        return DropWrongLanguageExamples(ParseMarkers(raw), text, settings) with
        {
            Sources = sources,
            PromptVersion = promptVersion
        };
    }

    /// <summary>自然语言排程：「下周二下午3点提醒我开会」→ 结构化建议。流式：onDelta 收渐进纯文本。</summary>
    internal static async Task<ScheduleSuggestion> ScheduleAsync(
        AppSettings settings, string text, DateTime now,
        Action<string>? onDelta = null, CancellationToken ct = default)
    {
        // Uses the caller's now rather than the clock, so ParseSchedule can be fed a fixed time.
        var localTime = now.ToString("yyyy-MM-ddTHH:mm:ss");
        object payload = new
        {
            text, mode = "schedule", localTime,
            lang = "schedule",
            primaryLanguage = settings.PrimaryLanguage,
            secondaryLanguage = settings.SecondaryLanguage
        };
        string raw;
        // The sources and prompt-version callbacks are not passed here, so whatever the stream
        // reports for them is discarded.
        if (IsConfigured(settings))
            raw = await GatewayLookup.StreamAsync(settings, payload, onDelta, ct: ct);
        else
        {
            var productPayload = new { text, mode = "schedule", localTime, lang = "schedule", primaryLanguage = settings.PrimaryLanguage, secondaryLanguage = settings.SecondaryLanguage, productCode = settings.ProductCode };
            raw = await GatewayLookup.TrialStreamAsync(settings, productPayload, onDelta, ct: ct);
        }
        // The user's own text is the fallback title when the reply holds nothing but markers.
        return ParseSchedule(raw, text);
    }

    /// <summary>解析排程分片（DUE / ALLDAY / REPEAT / END / REMIND）；DUE 缺失则 Due 为空。</summary>
    internal static ScheduleSuggestion ParseSchedule(string raw, string fallbackTitle)
    {
        // 末次出现优先
        string Get(string key)
        {
            // Returns "" when the key is absent; each call rescans the whole raw reply.
            var value = "";
            foreach (Match m in Marker.Matches(raw))
                if (string.Equals(m.Groups["key"].Value, key, StringComparison.OrdinalIgnoreCase))
                    value = m.Groups["val"].Value.Trim();
            return value;
        }
        // The title is whatever prose remains once markers are stripped; if that is empty, the
        // input text is used, then the localized untitled label.
        var title = Whitespace.Replace(Marker.Replace(raw, ""), " ").Trim();
        if (title.Length == 0) title = fallbackTitle.Trim();
        if (title.Length == 0) title = Loc.T("Schedule_Untitled");

        // Surrounding brackets, quotes and spaces are trimmed before parsing, so
        // "[2025-01-07T15:00]" parses; an empty or unparseable value yields null instead of
        // throwing.
        DateTime? due = DateTime.TryParse(Get("DUE").Trim('[', ']', '"', '\'', ' '),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;
        DateTime? end = DateTime.TryParse(Get("END").Trim('[', ']', '"', '\'', ' '),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var e) ? e : null;
        // An end is still kept when due is missing, because the comparison needs both.
        if (end.HasValue && due.HasValue && end.Value <= due.Value) end = null;   // 结束不晚于开始 = 无效
        // The upper bound is 7 × 24 × 60 = 10080 minutes; a negative, larger or non-integer value
        // becomes null.
        int? remind = int.TryParse(Get("REMIND").Trim('[', ']', '"', '\'', ' '), out var r) && r is >= 0 and <= 7 * 24 * 60 ? r : null;   // 提前量 7 天上限
        // Only a literal "true" in any case counts, and brackets or quotes around it are not
        // trimmed, so "[true]" gives false.
        var allDay = string.Equals(Get("ALLDAY"), "true", StringComparison.OrdinalIgnoreCase);
        // A missing or unrecognised value, such as "hourly", falls through to None.
        var repeat = Get("REPEAT").ToLowerInvariant() switch
        {
            "daily" => Gardano.Tools.RepeatKind.Daily,
            "weekly" => Gardano.Tools.RepeatKind.Weekly,
            "monthly" => Gardano.Tools.RepeatKind.Monthly,
            "yearly" => Gardano.Tools.RepeatKind.Yearly,
            _ => Gardano.Tools.RepeatKind.None
        };
        return new ScheduleSuggestion(title, due, allDay, repeat, end, remind);
    }

    /// <summary>解析分片格式回复。解析不出任何分片时退化为纯文本释义。</summary>
    internal static LookupResult ParseMarkers(string raw)
    {
        // Same last-match-wins lookup as in ParseSchedule, returning "" for an absent key.
        string Get(string key)
        {
            var value = "";
            foreach (Match m in Marker.Matches(raw))
                if (string.Equals(m.Groups["key"].Value, key, StringComparison.OrdinalIgnoreCase))
                    value = m.Groups["val"].Value.Trim();
            return value;
        }
        // Splits on "||", trimming and dropping empty entries, so "a || b||" gives ["a","b"] and a
        // missing key gives an empty list.
        IReadOnlyList<string> GetList(string key) => Get(key)
            .Split("||", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Sources and PromptVersion start empty here and are filled by LookupModeAsync from the
        // stream callbacks.
        return new LookupResult(
            Content: Marker.Replace(raw, "").Trim(),
            Term: Get("TERM"),
            Phonetic: Get("PHONETIC"),
            Examples: GetList("EXAMPLES"),
            WikiTitle: SanitizeWikiTitle(Get("WIKI")),
            CnTitle: SanitizeWikiTitle(Get("CN")),
            Corrected: Get("CORRECTED"),
            Notes: GetList("NOTES"),
            Sources: [],
            PromptVersion: "");
    }

    /// <summary>图片优先取 title 含 wikiTitle/cnTitle 的项；都不匹配时取第一个有图的源。</summary>
    internal static string PickImageUrl(IReadOnlyList<SourceRef> sources, string wikiTitle, string cnTitle)
    {
        // Names shorter than two characters never match.
        static bool Matches(SourceRef s, string name) =>
            name.Length >= 2 && s.Title.Contains(name, StringComparison.OrdinalIgnoreCase);

        // All sources are searched for wikiTitle before cnTitle, so a wiki match wins even when a
        // cn match appears earlier in the list.
        foreach (var title in (string[]) [wikiTitle, cnTitle])
        {
            if (string.IsNullOrWhiteSpace(title)) continue;
            foreach (var s in sources)
                if (s.Image.Length > 0 && Matches(s, title)) return s.Image;
        }
        // Falls back to the first source with any image, and to "" when none has one.
        foreach (var s in sources)
            if (s.Image.Length > 0) return s.Image;
        return "";
    }

    /// <summary>流式进行中的增量可见文本：切去未闭合的 << 尾巴、剥离 <<…>> 分片、剥离完整与截断的 &lt;img&gt; 标签——
    /// 控制码与图路径绝不原样露给用户。</summary>
    internal static string VisibleText(string raw)
    {
        // For "Hello <<TERM:ap", open is 6 and close is -1, so end is 6 and "Hello" is shown; if a
        // ">>" follows the last "<<", the whole buffer is kept.
        int open = raw.LastIndexOf("<<", StringComparison.Ordinal);
        int close = raw.LastIndexOf(">>", StringComparison.Ordinal);
        int end = open > close ? open : raw.Length;   // 未闭合的 << 之后是待定分片块
        // Markers are removed before img tags, so a tag inside a marker value goes with the
        // marker.
        var visible = CompleteImgTag.Replace(Marker.Replace(raw.Substring(0, end), ""), "");
        var partial = PartialImgTag.Match(visible);
        // Cuts everything from a trailing, still-unclosed <img onward.
        if (partial.Success) visible = visible.Substring(0, partial.Index);
        return visible.Trim();
    }

    /// <summary>兜底：模型把 URL、语言前缀、引号一并塞进 WIKI: 时剥干净，免得 en.wikipedia.org/wiki/... 长尾原样显示。</summary>
    static string SanitizeWikiTitle(string raw)
    {
        var t = raw.Trim().Trim('"', '\'', '“', '”', '《', '》', '「', '」');
        foreach (var prefix in new[]
                 {
                     "https://en.wikipedia.org/wiki/", "https://zh.wikipedia.org/wiki/",
                     "wikipedia:", "en:", "zh:", "ja:", "ko:"
                 })
            if (t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) t = t[prefix.Length..];
        t = t.Replace('_', ' ').Trim().Trim('"', '\'', '“', '”');   // 去前缀后可能又露出一层引号
        // A title over 100 characters becomes "", the same as no title.
        return t.Length <= 100 ? t : "";   // 别把一整段话当词典名喂出去
    }
}
