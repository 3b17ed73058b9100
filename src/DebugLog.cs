/*
 * Writes diagnostics to crash.log in the AppData Gardano folder. LogDbg buffers lines only while
 * Enabled and flushes them at 4096 characters, or two seconds after the first pending line via a
 * one-shot timer. LogCrash writes at once whatever the switch says, with any buffered lines
 * written first. All buffer and file access goes through the Sync lock, and the file is halved
 * once it grows past 512 KB.
 */
using System.IO;
using System.Text;
using System.Threading;

namespace Gardano;

public static class DebugLog
{
    private static readonly string Dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Gardano");
    private static readonly object Sync = new();
    private static readonly StringBuilder Buffer = new();
    /// <summary>
    /// Created disarmed; LogDbg arms it as a single shot with Change.
    /// </summary>
    private static readonly Timer FlushTimer = new(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    /// <summary>
    /// Only the first line after a flush arms the timer, so later lines do not push the two-second
    /// deadline back.
    /// </summary>
    private static bool _flushScheduled;
    private const long MaxLogBytes = 512 * 1024;

    public static bool Enabled { get; set; }

    /// <summary>未处理异常等致命问题，无论开关都写入（排障底线）。</summary>
    public static void LogCrash(System.Exception ex)
    {
        if (ex == null) return;
        try
        {
            lock (Sync)
            {
                AppendCapped($"{Buffer}[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n");
                Buffer.Clear();
            }
        }
        catch { }
    }

    /// <summary>开发期诊断，仅开关打开时写入；攒批刷盘。</summary>
    public static void LogDbg(string message)
    {
        if (!Enabled) return;
        lock (Sync)
        {
            Buffer.Append($"[DBG {System.DateTime.Now:HH:mm:ss.fff}] {message}\n");
            if (Buffer.Length >= 4096)
            {
                FlushLocked();
                return;
            }
            if (!_flushScheduled)
            {
                _flushScheduled = true;
                FlushTimer.Change(2000, Timeout.Infinite);
            }
        }
    }

    public static void Flush()
    {
        lock (Sync) FlushLocked();
    }

    private static void FlushLocked()
    {
        _flushScheduled = false;
        if (Buffer.Length == 0) return;
        // If the write fails, the batch is still cleared and those lines are lost.
        try { AppendCapped(Buffer.ToString()); } catch { }
        Buffer.Clear();
    }

    private static void AppendCapped(string text)
    {
        Directory.CreateDirectory(Dir);
        var logPath = LogPath;
        var info = new FileInfo(logPath);
        // For example, a file of 600 KB keeps its second half by characters behind a truncation
        // marker, and then the new text is appended. The cut can fall mid-line.
        if (info.Exists && info.Length > MaxLogBytes)
        {
            var content = File.ReadAllText(logPath);
            File.WriteAllText(logPath, "[... 旧日志已截断 ...]\n" + content[(content.Length / 2)..]);
        }
        File.AppendAllText(logPath, text);
    }

    private static string LogPath => Path.Combine(Dir, "crash.log");
}
