/*
 * Checks a Velopack feed for newer releases on a timer or on request, downloads the packages while
 * showing progress in the tray tooltip and, for manual checks, a progress window, then verifies
 * the full package and applies it with a restart. Start builds the UpdateManager and the timer;
 * CheckInternalAsync runs each check under a one-slot semaphore so checks never overlap, with
 * timer checks skipping when busy and manual ones waiting their turn. UI work is posted to the
 * dispatcher captured at construction, and _downloaded holds the verified package that
 * ApplyPendingAndRestart installs.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using Gardano.Views;
using Velopack;
using Velopack.Locators;

namespace Gardano;

public sealed class UpdateService : IDisposable
{
    public const string DefaultFeedUrl = "https://downloads.example/gardano/beta/";
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan UiThrottle = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Estimates download speed over a window of about two seconds: samples older than two seconds
    /// are dropped while more than two remain, and the rate is measured against the oldest kept
    /// sample. For example, 1,000,000 bytes at t=0 and 3,000,000 at t=1 s give 2,000,000 bytes per
    /// second; spans under 0.3 s give 0, and a drop in bytes gives 0 rather than a negative rate.
    /// </summary>
    private sealed class SpeedTracker
    {
        private readonly Queue<(DateTime Time, long Bytes)> _samples = new();

        public double Sample(long bytes)
        {
            var now = DateTime.UtcNow;
            _samples.Enqueue((now, bytes));
            while (_samples.Count > 2 && now - _samples.Peek().Time > TimeSpan.FromSeconds(2))
                _samples.Dequeue();
            var (oldestTime, oldestBytes) = _samples.Peek();
            var seconds = (now - oldestTime).TotalSeconds;
            return seconds >= 0.3 ? Math.Max(0, (bytes - oldestBytes) / seconds) : 0;
        }
    }

    private enum NotReadyReason { Disabled, NotInstalled, InitFailed }

    private readonly AppSettings _settings;
    private readonly Func<TaskbarIcon?> _tray;
    /// <summary>
    /// Captured on the constructing thread; timer callbacks run on the thread pool, so tray and
    /// window changes are posted here.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private UpdateManager? _manager;
    private Timer? _timer;
    /// <summary>
    /// Set only once a downloaded full package passes verification, and cleared when a newer
    /// release is found.
    /// </summary>
    private VelopackAsset? _downloaded;
    private NotReadyReason? _notReady;
    private UpdateProgressWindow? _progressWindow;

    internal Window? ProgressWindow => _progressWindow;

    public UpdateService(AppSettings settings, Func<TaskbarIcon?> tray)
    {
        _settings = settings;
        _tray = tray;
    }

    public string CurrentVersion => _manager?.CurrentVersion?.ToString()
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";

    public bool UpdatePendingRestart => _downloaded is not null || _manager?.UpdatePendingRestart is not null;

    /// <summary>
    /// Runs at start and again on each change of the switch: turned off, the periodic check stops
    /// and manual checks report it off, while an update already downloaded can still be applied.
    /// </summary>
    public void Start()
    {
        // Disposing first keeps repeated calls from stacking timers; the disabled path leaves
        // _manager as it was.
        _timer?.Dispose();
        _timer = null;
        if (!_settings.AutoUpdateEnabled)
        {
            _notReady = NotReadyReason.Disabled;
            return;
        }
        // A blank custom feed falls back to the default; otherwise the custom feed is used
        // trimmed.
        var feed = !string.IsNullOrWhiteSpace(_settings.UpdateFeedUrl)
            ? _settings.UpdateFeedUrl.Trim()
            : DefaultFeedUrl;
        try
        {
            _manager = new UpdateManager(feed);
            if (!_manager.IsInstalled)
            {
                LogDbg("update: not a vpk-installed build, auto update disabled");
                _notReady = NotReadyReason.NotInstalled;
                _manager = null;
                return;
            }
        }
        catch (Exception ex)
        {
            LogDbg($"update: init failed: {ex.Message}");
            _notReady = NotReadyReason.InitFailed;
            _manager = null;
            return;
        }

        // First check after 15 seconds, then every 6 hours; wait:false makes a tick that finds a
        // check already running give up instead of queueing.
        _timer = new Timer(_ => _ = CheckInternalAsync(manual: false, wait: false), null, FirstCheckDelay, CheckInterval);
    }

    public Task CheckNowAsync(Action<string>? report)
        => CheckInternalAsync(manual: true, wait: true, report);

    public void ApplyPendingAndRestart()
    {
        // Prefers the package this session verified, else one Velopack already reports as pending.
        var target = _downloaded ?? _manager?.UpdatePendingRestart;
        if (_manager is null || target is null) return;
        try
        {
            // Saves state before the restart; failures are swallowed so they cannot block the
            // update.
            _settings.Save();
            Selection.LearnedPaths.Current.Save();
            DebugLog.Flush();
        }
        catch { }
        try
        {
            _manager.ApplyUpdatesAndRestart(target);
        }
        catch (Exception ex)
        {
            LogDbg($"update: apply failed: {ex.Message}");
        }
    }

    public void Dispose() => _timer?.Dispose();

    private async Task CheckInternalAsync(bool manual, bool wait, Action<string>? report = null)
    {
        var mgr = _manager;
        // The switch is re-read because _manager survives a switch-off; manual checks then report
        // the reason from _notReady, with an unset reason treated as not configured.
        if (mgr is null || !_settings.AutoUpdateEnabled)
        {
            if (manual)
                report?.Invoke(_notReady switch
                {
                    NotReadyReason.Disabled => Loc.T("Settings_UpdateDisabled"),
                    NotReadyReason.NotInstalled => Loc.T("Settings_UpdateNotConfigured"),
                    NotReadyReason.InitFailed => Loc.T("Settings_UpdateFailed"),
                    _ => Loc.T("Settings_UpdateNotConfigured"),
                });
            return;
        }

        bool acquired;
        // Manual checks wait for a running check to finish and then run their own; timer checks
        // take the gate only if it is free.
        if (wait)
        {
            await _gate.WaitAsync();
            acquired = true;
        }
        else
        {
            acquired = _gate.Wait(0);
        }
        // Returning before the try keeps Release from running on a gate that was not taken.
        if (!acquired) return;

        try
        {
            var info = await mgr.CheckForUpdatesAsync();
            if (info is null)
            {
                LogDbg("update: already up to date");
                if (manual) report?.Invoke(Loc.T("Settings_UpdateLatest"));
                return;
            }

            var version = info.TargetFullRelease.Version;
            LogDbg($"update: new version {version} found");
            Balloon(Loc.T("Tray_UpdateFoundTitle"),
                string.Format(Loc.T("Tray_UpdateFoundBody"), version));

            // Cleared so a failed download cannot leave an older package marked ready.
            _downloaded = null;
            if (manual) report?.Invoke(string.Format(Loc.T("Settings_UpdateDownloadingFmt"), version));

            var tooltipBase = Loc.T("Tray_Tooltip");
            var downloading = Loc.T("Tray_UpdateDownloading");
            var fullSize = Math.Max(0, info.TargetFullRelease.Size);
            var deltas = info.DeltasToTarget ?? [];
            var deltaSize = deltas.Sum(d => d.Size);
            // Deltas are used only with a base release, at least one delta and a positive total no
            // larger than the full package: a full size of 80 MB with deltas of 10 and 15 MB gives
            // totalBytes of 25 MB.
            var useDelta = info.BaseRelease is not null && deltas.Length > 0 && deltaSize > 0 && deltaSize <= fullSize;
            var totalBytes = useDelta ? deltaSize : fullSize;
            var tracker = new SpeedTracker();
            // Maps the reported percent to bytes: with deltas, 35% is half of totalBytes and 70%
            // or more is all of it; otherwise it scales linearly, so 25% of 80 MB is 20 MB.
            long BytesFor(int percent) => useDelta
                ? (long)(totalBytes * Math.Min(percent, 70) / 70.0)
                : (long)(totalBytes * percent / 100.0);
            var lastPct = -1;
            var lastUi = DateTime.MinValue;
            void SetProgress(int p)
            {
                var bytes = BytesFor(p);
                var speed = tracker.Sample(bytes);
                var now = DateTime.UtcNow;
                // Speed is sampled on every call, but the UI is updated only when the percent
                // changes or 200 ms have passed since the last update.
                if (p == lastPct && now - lastUi < UiThrottle) return;
                lastPct = p;
                lastUi = now;
                _dispatcher.BeginInvoke(() =>
                {
                    var tray = _tray();
                    if (tray is not null) tray.ToolTipText = $"{tooltipBase} · {downloading} {p}%";
                    _progressWindow?.Report(p, bytes, speed);
                });
            }

            // Only manual checks open the window; timer checks show only the tooltip and balloons.
            if (manual) ShowProgress(version.ToString(), totalBytes, useDelta, info.TargetFullRelease.NotesMarkdown);

            var completed = false;
            try
            {
                // Downloads, then verifies; a first failed verification deletes the packages and
                // downloads again, while a second failure escapes the filter and reaches the outer
                // catch.
                for (var attempt = 1; ; attempt++)
                {
                    await mgr.DownloadUpdatesAsync(info, SetProgress);
                    try
                    {
                        VerifyDownloadedPackages(info);
                        break;
                    }
                    catch (Exception ex) when (attempt == 1)
                    {
                        LogDbg($"update: package corrupt ({ex.Message}), deleting and retrying");
                        DeleteDownloadedPackages(info);
                    }
                }
                completed = true;
            }
            finally
            {
                // On failure the window is closed; on success it stays open and is switched to its
                // completed state below.
                if (!completed) CloseProgress();
            }

            _downloaded = info.TargetFullRelease;
            _dispatcher.BeginInvoke(() =>
            {
                var tray = _tray();
                if (tray is not null) tray.ToolTipText = tooltipBase;
                ((App)Application.Current).SetUpdateReady(true);
                _progressWindow?.Complete();
            });
            LogDbg($"update: {version} downloaded, pending restart");
            Balloon(Loc.T("Tray_UpdateReadyTitle"), Loc.T("Tray_UpdateReadyBody"));
            if (manual) report?.Invoke(string.Format(Loc.T("Settings_UpdateDownloaded"), version));
        }
        catch (Exception ex)
        {
            LogDbg($"update: check failed: {ex.Message}");
            // Manual checks report network errors and other errors separately; automatic ones
            // surface only as a balloon.
            if (manual)
            {
                report?.Invoke(ErrorText.IsNetwork(ex)
                    ? Loc.T("Settings_UpdateNetworkError")
                    : Loc.T("Settings_UpdateFailed"));
            }
            else
            {
                Balloon(Loc.T("Tray_UpdateFailedTitle"), Loc.T("Tray_UpdateFailedBody"));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Balloon(string title, string text)
    {
        _dispatcher.BeginInvoke(() =>
        {
            try { _tray()?.ShowBalloonTip(title, text, BalloonIcon.Info); }
            catch (Exception ex) { LogDbg($"update: balloon failed: {ex.Message}"); }
        });
    }

    private static string PackagesDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gardano", "packages");

    /// <summary>
    /// Checks the full package alone: Velopack builds it from the deltas when it used them, then
    /// deletes every other package, the deltas among them.
    /// </summary>
    private static void VerifyDownloadedPackages(UpdateInfo info)
    {
        var asset = info.TargetFullRelease;
        // Assumes Velopack stores packages under %LocalAppData%\Gardano\packages by file name.
        var file = new FileInfo(Path.Combine(PackagesDir, asset.FileName));
        if (!file.Exists)
            throw new InvalidDataException($"package missing: {asset.FileName}");
        if (file.Length != asset.Size)
            throw new InvalidDataException($"package size mismatch: {asset.FileName} {file.Length} != {asset.Size}");
        // The size is always compared, the hash only when the feed supplies one, and
        // case-insensitively because ToHexString returns upper case.
        if (!string.IsNullOrEmpty(asset.SHA256))
        {
            using var stream = file.OpenRead();
            var hex = Convert.ToHexString(SHA256.HashData(stream));
            if (!hex.Equals(asset.SHA256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"package sha256 mismatch: {asset.FileName}");
        }
    }

    private static void DeleteDownloadedPackages(UpdateInfo info)
    {
        // Removes the full package and every delta so the retry starts fresh; delete errors are
        // ignored.
        var assets = new List<VelopackAsset> { info.TargetFullRelease };
        if (info.DeltasToTarget is not null) assets.AddRange(info.DeltasToTarget);
        foreach (var asset in assets)
        {
            try { File.Delete(Path.Combine(PackagesDir, asset.FileName)); }
            catch { }
        }
    }

    private void ShowProgress(string version, long totalBytes, bool delta, string? releaseNotes)
    {
        _dispatcher.BeginInvoke(() =>
        {
            // A window that is already open is kept, along with the version and size it was opened
            // with.
            if (_progressWindow is not null) return;
            _progressWindow = new UpdateProgressWindow(version, totalBytes, delta, ApplyPendingAndRestart, releaseNotes);
            // Clearing the field on close lets a later manual check open a new window and stops
            // reports from going to a closed one.
            _progressWindow.Closed += (_, _) => _progressWindow = null;
            _progressWindow.Show();
        });
    }

    private void CloseProgress()
    {
        _dispatcher.BeginInvoke(() =>
        {
            _progressWindow?.Close();
            _progressWindow = null;
        });
    }

    private static void LogDbg(string message) => DebugLog.LogDbg(message);
}
