/**
 * TickHandler - Per-frame tick detection pattern
 *
 * Hooks per-frame tick functions to detect screen lifecycle:
 * opening (first tick), ongoing activity (repeated ticks),
 * and closing (ticks stop). Handlers override OnFrameInner
 * to read menu state from the this pointer provided by the hook.
 */

using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.X64;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Derived handlers supply a signature and the per-frame logic. The hook's detour records the
/// latest this pointer, and OnFrame turns the presence or absence of a tick into open, active and
/// closed phases.
/// </summary>
internal abstract class TickHandler : IFrameHandler, IDisposable
{
    protected abstract string HandlerName { get; }
    protected abstract string TickSignature { get; }
    protected abstract void OnFrameInner(nint thisPtr, nint param2);
    protected abstract void OnScreenClosed();

    /// <summary>
    /// Written by TickDetour and read by OnFrame, so these fields are volatile.
    /// </summary>
    private volatile nint _thisPtr;
    private volatile nint _param2;
    private volatile bool _tickFired;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void TickDelegate(nint thisPtr, nint param2);

    private IHook<TickDelegate>? _tickHook;
    private bool _screenActive;
    private bool _installed;

    public bool IsScreenActive => _screenActive;

    public bool Install(IReloadedHooks hooks)
    {
        nuint tickAddr = SigScanHelper.FindPattern(HandlerName + "_tick", TickSignature);
        if (tickAddr == 0)
        {
            Logger.Log(HandlerName, "FAILED: tick signature not found");
            return false;
        }

        _tickHook = hooks.CreateHook<TickDelegate>(TickDetour, (long)tickAddr);
        _tickHook.Activate();
        _tickHook.Enable();
        _installed = true;
        Logger.Log(HandlerName, $"Tick hook at 0x{tickAddr:X16}");
        return true;
    }

    /// <summary>
    /// The original runs first. A null this pointer is never recorded and does not count as a tick.
    /// </summary>
    private void TickDetour(nint thisPtr, nint param2)
    {
        _tickHook!.OriginalFunction(thisPtr, param2);
        if (thisPtr != IntPtr.Zero)
        {
            _thisPtr = thisPtr;
            _param2 = param2;
            _tickFired = true;
        }
    }

    /// <summary>
    /// A frame with no tick since the previous OnFrame counts as closed, so a single skipped tick
    /// closes the screen and the next tick reopens it.
    /// </summary>
    public virtual void OnFrame()
    {
        if (!_installed) return;

        bool fired = _tickFired;
        _tickFired = false;

        if (!fired)
        {
            // OnScreenClosed runs once per active period, on the first frame without a tick.
            if (_screenActive) { _screenActive = false; OnScreenClosed(); Logger.Log(HandlerName, "Screen closed (tick stopped)"); }
            return;
        }

        var thisPtr = _thisPtr;
        if (thisPtr == IntPtr.Zero) return;

        // Opening is logged once. OnFrameInner then runs on every frame that had a tick, including
        // the first.
        if (!_screenActive)
        {
            _screenActive = true;
            Logger.Log(HandlerName, $"Screen opened (this=0x{thisPtr:X16})");
        }
        // Exceptions are logged and swallowed, so they never leave OnFrame.
        try { OnFrameInner(thisPtr, _param2); }
        catch (Exception ex) { Logger.Log(HandlerName, "OnFrame error: " + ex.Message); }
    }

    /// <summary>
    /// These reads dereference unchecked, so the base pointer must be valid for the offset.
    /// </summary>
    protected static unsafe T ReadField<T>(nint basePtr, int offset) where T : unmanaged
        => *(T*)((byte*)basePtr + offset);

    protected static unsafe nint ReadPtr(nint basePtr, int offset)
        => *(nint*)((byte*)basePtr + offset);

    protected static unsafe byte ReadByte(nint basePtr, int offset)
        => ((byte*)basePtr)[offset];

    /// <summary>
    /// index is zero-based: index 2 with 5 total gives "name, 3 of 5".
    /// </summary>
    protected static string FormatAnnouncement(string name, int index, int total)
        => $"{name}, {index + 1} of {total}";

    /// <summary>
    /// An empty description is omitted rather than leaving a blank segment.
    /// </summary>
    protected static string FormatAnnouncement(string name, string description, int index, int total)
        => string.IsNullOrEmpty(description) ? $"{name}, {index + 1} of {total}" : $"{name}, {description}, {index + 1} of {total}";

    protected void Announce(string text, bool interrupt)
    {
        SpeechManager.Instance?.Speak(text, interrupt);
        Logger.Log(HandlerName, "[" + (interrupt ? "INT" : "QUE") + "] " + text);
    }

    /// <summary>
    /// Clearing _installed makes OnFrame return at once. OnScreenClosed is not called here.
    /// </summary>
    public virtual void Dispose()
    {
        _tickHook?.Disable();
        _installed = false;
        _screenActive = false;
        Logger.Log(HandlerName, "Disposed");
    }
}
