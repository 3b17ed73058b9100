using System.Text.RegularExpressions;
using System.Xml.Linq;
using Gardano.Tools;

namespace Gardano.Tests;

public class StringsTests
{
    /// <summary>
    /// The four Strings.*.xaml hold the same keys, every key the sources read is among them, and
    /// each string's {n} placeholders are the same in every language.
    /// </summary>
    [Fact]
    public void StringDictionaries_HoldEveryKeyTheCodeReads_InAllFourLanguages()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "src", "Gardano.csproj"))) dir = dir.Parent;
        Assert.NotNull(dir);
        var src = Path.Combine(dir.FullName, "src");
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        Dictionary<string, string> Read(string file) => XDocument.Load(Path.Combine(src, "Themes", file)).Root!
            .Elements().Where(e => e.Attribute(x + "Key") is not null)
            .ToDictionary(e => e.Attribute(x + "Key")!.Value, e => e.Value);

        var langs = new[] { "zh-CN", "en", "ja", "ko" }.ToDictionary(l => l, l => Read($"Strings.{l}.xaml"));
        var zh = langs["zh-CN"];
        foreach (var (lang, dict) in langs)
        {
            Assert.True(dict.Keys.ToHashSet().SetEquals(zh.Keys),
                $"Strings.{lang}.xaml keys differ from zh-CN: " + string.Join(", ", dict.Keys.Except(zh.Keys).Concat(zh.Keys.Except(dict.Keys))));
        }

        // Keys the sources read: Loc.T("Key") and key-shaped literals in .cs, {DynamicResource Key}
        // in .xaml minus the styles and brushes defined in App.xaml and the themes, and the keys
        // built by concatenation.
        var files = Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
            .Where(f => !f.Split(Path.DirectorySeparatorChar).Any(p => p is "bin" or "obj")).ToList();
        var defined = new[] { "App.xaml", Path.Combine("Themes", "Light.xaml") }
            .SelectMany(f => XDocument.Load(Path.Combine(src, f)).Descendants())
            .Select(e => e.Attribute(x + "Key")?.Value).OfType<string>().ToHashSet();
        var used = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var f in files.Where(f => f.EndsWith(".cs")))
        {
            var text = File.ReadAllText(f);
            foreach (Match m in Regex.Matches(text, @"Loc\.T\(\s*""([^""]+)""\s*\)")) used.Add(m.Groups[1].Value);
            foreach (Match m in Regex.Matches(text, @"""([A-Z][A-Za-z]*_[A-Za-z]+)""")) used.Add(m.Groups[1].Value);
        }
        foreach (var f in files.Where(f => f.EndsWith(".xaml") && !Path.GetFileName(f).StartsWith("Strings.")))
            foreach (Match m in Regex.Matches(File.ReadAllText(f), @"\{DynamicResource\s+(?:ResourceKey=)?([\w.]+)\s*\}"))
                if (!defined.Contains(m.Groups[1].Value)) used.Add(m.Groups[1].Value);
        foreach (var item in BarItems.CreateDefault()) used.Add("BarItem_" + item.Key);
        used.Add("Calendar_" + CalendarTargets.Outlook);
        used.Add("Calendar_" + CalendarTargets.Google);

        var missing = used.Where(k => !zh.ContainsKey(k)).ToList();
        Assert.True(missing.Count == 0, "Keys missing from Strings.*.xaml: " + string.Join(", ", missing));

        // Every brace is a {n} placeholder, and each key takes the same placeholders in every language.
        string Holes(string s) => string.Join(",", Regex.Matches(s, @"\{(\d+)[^{}]*\}").Select(m => m.Groups[1].Value).Distinct().Order());
        foreach (var (lang, dict) in langs)
            foreach (var (key, value) in dict)
            {
                Assert.True(value.Count(c => c == '{') == Regex.Matches(value, @"\{\d+[^{}]*\}").Count,
                    $"{lang} {key}: a brace that is not a {{n}} placeholder");
                Assert.True(Holes(value) == Holes(zh[key]), $"{lang} {key}: placeholders differ from zh-CN");
            }
    }
}
