namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Shares one startup budget of 240ms between preparation attempts. While budget remains,
/// waits are bounded by what is left. Once that budget is exhausted, ordinary waypoints
/// use the short bounded path, while routes with a destination always use the shortest wait.
/// </summary>
internal sealed class FieldPreparationBudget
{
    private const double StartupTotalMs = 240.0;

    internal void Reset() => _remaining = StartupTotalMs;

    /// <summary>
    /// With 240ms left this gives (32, 24); with 20ms left, (20, 12); with 5ms left, the floors
    /// give (8, 6).
    /// </summary>
    internal (double PublishMs, double FrameMs) Get(bool hasDestination) =>
        hasDestination
            ? (4.0, 2.0)
            : _remaining > 0
                ? (Math.Max(8.0, Math.Min(32.0, _remaining)), Math.Max(6.0, Math.Min(24.0, _remaining - 8.0)))
                : (8.0, 6.0);

    internal void Finish(double elapsedMs, bool hasDestination) =>
        _remaining = hasDestination ? 0 : Math.Max(0, _remaining - elapsedMs);

    private double _remaining = StartupTotalMs;
}
