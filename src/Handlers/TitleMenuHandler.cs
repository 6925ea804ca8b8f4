/**
 * TitleMenuHandler - Announces title screen menu items with position
 *
 * Manual hook approach: hooks the Setup callback (once) and StateUpdate
 * callback (per move).
 *
 * Menu opens: Setup callback fires once, populate item list from text cache
 * Cursor moves: StateUpdate callback fires, read position, announce
 * Menu closes: Callbacks stop, _lastIndex resets
 */

using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.X64;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class TitleMenuHandler : IFrameHandler, IDisposable
{
    private const string HandlerName = "TitleMenu";

    // Signatures
    private const string SIG_SETUP = "40 53 48 83 EC 20 48 89 CB 89 51 20 C6 81 91 00 00 00 00 44 88 81 90 00 00 00";
    private const string SIG_CALLBACK = "48 89 5C 24 18 55 56 57 41 54 41 55 41 56 41 57 48 8D 6C 24 C0 48 81 EC 40 01 00 00 48 8B 05 B5 8A 26 01 48 33 C4 48 89 45 30 48 8B F2 48 89 54";

    // Hooks
    private IHook<SetupDelegate>? _setupHook;
    private IHook<CallbackDelegate>? _callbackHook;

    // State
    private nint _structPtr;
    /// <summary>
    /// Cleared when the menu is set up again and preferred over walking from the struct once the
    /// StateUpdate callback has supplied it.
    /// </summary>
    private nint _posController; // position controller from StateUpdate callback
    private volatile bool _setupFired;
    private volatile bool _callbackFired;
    private int _lastIndex = -1;
    private int _idleFrames;

    // Native function delegate types
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void SetupDelegate(nint structPtr, int mode, byte flag);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CallbackDelegate(nint structPtr, nint posController);

    // Visible menu items (rebuilt on each Setup call, filtered by text cache)
    private static readonly string[] KnownItemKeys =
    [
        "ui_title_0030", "ui_title_0040", "ui_title_0050",
        "ui_title_0060", "ui_title_0070", "ui_title_0080"
    ];
    private string[]? _visibleItems;

    public static TitleMenuHandler? Initialize(IReloadedHooks hooks)
    {
        var handler = new TitleMenuHandler();
        if (!handler.InstallHooks(hooks)) return null;
        return handler;
    }

    private bool InstallHooks(IReloadedHooks hooks)
    {
        nuint setupAddr = SigScanHelper.FindPattern("TitleMenu_setup", SIG_SETUP);
        if (setupAddr == 0)
        {
            Logger.Log(HandlerName, "FAILED: setup signature not found");
            return false;
        }
        _setupHook = hooks.CreateHook<SetupDelegate>(SetupDetour, (long)setupAddr);
        _setupHook.Activate();
        _setupHook.Enable();
        Logger.Log(HandlerName, $"Setup hook at 0x{setupAddr:X16}");

        nuint callbackAddr = SigScanHelper.FindPattern("TitleMenu_callback", SIG_CALLBACK);
        if (callbackAddr == 0)
        {
            Logger.Log(HandlerName, "FAILED: callback signature not found");
            return false;
        }
        _callbackHook = hooks.CreateHook<CallbackDelegate>(CallbackDetour, (long)callbackAddr);
        _callbackHook.Activate();
        _callbackHook.Enable();
        Logger.Log(HandlerName, $"Callback hook at 0x{callbackAddr:X16}");

        return true;
    }

    private void SetupDetour(nint structPtr, int mode, byte flag)
    {
        _structPtr = structPtr;
        _posController = IntPtr.Zero;
        _setupHook!.OriginalFunction(structPtr, mode, flag);
        _setupFired = true;
    }

    private void CallbackDetour(nint structPtr, nint posController)
    {
        _structPtr = structPtr;
        _posController = posController;
        _callbackHook!.OriginalFunction(structPtr, posController);
        _callbackFired = true;
    }

    public void OnFrame()
    {
        // Consume and reset both flags to prevent double-processing
        bool setupFired = _setupFired;
        bool cbFired = _callbackFired;
        _setupFired = false;
        _callbackFired = false;

        if (!setupFired && !cbFired)
        {
            _idleFrames++;
            // After three idle frames the last index is forgotten, so reopening the menu announces
            // the current entry even if it is unchanged.
            if (_idleFrames > 2) _lastIndex = -1;
            return;
        }
        _idleFrames = 0;

        if (setupFired)
        {
            // Menu just opened, reset position tracking
            _lastIndex = -1;
            // The item list is rebuilt on each setup because the visible entries depend on what
            // the text cache reports as displayed.
            _visibleItems = null;

            // Build item list from text cache
            BuildItemList();

            // Read initial selected index and announce it immediately
            int index = ReadSelectedIndex();
            // Nothing is spoken until an index and at least one visible item are known.
            if (index >= 0 && _visibleItems is not null && _visibleItems.Length > 0)
            {
                _lastIndex = index;
                AnnounceItem(index, interrupt: true);
            }
            Logger.Log(HandlerName, $"Menu opened (mode={ReadMode()}, {_visibleItems?.Length ?? 0} items)");
            return;
        }

        if (cbFired)
        {
            // Ensure items are populated (callback may fire before setup)
            if (_visibleItems is null || _visibleItems.Length == 0)
                BuildItemList();

            int index = ReadSelectedIndex();
            if (index >= 0 && index != _lastIndex)
            {
                _lastIndex = index;
                AnnounceItem(index, interrupt: true);
            }
        }
    }

    // ---- Cursor reading --------------------------------------------------------

    private unsafe int ReadSelectedIndex()
    {
        // Prefer the position controller from the StateUpdate callback
        if (_posController != IntPtr.Zero)
            return *(int*)((byte*)_posController + 0x20);

        // Fallback: walk from the struct to its position controller
        if (_structPtr == IntPtr.Zero) return -1;
        // Fallback path: [struct+0x70] leads to the controller, then +0x18 to the position
        // controller, and the index is at +0x20, the same offset the callback's controller uses.
        nint ctrl = *(nint*)((byte*)_structPtr + 0x70);
        if (ctrl == IntPtr.Zero) return -1;
        nint posCtrl = *(nint*)((byte*)ctrl + 0x18);
        if (posCtrl == IntPtr.Zero) return -1;
        return *(int*)((byte*)posCtrl + 0x20);
    }

    private unsafe int ReadMode()
    {
        if (_structPtr == IntPtr.Zero) return -1;
        return *(int*)((byte*)_structPtr + 0x20);
    }

    // ---- Item management -------------------------------------------------------

    private void BuildItemList()
    {
        var cache = TextCapture.Instance;
        if (cache is null) return;

        var items = new List<string>();
        foreach (var key in KnownItemKeys)
        {
            // Only keys currently on screen are kept, in KnownItemKeys order, so the cursor index
            // is assumed to follow that order. With four visible keys, index 2 is the third of
            // them, spoken as "3 of 4".
            if (cache.IsCurrentlyDisplayed(key))
                items.Add(key);
        }
        _visibleItems = items.ToArray();
    }

    private void AnnounceItem(int index, bool interrupt)
    {
        // An index past the visible count, or missing text, produces no speech.
        if (_visibleItems is null || index < 0 || index >= _visibleItems.Length) return;

        var textKey = _visibleItems[index];
        var displayText = TextCapture.Instance?.LookupText("common_message", textKey);
        if (string.IsNullOrEmpty(displayText)) return;

        var announcement = $"{displayText}, {index + 1} of {_visibleItems.Length}";

        SpeechManager.Instance?.Speak(announcement, interrupt);
        Logger.Log(HandlerName, "[" + (interrupt ? "INT" : "QUE") + "] " + announcement);
    }

    public void Dispose()
    {
        _setupHook?.Disable();
        _callbackHook?.Disable();
        Logger.Log(HandlerName, "Disposed");
    }
}
