using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Core
{
    /// <summary>
    /// SDL3 lifecycle and polling half of SDLController: loads SDL3 from the mod folder, opens
    /// the first gamepad, reads its state each frame and sends rumble. Callers hold GamepadLock.
    /// </summary>
    internal static unsafe partial class SDLController
    {
        private static bool InitializeCore(string modDir)
        {
            if (_initialized) return true;
            try
            {
                // The module stays loaded after Shutdown, so a later Initialize reuses it instead
                // of unloading a library whose threads SDL_Quit may still be winding down.
                if (_sdlModule == nint.Zero &&
                    !NativeLibrary.TryLoad(Path.Combine(modDir, "SDL3.dll"), out _sdlModule))
                {
                    Logger.Log(Tag, "SDL3.dll not found in " + modDir + "; gamepad mode inactive");
                    return false;
                }
                if (!LoadAllFunctions())
                {
                    Logger.Log(Tag, "SDL3 is missing core exports; gamepad mode inactive");
                    return false;
                }
                _rumbleExportsAvailable = LoadRumbleFunctions();

                // The game window is not SDL's, so without this SDL would treat the pad as
                // belonging to a background app and drop its input.
                fixed (byte* name = "SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS\0"u8)
                fixed (byte* value = "1\0"u8)
                    _setHint(name, value);

                if (_init(SDL_INIT_JOYSTICK | SDL_INIT_GAMEPAD) == 0)
                {
                    Logger.Log(Tag, "SDL_Init failed: " + GetError());
                    return false;
                }
                _initialized = true;
                Logger.Log(Tag, "SDL3 initialized (joystick + gamepad)");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(Tag, "SDL3 initialization failed: " + ex.Message);
                return false;
            }
        }

        private static void UpdateCore()
        {
            if (!_initialized) return;
            _pumpEvents();

            if (_gamepad != nint.Zero && _gamepadConnected(_gamepad) == 0)
            {
                Logger.Log(Tag, "Gamepad disconnected");
                CloseGamepad();
            }
            if (_gamepad == nint.Zero) OpenFirstGamepad();

            // The previous poll becomes the last state before this poll is read, which is what
            // the triggered/released edge queries compare against.
            Array.Copy(_buttonState, _lastButtonState, BTN_COUNT);
            Array.Copy(_axisState, _lastAxisState, AXIS_COUNT);
            if (_gamepad == nint.Zero) return;

            for (int i = 0; i < BTN_COUNT; i++)
                _buttonState[i] = _getGamepadButton(_gamepad, i) != 0;
            for (int i = 0; i < AXIS_COUNT; i++)
                _axisState[i] = _getGamepadAxis(_gamepad, i);

            // A sustained game vibration expires on the pad unless it is re-sent in time.
            Rumble.Refresh(Environment.TickCount64);
        }

        private static void OpenFirstGamepad()
        {
            int count = 0;
            uint* ids = _getGamepads(&count);
            if (ids == null) return;
            uint first = count > 0 ? ids[0] : 0;
            _free((nint)ids);
            if (count <= 0) return;

            _gamepad = _openGamepad(first);
            if (_gamepad == nint.Zero)
            {
                Logger.Log(Tag, "SDL_OpenGamepad failed: " + GetError());
                return;
            }

            // Rumble support is detected per device; ResetRumble cleared it for the last pad.
            if (_rumbleExportsAvailable)
            {
                uint props = _getGamepadProperties(_gamepad);
                fixed (byte* cap = "SDL.joystick.cap.rumble\0"u8)
                    _rumbleSupported = props != 0 && _getBooleanProperty(props, cap, 0) != 0;
            }
            string name = Marshal.PtrToStringUTF8((nint)_getGamepadName(_gamepad)) ?? "unknown";
            string type = _getRealGamepadType != null ? _getRealGamepadType(_gamepad).ToString() : "?";
            Logger.Log(Tag, $"Gamepad opened: {name} (type {type}, rumble={_rumbleSupported})");
        }

        private static void CloseGamepad()
        {
            // Stop goes out while the handle is still open, so the motors are released first.
            Rumble.Stop();
            ResetRumble();
            _closeGamepad(_gamepad);
            _gamepad = nint.Zero;
            // Cleared so a button held at disconnect is not reported as released or triggered
            // against the next pad.
            Array.Clear(_buttonState);
            Array.Clear(_lastButtonState);
            Array.Clear(_axisState);
            Array.Clear(_lastAxisState);
        }

        private static bool SendRumble(ushort low, ushort high, uint ms)
        {
            if (_gamepad == nint.Zero || !_rumbleSupported) return false;
            bool ok = _rumbleGamepad(_gamepad, low, high, ms) != 0;
            if (ok && !_loggedRumble)
            {
                _loggedRumble = true;
                Logger.Log(Tag, $"Rumble sent (low={low}, high={high}, {ms} ms)");
            }
            else if (!ok && !_loggedRumbleFailure)
            {
                _loggedRumbleFailure = true;
                Logger.Log(Tag, "SDL_RumbleGamepad failed: " + GetError());
            }
            return ok;
        }

        /// <summary>Relays the game's motor strengths; runs under the same lock as Update.</summary>
        internal static void SetGameRumble(ushort low, ushort high)
        {
            lock (GamepadLock)
            {
                Rumble.Set(low, high, Environment.TickCount64);
            }
        }

        private static void ShutdownCore()
        {
            if (!_initialized) return;
            if (_gamepad != nint.Zero) CloseGamepad();
            _quit();
            _initialized = false;
            Logger.Log(Tag, "SDL3 shut down");
        }

        private static string GetError()
            => _getError != null ? Marshal.PtrToStringUTF8((nint)_getError()) ?? "" : "";
    }
}
