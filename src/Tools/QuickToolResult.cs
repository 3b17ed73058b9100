namespace Gardano.Tools;

/// <summary>
/// What a quick tool found: a title for the popup's header, the Markdown body, and for a colour
/// its hex form (#RRGGBB, or #RRGGBBAA from an 8-digit input) for the swatch; null for every other tool.
/// </summary>
public sealed record QuickToolResult(string Title, string Markdown, string? ColorHex);
