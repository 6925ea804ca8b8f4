/*
 * Drives each vtable-hooked menu handler against zeroed unmanaged blocks shaped like the game's
 * objects, then compares the exact lines Heard collected. Each test fills text tables through
 * Native.Text, builds an instance with Open, writes state, cursor and text fields, and calls
 * OnFrame between edits as the frame loop would. Expected lists carry "[stop]" wherever a new
 * announcement cut off the one before it. Handlers, native blocks and the speech output live as
 * long as one test and are released in Dispose.
 */
using System.Runtime.InteropServices;
using System.Text;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The vtable-hooked menus and windows (difficulty, character select, name entry, talk choices,
/// save/load, yes/no, info), each driven as the program drives it: the game's Initialize detour
/// records the instance and DX11Hook calls OnFrame once a frame.
/// </summary>
public sealed class MenuWindowTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor, so speech settings and the output file exist
    /// before any handler opens; xUnit builds a new instance per test, giving each test its own
    /// output and blocks.
    /// </summary>
    private readonly Heard _heard = new();
    private readonly Native _native = new();
    /// <summary>
    /// Only handlers opened through Open land here; a handler set up another way must be disposed
    /// by its test.
    /// </summary>
    private readonly List<MenuHandler> _handlers = [];

    /// <summary>
    /// Native.Text keeps its tables in static storage, so these hints stay in place across tests;
    /// keys are "key_help_" plus the four-digit code.
    /// </summary>
    public MenuWindowTests()
    {
        // The game's button hints, as the key help table words them.
        foreach (var (key, text) in new[] { ("0001", "Confirm"), ("0002", "Back"), ("0011", "Yes"), ("0012", "No"),
                     ("0025", "Delete Data"), ("0033", "Log"), ("0058", "Enter Name"), ("0059", "Restore Default") })
            Native.Text("key_help_text", "key_help_" + key, text);
    }

    public void Dispose()
    {
        // Disposing releases each open menu's share of the shared background cover.
        foreach (MenuHandler handler in _handlers) handler.Dispose();
        // Handlers are disposed before the blocks their recorded instances point into are freed,
        // and speech is closed last.
        _native.Dispose();
        _heard.Dispose();
    }

    /// <summary>
    /// An instance of the handler's class in fresh memory, as the program has it: the class bound
    /// at install, and the game's Initialize detour recording the instance.
    /// </summary>
    private nint Open(MenuHandler handler, int size)
    {
        // The block starts with NativeMenus.Vtable at 0, the class the handler is told to expect
        // on the next line.
        nint menu = _native.Menu(size);
        Native.Member(handler, "_expectedVftable", NativeMenus.Vtable);
        Native.Member(handler, "_installed", true);
        // A no-op original lets InitDetour run its recording without any game code behind it.
        Native.Function(handler, "_initHook", (Action<nint>)(_ => { }));
        Native.Call(handler, "InitDetour", menu);
        _handlers.Add(handler);
        return menu;
    }

    /// <summary>A list controller whose transition (at +0x18) walks 16-byte entries with the payloads.</summary>
    private nint List(int cursor, params nint[] payloads)
    {
        // The transition block is 0x24 bytes so the int cursor at 0x20 fits; each entry is 16
        // bytes with its payload at +8.
        nint list = _native.Block(0x20), transition = _native.Block(0x24), entries = _native.Block(payloads.Length * 16);
        for (int i = 0; i < payloads.Length; i++) Native.Set(entries, i * 16 + 8, payloads[i]);
        Native.Set(transition, 0x08, entries);
        // The end pointer lies one past the last entry, 48 bytes after the start for three
        // payloads, which the tests hear as "of 3".
        Native.Set(transition, 0x10, entries + payloads.Length * 16);
        // Tests move the focus by rewriting this cursor between frames.
        Native.Set(transition, 0x20, cursor);
        Native.Set(list, 0x18, transition);
        return list;
    }

    private nint Difficulty(DifficultySelectHandler handler)
    {
        // Only the first mode has an explanation; the second, being locked, is read with the lock
        // text instead.
        Native.Text("common_message", "ui_title_0100", "Difficulty");
        Native.Text("common_message", "ui_difficulty_name_01", "Normal");
        Native.Text("common_message", "ui_difficulty_explanation_01", "For most players");
        Native.Text("common_message", "ui_difficulty_name_02", "Hard");
        Native.Text("common_message", "ui_difficulty_lock", "Clear the game to unlock");
        // Two 0x88-byte mode records sit between the begin and end pointers at 0xA0 and 0xA8, and
        // state 3 at 0x40 is the one the handler reads.
        nint menu = Open(handler, 0xC0), modes = _native.Block(2 * 0x88);
        Native.Set(menu, 0x40, 3);
        Native.Set(menu, 0xA0, modes);
        Native.Set(menu, 0xA8, modes + 2 * 0x88);
        Native.Set<byte>(modes, 0x88 + 0x85, 1); // the second mode is locked
        return menu;
    }

    /// <summary>The game's SetMessage built <paramref name="message"/> into the window; the handler's source captures it.</summary>
    private void Capture(MenuHandler handler, nint window, string message)
    {
        // The window's layout pointer at 0x18 holds one node named "textMsg" carrying the message.
        Native.Set(window, 0x18, _native.Layout(("textMsg", message)));
        var text = (MessageTextSource)Native.Read(handler, "_text")!;
        // Called as the SetMessage hook would, once the window's text has been built.
        text.CaptureBuilt(window, MessageTextSource.Layout.Window, built: true);
    }

    [Fact]
    public void DifficultyNamesTheScreenThenEachModeAndALockedModeItsLock()
    {
        var handler = new DifficultySelectHandler();
        nint menu = Difficulty(handler);

        // The first frame reads the title and the focused mode; moving the focus to 1 at 0xB8 cuts
        // that off and reads the locked mode as "2 of 2".
        handler.OnFrame();
        Native.Set(menu, 0xB8, 1);
        handler.OnFrame();

        Assert.Equal(["Difficulty", "Normal, For most players, 1 of 2", "[stop]", "Hard, Clear the game to unlock, 2 of 2"],
            _heard.Lines());
    }

    [Fact]
    public void AMenuIsReadOnlyInItsStateOnceWhileUnchangedAndAnewAfterItClosed()
    {
        var handler = new DifficultySelectHandler();
        nint menu = Difficulty(handler);

        Native.Set(menu, 0x40, 2); // still fading in
        // At state 2 nothing is spoken; at 3 the menu is read once, and the repeated frame adds
        // nothing.
        handler.OnFrame();
        Assert.Empty(_heard.Lines());
        Native.Set(menu, 0x40, 3);
        handler.OnFrame();
        handler.OnFrame();
        Assert.True(MenuHandler.IsBackgroundCovered);
        // State 4 closes the menu and releases the background cover; returning to 3 reads it again
        // from the title.
        Native.Set(menu, 0x40, 4);
        handler.OnFrame();
        Assert.False(MenuHandler.IsBackgroundCovered);
        Native.Set(menu, 0x40, 3);
        handler.OnFrame();

        Assert.Equal(["Difficulty", "Normal, For most players, 1 of 2", "[stop]", "Difficulty", "Normal, For most players, 1 of 2"],
            _heard.Lines());
    }

    [Fact]
    public void AnInstanceThatNoLongerHoldsItsClassIsDroppedUntilTheGameConstructsOneAgain()
    {
        var handler = new DifficultySelectHandler();
        nint menu = Difficulty(handler);
        handler.OnFrame();

        // Once the first word no longer matches, the instance is dropped, and restoring the
        // vftable alone does not bring it back; only a fresh InitDetour does.
        Native.Set(menu, 0, NativeMenus.Vtable + 0x100); // freed and reused by another class
        handler.OnFrame();
        Assert.False(handler.IsOpen);
        Native.Set(menu, 0, NativeMenus.Vtable);
        handler.OnFrame();
        Assert.False(handler.IsOpen);
        Native.Call(handler, "InitDetour", menu);
        handler.OnFrame();

        Assert.Equal(["Difficulty", "Normal, For most players, 1 of 2", "[stop]", "Difficulty", "Normal, For most players, 1 of 2"],
            _heard.Lines());
    }

    [Fact]
    public void CharacterSelectIntroducesTheCardsReadsTheFocusedOneAndHoldsOffAfterANameConfirm()
    {
        Native.Text("common_message", "ui_playerselect_0010", "Choose your agent");
        Native.Text("common_message", "ui_playerselect_0020", "agent");
        Native.Text("char_name", "char_MALE_AGENT", "Kai");
        Native.Text("char_name", "char_FEMALE_AGENT", "Mia");
        var handler = new CharacterSelectHandler();
        // The setup hook's original does nothing, so SetupDetour only records the cards block.
        Native.Function(handler, "_setupHook", (Action<nint>)(_ => { }));
        nint cards = _native.Block(0x88);
        // State 3 at 0x48, the flag byte at 0x80 and focus index 1 at 0x7C put the second card, "2
        // of 2", under the cursor.
        Native.Set(cards, 0x48, 3);
        Native.Set<byte>(cards, 0x80, 1);
        Native.Set(cards, 0x7C, 1);
        Native.Call(handler, "SetupDetour", cards);

        handler.OnFrame();
        handler.OnFrame();
        // The name entry closed by confirm: the cards stay silent until they leave the foreground.
        Native.Static(typeof(RenameMenuHandler), "_closedByConfirm", true);
        // While the name-entry confirm holds them, the focus move to the first card is not spoken.
        Native.Set(cards, 0x7C, 0);
        handler.OnFrame();
        // Passing through state 5 and back to 4 has the cards introduced anew, title first, on the
        // first card.
        Native.Set(cards, 0x48, 5);
        handler.OnFrame();
        Native.Set(cards, 0x48, 4);
        handler.OnFrame();
        // Disposed here because SetupDetour, not Open, registered it.
        handler.Dispose();

        Assert.Equal(["Choose your agent", "ADAMAS Identification Card, Agent ID 14732542, Name Mia agent, 2 of 2",
            "[stop]", "Choose your agent", "ADAMAS Identification Card, Agent ID 14732541, Name Kai agent, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void NameEntryReadsTheFieldWithItsButtonsThenEachCharacterTypedOrDeleted()
    {
        Native.Text("info_message", "info_message_playername", "Player name");
        var handler = new RenameMenuHandler();
        nint manager = _native.Block(0xB0);
        // Typing is followed through the manager's std::string at 0x90, captured through the
        // constructor hook by GetManagerDetour.
        _native.StdString(manager + 0x90, "Ka");
        Native.Function(handler, "_managerCtorHook", (Func<nint>)(() => manager));
        Native.Call(handler, "GetManagerDetour");
        nint menu = Open(handler, 0x200);
        Native.Set(menu, 0x58, 3);
        // The field's own std::string at 0x198 is empty, which the opening read words as "no
        // text".
        _native.StdString(menu + 0x198, "");

        handler.OnFrame();
        handler.OnFrame();
        _native.StdString(manager + 0x90, "Kai");
        // Adding "i" speaks just that character, and removing it speaks the removed "i" again.
        handler.OnFrame();
        _native.StdString(manager + 0x90, "Ka");
        handler.OnFrame();
        Native.Set(menu, 0x58, 9); // closed: the info window may speak again
        handler.OnFrame();

        Assert.Equal(["Player name", "no text. X button Enter Name, Y button Restore Default, A button Confirm, B button Back",
            "[stop]", "i", "[stop]", "i"], _heard.Lines());
    }

    [Fact]
    public void TalkChoicesReadTheFocusedChoiceWithTheButtonsOnOpeningThenEachMove()
    {
        var handler = new TalkChoicesHandler();
        // Eleven 520-byte text slots start at 0x2A8; each choice's uint at +8 names its slot,
        // giving slots 2, 5 and 10.
        nint menu = Open(handler, 0x2A8 + 11 * 520), yes = _native.Block(12), no = _native.Block(12), past = _native.Block(12);
        Native.Set(menu, 0x68, 4);
        Native.Set(yes, 8, 2u);
        Native.Set(no, 8, 5u);
        Native.Set(past, 8, 10u); // one past the ten slots: the bytes after the last slot are no choice
        // Eight bytes are copied with no terminator; the zeroed block after them ends the string.
        Marshal.Copy(Encoding.UTF8.GetBytes("Let's go"), 0, menu + 0x2A8 + 2 * 520, 8);
        Marshal.Copy(Encoding.UTF8.GetBytes("Not yet"), 0, menu + 0x2A8 + 5 * 520, 7);
        Marshal.Copy(Encoding.UTF8.GetBytes("Beyond"), 0, menu + 0x2A8 + 10 * 520, 6);
        nint list = List(0, yes, no, past);
        Native.Set(menu, 0xC0, list);

        // The opening read adds the button hints; the repeated frame with the cursor unmoved stays
        // silent, and the third choice is heard only as "3 of 3".
        handler.OnFrame();
        Native.Set(Native.Get<nint>(list, 0x18), 0x20, 1);
        handler.OnFrame();
        handler.OnFrame();
        Native.Set(Native.Get<nint>(list, 0x18), 0x20, 2);
        handler.OnFrame();

        Assert.Equal(["Let's go, 1 of 3. D-pad Right Log, A button Confirm", "[stop]", "Not yet, 2 of 3", "[stop]", "3 of 3"], _heard.Lines());
    }

    [Fact]
    public void SaveSlotsReadTheirRecordAndOnlyDeletableSlotsTheDeleteButton()
    {
        // These tables are keyed by row id, looked up as the id's decimal text.
        Native.Text("common_message", "751", "Load");
        Native.Text("common_message", "1009", "Autosave");
        Native.Text("common_message", "ui_difficulty_name_02", "Hard");
        Native.Text("field_name", "10005", "Harbor");
        var handler = new SaveLoadMenuHandler();
        nint menu = Open(handler, 0x1B0), autosave = _native.Block(0xAC), other = _native.Block(0xAC);
        Native.Set(menu, 0xB8, 6);
        Native.Set(menu, 0x1A8, 1); // loading: the autosave cannot be deleted
        Native.Set(autosave, 0x00, 2);
        Marshal.Copy(Encoding.UTF8.GetBytes("Mia"), 0, autosave + 0x18, 3);
        // 3725 seconds is 1 hour and 125 seconds, spoken as "1 hour 2 minutes".
        Native.Set(autosave, 0x58, 3725.0);
        Native.Set(autosave, 0x60, 200);
        Native.Set(autosave, 0x64, 5);
        Native.Set(autosave, 0x80, 1);
        // Year, month, day, hour and minute, spoken as "March 5 2024, saved 9 05".
        foreach (var (offset, value) in new[] { (0x98, 2024), (0x9C, 3), (0xA0, 5), (0xA4, 9), (0xA8, 5) })
            Native.Set(autosave, offset, value);
        Native.Set(other, 0x00, 2);
        nint first = _native.Block(24), second = _native.Block(24);
        // The first entry keeps slot 0 and is read as the autosave; the second names slot 3 at
        // 0x08 and points at an all-zero record.
        Native.Set(first, 0x10, autosave);
        Native.Set(second, 0x08, 3);
        Native.Set(second, 0x10, other);
        nint list = List(0, first, second);
        Native.Set(menu, 0x160, list);

        handler.OnFrame();
        handler.OnFrame();
        Native.Set(Native.Get<nint>(list, 0x18), 0x20, 1);
        handler.OnFrame();

        Assert.Equal(["Load",
            "Autosave, Mia, Hard, cleared, location Harbor, March 5 2024, saved 9 05, play time 1 hour 2 minutes, 1 of 2",
            "[stop]", "Slot 3, saved 0 00, play time 0 minutes, 2 of 2, Menu button Delete Data"], _heard.Lines());
    }

    [Fact]
    public void YesNoAsksTheCapturedQuestionWithItsAnswersAndAsksAgainForEachNewMessage()
    {
        var handler = new YesNoWindowHandler();
        nint menu = Open(handler, 0x68), window = _native.Block(0x30);
        // State 5 at 0x60 is the one in which the question is asked.
        Native.Set(menu, 0x60, 5);
        Capture(handler, window, "Load this data?");

        // The first frame asks the question and its answers, the second adds nothing, and a newly
        // captured message is asked in full.
        handler.OnFrame();
        handler.OnFrame();
        Capture(handler, window, "Delete this data?");
        handler.OnFrame();

        Assert.Equal(["Load this data?", "A button Yes, B button No", "[stop]", "Delete this data?", "A button Yes, B button No"],
            _heard.Lines());
    }

    [Fact]
    public void InfoWindowSpeaksEachNewMessageOnceAfterTheWindowWasSeenHidden()
    {
        var handler = new InfoWindowHandler();
        nint menu = Open(handler, 0x1A0), window = _native.Block(0x30);
        Capture(handler, window, "Data saved.");

        // The first frame stays silent because the window was already showing; byte 414 at 1 is
        // the hidden state that must be seen before a message is spoken.
        handler.OnFrame(); // already showing when first seen
        Native.Set<byte>(menu, 414, 1);
        handler.OnFrame();
        // Shown again, the captured message is spoken once, the next frame adds nothing, and a new
        // capture interrupts it.
        Native.Set<byte>(menu, 414, 0);
        handler.OnFrame();
        handler.OnFrame();
        Capture(handler, window, "Received a key.");
        handler.OnFrame();

        Assert.Equal(["Data saved.", "[stop]", "Received a key."], _heard.Lines());
    }
}
