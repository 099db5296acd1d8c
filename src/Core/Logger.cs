/*
 * Static logger that writes each message at once to the console and OnLog subscribers, and later
 * to daily files in LogDir through a bounded queue drained by one background thread. Messages
 * below MinLevel are dropped before scrubbing, and all others pass through LogSanitizer before any
 * output. The worker appends under a lock, rotates a file over 10 MB into numbered siblings, and
 * deletes files older than 14 days at most every 6 hours. Shutdown, also hooked to process exit,
 * stops intake and waits up to 2 seconds for the queue to drain.
 */
using AlvoVia.Linux.Config;
using System.Collections.Concurrent;

namespace AlvoVia.Linux.Core;

/// <summary>
/// Async, buffered, rotated file logger.
///
/// - BlockingCollection background drain thread
/// - Daily rotation + size-based rotation (10MB/file)
/// - 14 günden eski dosyaları otomatik temizler
/// - Sensitive data scrub (password, jwt, api key) yazmadan önce
/// </summary>
public static class Logger
{
    public static event Action<string>? OnLog;

    /// <summary>
    /// Bounded at 10,000 lines. Write uses TryAdd, which returns false at once when the queue is
    /// full, so extra lines are dropped from the file but still reach the console.
    /// </summary>
    private static readonly BlockingCollection<string> _queue = new(10_000);
    private static readonly object _fileLock = new();
    private static readonly Thread _worker;
    private static volatile bool _stopping;
    /// <summary>
    /// Read and written only on the worker thread, through AppendToFile.
    /// </summary>
    private static DateTime _lastCleanup = DateTime.MinValue;

    public static LogLevel MinLevel { get; set; } = LogLevel.Info;

    static Logger()
    {
        // The static constructor starts the drain thread on first use. Marking it as a background
        // thread means it does not keep the process alive.
        _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "BrivitecLogger" };
        _worker.Start();

        AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
    }

    public static void Debug(string msg) => Write(LogLevel.Debug, msg);
    public static void Info(string msg)  => Write(LogLevel.Info, msg);
    public static void Warn(string msg)  => Write(LogLevel.Warn, msg);
    public static void Error(string msg) => Write(LogLevel.Error, msg);

    public static void Write(LogLevel level, string msg)
    {
        // The comparison uses LogLevel's numeric order.
        if (level < MinLevel) return;

        var scrubbed = LogSanitizer.Scrub(msg);
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpper()}] {scrubbed}";

        var previous = Console.ForegroundColor;
        Console.ForegroundColor = level switch
        {
            LogLevel.Debug => ConsoleColor.DarkGray,
            LogLevel.Info  => ConsoleColor.Gray,
            LogLevel.Warn  => ConsoleColor.Yellow,
            LogLevel.Error => ConsoleColor.Red,
            _              => previous,
        };
        Console.WriteLine(line);
        Console.ForegroundColor = previous;

        try { OnLog?.Invoke(line); } catch { /* UI handler crash should not break logger */ }

        if (!_queue.IsAddingCompleted)
        {
            // The check above can race with Shutdown, which is why the exception from a
            // just-completed queue is caught.
            try { _queue.TryAdd(line); } // 10k kuyruk doluysa drop, log spam korunmasi
            catch (InvalidOperationException) { } // Shutdown completed adding after the check
        }
    }

    private static void WorkerLoop()
    {
        try
        {
            // The loop blocks until a line arrives. After CompleteAdding, it ends once the
            // remaining lines are drained.
            foreach (var line in _queue.GetConsumingEnumerable())
                AppendToFile(line);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[logger] worker crashed: " + ex.Message);
        }
    }

    private static void AppendToFile(string line)
    {
        try
        {
            // LogDir is evaluated for every line, including its write probe.
            var dir = AgentSettings.LogDir;
            // The file name follows the UTC date, so a new file starts at UTC midnight.
            var datedPath = Path.Combine(dir, $"agent-{DateTime.UtcNow:yyyyMMdd}.log");

            lock (_fileLock)
            {
                // Size-based rotation: 10 MB per dosya
                var fi = new FileInfo(datedPath);
                if (fi.Exists && fi.Length > 10 * 1024 * 1024)
                {
                    // Shifts .9 to .10 down to .1 to .2, overwriting .10 each time. This keeps at
                    // most ten rotated files beside the current one.
                    for (int i = 9; i >= 1; i--)
                    {
                        var src = datedPath.Replace(".log", $".{i}.log");
                        var dst = datedPath.Replace(".log", $".{i + 1}.log");
                        if (File.Exists(src)) File.Move(src, dst, overwrite: true);
                    }
                    // The full current file becomes .1, and the append below starts a new, empty
                    // file.
                    File.Move(datedPath, datedPath.Replace(".log", ".1.log"), overwrite: true);
                }

                File.AppendAllText(datedPath, line + System.Environment.NewLine);
            }

            CleanOldLogs(dir);
        }
        catch (Exception ex)
        {
            // File logger fail etse de app kapanmasın, sadece console'a yaz
            Console.Error.WriteLine("[logger] file write failed: " + ex.Message);
        }
    }

    private static void CleanOldLogs(string dir)
    {
        // The throttle lets the first call through because _lastCleanup starts at
        // DateTime.MinValue.
        if ((DateTime.UtcNow - _lastCleanup).TotalHours < 6) return;
        _lastCleanup = DateTime.UtcNow;

        try
        {
            var cutoff = DateTime.UtcNow.AddDays(-14);
            // The pattern also matches rotated files, and each file is judged by its last write
            // time.
            foreach (var file in Directory.EnumerateFiles(dir, "agent-*.log"))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                    File.Delete(file);
            }
        }
        catch { }
    }

    public static void Shutdown()
    {
        // Repeated calls, including the ProcessExit hook after a manual call, do nothing.
        if (_stopping) return;
        _stopping = true;
        try
        {
            _queue.CompleteAdding();
            // Lines still queued after 2 seconds may not reach the file.
            _worker.Join(TimeSpan.FromSeconds(2));
        }
        catch { }
    }
}
