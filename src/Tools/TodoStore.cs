using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardano.Tools;

/// <summary>
/// One schedule. Serialized as part of <c>schedules.json</c>.
/// A repeating one's Due is always the NEXT occurrence — skipping it or firing its reminder
/// advances Due via <see cref="ScheduleRepeat"/> (a habit doesn't end).
/// </summary>
internal sealed class Schedule
{
    /// <summary>
    /// Load drops entries whose Id is empty.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("due")] public DateTime Due { get; set; }
    [JsonPropertyName("end")] public DateTime? End { get; set; }
    [JsonPropertyName("allDay")] public bool AllDay { get; set; }
    [JsonPropertyName("repeat")] public RepeatRule? Repeat { get; set; }
    [JsonPropertyName("done")] public bool Done { get; set; }
    [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; }
    [JsonPropertyName("doneAt")] public DateTime? DoneAt { get; set; }
    [JsonPropertyName("notifiedAt")] public DateTime? NotifiedAt { get; set; }
    [JsonPropertyName("noReminder")] public bool NoReminder { get; set; }
    [JsonPropertyName("sourceApp")] public string? SourceApp { get; set; }

    /// <summary>The "due" chip — a time, a range, "all day", or "repeat".</summary>
    [JsonIgnore] public string DueLabel => ScheduleDisplay.When(Due, End, AllDay, Repeat);

    /// <summary>Occurrence dates skipped "only this time" (date-keyed, local day).</summary>
    [JsonPropertyName("skip")] public List<DateTime>? Skipped { get; set; }

    /// <summary>
    /// Lead time is in minutes. Null means none: Due 09:00 with 15 gives RemindAt 08:45.
    /// </summary>
    [JsonPropertyName("remindBefore")] public int? RemindBefore { get; set; }

    /// <summary>When the reminder notification fires (Due minus the lead time).</summary>
    [JsonIgnore] public DateTime RemindAt => Due.AddMinutes(-RemindBefore ?? 0);

    /// <summary>A repeating rule → a habit: the row exists to be acted on, never to be "done".</summary>
    [JsonIgnore] public bool IsRepeating => Repeat is { Kind: not RepeatKind.None };

    /// <summary>
    /// Exactly one of the two buttons shows for any row.
    /// </summary>
    [JsonIgnore] public bool ShowDoneButton => !IsRepeating;
    [JsonIgnore] public bool ShowSkipButton => IsRepeating;

    [JsonIgnore] public string DeleteHint => Loc.T(IsRepeating ? "Schedule_DeleteSeries" : "Schedule_Delete");
    [JsonIgnore] public string DoneHint => Loc.T(Done ? "Schedule_Uncomplete" : "Schedule_Complete");

    /// <summary>
    /// The occurrence on a given day — null when there isn't one (a one-off on another day, or a
    /// habit skipped that day). Days before the series began are never occurrences.
    /// </summary>
    public DateTime? OccurrenceOn(DateTime day)
        => ScheduleRepeat.OccurrenceOn(Due, CreatedAt, Repeat, day, Skipped);

    /// <summary>Sort key: open rows first by due time; done rows sink to the bottom.</summary>
    [JsonIgnore] public DateTime SortKey => Done ? DateTime.MaxValue : Due;
}

/// <summary>
/// Persists to <c>%APPDATA%\Gardano\schedules.json</c>: loaded once, written atomically on every
/// change. Trimmed to 500 entries — done ones first, oldest among those.
/// </summary>
internal sealed class ScheduleStore
{
    /// <summary>
    /// Load accepts only this exact version. A file with any other version loads as an empty list,
    /// and the next save replaces it.
    /// </summary>
    private const int SchemaVersion = 1;
    private const int MaxEntries = 500;

    private static readonly string DefaultPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "Gardano", "schedules.json");

    /// <summary>Pre-0.8.23 name — read once, then migrated.</summary>
    private static readonly string LegacyPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "Gardano", "todos.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;
    private readonly List<Schedule> _schedules = new();
    /// <summary>
    /// Guards _schedules and every save. Changed is raised only after the lock is released, so
    /// handlers never run while holding it.
    /// </summary>
    private readonly object _gate = new();

    private ScheduleStore(string path) => _path = path;

    /// <summary>The process-wide store (lazy).</summary>
    private static ScheduleStore? _current;
    /// <summary>
    /// The first use without Initialize loads from the default path, with the legacy fallback.
    /// </summary>
    public static ScheduleStore Current => _current ??= Load();

    /// <summary>Points the store at its path, loading it.</summary>
    public static void Initialize(string? path = null) => _current = Load(path ?? DefaultPath);

    public IReadOnlyList<Schedule> All
    {
        // Returns a sorted snapshot copy. Open rows come first by Due, done rows last, and ties go
        // by CreatedAt.
        get { lock (_gate) return _schedules.OrderBy(t => t.SortKey).ThenBy(t => t.CreatedAt).ToArray(); }
    }

    public event Action? Changed;

    public Schedule Add(ScheduleCandidate candidate, string? sourceApp)
    {
        var s = new Schedule
        {
            Id = Guid.NewGuid().ToString("N"),
            Text = candidate.Text,
            Due = candidate.Due,
            End = candidate.End,
            RemindBefore = candidate.RemindBefore,
            AllDay = candidate.AllDay,
            Repeat = candidate.Repeat,
            CreatedAt = DateTime.Now,
            // A date already past gets no reminder.
            NoReminder = candidate.Past,
            SourceApp = sourceApp,
        };
        // Trim runs before the save, so the file never holds more than MaxEntries rows.
        lock (_gate) { _schedules.Add(s); Trim(); SaveLocked(); }
        Changed?.Invoke();
        return s;
    }

    /// <summary>
    /// Skip one occurrence of a repeating schedule ("只是这次"): the day is recorded, and if
    /// that day was the upcoming due, the due advances to the schedule's next occurrence
    /// (hopping any further skips).
    /// </summary>
    public void SkipOnce(string id, DateTime day)
    {
        lock (_gate)
        {
            Schedule? s = Find(id);
            // Unknown ids and non-repeating schedules are ignored without saving or raising
            // Changed.
            if (s is not { Repeat.Kind: not RepeatKind.None }) return;
            (s.Skipped ??= new()).Add(day.Date);
            // Due advances only when the skipped day is the upcoming one. A later skipped date is
            // just recorded, and NextDue hops it when Due reaches it.
            if (s.Due.Date == day.Date && ScheduleRepeat.NextDue(s.Due, s.Repeat!, s.Skipped) is { } next)
                s.Due = next;
            SaveLocked();
        }
        Changed?.Invoke();
    }

    public void Complete(string id, bool done)
    {
        lock (_gate)
        {
            Schedule? s = Find(id);
            if (s is null) return;
            s.Done = done;
            // Un-completing clears DoneAt.
            s.DoneAt = done ? DateTime.Now : null;
            SaveLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>Remove a schedule from the list (the whole series for a repeating one).</summary>
    public void Remove(string id)
    {
        lock (_gate)
        {
            // An unknown id changes nothing, so there is no save and no event.
            if (_schedules.RemoveAll(t => t.Id == id) == 0) return;
            SaveLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>"重新安排": move a schedule to a new due time. The end shifts along so a moved
    /// appointment keeps its length, and the notification re-arms for the new time.</summary>
    public void Reschedule(string id, DateTime due)
    {
        lock (_gate)
        {
            Schedule? s = Find(id);
            if (s is null) return;
            // A move that lands off a weekly/monthly rule's own day re-anchors the rule on the
            // new day — otherwise the row would sit on a date no occurrence ever produces.
            if (s.Repeat is { Kind: not RepeatKind.None } rule
                && ScheduleRepeat.OccurrenceOn(s.Due, s.CreatedAt, rule, due) is null)
                s.Repeat = Align(rule, due);
            // This must run before Due is overwritten, because it uses the old Due. For example,
            // 10:00–11:00 moved to 14:00 ends at 15:00.
            if (s.End is { } end) s.End = end + (due - s.Due);
            s.Due = due;
            // Reminder state is reset even when the new due is already past.
            s.NotifiedAt = null;
            s.NoReminder = false;
            SaveLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>Pull a weekly/monthly rule's anchor onto a moved due's day.</summary>
    private static RepeatRule Align(RepeatRule rule, DateTime due) => rule.Kind switch
    {
        RepeatKind.Weekly when rule.Weekdays is { Length: > 0 } => rule with { Weekdays = [due.DayOfWeek] },
        RepeatKind.Monthly => rule with { DayOfMonth = due.Day },
        _ => rule,
    };

    /// <summary>Called by the reminder timer once Due passes: a repeating schedule advances to
    /// its next occurrence (the reminder re-arms); otherwise the schedule is marked notified.</summary>
    public void Fire(string id, DateTime now)
    {
        lock (_gate)
        {
            Schedule? s = Find(id);
            if (s is null) return;
            // Steps once from the old Due, not from now. If several occurrences have passed, each
            // call advances by one.
            if (s.Repeat is { Kind: not RepeatKind.None } rule
                && ScheduleRepeat.NextDue(s.Due, rule, s.Skipped) is { } next)
            {
                s.Due = next;
                s.NotifiedAt = null;
            }
            else s.NotifiedAt = now;
            SaveLocked();
        }
        Changed?.Invoke();
    }

    private Schedule? Find(string id) => _schedules.FirstOrDefault(t => t.Id == id);

    private void Trim()
    {
        if (_schedules.Count <= MaxEntries) return;
        // Removes done rows first, oldest CreatedAt first, then any rows oldest first if still
        // over. ToList snapshots the query, because removing from the list being enumerated would
        // throw.
        foreach (Schedule t in _schedules.Where(t => t.Done).OrderBy(t => t.CreatedAt).ToList())
        {
            if (_schedules.Count <= MaxEntries) break;
            _schedules.Remove(t);
        }
        foreach (Schedule t in _schedules.OrderBy(t => t.CreatedAt).ToList())
        {
            if (_schedules.Count <= MaxEntries) break;
            _schedules.Remove(t);
        }
    }

    public static ScheduleStore Load(string? path = null)
    {
        var store = new ScheduleStore(path ?? DefaultPath);
        // An explicit path bypasses the legacy fallback. A legacy read still saves to the new
        // path, and the old file is left in place.
        string readPath = path ?? PickReadPath(DefaultPath, LegacyPath);
        if (readPath != store._path)
            DebugLog.LogDbg("schedule store: 迁移旧文件 todos.json → schedules.json");
        try
        {
            if (File.Exists(readPath))
            {
                FileModel? model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(readPath), Json);
                if (model is { Version: SchemaVersion, Schedules: { } })
                    store._schedules.AddRange(model.Schedules.Where(t => !string.IsNullOrEmpty(t.Id)));
            }
        }
        // Only a corrupt file starts the list empty; a read that fails (a locked file) throws, so
        // the next use loads again and no save overwrites the intact file.
        catch (JsonException) { /* corrupt file — start with an empty list */ }
        return store;
    }

    /// <summary>New file wins; the legacy file (pre-v0.8.23) is the fallback until the first save.</summary>
    public static string PickReadPath(string newPath, string legacyPath)
        => File.Exists(newPath) || !File.Exists(legacyPath) ? newPath : legacyPath;

    public void Save()
    {
        lock (_gate) SaveLocked();
    }

    private void SaveLocked()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temp file and then moving it over the target means the target is
            // replaced whole. Failures are swallowed, and the in-memory list stays as is.
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(
                new FileModel { Version = SchemaVersion, Schedules = _schedules }, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch { /* best effort */ }
    }

    private sealed class FileModel
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("schedules")] public List<Schedule> Schedules { get; set; } = new();
    }
}
