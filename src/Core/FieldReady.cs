namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Tracks whether the native field is ready, so that field mutations can be
/// gated on it.
/// </summary>
internal static class FieldReady
{
    public static bool IsReady => Volatile.Read(in _ready) != 0;
    public static int ReadyEpoch => Volatile.Read(in _epoch);

    /// <summary>Binds the field-owned scene and clears ready state before the hook starts.</summary>
    public static bool Initialize(nuint fieldSceneGlobal)
    {
        _fieldGlobal = fieldSceneGlobal;
        Volatile.Write(ref _ready, 0);
        // Ready state is cleared even when the global is missing, so mutations stay gated until
        // sampling succeeds.
        return _fieldGlobal != 0 || Memory.Fail("field.global.unresolved");
    }

    /// <summary>
    /// Reads native readiness on the polling thread. Field mutations read
    /// the atomic ready flag.
    /// </summary>
    public static void Sample()
    {
        nuint field = 0;
        // A failed read leaves field at zero and state at -1, which counts as not ready.
        int state = -1;
        if (Memory.Pointer((nint)_fieldGlobal, 0, out nint scene, "field.scene") &&
            Memory.Pointer(scene, 3368, out nint data, "field.data") &&
            Memory.Read(data, 0, out int value, "field.readiness"))
        {
            field = (nuint)data;
            state = value;
        }
        bool changed = field != _fieldData;
        // Only native state 2 counts as ready.
        bool ready = state == 2;
        if (changed || state != _lastState)
            Logger.Debug("FieldReady", $"field=0x{field:X}, native state={state}, ready={ready}");
        // The epoch moves when the field data changes or readiness is regained, letting holders of
        // an older epoch see that the field was replaced or re-entered.
        if (changed || ready && !IsReady) Interlocked.Increment(ref _epoch);
        _fieldData = field;
        _lastState = state;
        // The ready flag is written last, after the epoch, so a reader seeing ready also sees the
        // new epoch.
        Volatile.Write(ref _ready, ready ? 1 : 0);
    }

    private static readonly NativeMenuMemory Memory = new("FieldReady");
    private static nuint _fieldGlobal;
    private static nuint _fieldData;
    private static int _ready;
    private static int _epoch;
    private static int _lastState = int.MinValue;
}
