/**
 * TalkChoicesHandler -- Reads dialogue branch choices in conversations.
 *
 * State at +0x68 (uint32): 4 = interactive.
 * Cursor reads from the list controller's transition via ListCursor.
 */

using System.Text;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class TalkChoicesHandler : MenuHandler
{
    // ---- TalkChoicesSubsystem offsets -------------------------------------
    private const int OFF_STATE = 0x68;     // uint32 lifecycle (4 = interactive)
    private const int OFF_LIST = 0xC0;     // ListController*
    private const int OFF_LIST_TRANS = 0x18;     // ListTransition* (inside ListController)

    // ---- Option text ------------------------------------------------------
    private const int OFF_PAYLOAD_ID = 0x08; // within payload entry
    /// <summary>
    /// Choice id n lives at this + 0x2A8 + n*520.
    /// </summary>
    private const int OFF_CHOICES = 0x2A8; // declaration_list_text[10]
    private const int CHOICE_STRIDE = 520;   // bytes per text entry
    private const int CHOICE_TEXT_MAX = 512; // UTF-8 max length
    private const int MAX_CHOICE_ID = 10;    // valid indices: 0..9
    private const uint STATE_INTERACTIVE = 4;

    /// <summary>
    /// -1 means nothing has been spoken yet, so the next cursor read always announces.
    /// </summary>
    private int _lastCursor = -1;

    protected override string Name => "TalkChoices";
    protected override string? ClassName => "UITalkChoices";

    // ---- MenuHandler strategy overrides -----------------------------------

    protected override bool IsActive(nint thisPtr) =>
        ReadField<uint>(thisPtr, OFF_STATE) == STATE_INTERACTIVE;

    /// <summary>
    /// The open announcement queues without interrupting and appends the button hints.
    /// </summary>
    protected override void OnOpen(nint thisPtr)
    {
        _lastCursor = -1;
        Announce(thisPtr, false);
    }

    /// <summary>
    /// Each tick interrupts and skips the hints. Speech happens only when the cursor changes.
    /// </summary>
    protected override void OnTick(nint thisPtr)
    {
        Announce(thisPtr, true);
    }

    protected override void OnClose()
    {
        _lastCursor = -1;
    }

    protected override void OnInstanceReset()
    {
        _lastCursor = -1;
    }

    // ---- Cursor + text ----------------------------------------------------

    private void Announce(nint thisPtr, bool interrupt)
    {
        var listCtrl = ReadPtr(thisPtr, OFF_LIST);
        // 32 bytes must be readable before the transition pointer at +0x18 is read.
        if (!SafeMemory.IsReadable(listCtrl, sizeof(uint) * 8))
            return;

        if (!ListCursor.TryRead(ReadPtr(listCtrl, OFF_LIST_TRANS), out var cur))
            return;
        // The cursor is stored before the text is read, so an empty slot is not retried on later
        // ticks.
        if (cur.Cursor == _lastCursor) return;
        _lastCursor = cur.Cursor;

        // The position is one-based: cursor 0 with 3 total reads "1 of 3".
        var position = $"{cur.Cursor + 1} of {cur.Total}";

        var text = ReadChoice(thisPtr, cur.SelectedPayload());

        // When the choice text is missing, only the position is spoken.
        var announcement = string.IsNullOrWhiteSpace(text) ? position : text + ", " + position;
        if (!interrupt) announcement += ". " + Buttons();
        SpeechManager.Instance?.Speak(announcement, interrupt);
        Logger.Debug(Name, announcement);
    }

    // Returns null when the payload isn't mapped or the slot is empty.
    private static unsafe string? ReadChoice(nint thisPtr, nint payload)
    {
        // 12 readable bytes cover the uint id at +0x08.
        if (!SafeMemory.IsReadable(payload, sizeof(uint) * 3)) return null;
        uint id = *(uint*)((byte*)payload + OFF_PAYLOAD_ID);
        // Ids 10 and above are rejected. Id 3, for example, maps to this + 0x2A8 + 1560.
        if (id >= MAX_CHOICE_ID) return null;

        nint slot = thisPtr + OFF_CHOICES + (int)(id * CHOICE_STRIDE);
        if (!SafeMemory.IsReadable(slot, CHOICE_TEXT_MAX)) return null;

        byte* p = (byte*)slot;
        int len = 0;
        while (len < CHOICE_TEXT_MAX && p[len] != 0) len++;
        return len > 0 ? Encoding.UTF8.GetString(p, len) : null;
    }

    private static string Buttons()
    {
        var cap = TextCapture.Instance;
        // The English words are used when no capture exists or the lookup returns null.
        var log = cap?.LookupText("key_help_text", "key_help_0033") ?? "Log";
        var confirm = cap?.LookupText("key_help_text", "key_help_0001") ?? "Confirm";
        return $"{TextProcessor.DpadRightButton} {log}, {TextProcessor.ConfirmButton} {confirm}";
    }

}
