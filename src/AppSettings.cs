using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardano.Tools;

namespace Gardano;

public partial class AppSettings : ObservableObject
{
    [ObservableProperty] private string _primaryLanguage = Text.Languages.English;
    [ObservableProperty] private string _secondaryLanguage = Text.Languages.Chinese;
    [ObservableProperty] private string _uiLanguage = Text.Languages.English;
    [ObservableProperty] private bool _selectionBarEnabled = true;
    [ObservableProperty] private string _hotkey = "Ctrl+Q";
    [ObservableProperty] private List<ToolbarItemSetting> _toolbarItems = BarItems.CreateDefault();
    [ObservableProperty] private bool _autoStart;
    [ObservableProperty] private bool _debugLogEnabled;
    [ObservableProperty] private string _theme = ThemeManager.Auto;
    [ObservableProperty] private string _licenseKey = "";
    [ObservableProperty] private bool _licenseActivated;
    [ObservableProperty] private string _licenseExpiresAt = "";
    [ObservableProperty] private string _gatewayUrl = "";
    [ObservableProperty] private bool _grammarCheckEnabled;
    [ObservableProperty] private bool _showTermImages;
    [ObservableProperty] private bool _neverTouchClipboard;
    [ObservableProperty] private bool _autoUpdateEnabled;
    [ObservableProperty] private int _scheduleDefaultHour = DateExtractor.DefaultHour;
    [ObservableProperty] private string _calendarTarget = CalendarTargets.Outlook;
    [ObservableProperty] private string _updateFeedUrl = "";

    public string ProductCode { get; init; } = "gardano";

    /// <summary>
    /// Computed from LicenseActivated, so its change notification is raised by
    /// OnLicenseActivatedChanged rather than by a generated setter.
    /// </summary>
    public bool LicenseKeyLocked => LicenseActivated;

    public string LicenseStatusHint
    {
        get
        {
            // Reads the backing fields directly. When activated with no expiry it shows the
            // perpetual text, and with an expiry that text is formatted in. When not activated, a
            // typed key shows the pending text and a blank key shows nothing.
            if (LicenseKeyLocked)
                return string.IsNullOrEmpty(_licenseExpiresAt)
                    ? Loc.T("Settings_LicenseStatusPerpetual")
                    : string.Format(Loc.T("Settings_LicenseStatusUntil"), _licenseExpiresAt);
            return string.IsNullOrWhiteSpace(_licenseKey) ? "" : Loc.T("Settings_LicensePending");
        }
    }

    [JsonPropertyName("todoDefaultHour")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LegacyScheduleDefaultHour { get; set; }

    private static string FilePath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "Gardano", "settings.json");

    public static bool Exists => File.Exists(FilePath);

    /// <summary>
    /// settings.json names its properties in camelCase ("gatewayUrl", "todoDefaultHour"); reading
    /// ignores case so a hand-edited name still loads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // A file holding just "null" deserializes to null and falls through to the
                // defaults below.
                var settings = JsonSerializer.Deserialize<AppSettings>(json, Json);
                if (settings != null)
                {
                    // Values read from disk pass through the same normalizers, so a stale or
                    // hand-edited file cannot leave an unnormalized toolbar list or calendar
                    // target.
                    settings.ToolbarItems = BarItems.Normalize(settings.ToolbarItems);
                    settings.CalendarTarget = CalendarTargets.Normalize(settings.CalendarTarget);
                    if (settings.LegacyScheduleDefaultHour is { } legacyHour)
                    {
                        settings.ScheduleDefaultHour = legacyHour;
                        settings.LegacyScheduleDefaultHour = null;
                    }
                    return settings;
                }
            }
        }
        catch { }
        // Parse or read failures are swallowed, so a corrupt file yields defaults. The file is
        // only replaced by the next Save.
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // FilePath always has a folder part, so GetDirectoryName returns a value here.
            var dir = Path.GetDirectoryName(FilePath)!;
            Directory.CreateDirectory(dir);
            // Public getter-only properties such as LicenseKeyLocked and LicenseStatusHint are
            // written too, but they are skipped when reading back.
            var json = JsonSerializer.Serialize(this, Json);
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }

    /// <summary>
    /// Clearing the key to blank or whitespace also deactivates the license and clears the expiry,
    /// and those setters fire their own hooks when the values change.
    /// </summary>
    partial void OnLicenseKeyChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            LicenseActivated = false;
            LicenseExpiresAt = "";
        }
        // Raised on every key change because the pending-versus-empty hint depends on whether a
        // key is typed.
        OnPropertyChanged(nameof(LicenseStatusHint));
    }

    partial void OnLicenseActivatedChanged(bool value)
    {
        OnPropertyChanged(nameof(LicenseKeyLocked));
        OnPropertyChanged(nameof(LicenseStatusHint));
    }

    partial void OnLicenseExpiresAtChanged(string value) => OnPropertyChanged(nameof(LicenseStatusHint));
}
