/*
 * Hooks a native loader routine located by byte-signature scan and, after each successful load of
 * a basename whose sixth character is 'p', walks the loaded object's blob to record the name and
 * position of every "evt_" entry under a map id parsed from that basename. Captures go into a
 * concurrent dictionary keyed by map id, and each capture replaces that map's whole array.
 * GetActiveEvents later filters a map's array through the generated classification and guard
 * tables and the current quest flags. Initialize must succeed before Instance is set, and Dispose
 * disables the hook.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class FieldEventHandler : IDisposable
{
    private const string HandlerName = "FieldEvent";
    /// <summary>
    /// Byte pattern handed to SigScanHelper.FindPattern; the hook is placed at the address of the
    /// match.
    /// </summary>
    private const string SIG_PHYS_LOADER = "48 8B C4 48 89 58 20 55 56 57 41 54 41 55 41 56 41 57 48 8D 68 A1 48 81 EC F0 00 00 00 0F 29 70 B8 0F 29 78 A8 48 8B 05 BC 5D 7D 01";

    /// <summary>
    /// Null until Install succeeds and set back to null by Dispose; the detour dereferences it with
    /// '!'.
    /// </summary>
    private IHook<PhysLoaderDelegate>? _physHook;

    public IReadOnlyList<EventTrigger> GetActiveEvents(int mapId)
    {
        // A map with no capture yet yields the shared empty array, not null.
        if (!_eventsByMap.TryGetValue(mapId, out var all)) return Array.Empty<EventTrigger>();
        // Keep only the triggers classified as cutscenes whose story guard holds under the current save.
        var active = new List<EventTrigger>(all.Length);
        // A trigger missing from the classification table is dropped, as is any class other than
        // Cutscene; kept triggers stay in capture order.
        foreach (var trigger in all)
            if (Generated.EventClassificationTable.Entries.TryGetValue((mapId, trigger.Name), out var cls)
                && cls == Generated.EventClass.Cutscene && IsGuardSatisfied(mapId, trigger.Name))
                active.Add(trigger);
        return active;
    }

    // True when no guard is declared, or when any declared guard is satisfied under the current save's
    // quest flags.
    private static bool IsGuardSatisfied(int mapId, string eventName)
    {
        if (!Generated.EventGuardTable.Entries.TryGetValue((mapId, eventName), out var guards)) return true;
        // Guards are alternatives, so the first satisfied one wins; a declared but empty guard
        // list yields false.
        foreach (var guard in guards)
            if (QuestFlagReader.QuestAtStep(guard.QuestId, guard.CurrentFlag, guard.NextFlag)) return true;
        return false;
    }

    public static FieldEventHandler? Instance { get; private set; }

    /// <summary>
    /// On failure returns null and leaves any earlier Instance in place; on success the new handler
    /// replaces Instance.
    /// </summary>
    public static FieldEventHandler? Initialize(IReloadedHooks hooks)
    {
        var h = new FieldEventHandler();
        if (!h.Install(hooks)) return null;
        Instance = h;
        return h;
    }

    private bool Install(IReloadedHooks hooks)
    {
        var addr = SigScanHelper.FindPattern("FieldEvent_physLoader", SIG_PHYS_LOADER);
        // A zero address means the pattern was not found, and no hook is created.
        if (addr == 0) { Logger.Log(HandlerName, "FAILED: .phys loader sig not found"); return false; }

        try
        {
            // Any exception while creating, activating or enabling the hook is logged and reported
            // as install failure.
            _physHook = hooks.CreateHook<PhysLoaderDelegate>(PhysLoaderDetour, (long)addr);
            _physHook.Activate();
            _physHook.Enable();
            Logger.Log(HandlerName, $".phys loader hook at 0x{addr:X16}");
        }
        catch (Exception ex) { Logger.Log(HandlerName, ".phys loader hook install failed: " + ex.Message); return false; }
        return true;
    }

    /// <summary>
    /// Three pointer-sized arguments and a 64-bit result; a non-zero result is treated as a
    /// successful load.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ulong PhysLoaderDelegate(nint fieldObj, nint pathPrefix, nint filenameBase);

    private ulong PhysLoaderDetour(nint fieldObj, nint pathPrefix, nint filenameBase)
    {
        // Read basename BEFORE calling orig.
        var basename = TryReadCString(filenameBase, maxLen: 32);

        // Orig first; triggers are only captured once the load has succeeded.
        var result = _physHook!.OriginalFunction(fieldObj, pathPrefix, filenameBase);

        // Example: "t0102p" parses to map 10102 with variant 'p' and is captured, while "t0102x"
        // parses but is skipped; a capture failure is logged and never changes the returned
        // result.
        if (result != 0 && basename != null && TryParseMapPhysBasename(basename, out var mapId, out var variant) && variant == 'p')
        {
            try { CaptureTriggers(fieldObj, mapId, basename); }
            catch (Exception ex) { Logger.Log(HandlerName, $"CaptureTriggers({basename}) failed: {ex.Message}"); }
        }
        return result;
    }

    // ---- Phys blob layout ----
    // field + 168 → nint physBlock;   physBlock + 12 → int entryCount
    // physBlock + 24 → nint blockData → entries[entryCount], stride 76 bytes.
    // Within each entry:
    //   +0..+11 : float X, Y, Z  (world position)
    //   +52     : char[16] — trigger name (ASCII, NUL-padded)
    // Only entries whose trigger name starts with "evt_" are captured.
    private static bool TryParseMapPhysBasename(string basename, out int mapId, out char variant)
    {
        // Outputs are reset first, so a false return leaves 0 and '\0'.
        mapId = 0;
        variant = '\0';
        // Basename shape: "<series><4 digits><variant>".
        //   d-prefix → 20000 + 4 digits
        //   h-prefix → 30000 + 4 digits
        //   t-prefix → 10000 + 4 digits
        if (basename.Length < 6) return false;
        int seriesBase;
        switch (basename[0])
        {
            case 'd': seriesBase = 20000; break;
            case 'h': seriesBase = 30000; break;
            case 't': seriesBase = 10000; break;
            default: seriesBase = -1; break;
        }
        if (seriesBase < 0) return false;
        // Only ASCII digits are accepted at positions 1 to 4.
        for (int i = 1; i <= 4; i++) if (basename[i] < '0' || basename[i] > '9') return false;
        // Example: "d0315p" gives 0*1000 + 3*100 + 1*10 + 5 = 315, so mapId becomes 20000 + 315 =
        // 20315; characters after index 5 are ignored.
        int num = (basename[1]-'0') * 1000 + (basename[2]-'0') * 100 + (basename[3]-'0') * 10 + (basename[4]-'0');
        mapId = seriesBase + num;
        variant = basename[5];
        return true;
    }

    /// <summary>
    /// Written from the detour and read by GetActiveEvents, hence the concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<int, EventTrigger[]> _eventsByMap = new();

    private unsafe void CaptureTriggers(nint fieldObj, int mapId, string basename)
    {
        byte* fieldBase = (byte*)fieldObj;
        nint physBlock = *(nint*)(fieldBase + 168);
        // Early returns here and below leave the map's previous capture in place.
        if (physBlock == 0) return;

        byte* physBase = (byte*)physBlock;
        int entryCount = *(int*)(physBase + 12);
        // Only counts from 1 to 4096 are walked.
        if (entryCount <= 0 || entryCount > 4096)
        {
            Logger.Log(HandlerName, $"{basename}: bogus entry count {entryCount}, skipping");
            return;
        }

        nint blockData = *(nint*)(physBase + 24);
        if (blockData == 0) return;

        byte* dataBase = (byte*)blockData;
        var list = new List<EventTrigger>();

        for (int i = 0; i < entryCount; i++)
        {
            // Entry i starts at i * 76; entry 3, for example, starts at +228 and its name at +280.
            byte* entry = dataBase + i * 76;

            // At most 16 bytes are read, so a name that fills all 16 bytes without a NUL still
            // yields 16 characters.
            var name = TryReadCString((nint)(entry + 52), 16);
            if (name == null || !name.StartsWith("evt_", StringComparison.Ordinal)) continue;

            float x = *(float*)(entry + 0);
            float y = *(float*)(entry + 4);
            float z = *(float*)(entry + 8);

            // One non-finite coordinate, or any coordinate with magnitude above 5000, abandons the
            // whole map and stores nothing.
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) ||
                float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z) ||
                MathF.Abs(x) > 5000f || MathF.Abs(y) > 5000f || MathF.Abs(z) > 5000f)
            {
                Logger.Log(HandlerName, $"{basename}: entry {i} \"{name}\" out-of-range pos ({x},{y},{z}) — aborting capture");
                return;
            }

            list.Add(new EventTrigger(name, x, y, z));
        }

        // The array replaces the previous one outright; a map where no entry passes the name
        // filter stores an empty array.
        _eventsByMap[mapId] = list.ToArray();
        Logger.Debug(HandlerName, $"{basename} → map {mapId}: captured {list.Count} evt_* triggers (out of {entryCount} entries)");
    }

    /// <summary>
    /// Returns null for a zero pointer or if reading throws, an empty string when the first byte is
    /// NUL, and otherwise at most maxLen bytes decoded as ASCII.
    /// </summary>
    private static unsafe string? TryReadCString(nint ptr, int maxLen)
    {
        if (ptr == 0) return null;
        try
        {
            byte* p = (byte*)ptr;
            int len = 0;
            while (len < maxLen && p[len] != 0) len++;
            if (len == 0) return string.Empty;
            return System.Text.Encoding.ASCII.GetString(p, len);
        }
        catch { return null; }
    }

    public void Dispose()
    {
        // Disables the hook but leaves Instance unchanged.
        _physHook?.Disable();
        _physHook = null;
    }

    /// <summary>
    /// Record struct, so triggers compare by value.
    /// </summary>
    public readonly record struct EventTrigger(string Name, float X, float Y, float Z);
}
