/*
 * Tests the farm's speech in three parts. A hand-laid scene block goes through the subscene
 * observer's update and destroy detours, and the scene's frame then speaks the tile. Farm pages
 * are opened on native menus and framed while a static scene context names the focused mode. The
 * personality skill choice is read from its layout. The static context and contact summary are
 * shared across tests, so Dispose resets both, and Heard collects what reaches speech.
 */
using System.Diagnostics;
using System.Reflection;
using EVROTEC.Accessibility.Handlers;
using Xunit;
using static EVROTEC.Accessibility.Tests.Native;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The farm: the scene's tile readout from its subscene observer's update detour, the farm pages
/// that speak only while the scene focuses them, and the personality skill choice.
/// </summary>
public sealed class FarmTests : IDisposable
{
    /// <summary>
    /// Written both to the observer's _vtable and to the scene's first word, so the observer takes
    /// this scene block as one of its class.
    /// </summary>
    private const nuint SceneVtable = 0x7200;
    private readonly Native _native = new();
    private readonly Heard _heard = new();

    public FarmTests()
    {
        // The tile readout names the grassland island, and the personality choice labels its two
        // skills with these texts.
        Text("common_message", "ui_digifarm_island_01", "Grassland");
        Text("common_message", "ui_digifarm_digimon_0040", "First");
        Text("common_message", "ui_digifarm_digimon_0050", "Second");
    }

    public void Dispose()
    {
        // Clearing the static context keeps a later test from finding a scene focus left over from
        // this one.
        Static(typeof(DigifarmScene), "_context", null);
        DigifarmScene.ClearContactSummary();
        _heard.Dispose();
        _native.Dispose();
    }

    /// <summary>
    /// The scene's observer of one subscene class as Install binds it: the class vftable and
    /// update and destructor hooks whose originals return at once.
    /// </summary>
    private static object Observer(DigifarmScene.Mode mode)
    {
        Type type = typeof(DigifarmScene).GetNestedType("Observer", BindingFlags.NonPublic)!;
        // The observer is built with its mode and the mode's name, as Install binds it.
        object observer = Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, [mode, mode.ToString()], null)!;
        Member(observer, "_vtable", SceneVtable);
        // No-op originals mean the Update and Destroy calls below run only the detour's own
        // reading.
        Function(observer, "_update", new Action<nint, float>((_, _) => { }));
        Function(observer, "_destroy", new Func<nint, uint, nint>((_, _) => 0));
        return observer;
    }

    /// <summary>The editor subscene (state 1, range 2) with its selection on tile 3, grassland.</summary>
    private (nint Scene, nint Selection) Editor()
    {
        nint scene = _native.Block(0x68), selection = _native.Block(24), grid = _native.Block(15632 + 4 * 4192 + 4120);
        // Scene offsets: 40 holds state 1, 96 holds range 2, 24 points at the selection and 16 at
        // the grid. The selection's tile index sits at offset 20.
        Set(scene, 0, SceneVtable);
        Set(scene, 40, 1);
        Set(scene, 96, 2);
        Set(scene, 24, selection);
        Set(scene, 16, grid);
        Set(selection, 20, 3);
        return (scene, selection);
    }

    [Fact]
    public void TheFarmSceneSpeaksTheSelectedTileOnceAndANewTileCutsItOff()
    {
        var farm = new DigifarmScene();
        var editor = Observer(DigifarmScene.Mode.Editor);
        var (scene, selection) = Editor();
        // Index 3 is spoken as "tile 4", so the spoken number is the index plus one. Repeating 3
        // adds nothing, and 2 interrupts with "[stop]" before "tile 3".
        foreach (int tile in new[] { 3, 3, 2 })
        {
            Set(selection, 20, tile);
            Call(editor, "Update", scene, 0f);
            farm.OnFrame();
            // The frame's flush hands the tile to speech before the next frame.
            _heard.Speech.Flush();
        }
        Assert.Equal(["tile 4, Grassland, range 2", "[stop]", "tile 3, Grassland, range 2"], _heard.Lines());
    }

    [Fact]
    public void ADestroyedSubsceneLeavesTheFarmSceneSilent()
    {
        var farm = new DigifarmScene();
        var editor = Observer(DigifarmScene.Mode.Editor);
        var (scene, _) = Editor();
        Call(editor, "Update", scene, 0f);
        // Destroying the subscene after its update drops the pending tile, so the frame that
        // follows speaks nothing.
        Call(editor, "Destroy", scene, 0u);
        farm.OnFrame();
        Assert.Empty(_heard.Lines());
    }

    /// <summary>The scene focus a page reads: the subscene mode and state, seen just now.</summary>
    private static void Scene(DigifarmScene.Mode mode, int state, int species = 0, string name = "") =>
        Static(typeof(DigifarmScene), "_context", new DigifarmScene.Context(0x5000, mode, state, 5, Stopwatch.GetTimestamp(), "", species, name));

    /// <summary>A ready farm page at state 2 with option <paramref name="cursor"/> of its option list.</summary>
    private (DigifarmHandler Page, nint Menu) Options(DigifarmHandler.Page page, int stateOffset, int vector, int cursorOffset, int cells, int stride, params string[] options)
    {
        var handler = NativeMenus.Installed(new DigifarmHandler(page));
        nint menu = _native.Menu(0x320), ids = _native.Block(options.Length * 4);
        // Offset 16 and the page's own state offset are both set to 2, the ready state.
        Set(menu, 16, 2);
        Set(menu, stateOffset, 2);
        Set(menu, vector, ids);
        // The begin and end pointers span one 4-byte id per option, which gives the option count
        // in "of 3".
        Set(menu, vector + 8, ids + options.Length * 4);
        // Cursor 1 points at the second option, so it is read as "2 of N".
        Set(menu, cursorOffset, 1);
        // Each option cell carries its textMenu label, at a page-specific start and stride.
        for (int i = 0; i < options.Length; i++) Set(menu, cells + i * stride, _native.Layout(("textMenu", options[i])));
        handler.Open(menu);
        return (handler, menu);
    }

    [Fact]
    public void TheFarmPanelPageSpeaksItsOptionOnlyWhileTheSceneFocusesIt()
    {
        var (panel, menu) = Options(DigifarmHandler.Page.Panel, 728, 736, 772, 288, 64, "Place", "Move", "Leave");
        Scene(DigifarmScene.Mode.Contact, 0);
        // In Contact mode the panel is not in focus, so this frame is silent. Only the Top frame
        // after it speaks.
        panel.Frame(menu);
        Scene(DigifarmScene.Mode.Top, 0);
        panel.Frame(menu);
        Assert.Equal(["Move, 2 of 3"], _heard.Lines());
    }

    [Fact]
    public void TheStatusPageIntroducesTheContactOptions()
    {
        Scene(DigifarmScene.Mode.Contact, 0, 25, "Koromon, Level 5");
        var status = NativeMenus.Installed(new DigifarmHandler(DigifarmHandler.Page.Status));
        nint state = _native.Menu(0xE8);
        Set(state, 16, 2);
        Set(state, 224, 2);
        // Matches the species 25 given in the scene context above.
        Set(state, 192, 25);
        Set(state, 24, _native.Layout(("textState", "Happy"), ("textTime", "3 days")));
        status.Open(state);
        status.Frame(state);
        var (contact, menu) = Options(DigifarmHandler.Page.Contact, 464, 496, 524, 208, 48, "Talk", "Feed");
        contact.Frame(menu);
        Assert.Equal(["Koromon, Level 5, Happy, 3 days", "Feed, 2 of 2"], _heard.Lines());
    }

    [Fact]
    public void ThePersonalitySkillChoiceSpeaksBothSkillsWithTheirDescriptions()
    {
        var choice = NativeMenus.Installed(new FarmPersonalitySkillHandler());
        nint menu = _native.Menu(0x80);
        // Offset 120 is set to 1, and the layout at 88 supplies the prompt plus each skill's name
        // and description. These are spoken with the First and Second labels in front.
        NativeMenus.State(menu, 64, 3);
        Set(menu, 120, (byte)1);
        Set(menu, 88, _native.Layout(("textConf", "Choose a skill"), ("textSkill00", "Brave Heart"), ("textDes00", "Attack up"),
            ("textSkill01", "Calm Mind"), ("textDes01", "Defense up")));
        choice.Open(menu);
        choice.Frame(menu);
        Assert.Equal(["Choose a skill, First, Brave Heart, Attack up, Second, Calm Mind, Defense up"], _heard.Lines());
    }
}
