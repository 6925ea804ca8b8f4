/*
 * Announces the battle skill list from a per-frame native hook located by byte signature. Each
 * frame, OnFrameInner reads the list's state and cursor. While the state is interactive, it speaks
 * the skill under the cursor: with a header on the first frame of a session, and again on every
 * cursor move. The current state is published for other handlers. OnScreenClosed and
 * RequestReannounce reset the tracking, so the next interactive frame speaks again with the
 * header.
 */
using System;
using System.Text;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class BattleSkillHandler : TickHandler {
    private const int OFF_STATE = 0x68;
    private const int OFF_CURSOR = 0x774;
    private const int OFF_VEC_BEGIN = 0x620;
    private const int OFF_VEC_END = 0x628;
    private const int VEC_ENTRY_STRIDE = 20;
    private const int ENTRY_OFF_SKILL_ID = 0x00;
    private const int ENTRY_OFF_CELL_INDEX = 0x10;
    private const int STATE_INTERACTIVE = 3;
    public const int STATE_INTERACTIVE_PUBLIC = STATE_INTERACTIVE;
    public const int STATE_TARGET_SCREEN = 8;
    /// <summary>
    /// -1 means no previous frame. _currentState is volatile so that readers going through the
    /// public properties see the latest write.
    /// </summary>
    private int _lastState = -1;
    private int _lastCursor = -1;
    private volatile int _currentState = -1;
    /// <summary>
    /// Set once the list has been announced since it last became interactive; cleared when the
    /// state leaves interactive.
    /// </summary>
    private bool _announcedThisSession;

    protected override string HandlerName => "BattleSkill";
    protected override string TickSignature =>
        "48 89 5C 24 10 55 56 57 41 56 41 57 48 83 EC 50 0F 29 74 24 40 0F 28 F1 48 8B F9 C6 84 24 80 00 00 00 01 E8 ?? ?? ?? ??";

    public int CurrentState => _currentState;
    public bool IsTargetScreenOpen => _currentState == STATE_TARGET_SCREEN;
    public bool IsListInteractive => _currentState == STATE_INTERACTIVE;

    public void RequestReannounce() { _announcedThisSession = false; _lastCursor = -1; }

    /// <summary>
    /// Skill data is loaded only after the base hook installs; a failed install returns false
    /// without loading it.
    /// </summary>
    public bool Install(Reloaded.Hooks.Definitions.IReloadedHooks hooks) {
        if (!base.Install(hooks)) return false;
        Data.BattleSkillData.EnsureLoaded();
        return true;
    }

    protected override void OnFrameInner(nint thisPtr, nint param2) {
        int state = ReadField<int>(thisPtr, OFF_STATE);
        int cursor = ReadField<int>(thisPtr, OFF_CURSOR);
        _currentState = state;
        if (state != _lastState) Logger.Log(HandlerName, $"state {_lastState} -> {state} cursor={cursor}");

        bool nowInteractive = state == STATE_INTERACTIVE;
        bool wasInteractive = _lastState == STATE_INTERACTIVE;
        if (nowInteractive) {
            // Speaks on the first interactive frame of a session and on any later cursor change. A
            // _lastCursor of -1 right after a reset keeps the cursor test from firing, leaving
            // that frame's announcement to the session flag.
            if (!_announcedThisSession || (_lastCursor >= 0 && cursor != _lastCursor)) {
                bool withHeader = !_announcedThisSession;
                _announcedThisSession = true;
                AnnounceSkill(thisPtr, cursor, withHeader);
            }
        } else if (wasInteractive) {
            // Leaving the interactive state, for example for the target screen, clears the session
            // flag, so returning speaks the list again with its header.
            _announcedThisSession = false;
        }

        _lastState = state;
        _lastCursor = cursor;
    }

    protected override void OnScreenClosed() {
        _lastState = -1;
        _currentState = -1;
        _lastCursor = -1;
        _announcedThisSession = false;
    }

    /// <summary>
    /// Treats begin/end pointers as a vector of 20-byte entries. Returns the skill id at the
    /// cursor's cell, its 1-based position and the entry count. A null or empty vector, a byte size
    /// that is not a multiple of 20, or more than 16 entries gives (0, 0, 0).
    /// </summary>
    private unsafe (int skillId, int position, int total) ReadSkillVector(nint thisPtr, int cursor) {
        nint begin = ReadPtr(thisPtr, OFF_VEC_BEGIN);
        nint end = ReadPtr(thisPtr, OFF_VEC_END);
        if (begin == IntPtr.Zero || begin == end) return (0, 0, 0);

        long byteSize = end.ToInt64() - begin.ToInt64();
        if (byteSize <= 0 || byteSize % VEC_ENTRY_STRIDE != 0) return (0, 0, 0);
        int count = (int)(byteSize / VEC_ENTRY_STRIDE);
        if (count > 16) return (0, 0, 0);

        int skillId = 0;
        int position = 0;
        bool foundCurrent = false;
        int targetCell = cursor;
        for (int i = 0; i < count; i++) {
            byte* entry = (byte*)begin + i * VEC_ENTRY_STRIDE;
            int cellIndex = *(int*)(entry + ENTRY_OFF_CELL_INDEX);
            int id = *(int*)(entry + ENTRY_OFF_SKILL_ID);
            // Position counts entries with a lower cell index, so memory order does not matter:
            // cells 0, 5, 2 with cursor 5 give position 3 of 3. A cursor matching no cell gives
            // skill 0 and position 0.
            if (cellIndex == targetCell) { skillId = id; foundCurrent = true; }
            else if (cellIndex < targetCell) position++;
        }
        return (skillId, foundCurrent ? position + 1 : 0, count);
    }

    private void AnnounceSkill(nint thisPtr, int cursor, bool withHeader) {
        var (skillId, position, total) = ReadSkillVector(thisPtr, cursor);
        var sb = new StringBuilder();
        if (withHeader) sb.Append("Skills, ");
        var capture = TextCapture.Instance;
        // Names come from captured game text. Without a name, a positive id is spoken as a number,
        // and id 0 as Empty.
        string? name = skillId > 0 ? capture?.LookupTextById("skill_name", skillId) : null;
        if (!string.IsNullOrEmpty(name)) {
            sb.Append(name);
            var skill = Data.BattleSkillData.Get(skillId);
            if (skill != null && skill.TargetType > 0) {
                string? targetLabel = capture?.LookupTextById("skill_auto_explanation", skill.TargetType);
                if (!string.IsNullOrEmpty(targetLabel)) {
                    // Surrounding brackets are removed, so a label "[X]" is spoken as X.
                    string stripped = targetLabel.Trim().TrimStart('[').TrimEnd(']').Trim();
                    if (!string.IsNullOrEmpty(stripped)) sb.Append($", {stripped}");
                }
            }
            // Power is spoken with the element name when one resolves, otherwise on its own. A
            // positive SP cost follows.
            if (skill != null && skill.Power > 0) {
                string element = "";
                if (skill.Element > 0) element = capture?.LookupTextById("element", skill.Element) ?? "";
                if (!string.IsNullOrEmpty(element)) sb.Append($", {element} attack at power {skill.Power}");
                else sb.Append($", power {skill.Power}");
            }
            if (skill != null && skill.SpCost > 0) sb.Append($", SP {skill.SpCost}");
        } else if (skillId > 0) sb.Append($"Skill {skillId}");
        else sb.Append("Empty");
        // The position suffix is added only when the cursor matched an entry.
        if (total > 0 && position > 0) sb.Append($", {position} of {total}");
        Announce(sb.ToString(), true);
    }

}
