/*
 * Speaks the battle item menu. Three native hooks feed it: the constructor hook keeps the newest
 * menu instance, the cursor callback records the cursor, and the set-text hook collects item
 * descriptions and target-picker multipliers from rendered text. OnFrame polls that instance every
 * frame. It reads the state, drops cached description text when the raw cursor moves, samples
 * captured text, and in state 3 speaks quantity, name, description, note and position on open or
 * on each cursor change. Any state other than 3 or 5 resets the tracking, so the next opening
 * starts again with "Items, ".
 */
using System.Runtime.InteropServices;
using System.Text;
using Reloaded.Hooks.Definitions;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class BattleItemHandler : IFrameHandler, IDisposable
{
    private const string HandlerName = "BattleItem";
    /// <summary>
    /// Byte patterns passed to SigScanHelper; only the constructor pattern is required by Install.
    /// </summary>
    private const string SIG_ITEM_CTOR = "48 89 5C 24 10 48 89 74 24 18 48 89 7C 24 20 55 41 56 41 57 48 8B EC 48 83 EC 30 48 8B F9 45 33";
    private const string SIG_ITEM_CURSOR_CALLBACK = "48 89 5C 24 10 57 48 83 EC 20 8B FA 48 8B D9 83 FA 0A 7D 78 48 8B 89 30 01 00 00";
    private const string SIG_SET_TEXT = "48 89 5C 24 18 48 89 6C 24 20 41 56 48 83 EC 20 80 79 44 00 49 8B E8 4C 8B F2 48 8B D9";
    private IHook<ItemCtorDelegate>? _ctorHook;
    private IHook<ItemCursorCallbackDelegate>? _cursorHook;
    private IHook<SetTextDelegate>? _setTextHook;
    /// <summary>
    /// Written by the constructor hook and read by OnFrame; volatile so the poll sees the newest
    /// instance.
    /// </summary>
    private volatile nint _itemInstance = nint.Zero;
    /// <summary>
    /// Static and shared; the paired tick lets SampleItemTextCaptures tell a new capture from one
    /// it has already taken.
    /// </summary>
    private static volatile string? _latestSetTextDescription;
    private static long _latestSetTextDescriptionTick;

    private const int OFF_STATE = 100;
    private const int OFF_LIST_WIDGET = 304;
    private const int LW_OFF_ARR_START = 8;
    private const int LW_OFF_ARR_END = 16;
    private const int LW_OFF_CURSOR_RAW = 32;
    private const int LW_OFF_CURSOR_BASE = 40;
    /// <summary>
    /// Each list entry is 16 bytes, with the quantity int at 4 and a data pointer at 8; for
    /// example, cursor 3 starts at arrStart + 48.
    /// </summary>
    private const int ITEM_ENTRY_STRIDE = 16;
    private const int ENTRY_OFF_QTY = 4;
    private const int ENTRY_OFF_PTR = 8;
    private const int DATA_OFF_ITEM_ID = 8;
    /// <summary>
    /// Announcements happen only in state 3. State 5 keeps the text caches warm but speaks nothing.
    /// </summary>
    public const int STATE_LIST_INTERACTIVE = 3;
    public const int STATE_TARGET_PICKER = 7;

    public int CurrentState => _currentState;
    public bool IsTargetScreenOpen => _currentState == STATE_TARGET_PICKER;
    public bool IsListInteractive => _currentState == STATE_LIST_INTERACTIVE;

    /// <summary>
    /// Clearing both markers makes the next state-3 frame announce again as a first fire, with the
    /// "Items, " prefix.
    /// </summary>
    public void RequestReannounce() { _announcedThisOpen = false; _lastAnnouncedCursor = -2; }
    /// <summary>
    /// Returns null only when the required constructor hook could not be placed.
    /// </summary>
    public static BattleItemHandler? Initialize(IReloadedHooks hooks)
    {
        var instance = new BattleItemHandler();
        if (!instance.Install(hooks)) return null;
        return instance;
    }

    /// <summary>
    /// A missing constructor pattern fails the install. The cursor and set-text patterns only log a
    /// warning, and the handler works without them.
    /// </summary>
    private bool Install(IReloadedHooks hooks)
    {
        nuint ctor = SigScanHelper.FindPattern("BattleItem_ctor", SIG_ITEM_CTOR, 0);
        if (ctor == 0) { Logger.Log(HandlerName, "FAILED: item ctor signature not found"); return false; }
        _ctorHook = hooks.CreateHook<ItemCtorDelegate>(CtorDetour, (long)ctor).Activate();
        _ctorHook.Enable();
        Logger.Log(HandlerName, $"Item ctor hook at 0x{ctor:X16} (FUN_1406053c0)");

        nuint cb = SigScanHelper.FindPattern("BattleItem_cursorCb", SIG_ITEM_CURSOR_CALLBACK, 0);
        if (cb == 0) { Logger.Log(HandlerName, "WARNING: item cursor-callback signature not found"); }
        else
        {
            _cursorHook = hooks.CreateHook<ItemCursorCallbackDelegate>(CursorCallbackDetour, (long)cb).Activate();
            _cursorHook.Enable();
            Logger.Log(HandlerName, $"Cursor callback hook at 0x{cb:X16} (FUN_140605c80)");
        }

        nuint st = SigScanHelper.FindPattern("BattleItem_setText", SIG_SET_TEXT, 0);
        if (st == 0) Logger.Log(HandlerName, "WARNING: set-text signature not found — descriptions will not include the substituted value");
        else
        {
            _setTextHook = hooks.CreateHook<SetTextDelegate>(SetTextDetour, (long)st).Activate();
            _setTextHook.Enable();
            Logger.Log(HandlerName, $"Set-text hook at 0x{st:X16} (FUN_140d81010)");
        }
        return true;
    }

    /// <summary>
    /// Calls the original first, then inspects the text. Strings longer than 400 characters are
    /// ignored. While any target picker is open, a 1 to 4 character all-digit string from 1 to 999
    /// becomes the multiplier: "12" gives 12, while "0" and "1000" are rejected.
    /// </summary>
    private void SetTextDetour(nint widget, nint keyPtr, nint textPtr)
    {
        _setTextHook!.OriginalFunction(widget, keyPtr, textPtr);
        if (textPtr == nint.Zero) return;
        try
        {
            string? text = Marshal.PtrToStringUTF8(textPtr);
            if (string.IsNullOrEmpty(text) || text.Length > 400) return;

            string cleanItemDescription = ExtractItemDescription(text);
            if (!string.IsNullOrEmpty(cleanItemDescription))
            {
                _latestSetTextDescription = cleanItemDescription;
                _latestSetTextDescriptionTick = Environment.TickCount;
            }

            if (BattleTargetHandler.IsAnyTargetPickerOpen)
            {
                string stripped = TextCapture.StripFormatCodes(text).Trim();
                // IsPureDigits is checked first because int.TryParse would also accept a sign such
                // as "+5".
                if (stripped.Length >= 1 && stripped.Length <= 4 && IsPureDigits(stripped)
                    && int.TryParse(stripped, out int n) && n >= 1 && n <= 999)
                {
                    BattleTargetHandler.LatestMultiplier = n;
                }
            }
        }
        catch { /* Defensive - never let a hook callback throw */ }
    }

    private static bool IsPureDigits(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char c in s)
            if (c is < '0' or > '9') return false;
        return true;
    }

    /// <summary>
    /// Returns the first line, after format codes are stripped, that starts with one of the known
    /// verbs, with trailing dots and spaces removed: "Recovers 50 HP." gives "Recovers 50 HP".
    /// </summary>
    private static string ExtractItemDescription(string raw)
    {
        string stripped = TextCapture.StripFormatCodes(raw);
        var lines = stripped.Split('\n');
        foreach (var line in lines)
        {
            string trimmed = line.Trim();
            if (LooksLikeItemDescription(trimmed)) return trimmed.TrimEnd('.', ' ');
        }
        return "";
    }

    /// <summary>
    /// Only cursors 0 to 9 are stored. The value is exposed through CurrentCursor, while OnFrame
    /// reads the cursor from the list widget instead.
    /// </summary>
    private void CursorCallbackDetour(nint instance, int newCursor)
    {
        _cursorHook!.OriginalFunction(instance, newCursor);
        if (newCursor < 0 || newCursor >= 10) return;
        if (newCursor == _currentCursor) return;
        _currentCursor = newCursor;
    }

    /// <summary>
    /// Each construction replaces the stored instance, and nothing here clears it afterwards.
    /// </summary>
    private nint CtorDetour(nint thisPtr)
    {
        var result = _ctorHook!.OriginalFunction(thisPtr);
        if (thisPtr != nint.Zero)
        {
            _itemInstance = thisPtr;
            Logger.Log(HandlerName, $"item instance captured at 0x{thisPtr:X16}");
        }
        return result;
    }

    public unsafe void OnFrame()
    {
        nint item = _itemInstance;
        if (item == nint.Zero) return;
        try
        {
            int state = *(int*)(item + OFF_STATE);
            _currentState = state;
            if (state != _lastState)
            {
                Logger.Debug(HandlerName, $"state {_lastState} -> {state}");
                _lastState = state;
            }

            // States 3 and 5 keep per-cursor caches; any other state resets the announcement
            // tracking.
            if (state == STATE_LIST_INTERACTIVE || state == 5)
            {
                nint lw = *(nint*)(item + OFF_LIST_WIDGET);
                int cursorNow = -1;
                if (lw != nint.Zero)
                {
                    // The raw cursor indexes the whole list, whatever the scroll base; for
                    // example, raw 12 and base 10 give cursor 12, spoken as "13 of N".
                    cursorNow = *(int*)(lw + LW_OFF_CURSOR_RAW);
                }
                // Cached description and note text belong to one cursor position, so moving the
                // cursor discards them before resampling.
                if (cursorNow != _cachedForCursor)
                {
                    _cachedDescRendered = null;
                    _cachedDescStat = null;
                    _cachedNote = null;
                    _cachedRenderedTick = 0;
                    _cachedForCursor = cursorNow;
                }

                SampleItemTextCaptures();
            }
            else
            {
                // -2 matches no real cursor, so the next state-3 frame is treated as a fresh
                // opening.
                _lastAnnouncedCursor = -2;
                _announcedThisOpen = false;
                _cachedForCursor = -2;
            }

            if (state != STATE_LIST_INTERACTIVE) return;
            nint lw2 = *(nint*)(item + OFF_LIST_WIDGET);
            if (lw2 == nint.Zero) return;
            nint arrStart = *(nint*)(lw2 + LW_OFF_ARR_START);
            nint arrEnd = *(nint*)(lw2 + LW_OFF_ARR_END);
            int cursor = *(int*)(lw2 + LW_OFF_CURSOR_RAW);
            long sizeBytes = arrEnd - arrStart;
            // An 80-byte array holds 5 entries, so cursor 5 or a negative cursor returns without
            // speaking.
            int total = (int)(sizeBytes / ITEM_ENTRY_STRIDE);
            if (cursor < 0 || cursor >= total) return;

            bool firstFire = !_announcedThisOpen;
            if (firstFire || cursor != _lastAnnouncedCursor)
            {
                AnnounceItem(arrStart, cursor, total, firstFire);
                _lastAnnouncedCursor = cursor;
                _announcedThisOpen = true;
            }
        }
        catch (Exception ex)
        {
            Logger.Log(HandlerName, "OnFrame error: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds text such as "Items, 3 Tonic, Recovers 50 HP, 1 of 5" and speaks it, interrupting
    /// current speech. A null data pointer or an id of 0 or less gives "(unknown)", and a failed
    /// lookup gives "id N".
    /// </summary>
    private unsafe void AnnounceItem(nint arrStart, int cursor, int total, bool firstFire)
    {
        try
        {
            byte* entry = (byte*)arrStart + cursor * ITEM_ENTRY_STRIDE;
            int qty = *(int*)(entry + ENTRY_OFF_QTY);
            nint dataPtr = *(nint*)(entry + ENTRY_OFF_PTR);
            int itemId = dataPtr != nint.Zero ? *(int*)(dataPtr + DATA_OFF_ITEM_ID) : -1;

            string name = itemId > 0
                ? (TextCapture.Instance?.LookupTextById("item_name", itemId) ?? $"id {itemId}")
                : "(unknown)";

            var sb = new StringBuilder();
            if (firstFire) sb.Append("Items, ");
            sb.Append(qty).Append(' ').Append(name);

            string desc = BuildItemDescription();
            if (!string.IsNullOrEmpty(desc)) sb.Append(", ").Append(desc);
            string note = BuildItemNote();
            if (!string.IsNullOrEmpty(note)) sb.Append(", ").Append(note);
            sb.Append(", ").Append(cursor + 1).Append(" of ").Append(total);

            string announcement = sb.ToString();
            Logger.Debug(HandlerName, "announce: " + announcement);
            SpeechManager.Instance?.Speak(announcement, true);
        }
        catch (Exception ex)
        {
            Logger.Log(HandlerName, "AnnounceItem error: " + ex.Message);
        }
    }

    /// <summary>
    /// A rendered description is taken only when its tick changed. The stat fallback comes from the
    /// first key 96, 97 or 98 in the auto-explanation table. The note comes from
    /// "ui_battle_item_0020", with a leading "Note: " removed. Values not found this frame stay
    /// cached until the cursor moves.
    /// </summary>
    private void SampleItemTextCaptures()
    {
        string? piggyDesc = _latestSetTextDescription;
        long piggyTick = _latestSetTextDescriptionTick;
        if (!string.IsNullOrEmpty(piggyDesc) && piggyTick != _cachedRenderedTick)
        {
            _cachedDescRendered = piggyDesc!.Trim().TrimEnd('.', ' ');
            _cachedRenderedTick = piggyTick;
        }

        var capture = TextCapture.Instance;
        if (capture == null) return;

        foreach (var e in capture.FindAllCurrentByTable("skill_auto_explanation"))
        {
            var key = e.Key;
            string stat = key == "96" ? "HP"
                        : key == "97" ? "SP"
                        : key == "98" ? "HP and SP"
                        : "";
            if (!string.IsNullOrEmpty(stat))
            {
                _cachedDescStat = "recovers " + stat;
                break;
            }
        }

        foreach (var e in capture.FindAllCurrentByTable("common_message"))
        {
            if (e.Key == "ui_battle_item_0020")
            {
                string raw = TextCapture.StripFormatCodes(e.Text ?? "");
                if (raw.StartsWith("Note: ", StringComparison.OrdinalIgnoreCase)) raw = raw["Note: ".Length..];
                _cachedNote = raw.TrimEnd('.', ' ');
                break;
            }
        }
    }

    /// <summary>
    /// Text captured from rendering wins over the stat-based fallback; with neither, the
    /// description is left out.
    /// </summary>
    private string BuildItemDescription()
    {
        if (!string.IsNullOrEmpty(_cachedDescRendered)) return _cachedDescRendered!;

        if (!string.IsNullOrEmpty(_cachedDescStat)) return _cachedDescStat!;

        return "";
    }

    /// <summary>
    /// Lines over 200 characters are rejected, and the verb match is case-sensitive.
    /// </summary>
    private static bool LooksLikeItemDescription(string s)
    {
        if (string.IsNullOrEmpty(s) || s.Length > 200) return false;
        return s.StartsWith("Recovers", StringComparison.Ordinal) || s.StartsWith("Restores", StringComparison.Ordinal)
               || s.StartsWith("Adds", StringComparison.Ordinal) || s.StartsWith("Increases", StringComparison.Ordinal)
               || s.StartsWith("Boosts", StringComparison.Ordinal) || s.StartsWith("Cures", StringComparison.Ordinal)
               || s.StartsWith("Removes", StringComparison.Ordinal) || s.StartsWith("Revives", StringComparison.Ordinal)
               || s.StartsWith("Reduces", StringComparison.Ordinal);
    }

    private string BuildItemNote()
    {
        return _cachedNote ?? "";
    }

    public void Dispose()
    {
        _setTextHook?.Disable();
        _cursorHook?.Disable();
        _ctorHook?.Disable();
        Logger.Log(HandlerName, "Disposed");
    }

    public int CurrentCursor => _currentCursor;

    /// <summary>
    /// Only the cursor and state fields are volatile, because hooks write them.
    /// </summary>
    private volatile int _currentCursor = -1;
    private int _lastState = -2;
    private int _lastAnnouncedCursor = -2;
    private int _cachedForCursor = -2;
    private volatile int _currentState = -2;
    private bool _announcedThisOpen;
    private string? _cachedDescRendered, _cachedDescStat, _cachedNote;
    private long _cachedRenderedTick;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint ItemCtorDelegate(nint thisPtr);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ItemCursorCallbackDelegate(nint instance, int newCursor);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void SetTextDelegate(nint widget, nint keyPtr, nint textPtr);
}
