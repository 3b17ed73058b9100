using System.Text.Json.Serialization;

namespace Gardano.Tools;

/// <summary>
/// One toolbar item as settings.json stores it: its key and whether the bar shows it. The
/// Settings list binds <see cref="Enabled"/> two-way and shows <see cref="Name"/>.
/// </summary>
public sealed class ToolbarItemSetting
{
    public string Key { get; set; } = "";
    public bool Enabled { get; set; }

    /// <summary>The item's display name in the UI language; not stored.</summary>
    [JsonIgnore] public string Name => BarItems.Name(Key);
}
