/*
 * Sets the UI language by swapping the merged string dictionary in the application's resources,
 * and looks up strings by key in those resources, returning the key itself when no string is
 * found.
 */
using System.Linq;
using System.Windows;

namespace Gardano;

public static class Loc
{
    public static string Current { get; private set; } = Text.Languages.Chinese;

    public static void Apply(string language)
    {
        // Unknown names fall back to Chinese, and Current is updated even when no Application
        // exists yet.
        Current = Text.Languages.All.Contains(language) ? language : Text.Languages.Chinese;
        var app = Application.Current;
        if (app is null) return;
        var path = $"/Gardano;component/Themes/Strings.{Current}.xaml";
        var dict = new ResourceDictionary { Source = new Uri(path, UriKind.Relative) };
        var existing = app.Resources.MergedDictionaries
            .FirstOrDefault(d => d.Source?.OriginalString.Contains("Strings.") == true);
        if (existing is not null) app.Resources.MergedDictionaries.Remove(existing);
        app.Resources.MergedDictionaries.Insert(0, dict);
    }

    public static string T(string key)
        => Application.Current?.TryFindResource(key) as string ?? key;
}
