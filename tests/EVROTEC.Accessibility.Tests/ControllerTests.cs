/*
 * Exercises the controller layer against real memory and a local XInput library: the SDL wrapper's
 * start and stop cycle, RumbleOutput's resend and release timing through a recording send
 * callback, ControllerVibration's checked read of a device block and motor pair, SafeMemory's
 * mapping check, and the XInput detour that InputInjection installs. The detour tests hand
 * InputInjection a RecordingHooks, which keeps the detour and supplies the original function, then
 * call the detour directly on a stack packet. InputInjection's switches are static, so each test
 * that sets one clears it in finally and later tests start from the defaults.
 */
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.Enums;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

public class ControllerTests
{
    // Below the lowest address Linux lets a process map, so never readable.
    private static readonly nint Unmapped = 0x1000;

    [Fact]
    public void SdlStartsWithNoPadAndStartsAgainAfterShutdown()
    {
        // Two rounds show that Shutdown leaves SDL able to Initialize again; with no pad attached,
        // IsAvailable and held buttons stay false after Update.
        for (int round = 0; round < 2; round++)
        {
            Assert.True(SDLController.Initialize(AppContext.BaseDirectory));
            SDLController.Update();
            Assert.False(SDLController.IsAvailable);
            Assert.False(SDLController.IsButtonHeld(SDLController.BTN_SOUTH));
            // With no pad the relay has nowhere to send; it must refuse quietly.
            SDLController.SetGameRumble(0x8000, 0x8000);
            SDLController.Shutdown();
        }
    }

    [Fact]
    public void RumbleIsResentWhenDueAndReleasedWhenASendFails()
    {
        // Every send is logged as (low, high, duration), and accept decides what the callback
        // reports, so a failing send can be switched on mid-test.
        var sent = new List<(ushort, ushort, uint)>();
        bool accept = true;
        var rumble = new RumbleOutput((low, high, ms) => { sent.Add((low, high, ms)); return accept; });

        // Set at time 0 sends once with a 60 000 ms duration; Refresh at 29 999 sends nothing and
        // Refresh at 30 000 resends, which leaves exactly two identical entries.
        Assert.True(rumble.Set(0x4000, 0x8000, 0));
        Assert.True(rumble.Refresh(29_999));
        Assert.True(rumble.Refresh(30_000));
        Assert.Equal(new (ushort, ushort, uint)[] { (0x4000, 0x8000, 60_000), (0x4000, 0x8000, 60_000) }, sent);

        sent.Clear();
        accept = false;
        // At 60 000 the resend fails, so the output sends (0, 0, 0) to release the motors and
        // Refresh reports false.
        Assert.False(rumble.Refresh(60_000));
        Assert.Equal(new (ushort, ushort, uint)[] { (0x4000, 0x8000, 60_000), (0, 0, 0) }, sent);
        // Cleared after the failure: nothing left to refresh or stop.
        sent.Clear();
        Assert.True(rumble.Refresh(90_000));
        rumble.Stop();
        Assert.Empty(sent);
    }

    [Fact]
    public void RumbleStopSendsOnlyWhileActive()
    {
        var sent = new List<(ushort, ushort, uint)>();
        var rumble = new RumbleOutput((low, high, ms) => { sent.Add((low, high, ms)); return true; });
        // Zero strengths are still sent, as (0, 0, 0) with no duration, and the Stop that follows
        // adds nothing because no rumble is running.
        rumble.Set(0, 0, 0);
        rumble.Stop();
        Assert.Equal(new (ushort, ushort, uint)[] { (0, 0, 0) }, sent);
        // A nonzero strength is sent with the 60 000 ms duration, and that makes Stop send the (0,
        // 0, 0) release.
        rumble.Set(0, 0x100, 0);
        rumble.Stop();
        Assert.Equal(new (ushort, ushort, uint)[] { (0, 0, 0), (0, 0x100, 60_000), (0, 0, 0) }, sent);
    }

    [Fact]
    public void VibrationReadChecksDeviceTableBackendAndMotors()
    {
        const nuint table = 0x1234_5678;
        // The device block is 0x9B0 bytes so the int at 0x9A8 fits; motors holds two ints, low
        // then high.
        nint device = Marshal.AllocHGlobal(0x9B0), motors = Marshal.AllocHGlobal(8);
        try
        {
            // Read compares the pointer at offset 0 of the device with the table it is given, so
            // passing table + 8 below yields WrongTable.
            Marshal.WriteIntPtr(device, (nint)table);
            Marshal.WriteInt32(device, 0x9A8, 2);
            Marshal.WriteInt32(motors, 0x12);
            Marshal.WriteInt32(motors, 4, 0xFF);
            Assert.Equal(ControllerVibration.ReadResult.Ready, ControllerVibration.Read(device, motors, table, out int backend, out ushort low, out ushort high));
            // Each 8-bit motor value is shifted up a byte, so 0x12 becomes 0x1200 and 0xFF becomes
            // 0xFF00; the backend is the int at 0x9A8.
            Assert.Equal((2, (ushort)0x1200, (ushort)0xFF00), (backend, low, high));

            Assert.Equal(ControllerVibration.ReadResult.DeviceUnreadable, ControllerVibration.Read(Unmapped, motors, table, out _, out _, out _));
            Assert.Equal(ControllerVibration.ReadResult.WrongTable, ControllerVibration.Read(device, motors, table + 8, out _, out _, out _));
            Assert.Equal(ControllerVibration.ReadResult.MotorsUnreadable, ControllerVibration.Read(device, Unmapped, table, out _, out _, out _));
            // 0x100 no longer fits in a byte and reads as InvalidStrength.
            Marshal.WriteInt32(motors, 0x100);
            Assert.Equal(ControllerVibration.ReadResult.InvalidStrength, ControllerVibration.Read(device, motors, table, out _, out _, out _));
            // With the other inputs valid, backend 2 reads as Ready, 4 as NativeOutput and 7 as
            // UnknownBackend.
            Marshal.WriteInt32(device, 0x9A8, 4);
            Assert.Equal(ControllerVibration.ReadResult.NativeOutput, ControllerVibration.Read(device, motors, table, out _, out _, out _));
            Marshal.WriteInt32(device, 0x9A8, 7);
            Assert.Equal(ControllerVibration.ReadResult.UnknownBackend, ControllerVibration.Read(device, motors, table, out _, out _, out _));
        }
        finally
        {
            Marshal.FreeHGlobal(device);
            Marshal.FreeHGlobal(motors);
        }
    }

    [Fact]
    public void SafeMemoryAsksTheSystemWhetherMemoryIsMapped()
    {
        nint buffer = Marshal.AllocHGlobal(64);
        try
        {
            // The whole 64-byte allocation counts as mapped, while the unmapped address fails even
            // for 8 bytes.
            Assert.True(SafeMemory.IsReadable(buffer, 64));
            Assert.False(SafeMemory.IsReadable(Unmapped, 8));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public unsafe void XInputHookLeavesThePacketAloneWhenNoPadIsConnected()
    {
        // With no pad, the hook's original is the real export of the loaded XInput library, called
        // through its address.
        var hooks = new RecordingHooks(connectedPad: null);
        using var injection = InputInjection.Initialize(hooks);
        byte* packet = stackalloc byte[16];
        new Span<byte>(packet, 16).Fill(0xAB);
        InputInjection.StripAllControllerInputs = true;
        try
        {
            // The detour passes the library's 1167 through unchanged and leaves every 0xAB byte in
            // place, even with StripAllControllerInputs on.
            Assert.Equal(1167, hooks.CallDetour(0, (nint)packet));
            Assert.True(new Span<byte>(packet, 16).ToArray().All(b => b == 0xAB));
        }
        finally
        {
            InputInjection.StripAllControllerInputs = false;
        }
    }

    [Fact]
    public unsafe void XInputHookStripsClaimedButtonsThenInjectsTheRightStick()
    {
        // XINPUT_STATE: packet number, then buttons at 4, triggers at 6/7, sticks at 8..15.
        byte[] pad = new byte[16];
        // Buttons 0x1000, both thumb presses (XInput's 0x0040 left and 0x0080 right) and the four
        // D-pad bits 0x000F; both triggers at 200 and all four stick axes at 1000.
        BitConverter.TryWriteBytes(pad.AsSpan(4), (ushort)(0x1000 | 0x00C0 | 0x000F));
        pad[6] = pad[7] = 200;
        for (int i = 8; i < 16; i += 2) BitConverter.TryWriteBytes(pad.AsSpan(i), (short)1000);
        var hooks = new RecordingHooks(connectedPad: pad);
        using var injection = InputInjection.Initialize(hooks);
        byte* packet = stackalloc byte[16];
        try
        {
            InputInjection.StripR3 = true;
            // L3 claims are kept per owner: Shop releasing its claim leaves Sprint's, so L3 is
            // still stripped.
            InputInjection.ClaimL3(InputInjection.L3Owner.Shop, true);
            InputInjection.ClaimL3(InputInjection.L3Owner.Sprint, true);
            InputInjection.ClaimL3(InputInjection.L3Owner.Shop, false);
            // ConnectedPad copies the 16 bytes in and returns 0; the D-pad bits are recorded, and
            // 0x10CF loses the two thumb bits 0x00C0 to become 0x100F.
            Assert.Equal(0, hooks.CallDetour(0, (nint)packet));
            Assert.Equal(0x0F, InputInjection.LatestDpadBits);
            Assert.Equal(0x100F, *(ushort*)(packet + 4));

            InputInjection.StripAllControllerInputs = true;
            InputInjection.InjectRightStickX = 40000;
            InputInjection.InjectRightStickY = -40000;
            InputInjection.InjectRightStickActive = true;
            hooks.CallDetour(0, (nint)packet);
            // ConnectedPad writes a fresh copy on every call, so the D-pad still reads 0x0F
            // although StripAll then zeroes buttons, triggers and the left stick.
            Assert.Equal(0x0F, InputInjection.LatestDpadBits);
            // The injected axes are clamped to 16 bits: 40000 becomes 32767 (FF 7F, little-endian)
            // and -40000 becomes -32768 (00 80).
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0xFF, 0x7F, 0x00, 0x80 }, new Span<byte>(packet + 4, 12).ToArray());
        }
        finally
        {
            // Resetting every static switch, Sprint's L3 claim included, keeps this test's
            // settings out of later tests.
            InputInjection.StripR3 = false;
            InputInjection.ClaimL3(InputInjection.L3Owner.Sprint, false);
            InputInjection.StripAllControllerInputs = false;
            InputInjection.InjectRightStickActive = false;
        }
    }

    /// <summary>
    /// Plays the loader's hooks: records the detour and gives it, as the original function,
    /// either the stand-in XInput export itself or a connected pad that writes a fixed packet.
    /// </summary>
    private sealed class RecordingHooks(byte[]? connectedPad) : IReloadedHooks
    {
        private Delegate? _detour;

        static RecordingHooks()
        {
            // Windows finds XINPUT1_4.dll among its system libraries; here it sits in the output
            // folder, so it is loaded from there before the mod asks for it by bare name.
            NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "XINPUT1_4.dll"));
        }

        /// <summary>
        /// DynamicInvoke calls the detour through its real signature, and its boxed int return code
        /// is unboxed; it needs CreateHook to have run first.
        /// </summary>
        internal int CallDetour(int userIndex, nint state) => (int)_detour!.DynamicInvoke(userIndex, state)!;

        public IHook<T> CreateHook<T>(T function, long functionAddress)
        {
            // T is known only at run time, so the detour goes through object to reach Delegate.
            _detour = (Delegate)(object)function!;
            // Without a pad, the original is the export at the address InputInjection passed; with
            // one, it is ConnectedPad bound to this instance, whose signature T must match.
            T original = connectedPad == null
                ? Marshal.GetDelegateForFunctionPointer<T>((nint)functionAddress)
                : (T)(object)Delegate.CreateDelegate(typeof(T), this, nameof(ConnectedPad));
            return new Hook<T>(original);
        }

        private int ConnectedPad(int userIndex, nint state)
        {
            // Writes the whole pad array over the caller's state buffer, which must hold that many
            // bytes, and reports success.
            Marshal.Copy(connectedPad!, 0, state, connectedPad!.Length);
            return 0;
        }

        /// <summary>
        /// Only plain function hooks are supported; any request for an assembly hook throws.
        /// </summary>
        public IAsmHook CreateAsmHook(string[] asmCode, long functionAddress, AsmHookBehaviour behaviour, int hookLength = -1)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Hands back the given original and only flips the enabled and activated flags.
    /// </summary>
    private sealed class Hook<T>(T original) : IHook<T>
    {
        public T OriginalFunction => original;
        public bool IsHookEnabled { get; private set; }
        public bool IsHookActivated { get; private set; }
        public IHook<T> Activate() { IsHookActivated = true; return this; }
        public void Enable() => IsHookEnabled = true;
        public void Disable() => IsHookEnabled = false;
    }
}
