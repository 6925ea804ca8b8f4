/*
 * Loads SDL3 gamepad and rumble entry points from a native module handle and caches them as typed
 * unmanaged function pointers. Initialize, Shutdown and Update take GamepadLock and hand off to
 * InitializeCore, ShutdownCore and UpdateCore. Each poll's buttons and axes are kept beside the
 * previous poll's values, and the held, triggered and released queries compare the two snapshots.
 * Rumble requests go through a RumbleOutput that calls SendRumble. _sdlModule must hold a valid
 * handle before LoadAllFunctions or LoadRumbleFunctions runs, because Load resolves every export
 * against it.
 */
using System;
using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Core
{
    /// <summary>
    /// Minimal SDL3 gamepad integration for game-controller mode. Resolves
    /// SDL3 exports, polls gamepad state, and exposes edge-detection
    /// (held / triggered / released) for the buttons we care about. If SDL3 is
    /// not available, gamepad mode stays inactive and keyboard keeps working.
    /// </summary>
    internal static unsafe partial class SDLController
    {
        private const string Tag = "SDL";
        /// <summary>
        /// Serializes initialization, shutdown, polling and StopGameRumble. The button, axis and
        /// IsAvailable queries read the shared arrays and fields without taking it.
        /// </summary>
        private static readonly object GamepadLock = new object();

        // SDL_INIT_* subsystem flags.
        private const uint SDL_INIT_JOYSTICK = 0x00000200;
        private const uint SDL_INIT_GAMEPAD = 0x00002000;

        // Function pointer cache, filled by LoadAllFunctions / LoadRumbleFunctions.
        private static delegate* unmanaged[Cdecl]<uint, byte> _init;
        private static delegate* unmanaged[Cdecl]<void> _quit;
        private static delegate* unmanaged[Cdecl]<byte*, byte*, byte> _setHint;
        private static delegate* unmanaged[Cdecl]<void> _pumpEvents;
        private static delegate* unmanaged[Cdecl]<int*, uint*> _getGamepads;
        private static delegate* unmanaged[Cdecl]<uint, nint> _openGamepad; // returns SDL_Gamepad*, 0 on failure
        private static delegate* unmanaged[Cdecl]<nint, void> _closeGamepad;
        private static delegate* unmanaged[Cdecl]<nint, byte> _gamepadConnected; // bool
        private static delegate* unmanaged[Cdecl]<nint, int, byte> _getGamepadButton;
        private static delegate* unmanaged[Cdecl]<nint, int, short> _getGamepadAxis;
        private static delegate* unmanaged[Cdecl]<nint, byte*> _getGamepadName;
        private static delegate* unmanaged[Cdecl]<byte*> _getError;
        private static delegate* unmanaged[Cdecl]<nint, void> _free;
        // Rumble + identity exports, loaded separately from the core set.
        private static delegate* unmanaged[Cdecl]<nint, ushort, ushort, uint, byte> _rumbleGamepad;
        /// <summary>
        /// Only LoadRumbleFunctions fills these, separately from the core set. An export that is
        /// not found stays zero.
        /// </summary>
        private static delegate* unmanaged[Cdecl]<nint, int> _getRealGamepadType;
        private static delegate* unmanaged[Cdecl]<nint, uint> _getGamepadProperties;
        private static delegate* unmanaged[Cdecl]<uint, byte*, byte, byte> _getBooleanProperty;

        /// <summary>
        /// Native library handle that Load passes to NativeLibrary.TryGetExport for every export
        /// lookup.
        /// </summary>
        private static nint _sdlModule;
        /// <summary>
        /// SDL_Gamepad pointer for the open pad. Zero means no pad is open, and IsAvailable then
        /// reports false.
        /// </summary>
        private static nint _gamepad;
        private static bool _initialized;
        /// <summary>
        /// Stops rumble under the same lock as Update and Shutdown, so a stop cannot interleave
        /// with a poll or with teardown.
        /// </summary>
        internal static void StopGameRumble()
        {
            lock (GamepadLock)
            {
                Rumble.Stop();
            }
        }
        /// <summary>
        /// ResetRumble clears the supported and log-once flags but leaves this export flag
        /// untouched.
        /// </summary>
        private static bool _rumbleExportsAvailable;
        private static bool _rumbleSupported;
        private static bool _loggedRumble, _loggedRumbleFailure;

        // Per-button state, indexed by gamepad button enum below.
        private static readonly bool[] _buttonState = new bool[BTN_COUNT];
        /// <summary>
        /// Snapshot from the previous poll. The edge queries compare it with _buttonState, so both
        /// arrays must advance together on each poll.
        /// </summary>
        private static readonly bool[] _lastButtonState = new bool[BTN_COUNT];
        private static readonly short[] _axisState = new short[AXIS_COUNT];
        private static readonly short[] _lastAxisState = new short[AXIS_COUNT];

        /// <summary>Rumble driver that sends its output through SendRumble.</summary>
        private static readonly RumbleOutput Rumble =
            new RumbleOutput(SendRumble);

        public static bool Initialize(string modDir)
        {
            lock (GamepadLock) return InitializeCore(modDir);
        }
        public static void Shutdown()
        {
            lock (GamepadLock) ShutdownCore();
        }
        public static void Update()
        {
            lock (GamepadLock) UpdateCore();
        }

        /// <summary>
        /// Needs both a finished initialization and an open pad. It is read without the lock.
        /// </summary>
        public static bool IsAvailable => _initialized && _gamepad != nint.Zero;

        // --- SDL gamepad enum values (subset). Values match SDL's. ---
        public const int BTN_SOUTH = 0;     // A / Cross
        public const int BTN_EAST = 1;      // B / Circle
        public const int BTN_WEST = 2;      // X / Square
        public const int BTN_NORTH = 3;     // Y / Triangle
        public const int BTN_BACK = 4;
        public const int BTN_GUIDE = 5;
        public const int BTN_START = 6;
        public const int BTN_LEFT_STICK = 7;
        public const int BTN_RIGHT_STICK = 8;
        public const int BTN_LEFT_SHOULDER = 9;
        public const int BTN_RIGHT_SHOULDER = 10;
        public const int BTN_DPAD_UP = 11;
        public const int BTN_DPAD_DOWN = 12;
        public const int BTN_DPAD_LEFT = 13;
        public const int BTN_DPAD_RIGHT = 14;
        /// <summary>
        /// Sizes both button arrays and bounds every range check. Indices 15 through 20 are
        /// therefore accepted even though no constant here names them.
        /// </summary>
        public const int BTN_COUNT = 21;

        public const int AXIS_LEFTX = 0;
        public const int AXIS_LEFTY = 1;
        public const int AXIS_RIGHTX = 2;
        public const int AXIS_RIGHTY = 3;
        public const int AXIS_LEFT_TRIGGER = 4;
        public const int AXIS_RIGHT_TRIGGER = 5;
        public const int AXIS_COUNT = 6;

        // Triggers are analog 0..32767; a trigger counts as pressed above
        // TRIGGER_THRESHOLD (~25% pull) to ignore noise.
        private const short TRIGGER_THRESHOLD = 8000;
        /// <summary>
        /// Applied to the absolute axis value, so it creates a symmetric dead band of ±7999 around
        /// center.
        /// </summary>
        private const short STICK_DEADZONE = 8000;
        private const short AXIS_MAX = 32767;

        // --- Button state queries ---
        public static bool IsButtonHeld(int button)
        {
            // An out-of-range index returns false rather than throwing an
            // IndexOutOfRangeException.
            if (button < 0 || button >= BTN_COUNT) return false;
            return _buttonState[button];
        }
        public static bool IsButtonTriggered(int button)
        {
            if (button < 0 || button >= BTN_COUNT) return false;
            // True only on the one poll where the button goes from up to down. If it is down in
            // both snapshots, this returns false while IsButtonHeld returns true.
            return _buttonState[button] && !_lastButtonState[button];
        }
        public static bool IsButtonReleased(int button)
        {
            if (button < 0 || button >= BTN_COUNT) return false;
            return !_buttonState[button] && _lastButtonState[button];
        }

        /// <summary>
        /// The comparison is strict, so a reading of exactly 8000 does not count as held.
        /// IsLeftTriggerTriggered fires once, when the previous value was 8000 or less and the
        /// current value is above it.
        /// </summary>
        public static bool IsLeftTriggerHeld => _axisState[AXIS_LEFT_TRIGGER] > TRIGGER_THRESHOLD;
        public static bool IsLeftTriggerTriggered
            => _axisState[AXIS_LEFT_TRIGGER] > TRIGGER_THRESHOLD
            && _lastAxisState[AXIS_LEFT_TRIGGER] <= TRIGGER_THRESHOLD;
        public static bool IsRightTriggerHeld => _axisState[AXIS_RIGHT_TRIGGER] > TRIGGER_THRESHOLD;
        public static bool IsRightTriggerTriggered
            => _axisState[AXIS_RIGHT_TRIGGER] > TRIGGER_THRESHOLD
            && _lastAxisState[AXIS_RIGHT_TRIGGER] <= TRIGGER_THRESHOLD;

        // Stick axis values, -1..1, with deadzone applied.
        public static float GetLeftStickX()
        {
            short v = _axisState[AXIS_LEFTX];
            // The short is widened to int before Math.Abs, because Math.Abs(short.MinValue)
            // throws. For example, v = 7999 gives 0, and v = 16384 gives 16384 / 32767, about 0.5.
            return Math.Abs((int)v) < STICK_DEADZONE ? 0f : (float)v / AXIS_MAX;
        }
        public static float GetLeftStickY()
        {
            short v = _axisState[AXIS_LEFTY];
            return Math.Abs((int)v) < STICK_DEADZONE ? 0f : (float)v / AXIS_MAX;
        }
        public static float GetRightStickX()
        {
            short v = _axisState[AXIS_RIGHTX];
            return Math.Abs((int)v) < STICK_DEADZONE ? 0f : (float)v / AXIS_MAX;
        }
        public static float GetRightStickY()
        {
            short v = _axisState[AXIS_RIGHTY];
            return Math.Abs((int)v) < STICK_DEADZONE ? 0f : (float)v / AXIS_MAX;
        }
        public static float GetLeftTrigger()
        {
            short v = _axisState[AXIS_LEFT_TRIGGER];
            // Triggers have no deadzone, and zero or negative readings give 0. For example, 32767
            // gives 1.0 and 8192 gives about 0.25.
            return v <= 0 ? 0f : (float)v / AXIS_MAX;
        }
        public static float GetRightTrigger()
        {
            short v = _axisState[AXIS_RIGHT_TRIGGER];
            return v <= 0 ? 0f : (float)v / AXIS_MAX;
        }

        // ---------------------------------------------------------------
        //  Relay rumble.
        // ---------------------------------------------------------------

        private static void ResetRumble()
        {
            // Used to clear rumble state, so a later pad starts with support unknown and its log
            // messages not yet written.
            Rumble.Reset();
            _rumbleSupported = false;
            _loggedRumble = _loggedRumbleFailure = false;
        }

        private static bool LoadRumbleFunctions()
        {
            // One scratch variable receives each export address before it is cast to its typed
            // pointer field.
            nint __tmp;
            bool ok = true;
            // &= does not short-circuit, so every export is still attempted after a failure and
            // each missing name is logged. An export that fails is stored as a zero pointer.
            ok &= Load("SDL_RumbleGamepad", out __tmp);   _rumbleGamepad = (delegate* unmanaged[Cdecl]<nint, ushort, ushort, uint, byte>)__tmp;
            ok &= Load("SDL_GetRealGamepadType", out __tmp); _getRealGamepadType = (delegate* unmanaged[Cdecl]<nint, int>)__tmp;
            ok &= Load("SDL_GetGamepadProperties", out __tmp); _getGamepadProperties = (delegate* unmanaged[Cdecl]<nint, uint>)__tmp;
            ok &= Load("SDL_GetBooleanProperty", out __tmp); _getBooleanProperty = (delegate* unmanaged[Cdecl]<uint, byte*, byte, byte>)__tmp;
            // On failure, the exports that did resolve stay assigned. Callers must check the
            // returned flag rather than test each pointer.
            if (!ok) Logger.Log(Tag, "Game vibration relay unavailable: missing SDL exports");
            return ok;
        }

        private static bool LoadAllFunctions()
        {
            // Resolve each export from the loaded SDL module; a missing one fails the load.
            bool ok = true;
            nint __tmp;
            // Each address is cast to the exact native signature. A wrong parameter or return type
            // here would corrupt the call at run time, not fail at load.
            ok &= Load("SDL_Init", out __tmp); _init = (delegate* unmanaged[Cdecl]<uint, byte>)__tmp;
            ok &= Load("SDL_Quit", out __tmp); _quit = (delegate* unmanaged[Cdecl]<void>)__tmp;
            ok &= Load("SDL_SetHint", out __tmp); _setHint = (delegate* unmanaged[Cdecl]<byte*, byte*, byte>)__tmp;
            ok &= Load("SDL_PumpEvents", out __tmp); _pumpEvents = (delegate* unmanaged[Cdecl]<void>)__tmp;
            ok &= Load("SDL_GetGamepads", out __tmp); _getGamepads = (delegate* unmanaged[Cdecl]<int*, uint*>)__tmp;
            ok &= Load("SDL_OpenGamepad", out __tmp); _openGamepad = (delegate* unmanaged[Cdecl]<uint, nint>)__tmp;
            ok &= Load("SDL_CloseGamepad", out __tmp); _closeGamepad = (delegate* unmanaged[Cdecl]<nint, void>)__tmp;
            ok &= Load("SDL_GamepadConnected", out __tmp); _gamepadConnected = (delegate* unmanaged[Cdecl]<nint, byte>)__tmp;
            ok &= Load("SDL_GetGamepadButton", out __tmp); _getGamepadButton = (delegate* unmanaged[Cdecl]<nint, int, byte>)__tmp;
            ok &= Load("SDL_GetGamepadAxis", out __tmp); _getGamepadAxis = (delegate* unmanaged[Cdecl]<nint, int, short>)__tmp;
            ok &= Load("SDL_GetGamepadName", out __tmp); _getGamepadName = (delegate* unmanaged[Cdecl]<nint, byte*>)__tmp;
            ok &= Load("SDL_GetError", out __tmp); _getError = (delegate* unmanaged[Cdecl]<byte*>)__tmp;
            ok &= Load("SDL_free", out __tmp); _free = (delegate* unmanaged[Cdecl]<nint, void>)__tmp;
            // Returns false if any export is missing. The pointers that did resolve are not
            // cleared.
            return ok;
        }

        private static bool Load(string name, out nint addr)
        {
            // A zero address counts as missing, even when the lookup itself reports success.
            if (!System.Runtime.InteropServices.NativeLibrary.TryGetExport(_sdlModule, name, out addr)
                || addr == nint.Zero)
            {
                Logger.Log(Tag, "Missing export: " + name);
                // Resets the out value to zero on failure, so a caller's pointer field never keeps
                // a partial or stale address.
                addr = nint.Zero;
                return false;
            }
            return true;
        }
    }
}
