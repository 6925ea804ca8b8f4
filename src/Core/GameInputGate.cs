using System;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Gates button input at InputManager's one-byte input-enable flag.
///
/// The cached address holds the Player1Buttons singleton pointer. That object's first
/// qword is the InputManager, and the flag sits at InputManager + 0x990. Suppress()
/// saves the flag and clears it. Restore() writes the saved value back once the last
/// hold is released. Both re-derive the InputManager on every call.
/// </summary>
internal static class GameInputGate
{
    private const string Tag = "InputGate";

    // InputManager input-enable flag offset.
    private const int InputEnabledFlagOffset = 0x990;

    private static readonly object _lock = new();
    private static nuint _player1Buttons;   // address of the Player1Buttons singleton pointer
    private static int _holdCount;          // nested suppress holds; first holder saves, last releases
    private static byte _savedFlag;         // flag value as found by the first suppressor
    private static bool _saved;

    public static bool IsAvailable => _player1Buttons > 0;

    /// <summary>True while at least one caller holds button input suppressed.</summary>
    public static bool IsHeld { get { lock (_lock) return _holdCount > 0; } }

    public static void SetPlayer1ButtonsAddr(nuint addr)
    {
        lock (_lock)
        {
            // A zero address is treated as unresolved, so passing 0 leaves the next call free to
            // cache a real one.
            if (_player1Buttons == 0)   // first resolution wins; later calls are idempotent
            {
                _player1Buttons = addr;
                Logger.Log(Tag, $"Player1Buttons cached: 0x{addr:X16}");
            }
        }
    }

    /// <summary>
    /// Clear the enable flag (button input dead); Restore() puts the saved value back.
    /// Hold-counted so nested suppressors never clobber each other.
    /// </summary>
    public static unsafe void Suppress()
    {
        lock (_lock)
        {
            if (_player1Buttons == 0) { Logger.Log(Tag, "Suppress: Player1Buttons unresolved — no-op"); return; }
            _holdCount++;
            if (_holdCount > 1) return;   // already suppressed — keep the first saved value
            try
            {
                nint buttons = *(nint*)_player1Buttons;
                // Dropping the hold here means a later Suppress retries the read instead of
                // counting a hold that changed nothing.
                if (buttons == 0) { _holdCount--; return; }
                nint inputManager = *(nint*)buttons;
                if (inputManager == 0) { _holdCount--; return; }

                byte* flag = (byte*)inputManager + InputEnabledFlagOffset;
                _savedFlag = *flag;
                _saved = true;
                *flag = 0;
                Logger.Log(Tag, $"Suppressed (saved={_savedFlag} IM=0x{(long)inputManager:X16})");
            }
            catch (Exception e)
            {
                Logger.Log(Tag, "Suppress error: " + e.Message);
                // A failed read leaves the flag untouched, so the hold is undone to keep Suppress
                // and Restore balanced.
                _holdCount--;
            }
        }
    }

    /// <summary>Re-enable button input when the last suppress hold is released, restoring the saved flag value.</summary>
    public static unsafe void Restore()
    {
        lock (_lock)
        {
            // A Restore without a matching Suppress is ignored, so the count never goes below
            // zero.
            if (_player1Buttons == 0 || _holdCount == 0) return;
            _holdCount--;
            if (_holdCount > 0) return;   // other suppressors still active
            // Only the first holder's successful write sets _saved; if that write never happened
            // there is nothing to put back.
            if (!_saved) return;
            try
            {
                nint buttons = *(nint*)_player1Buttons;
                // If the InputManager cannot be reached, the count still ends at zero and _saved
                // stays true, so the flag is never written here.
                if (buttons == 0) return;
                nint inputManager = *(nint*)buttons;
                if (inputManager == 0) return;
                byte* flag = (byte*)inputManager + InputEnabledFlagOffset;
                *flag = _savedFlag;
                _saved = false;
                Logger.Log(Tag, "Restored");
            }
            catch (Exception e) { Logger.Log(Tag, "Restore error: " + e.Message); }
        }
    }
}
