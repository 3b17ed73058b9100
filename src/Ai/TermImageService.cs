using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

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

/// <summary>
/// The term's picture for the popup: picked from the answer's sources and downloaded. Also loads
/// the inline pictures of an answer.
/// </summary>
internal static class TermImageService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// The picture <see cref="AiLookupService.PickImageUrl"/> chooses, with the source it came from;
    /// null when no source has one.
    /// </summary>
    public static TermImageInfo? Pick(IReadOnlyList<SourceRef> sources, string wikiTitle, string cnTitle)
    {
        var url = AiLookupService.PickImageUrl(sources, wikiTitle, cnTitle);
        if (url.Length == 0) return null;
        var source = sources.First(s => s.Image == url);
        return new TermImageInfo(source.Title, url, source.Url, source.DisplaySource);
    }

    /// <summary>
    /// Downloads an http/https picture into a frozen bitmap; null for any other url and on any
    /// failure, cancellation included.
    /// </summary>
    public static async Task<BitmapSource?> LoadAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        try
        {
            using var stream = new MemoryStream(await Http.GetByteArrayAsync(uri, ct));
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the stream now, so it can be disposed when this returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            DebugLog.LogDbg("image load failed: " + ex.GetType().Name + " " + ex.Message);
            return null;
        }
    }
}
