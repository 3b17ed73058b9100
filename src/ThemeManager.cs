using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace Gardano;

/// <summary>
/// Light and dark looks: <see cref="Apply"/> swaps the merged Themes/Light.xaml or Dark.xaml in
/// the application's resources, as Loc.Apply swaps the strings.
/// </summary>
public static class ThemeManager
{
    /// <summary>Follows Windows' app theme (the stored default).</summary>
    public const string Auto = "auto";
    public const string Light = "light";
    public const string Dark = "dark";

    public static void Apply(string theme)
    {
        var app = Application.Current;
        if (app is null) return;
        var name = theme switch
        {
            Dark => "Dark",
            Light => "Light",
            _ => SystemUsesLight() ? "Light" : "Dark",
        };
        var dict = new ResourceDictionary
        {
            Source = new Uri($"/Gardano;component/Themes/{name}.xaml", UriKind.Relative),
        };
        var existing = app.Resources.MergedDictionaries.FirstOrDefault(d =>
            d.Source?.OriginalString is { } s && (s.EndsWith("/Light.xaml") || s.EndsWith("/Dark.xaml")));
        if (existing is not null) app.Resources.MergedDictionaries.Remove(existing);
        app.Resources.MergedDictionaries.Add(dict);
    }

    /// <summary>Windows' AppsUseLightTheme; light when the value is absent.</summary>
    private static bool SystemUsesLight()
    {
        var value = Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1);
        return value is not int i || i != 0;
    }
}
