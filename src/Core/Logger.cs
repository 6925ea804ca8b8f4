using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using EVROTEC.Accessibility.Data;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// File-based logger. Call sites never touch disk:
/// lines go onto a queue and one background writer thread drains it in
/// flushed batches, so hook-thread callers stay wait-free.
/// </summary>
internal static class Logger
{
    private static StreamWriter? _writer;
    private static BlockingCollection<string>? _queue;
    private static Thread? _writerThread;
    private static bool _debugEnabled;

    public static bool IsDebugEnabled => _debugEnabled;

    public static ModSettings Settings { get; private set; } = new();
    public static string? ModDirectory { get; private set; }

    public static void Initialize(string modDirectory)
    {
        ModDirectory = modDirectory;
        string path = Path.Combine(modDirectory, "EVROTEC.Accessibility.log");
        _writer = new StreamWriter(path, append: false, encoding: Encoding.UTF8, bufferSize: 65536)
        {
            AutoFlush = false
        };
        _queue = new BlockingCollection<string>();
        _writerThread = new Thread(WriterLoop) { Name = "EVROTEC.Logger", IsBackground = true };
        _writerThread.Start();
        // Settings load after the queue and its writer exist, so a Log call made during loading
        // reaches the file.
        Settings = ModSettings.Load(modDirectory);
        _debugEnabled = Settings.Debug;
        Log("Logger", $"=== EVROTEC Accessibility Log Started (debug={_debugEnabled}) ===");
    }

    public static void Log(string tag, string message) => Enqueue(tag, message);

    /// <summary>Verbose per-hook tracing. Only emitted when the Debug INI flag is on.</summary>
    public static void Debug(string tag, string message)
    {
        if (!_debugEnabled) return;
        Enqueue(tag, message);
    }

    private static void Enqueue(string tag, string message)
    {
        var queue = _queue;
        // Before Initialize or after Shutdown, lines are dropped rather than thrown.
        if (queue is null || queue.IsAddingCompleted) return;
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        try
        {
            queue.Add($"[{timestamp}] [{tag}] {message}");
        }
        catch (Exception)
        {
            // Shutdown raced with this call; the line is simply dropped.
        }
    }

    private static void WriterLoop()
    {
        var queue = _queue;
        var writer = _writer;
        if (queue is null || writer is null) return;
        var dirty = false;
        long nextFlush = Environment.TickCount64 + 500;
        try
        {
            while (!queue.IsCompleted)
            {
                // The wait never passes the next flush deadline, so a steady trickle of lines is
                // still flushed about every 500 ms.
                int wait = (int)Math.Clamp(nextFlush - Environment.TickCount64, 0, 500);
                if (queue.TryTake(out var line, wait))
                {
                    try { writer.WriteLine(line); dirty = true; } catch (Exception) { }
                }
                // Flushing by time rather than per line keeps disk writes batched; at most about
                // 500 ms of lines is unflushed in a crash.
                if (Environment.TickCount64 >= nextFlush)
                {
                    if (dirty)
                        try { writer.Flush(); } catch (Exception) { }
                    dirty = false;
                    nextFlush = Environment.TickCount64 + 500;
                }
            }
        }
        catch (Exception) { }
        try { writer.Flush(); } catch (Exception) { }
    }

    /// <summary>Drain and flush the queue now.</summary>
    public static void FlushNow()
    {
        var queue = _queue;
        var writer = _writer;
        if (queue is null || writer is null) return;
        // Runs on the caller's thread alongside the writer thread, so lines may reach the file out
        // of order around this call.
        while (queue.TryTake(out var line))
            try { writer.WriteLine(line); } catch (Exception) { }
        try { writer.Flush(); } catch (Exception) { }
    }

    public static void Shutdown()
    {
        var queue = _queue;
        var writerThread = _writerThread;
        var writer = _writer;
        queue?.CompleteAdding();
        // Waits at most 2 s for the writer thread to drain; anything left after that is not
        // written.
        writerThread?.Join(2000);
        try { writer?.Flush(); } catch (Exception) { }
        try { writer?.Dispose(); } catch (Exception) { }
        _writer = null;
        _queue = null;
        _writerThread = null;
    }
}
