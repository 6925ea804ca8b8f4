using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace EVROTEC.Accessibility.Handlers
{
    /// <summary>
    /// Hooks the game's message dispatcher and speaks battle messages as their state changes.
    /// </summary>
    internal sealed class BattleTurnHandler : IFrameHandler, IDisposable
    {
        private const string HandlerName = "BattleTurn";

        // Prologue of the master sysMessage dispatcher.
        private const string SIG_DISPATCHER =
            "48 89 5C 24 10 48 89 74 24 18 55 57 41 54 41 56 41 57 48 8D AC 24 40 FD FF FF 48 81 EC C0 03 00 00 48 8B 05 70 C1 53 01 48 33 C4";

        // sysMessageStruct field offsets.
        private const int OFF_WIDGET      = 0xa8;  // non-null = live sysMessageStruct
        private const int OFF_NAME_MODE   = 0x78;
        private const int OFF_STATE       = 0x7C;  // message state
        private const int OFF_ROW_ID      = 0x84;  // text row ID
        private const int OFF_NAME_STR    = 0x88;  // provider name std::string

        private IHook<DispatcherDelegate>? _hook;
        // While false, the next action message (state 0x21) interrupts speech;
        // it is set once such a message has been announced.
        public static volatile bool ActionAnnouncedThisWheelCycle = false;

        /// <summary>
        /// Install on the master sysMessage dispatcher.
        /// Returns null on signature lookup failure.
        /// </summary>
        public static BattleTurnHandler? Initialize(IReloadedHooks hooks)
        {
            var handler = new BattleTurnHandler();
            if (!handler.Install(hooks))
                return null;
            return handler;
        }

        private bool Install(IReloadedHooks hooks)
        {
            nuint dispatcherAddr = SigScanHelper.FindPattern("BattleTurn_dispatcher", SIG_DISPATCHER);
            if ((nint)dispatcherAddr == 0)
            {
                Logger.Log(HandlerName, "FAILED: dispatcher signature not found");
                return false;
            }

            _hook = hooks.CreateHook<DispatcherDelegate>(DispatcherDetour, (long)dispatcherAddr);
            _hook.Activate();
            _hook.Enable();
            Logger.Log(HandlerName, $"Master sysMessage dispatcher hook at 0x{dispatcherAddr:X16} (FUN_140625520)");
            return true;
        }

        // Speech-only handler — no per-frame work needed.
        public void OnFrame() { }

        /// <summary>
        /// Master dispatcher detour. Every message-box state transition flows
        /// through here.
        /// </summary>
        private unsafe void DispatcherDetour(nint sysMsg)
        {
            // The original runs first, so the struct fields read below already hold the new state.
            _hook!.OriginalFunction(sysMsg);
            if (sysMsg == nint.Zero) return;
            try
            {
                // Non-null widget = live message-box state machine (vs zeroed scratch struct).
                if (*(nint*)((byte*)sysMsg + OFF_WIDGET) == nint.Zero) return;

                int    state   = *(int*)((byte*)sysMsg + OFF_STATE);
                int    rowId   = *(int*)((byte*)sysMsg + OFF_ROW_ID);
                // This reads the struct's string directly; ReadStdString returns "" on an
                // implausible size or an exception.
                string nameStr = ReadStdString(sysMsg + OFF_NAME_STR);

                // A different sysMessageStruct resets the dedup state.
                if (sysMsg != _lastSysMsg)
                {
                    _lastSysMsg = sysMsg;
                    _lastState = -1;
                    _lastRowId = -1;
                    _lastName = "";
                }

                // Dedup: skip repeat (state, rowId, name) triples.
                if (state == _lastState && rowId == _lastRowId && nameStr == _lastName) return;
                _lastState = state;
                _lastRowId = rowId;
                _lastName = nameStr;

                string? msg = ResolveMessage(state, rowId, nameStr);
                if (string.IsNullOrEmpty(msg)) return;

                // Speaking the identical string twice in a row is spam.
                if (msg == _lastAnnounced) return;
                _lastAnnounced = msg;

                // Interrupt only on state=0x21 when no action message has been
                // announced this cycle. Other states queue normally.
                bool interrupt = false;
                // Only state 0x21 touches the cycle flag. The first such message interrupts and
                // later ones queue. The flag is cleared outside this method.
                if (state == 0x21)
                {
                    interrupt = !ActionAnnouncedThisWheelCycle;
                    ActionAnnouncedThisWheelCycle = true;
                }
                Logger.Log(HandlerName, $"event state=0x{state:X} rowId={rowId} name=\"{nameStr}\" → \"{msg}\"" + (interrupt ? " [INTERRUPT]" : ""));
                SpeechManager.Instance?.Speak(msg, interrupt);
            }
            catch (Exception ex)
            {
                Logger.Log(HandlerName, $"detour error: {ex.Message}");
            }
        }

        // =====================================================================
        // STD STRING READING
        // Size at +16, Capacity at +24. Capacity ≤ 15 reads from the inline
        // buffer at obj+0, otherwise obj+0 holds the data pointer.
        // =====================================================================
        private static unsafe string ReadStdString(nint stringObj)
        {
            try
            {
                byte*  p    = (byte*)stringObj;
                ulong  size = *(ulong*)(p + 16);
                ulong  cap  = *(ulong*)(p + 24);
                if (size == 0 || size > 4096) return "";
                nint dataPtr = cap > 15 ? *(nint*)p : (nint)p;
                return Marshal.PtrToStringUTF8(dataPtr, (int)size) ?? "";
            }
            catch { return ""; }
        }

        // =====================================================================
        // STATE → MESSAGE RESOLUTION
        // =====================================================================
        /// <summary>
        /// Look up + clean the announcement for a sysMessageStruct state.
        /// Returns null for states we don't announce.
        /// </summary>
        private string? ResolveMessage(int state, int rowId, string name)
        {
            var tc = TextCapture.Instance;
            if (tc == null) return null;

            // State → (table, rowId).
            (string? table, int? row) = state switch
            {
                0x23 => ("buff_message",                 rowId),
                0x20 => ("battle_info_message",          rowId),
                0x21 => ("skill_name",                   rowId),
                0x24 => ("personality_skill_name",       rowId),
                0x26 => ("battle_info_message",          13),
                0x27 => ("battle_info_message",          17),
                _    => ((string?)null, (int?)null),
            };
            if (table == null || row == null) return null;

            // The raw text keeps its {d0} token for substitution.
            string? raw = tc.LookupTextByIdRaw(table, row.Value);
            if (string.IsNullOrEmpty(raw)) return null;

            // Substitute {d0} with the provider name. A skill name without a
            // token is prefixed with the provider name when one is available.
            string processed;
            // A skill name without a token gets "name used" prepended only for state 0x21 with a
            // known name.
            if (raw.Contains("{d0}"))
                processed = raw.Replace("{d0}", name);
            else if (state == 0x21 && !string.IsNullOrEmpty(name))
                processed = name + " used " + raw;
            else
                processed = raw;

            // Format codes are stripped first, then whitespace runs are collapsed so line breaks
            // in table text read as spaces.
            return Regex.Replace(TextCapture.StripFormatCodes(processed), @"\s+", " ").Trim();
        }

        public void Dispose()
        {
            _hook?.Disable();
            Logger.Log(HandlerName, "Disposed");
        }

        // Dedup state — collapses consecutive identical dispatcher firings.
        // Resets in DispatcherDetour when the sysMessageStruct pointer differs.
        private nint   _lastSysMsg   = nint.Zero;
        private int    _lastState    = -1;
        private int    _lastRowId    = -1;
        private string _lastName     = "";
        private string _lastAnnounced = "";  // last message actually spoken

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void DispatcherDelegate(nint sysMsg);
    }
}
