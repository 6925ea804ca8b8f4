/*
 * Relays the game's native rumble commands for backends 1 to 3 to SDL by hooking one native output
 * function. Resolve finds that function and its table by scanning the image for a pointer to a
 * backend caption string, and Initialize installs the hook. Each hooked call runs the original
 * output first. Then, under a lock shared with Dispose, it reads the device's backend and motor
 * values and forwards them as SDL rumble. Backends 0, 4 and 5 are left to the game alone, every
 * other rejected read stops SDL rumble, and each backend and failure kind is logged once.
 */
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Hooks the game's native PlayStation/DirectInput output method and relays its
/// motor command to SDL. Steam and Xbox output keep their original backends.
/// </summary>
internal sealed class ControllerVibration : IDisposable
{
    private const string Tag = "Vibration";
    private readonly nuint _vtable;
    /// <summary>
    /// Bit set of ReadResult values already logged, plus bit 16 for exceptions, so each failure
    /// kind is reported only once.
    /// </summary>
    private int _reportedFailures;
    /// <summary>
    /// Bit set of backend numbers already reported as relaying.
    /// </summary>
    private int _reportedBackends;
    private IHook<OutputDelegate>? _hook;
    /// <summary>
    /// Cleared by Dispose under _outputLock and checked first by Relay, so no rumble is sent after
    /// disposal.
    /// </summary>
    private volatile bool _enabled;
    /// <summary>
    /// Serialises Relay with Dispose, so the StopGameRumble in Dispose cannot be followed by a late
    /// SetGameRumble.
    /// </summary>
    private readonly object _outputLock = new();

    private ControllerVibration(nuint vtable)
    {
        _vtable = vtable;
    }

    internal static (nuint Output, nuint Vtable) Resolve()
    {
        nuint caption = Resolver.ByStrings("pad backend caption",
            ["Steam: Xbox360", "Steam: PS5", "PS4", "PS5"]);
        if (caption == 0)
        {
            return (0, 0);
        }

        var candidates = new List<(nuint Output, nuint Vtable)>();
        foreach (uint owner in GameImage.FindU64(caption))
        {
            // The caption pointer is treated as the entry 32 bytes into a table. The table start
            // (owner - 32) and the next entry (owner + 8) must both be mapped data, and owner < 32
            // would underflow.
            if (owner < 32 || !GameImage.IsMappedData(owner - 32) || !GameImage.IsMappedData(owner + 8))
            {
                continue;
            }

            nuint output = (nuint)GameImage.ReadU64(owner + 8);
            // The entry after the caption must be the start of a function that contains the
            // constants 0x9A8, 0x940 and 0x9A0, one of which is the backend offset that Read
            // checks.
            if (!GameImage.TryToRva(output, out uint outputRva) ||
                GameImage.FunctionStartRva(outputRva) != outputRva ||
                !GameImage.FunctionContainsDword(outputRva, 0x9A8) ||
                !GameImage.FunctionContainsDword(outputRva, 0x940) ||
                !GameImage.FunctionContainsDword(outputRva, 0x9A0))
            {
                continue;
            }

            candidates.Add((output, GameImage.ToVa(owner - 32)));
        }

        // Zero matches and several matches both disable the feature instead of hooking a guess.
        if (candidates.Count != 1)
        {
            Logger.Log(Tag, $"unavailable: {candidates.Count} native output tables; expected one");
            return (0, 0);
        }

        Logger.Log(Tag, $"resolved output=0x{candidates[0].Output:X}, table=0x{candidates[0].Vtable:X}");
        return candidates[0];
    }

    internal static ControllerVibration? Initialize(IReloadedHooks hooks)
    {
        (nuint output, nuint vtable) = Resolve();
        if (output == 0)
        {
            return null;
        }

        var vibration = new ControllerVibration(vtable);
        try
        {
            vibration._hook = hooks.CreateHook<OutputDelegate>(vibration.Output, unchecked((long)output));
            vibration._hook.Activate();
            vibration._hook.Enable();
            // Set only after Enable succeeds, so Relay does nothing until the hook is fully live.
            vibration._enabled = true;
            Logger.Log(Tag, "installed: native PlayStation/DirectInput output to SDL; Xbox and Steam output preserved");
            return vibration;
        }
        catch (Exception ex)
        {
            // Dispose clears _enabled and stops rumble. The hook is disabled only if it was both
            // activated and enabled.
            vibration.Dispose();
            Logger.Log(Tag, "unavailable: hook installation failed: " + ex.Message);
            return null;
        }
    }

    internal static ReadResult Read(nint device, nint motors, nuint vtable,
        out int backend, out ushort low, out ushort high)
    {
        backend = -1;
        low = high = 0;
        // 0x9AC bytes cover the object up to and including the 4-byte backend field at 0x9A8.
        if (!SafeMemory.IsReadable(device, 0x9AC))
        {
            return ReadResult.DeviceUnreadable;
        }

        // The device's first pointer must equal the resolved table, so only objects of that class
        // are read.
        if (vtable == 0 || (nuint)Marshal.ReadIntPtr(device) != vtable)
        {
            return ReadResult.WrongTable;
        }

        backend = Marshal.ReadInt32(device, 0x9A8);
        if (backend is 0 or 4 or 5)
        {
            return ReadResult.NativeOutput;
        }

        if (backend is not (1 or 2 or 3))
        {
            return ReadResult.UnknownBackend;
        }

        if (!SafeMemory.IsReadable(motors, 8))
        {
            return ReadResult.MotorsUnreadable;
        }

        uint left = (uint)Marshal.ReadInt32(motors);
        uint right = (uint)Marshal.ReadInt32(motors + 4);
        // Each motor value must fit in a byte; larger values are rejected instead of being
        // truncated.
        if (left > byte.MaxValue || right > byte.MaxValue)
        {
            return ReadResult.InvalidStrength;
        }

        // Shifting keeps zero silent and makes the native byte occupy the high byte.
        low = (ushort)(left << 8);
        // For example, a native 0x80 becomes 0x8000 and 255 becomes 0xFF00.
        high = (ushort)(right << 8);
        return ReadResult.Ready;
    }

    private void Output(nint device, nint motors)
    {
        // The native output always runs first, whatever Relay then does.
        _hook!.OriginalFunction(device, motors);
        lock (_outputLock) Relay(device, motors);
    }

    private void Relay(nint device, nint motors)
    {
        if (!_enabled) return;
        try
        {
            ReadResult result = Read(device, motors, _vtable, out int backend, out ushort low, out ushort high);
            if (result == ReadResult.Ready)
            {
                // Interlocked.Or returns the previous mask, so this test is true only for the
                // first Ready read from each backend (1 to 3 here).
                if ((Interlocked.Or(ref _reportedBackends, 1 << backend) & (1 << backend)) == 0)
                {
                    Logger.Log(Tag, $"native vibration received from backend {backend}");
                }

                SDLController.SetGameRumble(low, high);
                return;
            }

            // NativeOutput is left untouched. Every other failure stops SDL rumble so an earlier
            // strength does not keep playing.
            if (result != ReadResult.NativeOutput)
            {
                SDLController.StopGameRumble();
                // Each ReadResult value (0 to 6) serves as its own bit position.
                int bit = 1 << (int)result;
                if ((Interlocked.Or(ref _reportedFailures, bit) & bit) == 0)
                {
                    Logger.Log(Tag, $"relay skipped: {result}");
                }
            }
        }
        catch (Exception ex)
        {
            // Bit 16 lies above every ReadResult bit, so exceptions are logged once, separately.
            int bit = 1 << 16;
            if ((Interlocked.Or(ref _reportedFailures, bit) & bit) == 0)
            {
                Logger.Log(Tag, "relay failed: " + ex.Message);
            }
        }
    }

    public void Dispose()
    {
        lock (_outputLock)
        {
            _enabled = false;
            SDLController.StopGameRumble();
        }

        var hook = _hook;
        // The hook stays installed; only its enabled state is switched off.
        if (hook != null && hook.IsHookActivated && hook.IsHookEnabled)
        {
            _hook.Disable();
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void OutputDelegate(nint device, nint motors);

    /// <summary>
    /// The values double as bit positions in _reportedFailures.
    /// </summary>
    internal enum ReadResult { Ready, NativeOutput, DeviceUnreadable, WrongTable, MotorsUnreadable, InvalidStrength, UnknownBackend }
}
