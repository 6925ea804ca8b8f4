using System;
using System.Runtime.InteropServices;
using System.Threading;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Observes the game's native LuaManager::IsPushKey(key). The probe never changes the
/// query's result; it only records when the last call happened, so callers can tell
/// whether Lua is polling input right now.
/// </summary>
internal static class LuaInputProbe
{
    private const string Tag = "LuaInputProbe";

    // How recent a call must be to count as "Lua is polling input right now". The query fires at the
    // engine's update tick (effectively per-frame), so this only needs to cover the gap between two
    // frames' Update ticks.
    private const int LIVE_THRESHOLD_MS = 100;

    // IsPushKey prologue signature.
    private const string SIG_IS_PUSH_KEY =
        "48 89 5C 24 08 57 48 83 EC 20 48 8B D9 40 32 FF E8 ?? ?? ?? ?? 48 8B C8 E8 ?? ?? ?? ?? 48 8B C8 48 85 C0";

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int IsPushKeyDelegate(nint keyName);

    private static IHook<IsPushKeyDelegate>? _hook;

    // Tick count of the most recent IsPushKey call; 0 = never called. Single writer (the hooked
    // thread), so an unlocked single-value read is coherent.
    private static long _lastCallTickMs;

    /// <summary>True if IsPushKey was called within the last 100 ms.</summary>
    public static bool IsLuaInputActive
    {
        get
        {
            long last = Volatile.Read(ref _lastCallTickMs);
            // 0 marks "never called"; otherwise a call counts as live for 100 ms, e.g. last at
            // 5000 and now 5099 is live, 5100 is not.
            return last != 0 && Environment.TickCount64 - last < LIVE_THRESHOLD_MS;
        }
    }

    public static bool Initialize(IReloadedHooks hooks)
    {
        var target = SigScanHelper.FindPattern("LuaIsPushKey", SIG_IS_PUSH_KEY);
        if (target == 0)
        {
            Logger.Log(Tag, "FAILED: IsPushKey signature not found — Lua-input gating disabled");
            return false;
        }
        // Hooked only to observe; the detour returns the original result unchanged.
        _hook = hooks.CreateHook<IsPushKeyDelegate>(IsPushKeyDetour, (long)target);
        _hook.Activate();
        _hook.Enable();
        Logger.Log(Tag, $"Hook installed at 0x{target:X16}");
        return true;
    }

    private static int IsPushKeyDetour(nint keyName)
    {
        // Stamped before calling the original, so a call counts as live even if the original
        // throws.
        Volatile.Write(ref _lastCallTickMs, Environment.TickCount64);
        return _hook!.OriginalFunction(keyName);
    }
}
