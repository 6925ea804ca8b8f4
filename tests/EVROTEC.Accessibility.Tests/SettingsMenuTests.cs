/*
 * These tests drive the accessibility handlers against memory blocks laid out by hand with the
 * Native helpers, so each test writes pointers and integers at fixed offsets to imitate the game's
 * menus. The handlers' speech is collected by Heard and compared line by line. Some tests replace
 * the static Logger.Settings, and Dispose puts back the instance captured when the class was
 * built. A scratch folder is created for each test instance and deleted in Dispose.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The options menu with the mod's own Accessibility category and its reset and error dialogs, the
/// settings that category edits, the music settings menu and the evolution-music replacement.
/// </summary>
public sealed class SettingsMenuTests : IDisposable
{
    private readonly Native _native = new();
    private readonly Heard _heard = new();
    /// <summary>
    /// Captured before any test swaps the static, so Dispose can restore it even after a test
    /// installs settings of its own.
    /// </summary>
    private readonly ModSettings _settings = Logger.Settings;
    /// <summary>
    /// A fresh temporary directory per instance, which keeps each settings file isolated; it is
    /// removed recursively in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        // The static is restored first, so a failing helper disposal later in this method cannot
        // leave a test's settings installed.
        Native.Static(typeof(Logger), "Settings", _settings);
        _heard.Dispose();
        _native.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>The category list component's class, as the extension's anchors give it.</summary>
    private const nuint CategoryComponent = 0x7300;

    /// <summary>
    /// The options menu in <paramref name="state"/>: its title, a category list of
    /// <paramref name="shown"/> rows with the cursor on <paramref name="row"/> of category
    /// <paramref name="category"/>, and the item parts for that category.
    /// </summary>
    private (nint Menu, nint Categories, nint Items) Options(int state, int category, int row, int shown)
    {
        // Block sizes match the highest offset written below: the menu's fields end before 0x290,
        // and the items block is read up to offset 552.
        nint menu = _native.Menu(0x290), categories = _native.Block(0x58), items = _native.Block(0x2B8);
        NativeMenus.State(menu, 224, state);
        Native.Set(menu, 248, _native.Parts(40, ("textTitle", "Options")));
        Native.Set(menu, 264, categories);
        Native.Set(menu, 272, items);
        // The component's first word is set to CategoryComponent, the same class given to the
        // extension's category anchors in the reset test. Its 0x98 slot and the categories' slot
        // 80 point at each other, so either end can find the other.
        nint component = _native.Cursor(row, shown, _native.Row(category));
        Native.Set(component, 0, CategoryComponent);
        Native.Set(component, 0x98, categories);
        Native.Set(categories, 80, component);
        // The items block's current category is the same index as the highlighted category row.
        Native.Set(items, 552, category);
        return (menu, categories, items);
    }

    [Fact]
    public void AccessibilityItemIsReadUnderItsPageThenOnlyItsValueAsItChanges()
    {
        var handler = new OptionsMenuHandler();
        var (menu, categories, items) = Options(6, 6, 6, 7);
        NativeMenus.Installed(handler).Open(menu);
        // Seven categories scroll: with the first visible row at 1, row 6 is drawn by cell 5.
        Native.Set(Native.Get<nint>(Native.Get<nint>(categories, 80), 0x18), 40, 1);
        Native.Set(categories, 32 + 5 * 8, _native.Parts(24, ("textName", "Accessibility")));
        Native.Set(items, 24, _native.Layout(("textIndex", "Speech")));
        // The item cursor is on zero-based row 4 of 6, which is heard as "5 of 6".
        Native.Set(items, 376, _native.Cursor(4, 6, _native.Row(24)));
        nint values = _native.Block(24);
        // The begin and end pointers at 528 and 536 span one 24-byte value entry.
        Native.Set(items, 528, values);
        Native.Set(items, 536, values + 24);
        foreach (string value in new[] { "On", "Off" })
        {
            nint cell = _native.Parts(40, ("textName", "Speak only when focused"), ("textOption", value));
            // Each pass swaps in a new cell that has the same name and a different option text.
            // The expected lines show that the first frame reads the page and the full item, and
            // the second reads only "Off" after a stop.
            Native.Set(items, 384, _native.Pool(24, cell));
            handler.Frame(menu);
        }

        Assert.Equal(new[] { "Options, Speech", "Speak only when focused, On, 5 of 6", "[stop]", "Off" }, _heard.Lines());
    }

    [Fact]
    public void ClosingStateEndsTheCategoryListSoItsTitleIsSpokenAgainOnReturn()
    {
        var handler = new OptionsMenuHandler();
        var (menu, categories, _) = Options(4, 2, 2, 6);
        NativeMenus.Installed(handler).Open(menu);
        Native.Set(categories, 32 + 2 * 8, _native.Parts(24, ("textName", "Sound")));
        // State 4 shows the category list, and 20 is the closing state. Going back to 4 must speak
        // the "Options" title again, so the title appears twice; category 2 is heard as "3 of 6".
        foreach (int state in new[] { 4, 20, 4 })
        {
            NativeMenus.State(menu, 224, state);
            handler.Frame(menu);
        }

        Assert.Equal(new[] { "Options", "Sound, 3 of 6", "[stop]", "Options", "Sound, 3 of 6" }, _heard.Lines());
    }

    [Fact]
    public void ASevenRowCategoryListThatTheFocusCannotReadIsStillDrawn()
    {
        // Seven rows whose focused cell is not built yet, and a list with no component.
        var (_, categories, _) = Options(6, 6, 0, 7);
        int drawn = 0;
        var draw = new NativeCategoryList.Build(_ => drawn++);
        // The first list has seven rows, but its focused cell was never filled. The second block
        // has no component at offset 80. Both calls must still invoke the draw delegate, so drawn
        // ends at 2.
        Native.Call(new NativeCategoryFocus(), "Focus", categories, CategoryComponent, draw);
        Native.Call(new NativeCategoryFocus(), "Focus", _native.Block(0x58), CategoryComponent, draw);

        Assert.Equal(2, drawn);
    }

    [Fact]
    public void ConfirmedResetWhoseSaveFailsShowsTheErrorDialogThenReturnsToTheItems()
    {
        // Settings without a file: the reset applies but cannot be saved.
        Native.Static(typeof(Logger), "Settings", new ModSettings { SpeakOnlyWhenFocused = false, SpeechRatePercent = 80 });
        var (menu, _, items) = Options(6, 6, 0, 7);
        nint input = _native.Block(440), windows = _native.Block(0x60);
        // Key 13 confirms the reset. Setting pressed to 43 later dismisses the info dialog, and a
        // result of 1 accepts the yes/no dialog.
        int pressed = 13, result = 1;
        List<string> calls = [];
        // Dialog calls are replaced by delegates that append to calls, so the order of confirm,
        // focus changes, closes and the error text can be checked.
        var dialogs = Uninitialized<NativeOptionsDialogs>();
        Native.Function(dialogs, "_manager", () => windows);
        string caption = "";
        Native.Function(dialogs, "_copy", (nint window, nint answer) =>
        {
            // The caption is read through the answer's pointer at +8, then through the string
            // pointer stored there.
            caption = Marshal.PtrToStringUTF8(Native.Get<nint>(Native.Get<nint>(answer, 8), 0))!;
            return window;
        });
        Native.Function(dialogs, "_yesNo", (nint _, nint window) => calls.Add("confirm " + caption));
        Native.Function(dialogs, "_result", () => result);
        Native.Function(dialogs, "_closeYesNo", () => calls.Add("close confirm"));
        Native.Function(dialogs, "_infoConstruct", (nint request) => { });
        Native.Function(dialogs, "_info", (nint _, nint request) => calls.Add("info " + Marshal.PtrToStringUTF8(request + 4)));
        Native.Function(dialogs, "_infoDestroy", (nint request) => { });
        Native.Function(dialogs, "_ready", () => (byte)1);
        Native.Function(dialogs, "_closeInfo", () => calls.Add("close info"));
        var extension = Uninitialized<NativeOptionsExtension>();
        Native.Member(extension, "_menuType", NativeMenus.Vtable);
        Native.Member(extension, "_inputType", (nuint)0x7200);
        Native.Member(extension, "_categoryAnchors", new NativeOptionsAnchors.Category(CategoryComponent, 0, 0, 0, 0, 0));
        Native.Member(extension, "_dialogs", dialogs);
        Native.Member(extension, "_items", Uninitialized<NativeOptionsItems>());
        // The input object's first word matches _inputType, as it does for the game's real input
        // object.
        Native.Set(input, 0, (nuint)0x7200);
        Native.Function(extension, "_input", () => input);
        Native.Function(extension, "_pressed", (nint _, int id) => (byte)(id == pressed ? 1 : 0));
        Native.Function(extension, "_itemFocus", (nint _, byte active) => calls.Add("focus " + active));
        extension.Initialize(menu);

        // Each State call is one detour tick. Item state moves the menu to 14, the dialog state to
        // 0x12, and the info state returns it to 6, the item list.
        State(extension, "ItemState", menu);
        Assert.Equal(14, Native.Get<int>(menu, 0xE4));
        State(extension, "DialogState", menu);
        Assert.Equal(0x12, Native.Get<int>(menu, 0xE4));
        pressed = 43;
        State(extension, "InfoState", menu);

        Assert.Equal(new[] { "confirm Accessibility", "focus 0", "close confirm", "info __evrotec_AccessSaveFailed", "focus 0", "close info", "focus 1" }, calls);
        Assert.Equal(6, Native.Get<int>(menu, 0xE4));
        Assert.Equal(50, Logger.Settings.SpeechRatePercent);
    }

    [Fact]
    public void ChosenVoiceIsAppliedAndSavedAndATurnedOffCueLosesItsVolumeRow()
    {
        var settings = ModSettings.Load(_folder);
        settings.SpeakOnlyWhenFocused = false;
        Native.Static(typeof(Logger), "Settings", settings);
        // Settings come from the scratch folder, so SetValue saves to a real file that
        // ModSettings.Load can read back.
        var menu = new AccessibilitySettingsMenu(settings, new AccessibilitySettingsMenu.PrismSpeech());
        menu.Open(AccessibilitySettingsMenu.Page.Speech);
        Assert.Equal(new[] { "engine", "voice", "rate", "volume", "focus", "subtitles" }, menu.Rows.Select(row => row.Id));

        // Voice index 1 is "Baritone": it is shown in the row, spoken to the engine as "[voice
        // Baritone]", and saved.
        Assert.True(menu.SetValue("voice", 1, out string error));
        Assert.Equal("", error);
        Assert.Equal("Baritone", menu.Rows[1].DisplayValue);
        Assert.Contains("[voice Baritone]", _heard.Lines());
        Assert.Equal("Baritone", ModSettings.Load(_folder).SpeechVoice);

        menu.Open(AccessibilitySettingsMenu.Page.Audio);
        // A volume of 101 is refused. Turning the doors cue off then removes its volume row, so
        // IndexOf gives -1.
        Assert.False(menu.SetValue("doors.volume", 101, out _));
        Assert.True(menu.SetValue("doors", 0, out _));
        Assert.Equal(-1, menu.IndexOf("doors.volume"));
        Assert.False(ModSettings.Load(_folder).AudioDoorsEnabled);
    }

    [Fact]
    public void SettingsLoadFallsBackToDefaultsSavedForAMissingFileKeepsABrokenOneAndReadsAnyCasing()
    {
        string path = Path.Combine(_folder, "EVROTEC.Config.json");
        // With no file, the defaults are returned and written out under camelCase keys.
        Assert.Equal(50, ModSettings.Load(_folder).SpeechRatePercent);
        Assert.Contains("\"speechRatePercent\": 50", File.ReadAllText(path));

        // A truncated file still yields the defaults, such as volume 100, but the broken text is
        // left on disk untouched.
        File.WriteAllText(path, "{ \"speechRatePercent\": ");
        Assert.Equal(100, ModSettings.Load(_folder).SpeechVolumePercent);
        Assert.Equal("{ \"speechRatePercent\": ", File.ReadAllText(path));

        // Keys are matched regardless of case, so "digivolutionmusic" fills DigivolutionMusicId.
        File.WriteAllText(path, "{ \"SpeechRatePercent\": 70, \"digivolutionmusic\": 12 }");
        var loaded = ModSettings.Load(_folder);
        Assert.Equal((70, 12), (loaded.SpeechRatePercent, loaded.DigivolutionMusicId));
        Assert.True(loaded.TrySave(out _));
    }

    [Fact]
    public void ASettingsFileThatFailsToLoadAtTheLoggersStartReachesTheLog()
    {
        File.WriteAllText(Path.Combine(_folder, "EVROTEC.Config.json"), "{ \"speechRatePercent\": ");
        // The broken settings file is read during Initialize, and the log is read only after
        // Shutdown.
        Logger.Initialize(_folder);
        Logger.Shutdown();
        Assert.Contains("[Settings] Load failed: ", File.ReadAllText(Path.Combine(_folder, "EVROTEC.Accessibility.log")));
    }

    [Fact]
    public void EvolutionCategoryReadsTheModsHelpAndTheSongListMarksTheDefaultTrackApplied()
    {
        // Registers the localised title that the music menu speaks on opening.
        Native.Text("common_message", "ui_title_0133", "Music settings");
        var handler = new BgmHandler();
        nint menu = _native.Menu(168), categories = _native.Block(0x58), songs = _native.Block(0x130);
        NativeMenus.Installed(handler).Open(menu);
        Native.Set(menu, 152, categories);
        Native.Set(menu, 160, songs);
        nint category = _native.Row(0);
        Native.Set(category, 12, 7);
        nint component = _native.Cursor(6, 7, category);
        // The first visible row is 1, so highlighted row 6 is drawn by cell 5. The category value
        // at offset 12 is 7, and the list is read as "7 of 7" together with the mod's help text.
        Native.Set(Native.Get<nint>(component, 0x18), 40, 1);
        Native.Set(categories, 80, component);
        Native.Set(categories, 32 + 5 * 8, _native.Parts(24, ("textName", "Digivolution")));
        NativeMenus.State(menu, 112, 4);
        handler.Frame(menu);
        // The song list block holds two 280-byte entries, with begin at 272 and end at 280. The
        // values at 296 and 300 go with the expected reading, in which row 0, "Game default", is
        // spoken as selected.
        Native.Set(songs, 296, 7);
        Native.Set(songs, 300, -1);
        nint data = _native.Block(2 * 280);
        Native.Set(data, 0, 999999);
        Native.Set(data, 280, 5);
        Native.Set(data, 284, 105);
        Native.Set(songs, 272, data);
        Native.Set(songs, 280, data + 2 * 280);
        // State 112 moves from 4 (categories) to 5 (songs), so the category name is spoken again
        // before the first song.
        NativeMenus.State(menu, 112, 5);
        foreach (var (row, title) in new[] { (0, "Game default"), (1, "Battle theme") })
        {
            nint song = _native.Row(30 + row);
            Native.Set(song, 12, row);
            Native.Set(songs, 216, _native.Cursor(row, 2, song));
            Native.Set(songs, 224, _native.Pool(30 + row, _native.Parts(24, ("textName", title))));
            handler.Frame(menu);
        }

        Assert.Equal(new[] { "Music settings", "Digivolution, Choose the music that plays during evolution., 7 of 7",
            "[stop]", "Digivolution", "Game default, selected, 1 of 2", "[stop]", "Battle theme, 2 of 2" }, _heard.Lines());
    }

    [Fact]
    public void EvolutionSceneCuePlaysTheChosenTrackUntilTheSceneEndsAndTheGamesOwnWithoutAChoice()
    {
        var scene = new GameClass("UIEvolutionMenu", 0x3000, 3, 0, 0);
        nint owner = _native.Block(0xB8), direction = _native.Block(0x350);
        // The owner's vtable is the scene class. Its direction object at 0xB0 carries the two
        // vtables given to the anchors and cue 42 at 0x68.
        Native.Set(owner, 0, scene.Vftable);
        Native.Set(owner, 0xB0, direction);
        Native.Set(direction, 24, (nuint)0x4100);
        Native.Set(direction, 32, (nuint)0x4200);
        Native.Set(direction, 0x68, 42);
        int choice = 7;
        List<string> heard = [];
        var music = new NativeEvolutionMusic(
            new NativeMusicAnchors.Evolution(scene, 0, 0, 0, 0, 0, 0x4100, 0x4200, 0, []), () => choice, _ => true, () => true,
            (sound, _, _, _, _) => heard.Add("play " + sound), (_, _) => heard.Add("stop"), (reason, _, _) => heard.Add("resume " + reason));
        void Scene()
        {
            music.Start(owner, _ => music.StartDirection(direction, _ =>
                music.PlayCue(42, 0, 100, 0, 0, (sound, _, _, _, _) => { heard.Add("cue " + sound); return 1; })));
            // The delegates nest the way the game's calls do: start, direction start and cue all
            // happen inside one scene, and resume happens inside finish.
            music.Finish(owner, _ => music.Resume(11, 0, 0, (_, _, _) => heard.Add("game music")));
        }

        // With choice 7, track 7 plays in place of cue 42, is stopped at the scene's end, and then
        // game music resumes. Afterwards Active is false.
        Scene();
        Assert.False(music.Active);
        // With choice -1, the game's own cue 42 plays and no stop is heard.
        choice = -1;
        Scene();

        Assert.Equal(new[] { "play 7", "stop", "game music", "cue 42", "game music" }, heard);
    }

    private static T Uninitialized<T>() where T : class
    {
        // The constructor is skipped, so every private field the test relies on must be assigned
        // by hand. _memory is always set, and _sessions is set only when the type declares it,
        // through its parameterless constructor.
        var target = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        Native.Member(target, "_memory", new NativeMenuMemory(typeof(T).Name));
        if (typeof(T).GetField("_sessions", BindingFlags.NonPublic | BindingFlags.Instance) is { } sessions)
            sessions.SetValue(target, Activator.CreateInstance(sessions.FieldType));
        return target;
    }

    /// <summary>One tick of the extension's detour on a menu state; the game's own handler does nothing.</summary>
    private static void State(NativeOptionsExtension extension, string name, nint menu) =>
        Native.Call(extension, name, menu, (NativeCategoryList.Build)(_ => { }));
}
