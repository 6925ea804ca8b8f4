/*
 * Announces the save or load slot list while the menu state equals STATE_BROWSING. OnOpen speaks a
 * Save or Load header from the mode field. Each tick, AnnounceCursor uses TryReadTrans to find the
 * list's trans block and validate the entry array and cursor. When the cursor has moved, it reads
 * the slot entry and its record. FormatSlot builds a comma-separated description from the record,
 * and each field helper returns null to drop implausible values. DeleteHint's button hint is added
 * only when it differs from the last one spoken.
 */
using System.Text;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class SaveLoadMenuHandler : MenuHandler
{
    private const int OFF_STATE = 0xB8;
    private const int STATE_BROWSING = 6;

    private const int OFF_MODE = 0x1A8;
    private const int OFF_LIST = 0x160;

    private const int OFF_LIST_TRANS = 0x18;
    private const int OFF_TRANS_BEGIN = 0x08;
    private const int OFF_TRANS_END = 0x10;
    private const int OFF_TRANS_CURSOR = 0x20;
    /// <summary>
    /// Entries are 16 bytes with the slot entry pointer at +8; the byte span from begin to end must
    /// be a positive multiple of this.
    /// </summary>
    private const int ENTRY_STRIDE = 16;

    private const int ENTRY_PAYLOAD = 0x08;

    private const int OFF_LD_SLOT = 0x08;
    private const int OFF_LD_RECORD = 0x10;
    private const int OFF_REC_STATE = 0x00;
    private const int OFF_REC_NAME = 0x18;
    private const int OFF_REC_PLAYTIME = 0x58;
    private const int OFF_REC_DIFFICULTY100 = 0x60;
    private const int OFF_REC_PLACE = 0x64;
    private const int OFF_REC_CLEARED = 0x80;
    private const int OFF_REC_YEAR = 0x98;
    private const int OFF_REC_MONTH = 0x9C;
    private const int OFF_REC_DAY = 0xA0;
    private const int OFF_REC_HOUR = 0xA4;
    private const int OFF_REC_MINUTE = 0xA8;

    /// <summary>
    /// Record state 2 is read as filled and 4 as corrupted; any other value is announced as no
    /// data.
    /// </summary>
    private const int REC_STATE_FILLED = 2;
    private const int REC_STATE_CORRUPTED = 4;

    /// <summary>
    /// Added to the record's place id to form the field_name message id, e.g. place 5 looks up
    /// 10005.
    /// </summary>
    private const int PLACE_ID_BASE = 10000;

    private const int MSG_SAVE = 750;
    private const int MSG_LOAD = 751;
    private const int MSG_AUTOSAVE = 1009;
    private const int MSG_NO_DATA = 1011;
    private const int MSG_CORRUPTED = 1012;

    private static readonly string[] MonthNames =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    ];

    /// <summary>
    /// Caps both the slot count read from memory and the number of bytes scanned for the save name.
    /// </summary>
    private const int MAX_SLOTS = 64;

    protected override string Name => "SaveLoad";
    protected override string ClassName => "UISaveLoadMenu";

    /// <summary>
    /// -1 never matches a valid cursor, so the first tick after open or close always announces.
    /// </summary>
    private int _lastCursor = -1;
    private string _lastButtonHint = string.Empty;

    protected override bool IsActive(nint thisPtr) =>
        ReadField<int>(thisPtr, OFF_STATE) == STATE_BROWSING;

    protected override void OnOpen(nint thisPtr)
    {
        _lastCursor = -1;
        _lastButtonHint = string.Empty;
        var mode = ReadField<int>(thisPtr, OFF_MODE);
        // Mode 0 is treated as save and any other value as load; blank lookups fall back to plain
        // English.
        AnnounceHeader(Message(mode == 0 ? MSG_SAVE : MSG_LOAD) ?? (mode == 0 ? "Save" : "Load"));
    }

    protected override void OnTick(nint thisPtr) => AnnounceCursor(thisPtr);

    protected override void OnClose()
    {
        _lastCursor = -1;
        _lastButtonHint = string.Empty;
    }

    protected override void OnInstanceReset() => OnClose();

    private void AnnounceCursor(nint thisPtr)
    {
        // Nothing is spoken unless the cursor changed; a failed read leaves _lastCursor unchanged,
        // so the slot is announced once reads succeed.
        if (!TryReadTrans(thisPtr, out var begin, out var cursor, out var total) || cursor == _lastCursor) return;

        // The entry pointer is read at begin + cursor*16 + 8, e.g. cursor 2 reads begin + 40.
        var entry = ReadPtr(begin + (nint)cursor * ENTRY_STRIDE, ENTRY_PAYLOAD);
        // 24 bytes covers the slot id at +8 and the record pointer at +16.
        if (!SafeMemory.IsReadable(entry, 24)) return;

        var slotId = ReadField<int>(entry, OFF_LD_SLOT);
        var record = ReadPtr(entry, OFF_LD_RECORD);
        var mode = ReadField<int>(thisPtr, OFF_MODE);

        // Set before formatting, so a slot is announced once even if its record changes while the
        // cursor stays.
        _lastCursor = cursor;
        var announcement = FormatSlot(slotId, record, cursor, total);

        // Moving between filled slots doesn't repeat the hint; an empty slot resets it to empty,
        // so the next filled slot speaks it again.
        var buttonHint = DeleteHint(mode, slotId, record);
        if (buttonHint != _lastButtonHint)
        {
            announcement += buttonHint;
            _lastButtonHint = buttonHint;
        }

        AnnounceItem(announcement);
    }

    private bool TryReadTrans(nint thisPtr, out nint begin, out int cursor, out int total)
    {
        begin = 0;
        cursor = 0;
        total = 0;

        var list = ReadPtr(thisPtr, OFF_LIST);
        // Each pointer is checked for readability before it is dereferenced; on failure the method
        // returns false and the outputs may be partly set.
        if (!SafeMemory.IsReadable(list, OFF_TRANS_CURSOR)) return false;

        var trans = ReadPtr(list, OFF_LIST_TRANS);
        if (!SafeMemory.IsReadable(trans, 36)) return false; // trans + 32 + int

        begin = ReadPtr(trans, OFF_TRANS_BEGIN);
        var span = (long)ReadPtr(trans, OFF_TRANS_END) - begin;
        // Example: a span of 48 gives 3 entries; a span of 0, a negative span or a span of 40 is
        // rejected.
        if (span <= 0 || span % ENTRY_STRIDE != 0) return false;

        total = (int)(span / ENTRY_STRIDE);
        if (total > MAX_SLOTS) return false;

        cursor = ReadField<int>(trans, OFF_TRANS_CURSOR);
        if (cursor < 0 || cursor >= total) return false;

        // The whole entry array must be readable before any entry is indexed.
        return SafeMemory.IsReadable(begin, total * ENTRY_STRIDE);
    }

    private string FormatSlot(int slotId, nint record, int cursor, int total)
    {
        // The counter is 1-based, so cursor 0 of 3 reads '1 of 3'; slot id 0 is named as the
        // autosave.
        var counter = $"{cursor + 1} of {total}";
        var name = slotId != 0 ? $"Slot {slotId}" : (Message(MSG_AUTOSAVE) ?? "Autosave");

        // The check spans up to the last int field, OFF_REC_MINUTE + 4; an unreadable record
        // yields only the name and counter.
        if (!SafeMemory.IsReadable(record, OFF_REC_MINUTE + 4)) return name + ", " + counter;

        var state = ReadField<int>(record, OFF_REC_STATE);
        if (state == REC_STATE_CORRUPTED) return $"{name}, {Message(MSG_CORRUPTED) ?? "Corrupted"}, {counter}";
        if (state != REC_STATE_FILLED) return $"{name}, {Message(MSG_NO_DATA) ?? "No Data"}, {counter}";

        // Fields are appended as name, difficulty, cleared, location, date, time and play time;
        // null or blank values are skipped together with their prefix.
        var sb = new StringBuilder(name);
        Append(sb, ReadName(record));
        Append(sb, Difficulty(record));
        if (ReadField<int>(record, OFF_REC_CLEARED) != 0) Append(sb, "cleared");
        Append(sb, Place(record), "location ");
        Append(sb, SavedDate(record));
        Append(sb, SavedTime(record), "saved ");
        Append(sb, PlayTime(record), "play time ");
        sb.Append(", ").Append(counter);
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, string? value, string prefix = "")
    {
        if (!string.IsNullOrWhiteSpace(value)) sb.Append(", ").Append(prefix).Append(value);
    }

    private static unsafe string? ReadName(nint record)
    {
        // Reads up to MAX_SLOTS bytes, stopping at a zero byte, decodes them as UTF-8 and trims
        // the result; an empty or all-whitespace name gives null.
        var chars = (byte*)record + OFF_REC_NAME;
        var length = 0;
        while (length < MAX_SLOTS && chars[length] != 0) length++;
        if (length == 0) return null;

        var name = Encoding.UTF8.GetString(chars, length).Trim();
        return name.Length == 0 ? null : name;
    }

    private static string? Difficulty(nint record)
    {
        // Integer division by 100, e.g. 300 gives 3 and looks up ui_difficulty_name_03; results
        // outside 1..7 are dropped.
        var value = ReadField<int>(record, OFF_REC_DIFFICULTY100) / 100;
        if (value is < 1 or > 7) return null;
        return TextCapture.Instance?.LookupText("common_message", $"ui_difficulty_name_{value:00}");
    }

    private static string? Place(nint record)
    {
        var place = ReadField<int>(record, OFF_REC_PLACE);
        return place <= 0 ? null : Clean(TextCapture.Instance?.LookupTextById("field_name", place + PLACE_ID_BASE));
    }

    private static string? SavedDate(nint record)
    {
        var year = ReadField<int>(record, OFF_REC_YEAR);
        var month = ReadField<int>(record, OFF_REC_MONTH);
        var day = ReadField<int>(record, OFF_REC_DAY);
        // Out-of-range parts drop the whole date; month 1 indexes MonthNames[0].
        if (year is < 1900 or > 9999 || month is < 1 or > 12 || day is < 1 or > 31) return null;
        return $"{MonthNames[month - 1]} {day} {year}";
    }

    private static string? SavedTime(nint record)
    {
        var minute = ReadField<int>(record, OFF_REC_MINUTE);
        var hour = ReadField<int>(record, OFF_REC_HOUR);
        if (hour is < 0 or > 23 || minute is < 0 or > 59) return null;
        // Minutes are zero-padded, so hour 9 and minute 5 read '9 05'.
        return $"{hour} {minute:00}";
    }

    private static string? PlayTime(nint record)
    {
        var seconds = ReadField<double>(record, OFF_REC_PLAYTIME);
        // The value is a double count of seconds; NaN, infinite, negative or very large values are
        // dropped.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds is < 0 or >= 1_000_000_000) return null;

        // Example: 3725.4 truncates to 3725, giving 1 hour and 2 minutes, spoken '1 hour 2
        // minutes'; under 60 seconds gives '0 minutes'.
        var whole = (int)seconds;
        var hours = whole / 3600;
        var minutes = whole % 3600 / 60;
        var h = hours switch { 0 => string.Empty, 1 => "1 hour", _ => $"{hours} hours" };
        var m = minutes switch { 0 => string.Empty, 1 => "1 minute", _ => $"{minutes} minutes" };

        if (h.Length == 0 && m.Length == 0) return "0 minutes";
        if (h.Length == 0) return m;
        if (m.Length == 0) return h;
        return h + " " + m;
    }

    private static string DeleteHint(int mode, int slotId, nint record)
    {
        if (!SafeMemory.IsReadable(record, OFF_REC_STATE + 4)) return string.Empty;

        var filled = ReadField<int>(record, OFF_REC_STATE) == REC_STATE_FILLED;
        // The hint is offered only for filled records, and not for slot 0 when mode is 1.
        if (!(filled && (mode != 1 || slotId != 0))) return string.Empty;

        var help = TextCapture.Instance?.LookupText("key_help_text", "key_help_0025") ?? "Delete Data";
        return ", " + TextProcessor.MenuButton + " " + help;
    }

    /// <summary>
    /// Passes lookups through Clean, so blank or placeholder text becomes null and the callers'
    /// English fallbacks apply.
    /// </summary>
    private static string? Message(int id) => Clean(TextCapture.Instance?.LookupTextById("common_message", id));

    /// <summary>Пустое и «No Text» объявлению не положено: это заглушка, не текст.</summary>
    private static string? Clean(string? text) =>
        string.IsNullOrWhiteSpace(text) || text == "No Text" ? null : text;
}
