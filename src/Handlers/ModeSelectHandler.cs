/*
 * Announces the highlighted difficulty on a mode-selection screen. A detour on a function located
 * by byte-pattern scan records its three arguments. OnFrame then reads the modes vector from the
 * recorded instance and speaks the mode name, its description or lock notice, and its position.
 * Volatile fields carry the arguments from the detour to the frame thread, and _callReceived
 * signals that new arguments are ready. Initialize must succeed before OnFrame has anything to act
 * on, and Dispose disables the hook.
 */
using System;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.Enums;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers
{
    /// <summary>
    /// Announces the highlighted difficulty on the mode-selection screen.
    ///
    /// Hook: the screen's display update (sig "ModeSelect_update").
    /// Reads the modes vector to determine count, lock state, and names. Text
    /// comes from the message catalog via TextCapture, with the lock notice
    /// in place of the description when a mode is locked.
    /// </summary>
    internal sealed class ModeSelectHandler : IFrameHandler
    {
        private const string HandlerName = "ModeSelect";

        /// <summary>
        /// These are the begin and end pointers of the modes vector. The mode count is (end -
        /// start) / MODE_ENTRY_SIZE.
        /// </summary>
        private const int OFF_MODES_START = 0xA0;
        private const int OFF_MODES_END = 0xA8;
        private const int MODE_ENTRY_SIZE = 0x88;
        /// <summary>
        /// A byte inside each mode entry. Nonzero means the mode is locked.
        /// </summary>
        private const int ENTRY_OFF_LOCKED = 0x85;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ModeSelectUpdateDelegate(nint thisPtr, uint cursorIndex, byte param3);

        private IHook<ModeSelectUpdateDelegate>? _hook;
        private volatile nint _thisPtr;
        /// <summary>
        /// -1 means no cursor has been recorded yet.
        /// </summary>
        private volatile int _pendingCursor = -1;
        private volatile byte _pendingParam3;
        private volatile bool _callReceived;
        /// <summary>
        /// Used only on the frame thread. -1 forces the next cursor to be announced.
        /// </summary>
        private int _lastCursor = -1;

        private const string SIG_MODE_SELECT_UPDATE =
            "48 89 5C 24 10 48 89 74 24 18 48 89 7C 24 20 55 41 54 41 55 41 56 41 57" +
            " 48 8D AC 24 20 FF FF FF 48 81 EC E0 01 00 00 48 8B 05 BA CE 26 01 48 33";

        // ---------------------------------------------------------------
        // Init
        // ---------------------------------------------------------------
        public static ModeSelectHandler? Initialize(IReloadedHooks hooks)
        {
            // Callers get null when the pattern is not found, so they never hold a handler without
            // a hook.
            var handler = new ModeSelectHandler();
            if (!handler.Install(hooks))
                return null;
            return handler;
        }

        private bool Install(IReloadedHooks hooks)
        {
            // A result of 0 means the pattern was not found in the scanned module.
            var updateAddr = SigScanHelper.FindPattern("ModeSelect_update", SIG_MODE_SELECT_UPDATE, 0);
            if (updateAddr == 0)
            {
                Logger.Log(HandlerName, "FAILED: display update sig not found");
                return false;
            }

            _hook = hooks.CreateHook<ModeSelectUpdateDelegate>(UpdateDetour, (long)updateAddr);
            _hook.Activate();
            _hook.Enable();
            Logger.Log(HandlerName, $"Hooked at 0x{updateAddr:X}");
            return true;
        }

        // ---------------------------------------------------------------
        // Detour — runs inside game's call stack, must be fast and error-safe
        // ---------------------------------------------------------------

        private void UpdateDetour(nint thisPtr, uint cursorIndex, byte param3)
        {
            // The original update runs first. The detour then only stores values and does no
            // speech work inside the game's call stack.
            _hook!.OriginalFunction(thisPtr, cursorIndex, param3);
            _thisPtr = thisPtr;
            _pendingCursor = (int)cursorIndex;
            _pendingParam3 = param3;
            // Written last, so once OnFrame sees the flag, the three values above are already
            // stored. Several calls between frames keep only the latest values.
            _callReceived = true;
        }

        // ---------------------------------------------------------------
        // Frame tick — called from IFrameHandler loop
        // ---------------------------------------------------------------

        public unsafe void OnFrame()
        {
            if (!_callReceived)
                return;
            // Cleared before the values are read, so a call that lands during this frame sets it
            // again and is handled on the next frame.
            _callReceived = false;

            nint thisPtr = _thisPtr;
            int cursor = _pendingCursor;
            byte param3 = _pendingParam3;

            // The cursor arrives as uint. Values above int.MaxValue become negative here and are
            // dropped.
            if (thisPtr == nint.Zero || cursor < 0) return;

            long modesStart = *(long*)((byte*)thisPtr + OFF_MODES_START);
            long modesEnd = *(long*)((byte*)thisPtr + OFF_MODES_END);
            if (modesStart == 0 || modesEnd <= modesStart) return;

            // With entries of 0x88 bytes, an end - start of 0x198 gives 3 modes, so a cursor of 3
            // or more is rejected.
            int modeCount = (int)((modesEnd - modesStart) / MODE_ENTRY_SIZE);
            if (modeCount <= 0 || cursor >= modeCount) return;

            // param_3=0: announce the screen title first (when available),
            // then the current mode, regardless of the last cursor seen.
            if (param3 == 0)
            {
                _lastCursor = -1;
                var capture = TextCapture.Instance;
                // When the title text exists, it interrupts and the mode is queued behind it.
                // Otherwise the mode itself interrupts.
                var switchText = capture?.LookupText("common_message", "ui_title_0100");
                if (!string.IsNullOrEmpty(switchText))
                {
                    SpeechManager.Instance?.Speak(switchText, interrupt: true);
                    Logger.Log(HandlerName, "[INT] " + switchText);
                    AnnounceMode(modesStart, cursor, modeCount, interrupt: false);
                }
                else
                {
                    AnnounceMode(modesStart, cursor, modeCount, interrupt: true);
                }
                _lastCursor = cursor;
                return;
            }

            // Repeated updates with the same cursor stay silent.
            if (cursor == _lastCursor)
                return;

            _lastCursor = cursor;
            AnnounceMode(modesStart, cursor, modeCount, interrupt: true);
        }

        private unsafe void AnnounceMode(long modesStart, int cursor, int modeCount, bool interrupt)
        {
            // For example, cursor 2 gives entry address modesStart + 0x110.
            long entryPtr = modesStart + cursor * MODE_ENTRY_SIZE;
            bool isLocked = *(byte*)(entryPtr + ENTRY_OFF_LOCKED) != 0;

            // Catalog keys are 1-based and two digits wide, so cursor 0 looks up
            // "ui_difficulty_name_01".
            int textId = cursor + 1;
            string? modeName = null;
            string? desc = null;

            var capture = TextCapture.Instance;
            // Returning here speaks nothing. The caller has still recorded the cursor, so this
            // mode is not retried until the cursor changes or param3 is 0.
            if (capture == null) return;

            modeName = capture.LookupText("common_message", $"ui_difficulty_name_{textId:D2}");
            if (string.IsNullOrEmpty(modeName)) return;

            if (isLocked)
            {
                desc = capture.LookupText("common_message", "ui_difficulty_lock");
            }
            else
            {
                desc = capture.LookupText("common_message", $"ui_difficulty_explanation_{textId:D2}");
            }

            // For example, "Name, Desc, 2 of 3", or "Name, 2 of 3" when no description text is
            // found.
            string utterance = !string.IsNullOrEmpty(desc)
                ? $"{modeName}, {desc}, {textId} of {modeCount}"
                : $"{modeName}, {textId} of {modeCount}";

            SpeechManager.Instance?.Speak(utterance, interrupt);
            Logger.Log(HandlerName, (interrupt ? "[INT] " : "[QUE] ") + utterance);
        }

        public void Dispose()
        {
            _hook?.Disable();
            _lastCursor = -1;
            Logger.Log(HandlerName, "Disposed");
        }
    }
}
