using System;
using System.Runtime.CompilerServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Base for menus that poll a byte visibility flag at menu+flagOffset==visibleValue.
/// The offset and the visible value are taken from the menu's SetVisible function:
/// the value is 1, or 0 when SetVisible inverts its argument before storing it.
///
/// With an inverted flag the menu counts as active only after the flag has been
/// seen off once.
/// </summary>
internal abstract class VisibleFlagMenuHandler : MenuHandler
{
    private const int SlotSetVisible = 15;

    protected override string InstallDetail =>
        _flagOffset >= 0 ? $"flag=0x{_flagOffset:X}(visible={_visibleValue})" : "flag=none";

    /// <summary>
    /// With no resolvable SetVisible the offset stays -1, which turns show/hide detection off in
    /// IsActive.
    /// </summary>
    protected override void OnResolved(IReloadedHooks hooks, GameClass gameClass)
    {
        // vtable slot 15 is SetVisible(bool).
        nuint fn = Resolver.HookTarget(gameClass.Virtual(SlotSetVisible));
        if (fn != 0)
            (_flagOffset, _visibleValue) = ParseVisibleFlag(fn);
    }

    /// <summary>
    /// Reset per instance so that a new menu object with an inverted flag must again be seen hidden
    /// first.
    /// </summary>
    protected override void OnInstanceReset() => _seenHidden = false;

    protected override bool IsActive(nint thisPtr)
    {
        // The warning is logged only once per handler, although every poll returns false.
        if (_flagOffset < 0)
        {
            if (!_flagWarned)
            {
                _flagWarned = true;
                Logger.Log(Name, "no parsable visible flag — show/hide detection off");
            }
            return false;
        }
        bool visible = ReadField<byte>(thisPtr, _flagOffset) == _visibleValue;
        // This is set before the inverted check so that the first hidden frame makes later visible
        // frames count.
        if (!visible)
            _seenHidden = true;
        // An inverted flag counts only after it has been seen off once.
        if (_visibleValue == 0 && !_seenHidden)
            return false;
        return visible;
    }

    /// <summary>
    /// Scans the start of SetVisible for its `mov byte [rcx+disp32], reg` store and
    /// returns the displacement; an `xor reg8, 1` before it means the argument is
    /// inverted, so the visible value is 0.
    /// </summary>
    private static (int Offset, int TrueValue) ParseVisibleFlag(nuint funcAddr)
    {
        // Result (-1, 1) means no flag found; the offset -1 is the marker checked in IsActive.
        if (funcAddr == 0) return (-1, 1);
        unsafe
        {
            const int FUNCTION_BYTES = 48;
            byte* f = (byte*)funcAddr;
            bool inverted = false;
            // Only the first 48 bytes are scanned, and an xor must come before the store to be
            // counted, because the loop returns at the first matching store.
            for (int k = 0; k < FUNCTION_BYTES; k++)
            {
                if (f[k] == 0x34 && f[k + 1] == 0x01) inverted = true; // xor al, 1
                // xor al/cl/dl/bl, 1
                if (f[k] == 0x80 && f[k + 1] is >= 0xF0 and <= 0xF3 && f[k + 2] == 0x01)
                    inverted = true;
                int p = k;
                if (f[p] is >= 0x40 and <= 0x4F) p++; // optional REX prefix
                // ModRM & 0xC7 == 0x81 selects mod=10 with base rcx and any reg, so the 4 bytes
                // that follow are the disp32 offset.
                if (f[p] == 0x88 && (f[p + 1] & 0xC7) == 0x81) // mov [rcx+disp32], reg8
                    return (*(int*)(f + p + 2), inverted ? 0 : 1);
            }
            return (-1, 1);
        }
    }

    private bool _seenHidden;
    private bool _flagWarned;
    private int _flagOffset = -1;
    private int _visibleValue = 1;
}
