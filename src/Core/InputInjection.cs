using System;
using System.Runtime.InteropServices;
using System.Threading;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Mod-owned XInput injection. Hooks XInputGetState and, on every successful read,
/// records the d-pad bits, strips R3/L3 when claimed, zeroes the whole packet when
/// requested, and finally injects a right-stick value when active.
/// </summary>
internal sealed class InputInjection : IDisposable
{
    private const string Tag = "Input";

    /// <summary>
    /// True while something wants the R3 button dead on the raw packet.
    /// volatile: written from one thread, read by the XInputGetState hook.
    /// </summary>
    public static volatile bool StripR3;

    /// <summary>
    /// L3 (bit 0x0040) ownership per claimant. L3 is stripped while any owner holds a claim;
    /// releasing one owner's claim leaves the others intact.
    /// </summary>
    internal enum L3Owner : int
    {
        AgentSkills = 1,
        Shop        = 2,
        BattleReview = 4,
        Sprint      = 8,
    }

    /// <summary>
    /// Bitmask of L3Owner values; each owner's bit is set or cleared on its own, so claims from
    /// several owners never overwrite each other.
    /// </summary>
    private static int _l3Claims;

    public static bool StripL3 => Volatile.Read(ref _l3Claims) != 0;

    internal static void ClaimL3(L3Owner owner, bool claim)
    {
        // Interlocked Or/And keep claims from different threads intact; claiming twice or
        // releasing an unheld claim changes nothing.
        if (claim) Interlocked.Or(ref _l3Claims, (int)owner);
        else Interlocked.And(ref _l3Claims, ~(int)owner);
    }

    /// <summary>
    /// While set, every button, trigger and stick value in the packet is zeroed.
    /// </summary>
    public static volatile bool StripAllControllerInputs;

    /// <summary>
    /// Right-stick value injection, applied by HookedXInputGetState after all stripping.
    /// Same volatile pattern as StripR3 — no locks on the read side.
    /// </summary>
    public static volatile int InjectRightStickX;
    public static volatile int InjectRightStickY;
    public static volatile bool InjectRightStickActive;

    /// <summary>
    /// Latest raw XInput d-pad bits (bit0-3), taken from each successful read before
    /// any stripping is applied.
    /// </summary>
    public static volatile byte LatestDpadBits;
    private const ushort XBTN_DPAD_UP = 0x0001, XBTN_DPAD_DOWN = 0x0002, XBTN_DPAD_LEFT = 0x0004, XBTN_DPAD_RIGHT = 0x0008;
    private const ushort XBTN_START = 0x0010, XBTN_BACK = 0x0020, XBTN_LEFT_THUMB = 0x0040, XBTN_RIGHT_THUMB = 0x0080;
    private const ushort XBTN_LEFT_SHOULDER = 0x0100, XBTN_RIGHT_SHOULDER = 0x0200;
    private const ushort XBTN_A = 0x1000, XBTN_B = 0x2000, XBTN_X = 0x4000, XBTN_Y = 0x8000;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int XInputGetStateDelegate(int dwUserIndex, nint pState);

    private IHook<XInputGetStateDelegate>? _hook;
    private bool _loggedFirstCall;

    /// <summary>
    /// Resolve XInputGetState from XINPUT1_4.dll and hook it.
    /// Call once during mod initialization.
    /// </summary>
    public static InputInjection? Initialize(IReloadedHooks hooks)
    {
        if (!NativeLibrary.TryLoad("XINPUT1_4.dll", out var module))
        {
            Logger.Log(Tag, "FAILED: Could not load XINPUT1_4.dll");
            return null;
        }

        if (!NativeLibrary.TryGetExport(module, "XInputGetState", out var target))
        {
            Logger.Log(Tag, "FAILED: XInputGetState not found in XINPUT1_4.dll");
            return null;
        }

        Logger.Log(Tag, $"XInputGetState at 0x{target:X16}");

        var instance = new InputInjection();
        instance._hook = hooks.CreateHook<XInputGetStateDelegate>(
            instance.HookedXInputGetState, (long)target);
        instance._hook.Activate();
        instance._hook.Enable();

        Logger.Log(Tag, "XInputGetState hook installed");
        return instance;
    }

    private unsafe int HookedXInputGetState(int dwUserIndex, nint pState)
    {
        // The real call runs first so every change below lands on the packet the game is about to
        // read.
        var result = _hook!.OriginalFunction(dwUserIndex, pState);
        // Unsynchronized flag: if threads race on the first call it may log more than once, which
        // is harmless.
        if (!_loggedFirstCall)
        {
            _loggedFirstCall = true;
            Logger.Log(Tag, $"XInputGetState hooked (userIndex={dwUserIndex}, result={result})");
        }
        // Any other result leaves the packet untouched; it is not written on failure.
        if (result == 0) // ERROR_SUCCESS — packet is valid
        {
            var state = (byte*)pState;
            // XINPUT_STATE: dwPacketNumber(4) + XINPUT_GAMEPAD(wButtons(2), LT(1), RT(1), sThumbLX(2), sThumbLY(2), sThumbRX(2), sThumbRY(2))
            // wButtons is at offset 4, LT at 6, RT at 7, sThumbLX at 8,
            //  sThumbLY at 10, sThumbRX at 12, sThumbRY at 14.
            LatestDpadBits = (byte)(*(ushort*)(state + 4) & 0x0F);
            ushort mask = 0;
            // 0x0080 is XBTN_RIGHT_THUMB (R3), 0x0040 is XBTN_LEFT_THUMB (L3); both together clear
            // 0x00C0.
            if (StripR3) mask |= XBTN_RIGHT_THUMB;
            if (StripL3) mask |= XBTN_LEFT_THUMB;
            if (mask != 0)
                *(ushort*)(state + 4) &= (ushort)~mask;

            if (StripAllControllerInputs)
            {
                *(short*)(state + 4) = 0; // wButtons
                state[6] = 0;             // LT
                state[7] = 0;             // RT
                *(short*)(state + 8) = 0;
                *(short*)(state + 10) = 0;
                *(short*)(state + 12) = 0;
                *(short*)(state + 14) = 0;
            }

            // Right-stick injection happens LAST, after all button-mask ANDing AND after any
            // StripAllControllerInputs zeroing above — otherwise the zero would destroy the injection.
            if (InjectRightStickActive)
            {
                var x = InjectRightStickX;
                var y = InjectRightStickY;
                // Clamp to the short range before narrowing, e.g. 40000 becomes 32767 rather than
                // wrapping to -25536.
                if (x > 32767) x = 32767; else if (x < -32768) x = -32768;
                if (y > 32767) y = 32767; else if (y < -32768) y = -32768;
                *(short*)(state + 12) = (short)x;
                *(short*)(state + 14) = (short)y;
            }
        }
        return result;
    }

    public void Dispose()
    {
        // Disable only; the hook stays installed and the static strip and inject flags keep their
        // values.
        _hook?.Disable();
        Logger.Log(Tag, "XInputGetState hook disabled");
    }
}
