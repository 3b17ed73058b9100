using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace Gardano.Ai;

public sealed record SourceRef(int Index, string Title, string Url, string Source = "", string Published = "", string Image = "")
{
    /// <summary>
    /// Any source beginning with "Wikipedia" is shown as "Wikipedia", and 百度百科 is shown as "Baidu";
    /// every other source is shown unchanged.
    /// </summary>
    public string DisplaySource => Source.StartsWith("Wikipedia", StringComparison.OrdinalIgnoreCase) ? "Wikipedia" : Source == "百度百科" ? "Baidu" : Source;
}

/// <summary>
/// Image metadata for the term-definition overlay.
/// </summary>
public sealed record TermImageInfo(string Title, string ImageUrl, string PageUrl, string Source);
