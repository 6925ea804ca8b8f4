/*
 * Times one field update when debug logging is on. Begin stamps the start, each Mark records time
 * since the previous stamp, and End logs slow updates with their costly parts, at most once per
 * five seconds.
 */
using System.Diagnostics;

namespace EVROTEC.Accessibility.Core;

internal sealed class FieldUpdateTiming
{
    private readonly List<string> _parts = new();
    private string _name;
    private long _started, _previous, _nextReport;

    public FieldUpdateTiming(string name) => _name = name;

    internal void Begin()
    {
        // A zero start doubles as the off switch, so Mark and End do nothing when debug logging
        // was off at Begin.
        _started = _previous = Logger.IsDebugEnabled ? Stopwatch.GetTimestamp() : 0;
        _parts.Clear();
    }

    internal void Mark(string part)
    {
        if (_started == 0) return;
        long now = Stopwatch.GetTimestamp();
        double elapsed = Stopwatch.GetElapsedTime(_previous, now).TotalMilliseconds;
        // Parts under 1 ms are dropped, though the previous stamp still advances.
        if (elapsed >= 1) _parts.Add($"{part}={elapsed:F2}ms");
        _previous = now;
    }

    internal void End()
    {
        if (_started == 0) return;
        double total = Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
        long now = Environment.TickCount64;
        // Updates under 8 ms are not reported; a report at tick 10000 blocks others until 15000.
        if (total < 8 || now < _nextReport) return;
        _nextReport = now + 5000;
        Logger.Debug("FieldTiming", $"{_name}: {total:F2}ms, map={CurrentMap.Id}, " +
            string.Join(", ", _parts));
    }
}
