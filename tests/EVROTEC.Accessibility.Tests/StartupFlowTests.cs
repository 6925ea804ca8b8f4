/*
 * Drives each start-up menu handler against native-style memory blocks built by the test. The menu
 * state and the handler's fields are written at byte offsets, then Frame is called once per
 * simulated frame. The test asserts the lines spoken across those frames. Texts registered under a
 * file and key are what a handler gets when it looks that key up. A change of screen between
 * frames shows up as a "[stop]" before the new screen's lines.
 */
using EVROTEC.Accessibility.Handlers;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The start-up flow's menus read from their native structures through their handlers' detours:
/// launch logos, the opening sequence, the language selector, the consent sheets, the title screen.
/// </summary>
public sealed class StartupFlowTests : IDisposable
{
    private readonly Native _native = new();
    private readonly Heard _heard = new();

    public void Dispose()
    {
        _heard.Dispose();
        _native.Dispose();
    }

    /// <summary>An open menu of the handler's class, <paramref name="size"/> bytes.</summary>
    private nint Open(NativeMenuHandler handler, int size)
    {
        // The size must cover every offset the test writes later; for the title screen a pointer
        // at 376 needs 376 + 8 = 384 bytes.
        nint menu = _native.Menu(size);
        // Registers the block with the handler's installed hooks as an open menu before any Frame
        // call reads it.
        NativeMenus.Installed(handler).Open(menu);
        return menu;
    }

    [Fact]
    public void LaunchLogoIsNamedOnlyOnTheFirstStepOfItsShowingStateAndAnUnknownIndexStaysSilent()
    {
        var handler = new LaunchLogoHandler();
        nint menu = Open(handler, 424);
        NativeMenus.State(menu, 80, 4);
        // Only the first frame is spoken: step 1 with index 2 names the logo, and the step-0
        // frames stay silent, including the one with the unknown index 7.
        foreach (var (step, index) in new[] { (1, 2), (0, 1), (0, 7) })
        {
            Native.Set(menu, 416, step);
            Native.Set(menu, 408, index);
            handler.Frame(menu);
        }

        Assert.Equal(new[] { "Publisher logo" }, _heard.Lines());
        Assert.False(handler.IsOpen);
    }

    [Fact]
    public void DisclaimerIsSpokenOnceOverItsThreeStepsThenTheAutosavePromptWithItsTitle()
    {
        Native.Text("common_message", "ui_launch_0010", "Read this first");
        Native.Text("common_message", "ui_launch_0020", "Autosave");
        Native.Text("common_message", "ui_launch_0030", "Do not switch off");
        var handler = new LaunchHandler();
        nint menu = Open(handler, 224);
        NativeMenus.State(menu, 136, 4);
        // Steps 1 to 3 of state 4 all show the disclaimer, yet it is spoken once.
        foreach (int step in new[] { 1, 2, 3 })
        {
            Native.Set(menu, 216, step);
            handler.Frame(menu);
        }
        // Moving to state 5 counts as a new screen, so the disclaimer is cut off and the prompt is
        // read as its title followed by its body.
        NativeMenus.State(menu, 136, 5);
        Native.Set(menu, 216, 1);
        handler.Frame(menu);

        Assert.Equal(new[] { "Read this first", "[stop]", "Autosave", "Do not switch off" }, _heard.Lines());
    }

    [Fact]
    public void BrightnessSpeaksItsInstructionsOnceThenOnlyTheLevelAsItChanges()
    {
        var handler = new LaunchHandler();
        nint menu = Open(handler, 224), brightness = _native.Block(32);
        NativeMenus.State(menu, 136, 8);
        Native.Set(menu, 216, 1);
        // The calibration sheet is reached through a pointer at 192, and the sheet holds its
        // layout at offset 24.
        Native.Set(menu, 192, brightness);
        (string, string)[] Calibration(string level) =>
            [("textLightNum", level), ("textIndex", "Brightness"), ("textBody", "Adjust until faint"), ("textKeyHelp", "Left and right")];
        Native.Set(brightness, 24, _native.Layout(Calibration("5")));
        handler.Frame(menu);
        Native.Set(brightness, 24, _native.Layout(Calibration("6")));
        handler.Frame(menu);

        // The first frame speaks the heading, then the body and key help joined by a comma, then
        // the level. Changing the level from 5 to 6 only cuts off and speaks the new level.
        Assert.Equal(new[] { "Brightness", "Adjust until faint, Left and right", "5", "[stop]", "6" }, _heard.Lines());
    }

    [Fact]
    public void LanguageSelectorReadsTheRowUnderTheCursorWithItsPositionOnlyWhileSelecting()
    {
        var handler = new LangSelectHandler();
        nint menu = Open(handler, 184);
        string[] languages = ["English", "Français"];
        // State 2 is silent. In state 3 the row under the cursor is read with its position, row +
        // 1 of the cursor's count of 2.
        foreach (var (state, row) in new[] { (2, 1), (3, 0), (3, 1) })
        {
            NativeMenus.State(menu, 64, state);
            Native.Set(menu, 168, _native.Cursor(row, 2, _native.Row(10 + row)));
            // The cursor's row entry and the pool are both keyed by 10 + row, so the handler finds
            // each row's text through the pool.
            Native.Set(menu, 176, _native.Pool(10 + row, _native.Parts(40, ("textMenu", languages[row]))));
            handler.Frame(menu);
        }

        Assert.Equal(new[] { "English, 1 of 2", "[stop]", "Français, 2 of 2" }, _heard.Lines());
    }

    [Fact]
    public void EachConsentDocumentIsAScreenOfItsOwnSoItsTitleIsSpokenAgain()
    {
        var handler = new ConsentHandler();
        nint menu = Open(handler, 0x70);
        NativeMenus.State(menu, 0x48, 3);
        Native.Set(menu, 0x58, _native.Parts(40, ("textKeyHelp", "Scroll with the stick")));
        // Documents 0 and 1 each get their title and the shared key help. Document 4 speaks
        // nothing, even though its title is set to "Unknown".
        foreach (var (document, title) in new[] { (0, "Terms of use"), (1, "Privacy policy"), (4, "Unknown") })
        {
            Native.Set(menu, 0x6C, document);
            Native.Set(menu, 0x60, _native.Parts(48, ("textTitle", title)));
            handler.Frame(menu);
        }

        Assert.Equal(new[] { "Terms of use", "Scroll with the stick", "[stop]", "Privacy policy", "Scroll with the stick" },
            _heard.Lines());
    }

    [Fact]
    public void TitleScreenSpeaksThePromptWithTheCopyrightThenTheEnabledMenuEntryByItsTextKey()
    {
        Native.Text("common_message", "ui_title_newgame", "New game");
        var handler = new TitleScreenHandler();
        nint menu = Open(handler, 384), holder = _native.Block(148), item = _native.Block(32);
        NativeMenus.State(menu, 296, 6);
        Native.Set(menu, 360, _native.Layout(("textTitleButton", "Press any button")));
        handler.Frame(menu);
        NativeMenus.State(menu, 296, 7);
        Native.Set(menu, 376, holder);
        // Places the entry's text key, with its terminating zero byte, at offset 12 of the menu
        // item.
        System.Runtime.InteropServices.Marshal.Copy("ui_title_newgame\0"u8.ToArray(), 0, item + 12, 17);
        Native.Set(holder, 112, _native.Cursor(1, 3, item));
        // With the byte at holder + 140 still zero and the cursor on row 1, this state-7 frame
        // adds nothing.
        handler.Frame(menu);
        Native.Set<byte>(holder, 140, 1);
        Native.Set(holder, 112, _native.Cursor(0, 3, item));
        handler.Frame(menu);

        // After that byte is set to 1 and the cursor moves to row 0, the entry is read through its
        // registered text as position 1 of 3.
        Assert.Equal(new[] { "Title logo", "Copyright notice", "Press any button", "[stop]", "New game, 1 of 3" },
            _heard.Lines());
    }
}
