/*
 * Announces the difficulty selection menu once it is interactive and its mode vector is valid. The
 * screen title is spoken on open, and each change of the cursor speaks the difficulty name, its
 * description or the lock text, and its position. _lastCursor suppresses repeats and is reset on
 * open, close and instance reset.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>UIDifficultySelectMenu handler — announces difficulty name on cursor change.</summary>
internal sealed class DifficultySelectHandler : MenuHandler
{
    // From class markup:
    //   m_state               int   @ 0x40  (3 = FinishInit / fully interactive)
    //   m_unlockMode (std::vector<S_UI_UNLOCK_MODE_DATA>) @ 0xA0..0xB0
    //   m_unlockCursor        int   @ 0xB8
    //   sizeof(S_UI_UNLOCK_MODE_DATA) == 0x88
    private const int OFF_STATE = 0x40;
    private const int OFF_MODES_BEGIN = 0xA0;
    private const int OFF_MODES_END = 0xA8;
    private const int OFF_CURSOR = 0xB8;
    private const int MODE_ENTRY_SIZE = 0x88;        // 136
    private const int ENTRY_OFF_LOCKED = 0x85;       // bool in S_UI_UNLOCK_MODE_DATA
    private const uint STATE_INTERACTIVE = 3;
    private const int MAX_MODES = 16;

    /// <summary>
    /// Last cursor announced; -1 forces the next valid cursor to be spoken.
    /// </summary>
    private int _lastCursor = -1;

    protected override string Name => "Difficulty";
    protected override string ClassName => "UIDifficultySelectMenu";

    protected override bool IsActive(nint thisPtr)
    {
        if (ReadField<uint>(thisPtr, OFF_STATE) != STATE_INTERACTIVE) return false;
        // The menu counts as active only when the state is 3 and the mode vector passes
        // TryReadModes.
        return TryReadModes(thisPtr, out _, out _);
    }

    protected override void OnOpen(nint thisPtr)
    {
        // Reset before the first announcement so the initial cursor is always spoken.
        _lastCursor = -1;
        var title = TextCapture.Instance?.LookupText("common_message", "ui_title_0100");
        if (!string.IsNullOrWhiteSpace(title)) AnnounceHeader(title);
        AnnounceCursor(thisPtr);
    }

    protected override void OnTick(nint thisPtr)
    {
        AnnounceCursor(thisPtr);
    }

    protected override void OnClose()
    {
        _lastCursor = -1;
    }

    protected override void OnInstanceReset()
    {
        _lastCursor = -1;
    }

    private void AnnounceCursor(nint thisPtr)
    {
        if (!TryReadModes(thisPtr, out var begin, out var count)) return;
        var cursor = ReadField<int>(thisPtr, OFF_CURSOR);
        // Cursors outside 0..count-1 are ignored, and _lastCursor is left as it was.
        if (cursor < 0 || cursor >= count) return;
        if (cursor == _lastCursor) return;
        _lastCursor = cursor;

        var capture = TextCapture.Instance;
        // Keys are 1-based and two digits wide; cursor 0 gives "ui_difficulty_name_01".
        var nameKey = $"ui_difficulty_name_{cursor + 1:D2}";
        var descKey = $"ui_difficulty_explanation_{cursor + 1:D2}";

        // A locked entry keeps its name but speaks the lock text in place of the description.
        var hasLock = ReadField<byte>(begin + cursor * MODE_ENTRY_SIZE, ENTRY_OFF_LOCKED) != 0;
        string? name;
        string? desc;
        if (!hasLock)
        {
            name = capture?.LookupText("common_message", nameKey);
            desc = capture?.LookupText("common_message", descKey);
        }
        else
        {
            name = capture?.LookupText("common_message", nameKey);
            desc = capture?.LookupText("common_message", "ui_difficulty_lock");
        }

        var parts = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(name)) parts.Add(name);
        if (!string.IsNullOrWhiteSpace(desc)) parts.Add(desc);
        // The position is always included, for example "1 of 2", even when both lookups come back
        // blank.
        parts.Add($"{cursor + 1} of {count}");
        AnnounceItem(string.Join(", ", parts));
    }

    /// <summary>
    /// Derives the entry count from the vector's begin and end pointers and rejects any layout that
    /// does not fit whole entries.
    /// </summary>
    private bool TryReadModes(nint thisPtr, out nint begin, out int count)
    {
        begin = 0;
        count = 0;
        var end = ReadPtr(thisPtr, OFF_MODES_END);
        begin = ReadPtr(thisPtr, OFF_MODES_BEGIN);
        if (begin == nint.Zero || end.ToInt64() <= begin.ToInt64()) return false;
        long span = end.ToInt64() - begin.ToInt64();
        // The span must be a whole number of entries; for example, 0x110 bytes gives 272 / 136 = 2
        // modes.
        if (span % MODE_ENTRY_SIZE != 0) return false;
        count = (int)(span / MODE_ENTRY_SIZE);
        // Counts above MAX_MODES are rejected as implausible.
        if (count <= 0 || count > MAX_MODES) return false;
        // The whole entry array must be readable before any entry is dereferenced.
        return SafeMemory.IsReadable(begin, count * MODE_ENTRY_SIZE);
    }
}
