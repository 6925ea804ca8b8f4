using System;
using System.Runtime.InteropServices;
using System.Text;
using Reloaded.Hooks.Definitions;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers
{
    /// <summary>
    /// Suppresses BlackGatomon's flee scripted events.
    ///
    /// Hooks the Lua dispatcher. When the setting is enabled, the player is in
    /// the outer dungeon map, the callback is OnTriggerEnter and
    /// args.vec_begin[0].value is "evt_0008" or "evt_0009", the hook returns
    /// without calling the original.
    /// </summary>
    internal sealed class BlackGatomonHandler : IDisposable
    {
        private const string HandlerName = "BlackGatomon";
        // Outer dungeon map holding the flee trigger anchors evt_0008 / evt_0009.
        private const int OUTER_DUNGEON_MAP_ID = 30301;

        private const string SIG_LUA_DISPATCH =
            "40 53 56 48 83 EC 58 49 8B D8 48 8B F1 E8 ?? ?? ?? ??";

        // Hook on the Lua dispatcher — sole target.
        private IHook<LuaDispatchDelegate>? _dispatchHook;

        // ----- LuaArgs container layout -----
        //   args->[0x00] = vector begin
        //   args->[0x08] = vector end
        // Each element is 96 bytes; value std::string at element_offset+0x38.
        private const int ARGS_OFF_VEC_BEGIN = 0;
        private const int ARGS_OFF_VEC_END   = 8;
        private const int ELEMENT_STRIDE     = 96;
        private const int ELEMENT_OFF_VALUE  = 56;

        // MSVC's std::string layout (x64):
        //   [0..7]  : inline buffer OR pointer to heap data
        //   [16..23]: _Mysize (actual length)
        //   [24..31]: _Myres (capacity)
        // If _Myres < 16, content lives in-place at offset 0; else [0..7] is a ptr.
        private const int STR_OFF_SIZE       = 16;
        private const int STR_OFF_CAPACITY   = 24;
        private const int STR_SSO_THRESHOLD  = 15;

        /// <summary>Initialize BlackGatomon flee suppression.</summary>
        public static BlackGatomonHandler? Initialize(IReloadedHooks hooks)
        {
            var handler = new BlackGatomonHandler();
            if (!handler.Install(hooks))
                return null;
            return handler;
        }

        private bool Install(IReloadedHooks hooks)
        {
            nuint dispAddr = SigScanHelper.FindPattern("BlackGatomon_luaDispatch", SIG_LUA_DISPATCH);
            if (dispAddr == 0)
            {
                Logger.Log(HandlerName, "FAILED: Lua dispatcher sig not found");
                return false;
            }

            try
            {
                _dispatchHook = hooks.CreateHook<LuaDispatchDelegate>(DispatchDetour, (long)dispAddr);
                _dispatchHook.Activate();
                _dispatchHook.Enable();
                Logger.Log(HandlerName, $"Lua dispatcher hook at 0x{dispAddr:X16}");
            }
            catch (Exception ex)
            {
                Logger.Log(HandlerName, $"Lua dispatcher hook install failed: {ex.Message}");
                return false;
            }

            return true;
        }

        // =================================================================
        // HOOK DETOUR
        // =================================================================

        /// <summary>
        /// Returns 1 when the trigger should be suppressed; otherwise calls the
        /// original dispatch. Any inspection failure passes through to the
        /// original.
        /// </summary>
        private byte DispatchDetour(nint ctx, nint callbackName, nint args)
        {
            try
            {
                // Any exception during inspection falls through to the original call, so the
                // game's scripting is never blocked by a read error.
                if (ShouldSuppress(callbackName, args))
                {
                    Logger.Debug(HandlerName, "Suppressed OnTriggerEnter (BlackGatomon flee disabled)");
                    return 1;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(HandlerName, $"Filter error (passing through): {ex.Message}");
            }

            return _dispatchHook!.OriginalFunction(ctx, callbackName, args);
        }

        /// <summary>
        /// Decide whether to suppress this Lua dispatch.
        /// Suppress when ALL of:
        ///   1. Setting is enabled
        ///   2. We are inside the Outer Dungeon map
        ///   3. Callback name is "OnTriggerEnter"
        ///   4. args.vec_begin[0].value == "evt_0008" or "evt_0009"
        /// </summary>
        private bool ShouldSuppress(nint callbackName, nint args)
        {
            // The setting is checked first so nothing is read from native memory when the option
            // is off.
            if (!Logger.Settings.BlackGatomonFleeDisabled)
                return false;
            if (callbackName == nint.Zero || args == nint.Zero)
                return false;
            // The event names are matched only on this map, so the same names elsewhere pass
            // through.
            if (CurrentMap.Id != OUTER_DUNGEON_MAP_ID)
                return false;

            string? cb = ReadCString(callbackName, 64);
            if (cb != "OnTriggerEnter")
                return false;

            string? eventName = ReadFirstElementValue(args);
            if (eventName == null)
                return false;

            return eventName == "evt_0008" || eventName == "evt_0009";
        }

        /// <summary>
        /// Read a NUL-terminated ASCII C string from a fixed-length buffer.
        /// </summary>
        private static unsafe string? ReadCString(nint ptr, int maxLen)
        {
            // Stops at maxLen even without a terminator, so a long or corrupt name cannot run past
            // 64 bytes.
            byte* p = (byte*)ptr;
            int len = 0;
            while (len < maxLen && p[len] != 0) len++;
            if (len == 0)
                return string.Empty;
            return Encoding.ASCII.GetString(p, len);
        }

        /// <summary>
        /// Read args.vec_begin[0].value as a string. Returns null if the
        /// vector is empty.
        /// </summary>
        private static unsafe string? ReadFirstElementValue(nint args)
        {
            byte* ap = (byte*)args;
            byte* vecBegin = *(byte**)(ap + ARGS_OFF_VEC_BEGIN);
            byte* vecEnd   = *(byte**)(ap + ARGS_OFF_VEC_END);
            // A null or empty vector means there is no event name, and the dispatch is not
            // suppressed.
            if (vecBegin == null || vecBegin == vecEnd)
                return null;

            // Element 0's value std::string starts 56 bytes in.
            byte* stringObj = vecBegin + ELEMENT_OFF_VALUE;
            return ReadStdString(stringObj);
        }

        /// <summary>
        /// Decode an MSVC std::string. Returns null on an implausible size or
        /// a null data pointer.
        /// </summary>
        private static unsafe string? ReadStdString(byte* str)
        {
            if (str == null) return null;
            ulong size = *(ulong*)(str + STR_OFF_SIZE);
            ulong capacity = *(ulong*)(str + STR_OFF_CAPACITY);

            // Size 0 returns empty without touching the data pointer.
            if (size == 0)
                return string.Empty;
            // Event names are short ("evt_0008"). Reject anything implausibly
            // long to avoid chasing corrupt pointers.
            if (size > 1024)
                return null;

            byte* data;
            if (capacity > STR_SSO_THRESHOLD)
            {
                data = *(byte**)str;  // heap pointer at [0..7]
                if (data == null)
                    return null;
            }
            else
            {
                data = str;  // inline buffer at [0..15]
            }

            // Decoded as ASCII, so non-ASCII bytes never match the expected event names.
            return Encoding.ASCII.GetString(data, (int)size);
        }

        public void Dispose()
        {
            _dispatchHook?.Disable();
            _dispatchHook = null;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate byte LuaDispatchDelegate(nint ctx, nint callbackName, nint args);
    }
}
