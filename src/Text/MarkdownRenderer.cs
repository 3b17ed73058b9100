/*
 * Turns assistant Markdown, passage analyses, word lookups and plain notices into styled WPF
 * FlowDocuments for a narrow popup. Markdown is parsed once with a shared Markdig pipeline.
 * RenderBlocks then walks the block tree and RenderInline walks each paragraph's inlines, mapping
 * Markdig nodes onto WPF Paragraphs, Lists, Spans, Runs and Hyperlinks. Citations are handled on
 * both sides of parsing: CiteMarkdown first rewrites [n] markers into links titled "cite", and
 * after rendering AddSourceFooter scans the document's text to list only the sources actually
 * cited. Inline image bitmaps are fetched elsewhere from ExtractImageUrls results and handed to
 * Render, which holds them in a static field only while that call runs.
 */
using Gardano.Ai;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Block = System.Windows.Documents.Block;
using ListItem = System.Windows.Documents.ListItem;
using Table = Markdig.Extensions.Tables.Table;
using TableCell = Markdig.Extensions.Tables.TableCell;
using TableRow = Markdig.Extensions.Tables.TableRow;

namespace Gardano.Text;

/// <summary>
/// Renders the assistant's Markdown into a WPF <see cref="FlowDocument"/> so translations read the way rich
/// answers do — bold glosses, bulleted lists, monospace examples. Headings shrink to semibold paragraphs: at popup
/// width, Chinese letterforms vanish at heading sizes, and a translation has nothing to outline.
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>The popup content column; images are fitted to it.</summary>
    public const double ContentWidth = 404;

    /// <summary>
    /// Built once and shared by every parse. The extensions feed specific branches below: pipe
    /// tables reach RenderTableAsText, task lists the TaskList case, and autolinks the
    /// AutolinkInline case. The emphasis extras let '~~' arrive as an EmphasisInline with '~' as
    /// its delimiter.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseTaskLists()
        .UseAutoLinks()
        .UseEmphasisExtras()
        .UseAutoIdentifiers()
        .Build();

    /// <summary>
    /// A comma-separated WPF family list, so later faces stand in when an earlier one is not
    /// installed. Used for inline code, code blocks, task-list boxes, diffs and the phonetic chip.
    /// </summary>
    private static readonly FontFamily Mono =
        new("Consolas, Cascadia Mono, Courier New");

    /// <summary>
    /// Fixed line height shared by body, list, heading, table, notice and example paragraphs, so
    /// mixed-script lines keep an even rhythm.
    /// </summary>
    private const double BodyLineHeight = 23;

    /// <summary>
    /// The link title CiteMarkdown writes and RenderInline matches to style a citation.
    /// CiteMarkdown writes the literal text rather than this constant, so both must change together
    /// or citations render as ordinary underlined links.
    /// </summary>
    private const string CiteTitle = "cite";

    /// <summary>
    /// Reused for citation links, example sentences and flattened table rows, which keeps them
    /// slightly smaller than the 15-unit body text.
    /// </summary>
    private const double CiteFontSize = 14;

    /// <summary>
    /// Stored in the footer paragraph's Tag so the source footer can be told apart from body
    /// paragraphs.
    /// </summary>
    private const string SourcesTag = "sources";

    private static readonly Regex ImgTag = new(
        @"<img\s[^>]*?src\s*=\s*""(?<src>[^""]+)""[^>]*?>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Applied only to text already matched by ImgTag, so an alt from a neighbouring tag cannot be
    /// picked up. It allows an empty value, which callers then treat as absent.
    /// </summary>
    private static readonly Regex ImgAlt = new(
        @"alt\s*=\s*""(?<alt>[^""]*)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The http source of every inline image, with its alt text — async fetching happens outside the
    /// renderer, which stays synchronous.
    /// </summary>
    public static IReadOnlyList<(string Url, string Alt)> ExtractImageUrls(string markdown)
    {
        // Null or empty input yields an empty list rather than an exception.
        if (string.IsNullOrEmpty(markdown)) return [];
        var results = new List<(string, string)>();
        foreach (Match tag in ImgTag.Matches(markdown))
        {
            var src = tag.Groups["src"].Value;
            // The case-insensitive "http" prefix admits https as well. Relative and data: sources
            // are skipped because nothing here could fetch them.
            if (!src.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;
            var altMatch = ImgAlt.Match(tag.Value);
            // One entry per matching tag in document order; a repeated URL appears once per tag.
            results.Add((src, altMatch.Success ? altMatch.Groups["alt"].Value : ""));
        }
        return results;
    }

    /// <summary>
    /// Returns an image only when the current Render call supplied a bitmap under exactly this URL
    /// key; otherwise it returns null and the caller shows the alt text instead. Sizing matches
    /// InsertImage: the image is scaled uniformly to fit within ContentWidth × 180 and
    /// left-aligned.
    /// </summary>
    private static System.Windows.Controls.Image? InlineImage(string url)
    {
        if (_inlineImages == null || !_inlineImages.TryGetValue(url, out var bitmap)) return null;
        return new System.Windows.Controls.Image
        {
            Source = bitmap,
            Stretch = Stretch.Uniform,
            MaxWidth = ContentWidth,
            MaxHeight = 180,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// Set by Render just before parsing and reset to null in its finally block; read only by
    /// InlineImage. RenderPassage and RenderWord call RenderBlocks without going through Render, so
    /// their images fall back to alt text.
    /// </summary>
    private static IReadOnlyDictionary<string, BitmapSource>? _inlineImages;

    /// <summary>The alt text of an image tag, or a generic image label when it has none.</summary>
    private static string ImgAltText(string tag)
    {
        var alt = ImgAlt.Match(tag);
        // A whitespace-only alt trims to empty and is treated the same as no alt at all.
        var text = alt.Success ? alt.Groups["alt"].Value.Trim() : "";
        return text.Length > 0 ? text : "[图片]";
    }

    public static FlowDocument Render(string markdown,
        IReadOnlyDictionary<string, BitmapSource>? inlineImages = null)
    {
        var doc = NewDocument();
        // Assigned before parsing so every nested RenderBlocks/RenderInline call sees the bitmaps.
        // The finally block clears the static reference even if rendering throws, so the bitmaps
        // are not held past this call.
        _inlineImages = inlineImages;
        // Null markdown is parsed as an empty string, giving an empty document rather than an
        // exception.
        try { RenderBlocks(doc.Blocks, Markdig.Markdown.Parse(markdown ?? "", Pipeline), indent: 0); }
        finally { _inlineImages = null; }
        return doc;
    }

    /// <summary>A plain notice (progress, errors) in the same column as assistant output.</summary>
    public static FlowDocument TextDocument(string text, bool muted = false)
    {
        var doc = NewDocument();
        // The muted variant takes Muted's grey and margins. Otherwise the text gets the same
        // margins and line height as a rendered body paragraph, so notices line up with answers.
        doc.Blocks.Add(muted ? Muted(text) : new Paragraph(new Run(text))
        {
            Margin = new Thickness(0, 6, 0, 10),
            LineHeight = BodyLineHeight,
        });
        return doc;
    }

    /// <summary>
    /// Document whose paragraph renders text as deltas arrive. Appending to the Run reuses its TextBlock
    /// instead of re-rendering the whole document per token.
    /// </summary>
    public static (FlowDocument Document, Run Run) StreamingDocument()
    {
        // The same Run instance sits inside the paragraph and is returned, so a caller appending
        // to its Text updates the visible paragraph in place.
        var run = new Run("");
        var doc = NewDocument();
        doc.Blocks.Add(new Paragraph(run)
        {
            Margin = new Thickness(0, 6, 0, 10),
            LineHeight = BodyLineHeight,
            Foreground = Brush("TextSecondary", Color.FromRgb(107, 107, 118)),
        });
        return (doc, run);
    }

    /// <summary>
    /// Renders assistant text with each numbered reference turned into a numbered link at its position,
    /// and the cited sources appended as a compact footer.
    /// </summary>
    public static FlowDocument RenderWithSources(
        string markdown,
        IReadOnlyList<SourceRef> sources,
        IReadOnlyDictionary<string, BitmapSource>? inlineImages = null)
    {
        // The order matters. Markers must become links before parsing so RenderInline can style
        // them, and the footer must come after rendering because it scans the rendered text for
        // "[n]".
        var doc = Render(CiteMarkdown(markdown, sources), inlineImages);
        AddSourceFooter(doc, sources);
        return doc;
    }

    /// <summary>
    /// Translation and source footer for a passage analysis — the diff and notes are deliberate
    /// plain text (see AnalysisPrompts), so they are not parsed as Markdown.
    /// </summary>
    public static FlowDocument RenderPassage(
        PassageAnalysis analysis,
        string diffTitle,
        string noChange,
        IReadOnlyList<SourceRef>? sources = null)
    {
        var doc = NewDocument();
        // A missing or whitespace-only translation adds no blocks. CiteMarkdown returns the text
        // unchanged when sources is null.
        if (!string.IsNullOrWhiteSpace(analysis.Translation))
            RenderBlocks(doc.Blocks, Markdig.Markdown.Parse(CiteMarkdown(analysis.Translation, sources), Pipeline), 0);
        // Added before the diff section, so the footer sits between the translation and the
        // corrections. It only appears when the translation cites something.
        AddSourceFooter(doc, sources);
        if (!analysis.HasCorrection)
        {
            // No Translation section at all falls back to the "no change" line.
            if (doc.Blocks.Count == 0) doc.Blocks.Add(Muted(noChange));
            return doc;
        }

        // The diff heading, diff lines and notes below are built from plain strings and never
        // parsed as Markdown.
        doc.Blocks.Add(new Paragraph(new Run(diffTitle))
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("TextMuted", Color.FromRgb(154, 154, 163)),
            Margin = new Thickness(0, 12, 0, 6),
        });
        AddDiffBlocks(doc.Blocks, analysis.Original, analysis.Corrected);
        // Each note becomes its own small muted paragraph prefixed with a middle dot.
        foreach (var note in analysis.Notes)
            doc.Blocks.Add(new Paragraph(new Run("· " + note))
            {
                FontSize = 13,
                Foreground = Brush("TextMuted", Color.FromRgb(154, 154, 163)),
                Margin = new Thickness(0, 4, 0, 0),
            });
        return doc;
    }

    /// <summary>Line-diff of an original text and its correction.</summary>
    public static FlowDocument RenderDiff(string original, string corrected)
    {
        var doc = NewDocument();
        // The same diff body RenderPassage uses, without a heading or notes.
        AddDiffBlocks(doc.Blocks, original, corrected);
        return doc;
    }

    /// <summary>
    /// Word-mode panel body: pronunciation chip, term, definitions, and — styled apart —
    /// optional example sentences.
    /// </summary>
    public static FlowDocument RenderWord(LookupResult result, string examplesLabel)
    {
        var doc = NewDocument();

        // Order of the panel: phonetic chip, then the term as a heading, then the Markdown
        // definitions, then examples.
        if (result.Phonetic.Length > 0)
            doc.Blocks.Add(PhoneticChip(result.Phonetic));

        if (!string.IsNullOrWhiteSpace(result.Term))
            doc.Blocks.Add(TranslationHead(result.Term));

        // Content is parsed directly rather than through Render, so no citation rewriting or
        // inline images apply here.
        RenderBlocks(doc.Blocks, Markdig.Markdown.Parse(result.Content, Pipeline), indent: 0);

        // The label is added only together with at least one example, never on its own.
        if (result.Examples.Count > 0)
            AddExamples(doc.Blocks, result.Examples, examplesLabel);

        return doc;
    }

    /// <summary>Pronunciation guide as a chip, e.g. "/prəˌnʌn.siˈeɪ.ʃən/".</summary>
    private static BlockUIContainer PhoneticChip(string phonetic)
    {
        // Wrapping the text in a left-aligned Border inside a BlockUIContainer lets the chip
        // shrink to the width of its text instead of stretching across the column.
        return new BlockUIContainer(new Border
        {
            Background = Brush("CodeBackgroundBrush", Color.FromRgb(244, 244, 246)),
            BorderBrush = Brush("CodeBorderBrush", Color.FromArgb(0x1A, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(9, 2, 9, 3),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = phonetic,
                FontFamily = Mono,
                FontSize = 12.5,
                Foreground = Brush("TextSecondary", Color.FromRgb(107, 107, 118)),
            },
        })
        {
            Margin = new Thickness(0, 0, 0, 8),
        };
    }

    /// <summary>
    /// Used for the looked-up term: 17 units and semibold, a step above the 15-unit body.
    /// </summary>
    private static Paragraph TranslationHead(string translation) => new(new Run(translation))
    {
        FontSize = 17,
        FontWeight = FontWeights.SemiBold,
        Foreground = Brush("TextPrimary", Color.FromRgb(27, 28, 33)),
        Margin = new Thickness(0, 0, 0, 6),
        LineHeight = BodyLineHeight,
    };

    /// <summary>
    /// Example sentences in a card of their own — left accent bar, tinted fill — under a small label.
    /// </summary>
    private static void AddExamples(BlockCollection target, IReadOnlyList<string> examples, string label)
    {
        // A small muted label above the example cards, with extra top margin to separate it from
        // the definitions.
        target.Add(new Paragraph(new Run(label))
        {
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("TextMuted", Color.FromRgb(154, 154, 163)),
            Margin = new Thickness(0, 12, 0, 5),
        });
        // Each example is a separate paragraph. The 3-unit left border in the link colour is the
        // accent bar, and the padding keeps the text clear of it.
        foreach (var example in examples)
            target.Add(new Paragraph(new Run(example))
            {
                FontSize = CiteFontSize,
                Foreground = Brush("TextSecondary", Color.FromRgb(107, 107, 118)),
                Margin = new Thickness(0, 0, 0, 5),
                Padding = new Thickness(10, 5, 8, 5),
                BorderThickness = new Thickness(3, 0, 0, 0),
                BorderBrush = Brush("LinkBrush", Color.FromRgb(0x0A, 0x66, 0xC2)),
                Background = Brush("ButtonHoverBackground", Color.FromArgb(0x14, 0, 0, 0)),
                LineHeight = BodyLineHeight,
            });
    }

    /// <summary>
    /// Rewrites numbered reference markers `[n]` as `[n](url "cite")` links so <see cref="RenderInline"/> turns them
    /// into quiet numbered links. Markers whose number has no matching source stay unchanged.
    /// </summary>
    internal static string CiteMarkdown(string markdown, IReadOnlyList<SourceRef> sources)
    {
        // Null markdown becomes "", and with no sources the text is returned as-is.
        if (string.IsNullOrEmpty(markdown) || sources is not { Count: > 0 }) return markdown ?? "";

        // Only sources with a positive index and a non-empty URL can be linked. When two share an
        // index, the first in list order wins; with sources 2→a and 2→b, [2] links to a.
        var byIndex = sources
            .Where(s => s.Index > 0 && s.Url.Length > 0)
            .GroupBy(s => s.Index)
            .ToDictionary(g => g.Key, g => g.First());
        if (byIndex.Count == 0) return markdown;

        var sb = new StringBuilder(markdown.Length + 64);
        // Toggled by each backtick, so brackets between a backtick pair are copied verbatim.
        var inCode = false;
        for (var i = 0; i < markdown.Length; i++)
        {
            var c = markdown[i];
            if (c == '`')
            {
                inCode = !inCode;
                sb.Append(c);
                continue;
            }
            // Inline code is left untouched.
            if (!inCode && c == '[')
            {
                // Looks for the nearest ']' after this '['; the text between the two must parse as
                // an integer.
                var close = markdown.IndexOf(']', i + 1);
                // 'close > i + 1' rejects "[]". int.TryParse with default styles also tolerates
                // surrounding spaces, so "[ 2]" is rewritten as well, and an unknown number leaves
                // the marker as literal text.
                if (close > i + 1
                    && int.TryParse(markdown.AsSpan(i + 1, close - i - 1), out var n)
                    && byIndex.TryGetValue(n, out var source))
                {
                    sb.Append('[').Append(n).Append("](").Append(source.Url).Append(" \"cite\")");
                    // Jumps to ']' so the loop's increment resumes just past the consumed marker;
                    // adjacent markers like "[1][2]" are each rewritten.
                    i = close;
                    continue;
                }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static void AddSourceFooter(FlowDocument doc, IReadOnlyList<SourceRef>? sources)
    {
        // No sources, no footer.
        if (sources is not { Count: > 0 }) return;

        // Only sources the reply actually cites get a footer entry; with none cited there is no footer.
        var bodyText = string.Join("\n", doc.Blocks.SelectMany(BlockText));
        // A plain substring test, sorted by index. With body "... [1] ... [3]" and sources 1, 2
        // and 3, the footer lists 1 and 3 only.
        var referenced = sources
            .Where(s => s.Index > 0 && bodyText.Contains($"[{s.Index}]"))
            .OrderBy(s => s.Index)
            .ToList();
        if (referenced.Count == 0) return;

        var footer = new Paragraph { FontSize = 13, Margin = new Thickness(0, 12, 0, 0), Tag = SourcesTag };
        // A resource reference, unlike Brush(), follows later changes to the "TextMuted" resource,
        // such as a theme switch.
        footer.SetResourceReference(TextElement.ForegroundProperty, "TextMuted");
        // Localized label followed by a thin space before the first entry.
        footer.Inlines.Add(new Run(Loc.T("Popup_Sources") + "\u2009"));
        for (var i = 0; i < referenced.Count; i++)
        {
            var source = referenced[i];
            // Entries after the first are separated by an ideographic space.
            if (i > 0) footer.Inlines.Add(new Run("\u3000"));
            var label = source.Title.Length > 0 ? source.Title : source.DisplaySource;
            // Labels longer than 34 characters are cut to 34 plus an ellipsis; a 40-character
            // title shows as 35 characters.
            var hyperlink = new Hyperlink(new Run(label.Length > 34 ? label[..34] + "…" : label))
            {
                FontSize = 13,
                ToolTip = source.DisplaySource + (source.Published.Length > 0 ? "　" + source.Published : ""),
            };
            // If the URL is not absolute http, https or mailto, the hyperlink stays visible but
            // does nothing.
            WireLink(hyperlink, source.Url);
            footer.Inlines.Add(hyperlink);
        }
        doc.Blocks.Add(footer);
    }

    /// <summary>
    /// Every text run inside a block, containers included — the source footer must detect citations inside
    /// list items and tables too, not only in paragraphs.
    /// </summary>
    private static IEnumerable<string> BlockText(Block block) => block switch
    {
        Paragraph p => [new TextRange(p.ContentStart, p.ContentEnd).Text],
        List l => l.ListItems.SelectMany(item => item.Blocks).SelectMany(BlockText),
        Section s => s.Blocks.SelectMany(BlockText),
        System.Windows.Documents.Table t => t.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells).SelectMany(c => c.Blocks).SelectMany(BlockText),
        _ => [],
    };

    /// <summary>Plain text of a document — used by tests to assert link targets and content.</summary>
    public static string PlainText(FlowDocument doc) =>
        new TextRange(doc.ContentStart, doc.ContentEnd).Text;

    /// <summary>
    /// Every public builder starts from this document. Zero page padding aligns text with the popup
    /// column, and the font list falls back through CJK faces and emoji/symbol fonts.
    /// </summary>
    private static FlowDocument NewDocument() => new()
    {
        PagePadding = new Thickness(0),
        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei, Yu Gothic, Malgun Gothic, Segoe UI Emoji, Segoe UI Symbol"),
        FontSize = 15,
        TextAlignment = TextAlignment.Left,
        Foreground = Brush("TextPrimary", Color.FromRgb(27, 28, 33)),
    };

    /// <summary>
    /// Inserts an illustration with its credit line above the document's first block.
    /// </summary>
    public static void InsertImage(FlowDocument doc, BitmapSource bitmap, string title, string pageUrl, string credit)
    {
        // Sized like InlineImage: scaled uniformly to fit within ContentWidth × 180, left-aligned.
        var image = new BlockUIContainer(new System.Windows.Controls.Image
        {
            Source = bitmap,
            Stretch = Stretch.Uniform,
            MaxWidth = ContentWidth,
            MaxHeight = 180,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        })
        {
            Margin = new Thickness(0, 0, 0, 6),
        };
        // The credit line is a small muted paragraph: the linked title, then " · " and the credit
        // text.
        var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 10), FontSize = 12 };
        paragraph.Foreground = Brush("TextMuted", Color.FromRgb(154, 154, 163));
        var link = new Hyperlink(new Run(title))
        {
            Foreground = Brush("LinkBrush", Color.FromRgb(0x0A, 0x66, 0xC2)),
            TextDecorations = TextDecorations.Underline,
        };
        WireLink(link, pageUrl);
        paragraph.Inlines.Add(link);
        paragraph.Inlines.Add(new Run(" · " + credit));

        // The illustration and its credit go above the first block of the body.
        var first = doc.Blocks.FirstBlock;
        // An empty document simply receives the image and credit in order.
        if (first == null)
        {
            doc.Blocks.Add(image);
            doc.Blocks.Add(paragraph);
        }
        else
        {
            // The image is inserted before the old first block, then the credit right after the
            // image, so the pair ends up above the body. Calling this again places the newer pair
            // above the older one.
            doc.Blocks.InsertBefore(first, image);
            doc.Blocks.InsertAfter(image, paragraph);
        }
    }

    /// <summary>
    /// Maps each Markdig block to WPF blocks appended to target. Case order matters:
    /// FencedCodeBlock must precede CodeBlock, from which it derives, and the image-bearing
    /// HtmlBlock case must precede the catch-all HtmlBlock.
    /// </summary>
    private static void RenderBlocks(BlockCollection target, ContainerBlock container, int indent)
    {
        foreach (var block in container)
        {
            switch (block)
            {
                case ParagraphBlock paragraph:
                    target.Add(RenderParagraph(paragraph, indent));
                    break;
                case ListBlock list:
                    RenderList(target, list, indent);
                    break;
                case FencedCodeBlock code:
                    // Fenced blocks pass their info string, such as "python", as a language label;
                    // indented code blocks have none.
                    target.Add(RenderCode(GetCode(code), code.Info, indent));
                    break;
                case CodeBlock code:
                    target.Add(RenderCode(GetCode(code), null, indent));
                    break;
                case HeadingBlock heading:
                    target.Add(RenderHeading(heading, indent));
                    break;
                case QuoteBlock quote:
                    // Quotes are flattened into the same collection at the same indent, with no
                    // quote styling.
                    RenderBlocks(target, quote, indent);
                    break;
                case Table table:
                    RenderTableAsText(target, table, indent);
                    break;
                // A horizontal rule is an empty paragraph whose only visible part is its one-unit
                // bottom border.
                case ThematicBreakBlock:
                    target.Add(new Paragraph
                    {
                        Margin = new Thickness(0, 6, 0, 8),
                        BorderBrush = Brush("PopupBorderBrush", Color.FromArgb(0x20, 0, 0, 0)),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                    });
                    break;
                // Only the first <img> in a raw HTML block is used; the rest of that block's HTML
                // is dropped.
                case HtmlBlock html when ImgTag.Match(html.Lines.ToString()) is { Success: true } tag:
                    // Inline images travel as raw HTML in article previews. Everything else HTML renders
                    // as nothing.
                    if (InlineImage(tag.Groups["src"].Value) is { } inlineImage)
                        target.Add(new BlockUIContainer(inlineImage)
                        {
                            Margin = new Thickness(indent * 14, 6, 0, 10),
                        });
                    else
                        target.Add(Muted(ImgAltText(tag.Value)));
                    break;
                case HtmlBlock:
                    break;
                default:
                    // Any other leaf block carrying inlines renders as a body paragraph. Other
                    // container blocks and leaf blocks without inlines produce nothing.
                    if (block is LeafBlock { Inline: not null } leaf)
                        target.Add(RenderParagraph(leaf, indent));
                    break;
            }
        }
    }

    /// <summary>
    /// Headings shrink to inline emphasis. Chinese letterforms stop being readable at heading sizes in a
    /// narrow popup, and a translation rarely needs an outline.
    /// </summary>
    private static Paragraph RenderHeading(HeadingBlock heading, int indent)
    {
        // The heading level is ignored, so every level looks the same: body size, semibold, with
        // symmetric vertical margins.
        var paragraph = new Paragraph
        {
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(indent * 14, 8, 0, 8),
            LineHeight = BodyLineHeight,
        };
        if (heading.Inline != null)
            RenderInlines(paragraph.Inlines, heading.Inline);
        return paragraph;
    }

    private static Paragraph RenderParagraph(LeafBlock block, int indent)
    {
        // Each indent level adds 14 units of left margin.
        var paragraph = new Paragraph
        {
            Margin = new Thickness(indent * 14, 6, 0, 10),
            LineHeight = BodyLineHeight,
        };
        if (block.Inline != null)
            RenderInlines(paragraph.Inlines, block.Inline);
        return paragraph;
    }

    /// <summary>
    /// Grey notice paragraph, used for alt text, "no change" lines and muted notices.
    /// </summary>
    private static Paragraph Muted(string text) => new(new Run(text))
    {
        Foreground = Brush("TextMuted", Color.FromRgb(154, 154, 163)),
        Margin = new Thickness(0, 6, 0, 10),
        LineHeight = BodyLineHeight,
    };

    private static void RenderList(BlockCollection target, ListBlock list, int indent)
    {
        // Ordered lists get decimal markers and unordered lists get discs. Nesting depth adds 14
        // units of left margin per level.
        var wpfList = new System.Windows.Documents.List
        {
            MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
            MarkerOffset = 12,
            Margin = new Thickness(indent * 14, 4, 0, 8),
            Padding = new Thickness(0),
        };
        // StartIndex is set only above 1, since 1 is already the default. A list beginning "3."
        // gets StartIndex 3, while a list beginning "0." keeps the default.
        if (list.IsOrdered
            && list.OrderedStart is { } start
            && int.TryParse(start, out var first)
            && first > 1)
            wpfList.StartIndex = first;

        foreach (var item in list.OfType<ListItemBlock>())
        {
            var listItem = new ListItem();
            foreach (var block in item)
            {
                switch (block)
                {
                    case ParagraphBlock paragraph:
                        listItem.Blocks.Add(RenderListParagraph(paragraph));
                        break;
                    case ListBlock nested:
                        // Nested lists go into the item's blocks with one more indent level,
                        // adding to the offset the parent item already has.
                        RenderList(listItem.Blocks, nested, indent + 1);
                        break;
                    case FencedCodeBlock code:
                        // Code inside a list item gets no extra indent because the list item
                        // already provides it.
                        listItem.Blocks.Add(RenderCode(GetCode(code), code.Info, 0));
                        break;
                    case CodeBlock code:
                        listItem.Blocks.Add(RenderCode(GetCode(code), null, 0));
                        break;
                    case QuoteBlock quote:
                        // Only the quote's direct leaf children with inlines are kept, as
                        // list-style paragraphs; lists or quotes nested inside the quote are
                        // dropped.
                        foreach (var inner in quote.OfType<LeafBlock>()
                            .Where(inner => inner.Inline != null))
                            listItem.Blocks.Add(RenderListParagraph(inner));
                        break;
                    default:
                        if (block is LeafBlock { Inline: not null } leaf)
                            listItem.Blocks.Add(RenderListParagraph(leaf));
                        break;
                }
            }
            wpfList.ListItems.Add(listItem);
        }
        target.Add(wpfList);
    }

    /// <summary>
    /// Tighter vertical margins and no indent, since the list marker and item already position the
    /// text.
    /// </summary>
    private static Paragraph RenderListParagraph(LeafBlock block)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 2, 0, 6),
            LineHeight = BodyLineHeight,
        };
        if (block.Inline != null)
            RenderInlines(paragraph.Inlines, block.Inline);
        return paragraph;
    }

    /// <summary>Tables are flattened into one text line per row rather than rendered as grids.</summary>
    private static void RenderTableAsText(BlockCollection target, Table table, int indent)
    {
        // Only the first emitted row gets the 6-unit top margin that separates the table from the
        // preceding block.
        var first = true;
        foreach (var row in table.OfType<TableRow>())
        {
            // Each cell's leaf blocks are flattened to plain text, and empty cells are removed.
            // For example, "| a |  | c |" becomes "a  │  c".
            var cells = row.OfType<TableCell>()
                .Select(cell => string.Join(" ", cell.OfType<LeafBlock>().Select(b => InlineText(b))))
                .Where(t => t.Length > 0)
                .ToArray();
            // A row whose cells are all empty is skipped and does not consume the first-row top
            // margin.
            if (cells.Length == 0) continue;

            var paragraph = new Paragraph
            {
                Margin = new Thickness(indent * 14, first ? 6 : 0, 0, 4),
                LineHeight = BodyLineHeight,
                FontSize = CiteFontSize,
            };
            // Header rows are marked semibold; body rows keep the normal weight.
            if (row.IsHeader)
                paragraph.FontWeight = FontWeights.SemiBold;
            paragraph.Inlines.Add(new Run(string.Join("  │  ", cells)));
            target.Add(paragraph);
            first = false;
        }
    }

    private static void RenderInlines(InlineCollection target, ContainerInline container)
    {
        // Walks the sibling chain of the container's direct children; nesting is handled by
        // RenderInline calling back into this method.
        for (var inline = container.FirstChild; inline != null; inline = inline.NextSibling)
            RenderInline(target, inline);
    }

    private static void RenderInline(InlineCollection target, Markdig.Syntax.Inlines.Inline inline)
    {
        switch (inline)
        {
            case LiteralInline literal:
                AddText(target, literal.Content.ToString());
                break;
            case HtmlEntityInline entity:
                AddText(target, entity.Transcoded.ToString());
                break;
            // '~~' renders as strikethrough. Any other doubled delimiter, such as '**', '__', '=='
            // or '++', renders bold, and any single delimiter, such as '*', '_', '~' or '^',
            // renders italic.
            case EmphasisInline emphasis:
                var span = new Span();
                if (emphasis.DelimiterChar == '~' && emphasis.DelimiterCount >= 2)
                    span.TextDecorations = TextDecorations.Strikethrough;
                else if (emphasis.DelimiterCount >= 2)
                    span.FontWeight = FontWeights.Bold;
                else
                    span.FontStyle = FontStyles.Italic;
                RenderInlines(span.Inlines, emphasis);
                target.Add(span);
                break;
            case CodeInline code:
                target.Add(RenderInlineCode(code.Content));
                break;
            case Markdig.Extensions.TaskLists.TaskList task:
                // "- [ ] " / "- [x] " become check boxes.
                target.Add(new Run((task.Checked ? "☑ " : "☐ ") + "\u2009") { FontFamily = Mono });
                break;
            // Markdown images are not loaded; only their alt text appears, flattened to plain
            // text.
            case LinkInline link when link.IsImage:
                target.Add(new Run(InlineText(link)));
                break;
            case LinkInline link when string.IsNullOrEmpty(link.Url):
                // Dictionary markup like "[_名_]" is not a link at all — render it as the bracketed text
                // instead of a dead, blue reference.
                target.Add(new Run("[" + InlineText(link) + "]"));
                break;
            // Recognised by the title CiteMarkdown writes. The link shows as a small semibold
            // "[n]" without an underline.
            case LinkInline link when link.Title == CiteTitle:
                // A numbered reference [1]: a quiet, small link to the source.
                var cite = new Hyperlink(new Run("[" + InlineText(link) + "]"))
                {
                    FontSize = CiteFontSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brush("LinkBrush", Color.FromRgb(0x0A, 0x66, 0xC2)),
                };
                WireLink(cite, link.Url);
                target.Add(cite);
                break;
            // The children are rendered rather than flattened, so emphasis inside link text is
            // kept. A null URL leaves the hyperlink inert.
            case LinkInline link:
                var hyperlink = new Hyperlink
                {
                    Foreground = Brush("LinkBrush", Color.FromRgb(0x0A, 0x66, 0xC2)),
                    TextDecorations = TextDecorations.Underline,
                };
                RenderInlines(hyperlink.Inlines, link);
                if (link.Url != null)
                    WireLink(hyperlink, link.Url);
                target.Add(hyperlink);
                break;
            case AutolinkInline autolink:
                // Autolinks display the URL itself as their text.
                var auto = new Hyperlink(new Run(autolink.Url))
                {
                    Foreground = Brush("LinkBrush", Color.FromRgb(0x0A, 0x66, 0xC2)),
                    TextDecorations = TextDecorations.Underline,
                };
                WireLink(auto, autolink.Url);
                target.Add(auto);
                break;
            case LineBreakInline lineBreak:
                // Hard breaks (two trailing spaces / backslash) stay; soft breaks become spaces.
                target.Add(lineBreak.IsHard ? new LineBreak() : new Run(" "));
                break;
            // A Markdig HtmlInline carries a single tag, so a match here covers the whole <img>
            // element.
            case HtmlInline html when ImgTag.Match(html.Tag) is { Success: true } tag:
                // Article previews embed <img> as inline HTML; other HTML fragments render as nothing.
                if (InlineImage(tag.Groups["src"].Value) is { } image)
                    target.Add(new InlineUIContainer(image));
                else
                    target.Add(new Run(ImgAltText(tag.Value)));
                break;
            case ContainerInline container:
                // Emphasis and link delimiters whose pairing failed (e.g. a stray '_' on its own) end up as
                // containers that merely wrap their text — unwrap them instead of dropping the characters.
                RenderInlines(target, container);
                break;
        }
    }

    /// <summary>
    /// Hyperlinks open in the default browser.
    /// </summary>
    private static void WireLink(Hyperlink link, string? url)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto)
            return;
        link.NavigateUri = uri;
        // A hyperlink in a popup has no navigation host, so opening the link is left to
        // OnNavigate.
        link.RequestNavigate += OnNavigate;
    }

    /// <summary>
    /// Thin spaces on both sides keep the code text from touching the edges of its background.
    /// </summary>
    private static Run RenderInlineCode(string content) => new("\u2009" + content + "\u2009")
    {
        FontFamily = Mono,
        FontSize = 13.5,
        Background = Brush("InlineCodeBackground", Color.FromArgb(0x2A, 0, 0, 0)),
        Foreground = Brush("InlineCodeForeground", Color.FromRgb(199, 37, 78)),
    };

    /// <summary>
    /// Plain text of a leaf block, or "" when it has no inlines.
    /// </summary>
    private static string InlineText(LeafBlock block) =>
        block.Inline != null ? InlineText(block.Inline) : "";

    /// <summary>
    /// Flattens inlines to plain text. Emphasis and link children are reached through the
    /// ContainerInline case. Autolinks, raw HTML and task-list markers contribute nothing, and line
    /// breaks become single spaces.
    /// </summary>
    private static string InlineText(ContainerInline container)
    {
        var sb = new System.Text.StringBuilder();
        for (var inline = container.FirstChild; inline != null; inline = inline.NextSibling)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    sb.Append(literal.Content.ToString());
                    break;
                case HtmlEntityInline entity:
                    sb.Append(entity.Transcoded.ToString());
                    break;
                case CodeInline code:
                    sb.Append(code.Content);
                    break;
                case ContainerInline children:
                    sb.Append(InlineText(children));
                    break;
                case LineBreakInline:
                    sb.Append(' ');
                    break;
            }
        }
        return sb.ToString();
    }

    private static Block RenderCode(string code, string? language, int indent)
    {
        // Trailing newlines are trimmed so the block does not end with an empty highlighted line.
        var text = code.TrimEnd('\r', '\n');
        var paragraph = new Paragraph
        {
            FontFamily = Mono,
            FontSize = 12.5,
            LineHeight = 19,
            Margin = new Thickness(indent * 14, 6, 0, 10),
            Padding = new Thickness(11, 9, 11, 9),
            Background = Brush("CodeBackgroundBrush", Color.FromRgb(244, 244, 246)),
            BorderBrush = Brush("PopupBorderBrush", Color.FromArgb(0x20, 0, 0, 0)),
            BorderThickness = new Thickness(1),
        };

        // The language label comes first, on its own line, in small muted text.
        if (!string.IsNullOrWhiteSpace(language))
        {
            paragraph.Inlines.Add(new Run(language.Trim() + "\n")
            {
                Foreground = Brush("TextMuted", Color.FromRgb(154, 154, 163)),
                FontSize = 11,
            });
        }

        // Each line is highlighted separately, so no token spans lines. The '\r' trim handles CRLF
        // input.
        var lines = text.Split('\n');
        var first = true;
        foreach (var line in lines)
        {
            // The LineBreak goes between lines, never before the first one.
            if (!first) paragraph.Inlines.Add(new LineBreak());
            first = false;
            foreach (var token in CodeHighlighter.Highlight(line.TrimEnd('\r')))
            {
                var brush = TokenBrush(token.Kind);
                // A null brush leaves the token in the paragraph's default foreground.
                paragraph.Inlines.Add(brush == null
                    ? new Run(token.Text)
                    : new Run(token.Text) { Foreground = brush });
            }
        }
        return paragraph;
    }

    /// <summary>
    /// Unified line diff, red/green — one gutter marker and background per line, with hunks from
    /// <see cref="UnifiedDiff"/>.
    /// </summary>
    private static void AddDiffBlocks(BlockCollection target, string original, string corrected)
    {
        // One paragraph per diff line, all with zero margins so they stack into a single bordered
        // box.
        var lines = UnifiedDiff.Build(original, corrected);
        var border = Brush("PopupBorderBrush", Color.FromArgb(0x20, 0, 0, 0));
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Unchanged lines get no background and a muted gutter marker.
            var (background, gutterBrush) = line.Kind switch
            {
                DiffLineKind.Removed => (Brush("DiffRemovedBackground", Color.FromRgb(255, 235, 233)),
                                         Brush("DiffRemovedBrush", Color.FromRgb(214, 69, 69))),
                DiffLineKind.Added => (Brush("DiffAddedBackground", Color.FromRgb(230, 255, 236)),
                                       Brush("DiffAddedBrush", Color.FromRgb(46, 125, 50))),
                _ => (null, Brush("TextMuted", Color.FromRgb(154, 154, 163))),
            };
            var marker = line.Kind switch
            {
                DiffLineKind.Removed => "-",
                DiffLineKind.Added => "+",
                _ => " ",
            };

            // The sides are always bordered, the top only on the first line and the bottom only on
            // the last. Three lines give top/bottom widths of 1/0, 0/0 and 0/1; a single line gets
            // a full box.
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0),
                Padding = new Thickness(7, 2, 7, 2),
                FontFamily = Mono,
                FontSize = 12.5,
                LineHeight = 18,
                Background = background,
                BorderBrush = border,
                BorderThickness = new Thickness(1, i == 0 ? 1 : 0, 1, i == lines.Count - 1 ? 1 : 0),
            };
            paragraph.Inlines.Add(new Run(marker + "\u2009") { Foreground = gutterBrush });

            // A line without inline segments is shown as whole, unhighlighted text.
            if (line.Inline == null)
            {
                paragraph.Inlines.Add(new Run(line.Text));
            }
            else
            {
                // Equal bookends keep their background; only the deletions (red lines) or insertions
                // (green lines) within the pair carry the darker highlight.
                var kind = line.Kind == DiffLineKind.Removed ? DiffKind.Deleted : DiffKind.Inserted;
                var highlight = line.Kind == DiffLineKind.Removed
                    ? Brush("DiffRemovedHighlight", Color.FromRgb(255, 201, 201))
                    : Brush("DiffAddedHighlight", Color.FromRgb(168, 240, 192));
                foreach (var segment in line.Inline)
                {
                    System.Windows.Documents.Inline run = segment.Kind == kind
                        ? new Run(segment.Text) { Background = highlight }
                        : new Run(segment.Text);
                    paragraph.Inlines.Add(run);
                }
            }

            target.Add(paragraph);
        }
    }

    private static void AddText(InlineCollection target, string text) =>
        target.Add(new Run(text));

    /// <summary>
    /// Token kinds not listed here get no brush and keep the paragraph colour.
    /// </summary>
    private static Brush? TokenBrush(CodeTokenKind kind) => kind switch
    {
        CodeTokenKind.Keyword => Brush("CodeKeywordBrush", Color.FromRgb(0, 0, 192)),
        CodeTokenKind.String => Brush("CodeStringBrush", Color.FromRgb(163, 21, 21)),
        CodeTokenKind.Comment => Brush("CodeCommentBrush", Color.FromRgb(0, 128, 0)),
        CodeTokenKind.Number => Brush("CodeNumberBrush", Color.FromRgb(9, 134, 88)),
        CodeTokenKind.Type => Brush("CodeTypeBrush", Color.FromRgb(38, 127, 153)),
        _ => null,
    };

    private static void OnNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it with the user's default
            // handler for the scheme.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // Failing to open a link is harmless.
        }
        // Marked handled whether or not the launch succeeded, so the event goes no further.
        e.Handled = true;
    }

    /// <summary>
    /// A brush from the application's resources, or the fallback colour when the application or the
    /// resource is not available.
    /// </summary>
    private static Brush Brush(string key, Color fallback)
    {
        try
        {
            // TryFindResource searches the application's resources. A missing key or a resource
            // that is not a Brush also falls back, and the brush is resolved once, at creation
            // time.
            if (System.Windows.Application.Current?.TryFindResource(key) is Brush brush) return brush;
        }
        catch
        {
            // No WPF application at hand (design-time / tests) — use the fallback.
        }
        // A new SolidColorBrush is created on every fallback call.
        return new SolidColorBrush(fallback);
    }

    private static string GetCode(LeafBlock block)
    {
        var group = block.Lines;
        var sb = new System.Text.StringBuilder();
        // Joins the block's lines with '\n', without a trailing newline; RenderCode trims any that
        // remain.
        for (var i = 0; i < group.Count; i++)
        {
            if (i > 0) sb.Append('\n');
            sb.Append(group.Lines[i].Slice.ToString());
        }
        return sb.ToString();
    }
}
