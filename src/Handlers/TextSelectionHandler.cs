/**
 * TextSelectionHandler -- Reads conversation branch choices.
 *
 * Hook point:
 *   Content callback of TalkChoicesSubsystem ("UITalkChoices")
 *
 *   State +0x68: 4=interactive
 *   Options: text[10] (sub+0x2A8, 520 bytes apart)
 *   Cursor: [sub+0xC0] -> +0x18 -> int at +0x20
 */

using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.X64;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class TextSelectionHandler : IFrameHandler, IDisposable
{
    /// <summary>
    /// Used as the log tag for every message from this handler.
    /// </summary>
    private const string HandlerName = "TextSel";

    // TalkChoicesSubsystem offsets
    private const int OFF_STATE = 0x68;         // int32: 4=selecting
    private const int OFF_CHILD_CTRL = 0xC0;         // ListController*
    private const int OFF_OPTION_COUNT = 0x2A4;      // number of options (max 10)
    private const int OFF_TEXT_BASE = 0x2A8;         // option text slots
    private const int TEXT_STRIDE = 520;

    // ListController traversal
    private const int OFF_SCROLL_INNER = 0x18;  // ListTransition* (inside ListController)
    private const int OFF_CURSOR_POS = 0x20;  // cursor position

    // Signatures
    private const string SIG_CONTENT_CALLBACK =
        "48 89 54 24 10 55 53 56 57 41 54 41 55 41 56 41 57 48 8B EC 48 83 EC 78 4C 8B EA 4C 8B F1 4C 8D A1 90 00 00 00";

    // Hooks
    private IHook<ContentCallbackDelegate>? _contentHook;

    // Native function delegate type
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ContentCallbackDelegate(nint subsystem, nint scrollController);

    // State
    private nint _subsystem;
    /// <summary>
    /// Set by ContentDetour, possibly off the frame thread, and consumed by OnFrame, so it is
    /// volatile.
    /// </summary>
    private volatile bool _contentFired;
    /// <summary>
    /// -1 means nothing has been announced in the current selection, which also makes the next
    /// announcement carry the button hints.
    /// </summary>
    private int _lastCursor = -1;
    /// <summary>
    /// True while the last state read was 4; it mirrors IsSelectionActive.
    /// </summary>
    private bool _active;

    // Bridge for TextHookHandler.SuppressDuringSelection
    public static volatile bool IsSelectionActive;

    /// <summary>
    /// Returns null when the content callback signature cannot be found, so no handler exists.
    /// </summary>
    public static TextSelectionHandler? Initialize(IReloadedHooks hooks)
    {
        var handler = new TextSelectionHandler();
        if (!handler.InstallHook(hooks)) return null;
        return handler;
    }

    private bool InstallHook(IReloadedHooks hooks)
    {
        nuint addr = SigScanHelper.FindPattern("TextSel_content", SIG_CONTENT_CALLBACK, 0);
        if (addr == 0)
        {
            Logger.Log(HandlerName, "FAILED: content callback signature not found");
            return false;
        }

        // The hook is activated and then enabled before the address is logged.
        _contentHook = hooks.CreateHook<ContentCallbackDelegate>(ContentDetour, (long)addr);
        _contentHook.Activate();
        _contentHook.Enable();
        Logger.Log(HandlerName, $"Content callback hook at 0x{addr:X16}");
        return true;
    }

    /// <summary>
    /// Records the subsystem pointer, runs the game's callback, and raises the flag only after the
    /// callback returns.
    /// </summary>
    private void ContentDetour(nint subsystem, nint scrollController)
    {
        _subsystem = subsystem;
        _contentHook!.OriginalFunction(subsystem, scrollController);
        _contentFired = true;
    }

    public unsafe void OnFrame()
    {
        if (_contentFired)
        {
            _contentFired = false;
            // A callback outside an active selection resets the cursor. During an active selection
            // the cursor is kept, so the current choice is not re-spoken.
            if (!_active) _lastCursor = -1;
            Logger.Log(HandlerName, $"Content fired (obj=0x{_subsystem:X16})");
        }

        // Nothing is read until the callback has fired once. After that, the last subsystem
        // pointer is read every frame.
        if (_subsystem == IntPtr.Zero) return;

        int state = *(int*)((byte*)_subsystem + OFF_STATE);

        // State 4 starts or continues a selection. Any other value ends an active one.
        if (state == 4) // interactive - selecting
        {
            if (!_active)
            {
                _active = true;
                IsSelectionActive = true;
                _lastCursor = -1;
                Logger.Log(HandlerName, "Text selection active");
            }

            // ReadCursor returns -1 on a null pointer, which skips this frame.
            int cursor = ReadCursor();
            if (cursor >= 0 && cursor != _lastCursor)
            {
                var count = *(int*)((byte*)_subsystem + OFF_OPTION_COUNT);
                // Counts outside 1–10 return before _lastCursor changes, so the read is retried
                // next frame.
                if (count <= 0 || count > 10) return;

                var text = ReadOptionText(cursor);

                // Empty text leaves _lastCursor unchanged, so the same cursor is tried again next
                // frame.
                if (!string.IsNullOrEmpty(text))
                {
                    // Hints are added only for the first announcement after activation, while
                    // _lastCursor is still -1.
                    AnnounceOption(text, cursor, count, _lastCursor == -1);
                    _lastCursor = cursor;
                }
            }
        }
        else if (_active)
        {
            // Leaving state 4 clears the static flag and the cursor together.
            _active = false;
            IsSelectionActive = false;
            _lastCursor = -1;
            Logger.Log(HandlerName, $"Selection closed (state={state})");
        }
    }

    /// <summary>
    /// Follows subsystem+0xC0 → +0x18 → int at +0x20 and returns -1 if either pointer is null.
    /// </summary>
    private unsafe int ReadCursor()
    {
        // listController = [subsystem + 0xC0]
        var listCtrl = *(nint*)((byte*)_subsystem + OFF_CHILD_CTRL);
        if (listCtrl == IntPtr.Zero) return -1;

        // listTrans = [listController + 0x18]
        var listTrans = *(nint*)((byte*)listCtrl + OFF_SCROLL_INNER);
        if (listTrans == IntPtr.Zero) return -1;

        // cursorPos = [listTrans + 0x20]
        return *(int*)((byte*)listTrans + OFF_CURSOR_POS);
    }

    private string? ReadOptionText(int index)
    {
        // The bound is the ten slots, not the option count.
        if (index < 0 || index >= 10) return null;
        // Marshal.PtrToStringUTF8 reads up to the first zero byte of the slot.
        return Marshal.PtrToStringUTF8(_subsystem + OFF_TEXT_BASE + (index * TEXT_STRIDE));
    }

    private void AnnounceOption(string text, int cursor, int count, bool includeHints)
    {
        // Button hints are only spoken on the first announcement of a selection.
        var msg = $"{text}, {cursor + 1} of {count}";
        if (includeHints)
        {
            var cap = TextCapture.Instance;
            var log = cap?.LookupText("key_help_text", "key_help_0033") ?? "Log";
            var confirm = cap?.LookupText("key_help_text", "key_help_0001") ?? "Confirm";
            msg += $", {TextProcessor.DpadRightButton} {log}, {TextProcessor.ConfirmButton} {confirm}";
        }
        // Every option announcement interrupts any speech in progress.
        SpeechManager.Instance?.Speak(msg, true);
        Logger.Log(HandlerName, $"[INT] {cursor + 1}/{count}: {text}");
    }

    public void Dispose()
    {
        // Disposal disables the hook, which stops further content callbacks.
        _contentHook?.Disable();
        Logger.Log(HandlerName, "Disposed");
    }
}
