/*
 * Drives the guide menu handlers over menus laid out in unmanaged memory and checks the lines they
 * speak. Each fixture installs its handler through NativeMenus and writes the menu's state, title
 * parts, list, cursor and cell pool at that handler's offsets. It then calls Open once before any
 * Frame. Heard collects the spoken lines, where [stop] comes before a line that replaces an
 * earlier one. The cases cover the first frame (title, then the entry under the cursor), repeated
 * frames that stay silent, cursor moves that drop the title, and flags that silence a menu or
 * change which pool or detail is read.
 */
using EVROTEC.Accessibility.Handlers;
using Xunit;
using static EVROTEC.Accessibility.Tests.Native;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The Digivice's guide menus: encyclopedia, messaging, tutorials, missions, the quest banner,
/// the town and world maps and the dungeon missions, each laid out at the offsets its handler
/// reads and driven through the game's open and update and the frame.
/// </summary>
public sealed class GuideMenuTests : IDisposable
{
    private readonly Native _native = new();
    /// <summary>
    /// Records every spoken line for the assertions; it is disposed before the native blocks it was
    /// fed from.
    /// </summary>
    private readonly Heard _heard = new();

    public void Dispose()
    {
        _heard.Dispose();
        _native.Dispose();
    }

    /// <summary>The encyclopedia's browse list (state 3) with its cursor on entry 1 of 3.</summary>
    private (FieldGuideHandler Guide, nint Menu, nint List) Encyclopedia()
    {
        var guide = NativeMenus.Installed(new FieldGuideHandler());
        nint menu = _native.Menu(0x100), list = _native.Block(0x300), summary = _native.Block(0x100);
        // State 3 at 120 is the browse list; the title parts sit at 144, the list at 160 and the
        // summary at 168.
        NativeMenus.State(menu, 120, 3);
        Set(menu, 144, _native.Parts(40, ("textTitle", "Encyclopedia")));
        Set(menu, 160, list);
        Set(menu, 168, summary);
        // Byte 641 must be 1 for the list to be spoken; the silence test clears it and hears
        // nothing.
        Set(list, 641, (byte)1);
        // The sort label is laid out but never appears in the expected lines.
        Set(list, 24, _native.Layout(("textSort", "By number")));
        nint metrics = _native.Block(16);
        Set(metrics, 8, 25);
        Set(metrics, 12, (ushort)1);
        // Cursor index 1 of 3 is spoken as 2 of 3, positions being one-based.
        Set(list, 472, _native.Cursor(1, 3, metrics));
        Set(summary, 48, _native.Layout(("textName", "Koromon"), ("textReference", "No."), ("textReferenceNum", "025")));
        // Byte 217 adds the generation parts at 56, so In-Training follows 025.
        Set(summary, 217, (byte)1);
        Set(summary, 56, _native.Parts(32, ("textGenName", "In-Training")));
        guide.Open(menu);
        return (guide, menu, list);
    }

    [Fact]
    public void EncyclopediaSpeaksTheTitleThenTheEntryUnderTheCursor()
    {
        var (guide, menu, _) = Encyclopedia();
        guide.Frame(menu);
        Assert.Equal(["Encyclopedia", "Koromon, No., 025, In-Training, 2 of 3"], _heard.Lines());
    }

    [Fact]
    public void EncyclopediaSaysAnUnchangedEntryOnceAndACursorMoveWithoutTheTitle()
    {
        var (guide, menu, list) = Encyclopedia();
        guide.Frame(menu);
        // A second frame over the unchanged entry adds nothing.
        guide.Frame(menu);
        nint metrics = _native.Block(16);
        Set(metrics, 8, 26);
        Set(metrics, 12, (ushort)1);
        // Moving to index 2 with new metrics speaks 3 of 3 after [stop] and without the title; the
        // summary still reads Koromon, so only the cursor changed.
        Set(list, 472, _native.Cursor(2, 3, metrics));
        guide.Frame(menu);
        Assert.Equal(["Encyclopedia", "Koromon, No., 025, In-Training, 2 of 3", "[stop]", "Koromon, No., 025, In-Training, 3 of 3"], _heard.Lines());
    }

    [Fact]
    public void EncyclopediaIsSilentWhileCoveredOrItsListTakesNoInput()
    {
        var (guide, menu, list) = Encyclopedia();
        // The covering flag is static, so it is reset in finally, or it would silence later tests.
        Static(typeof(MenuHandler), "_coveringOpen", 1);
        try { guide.Frame(menu); }
        finally { Static(typeof(MenuHandler), "_coveringOpen", 0); }
        Set(list, 641, (byte)0);
        guide.Frame(menu);
        Assert.Empty(_heard.Lines());
    }

    /// <summary>The messaging list (mode 0) on category 1, its cursor on a companion's line.</summary>
    private (DigilineHandler Messages, nint Menu) Messaging(int current, int requested, byte player)
    {
        var messages = NativeMenus.Installed(new DigilineHandler());
        nint menu = _native.Menu(0x100), list = _native.Block(0x250), tabs = _native.Parts(0x18, ("textTabName", "Friends"));
        // Current and requested categories; when they differ, as 6 and 4 do, the menu is mid-swap,
        // and the spoken line drops the title and the position.
        Set(menu, 0x60, current);
        Set(menu, 0x64, requested);
        Set(menu, 0x78, _native.Parts(0x28, ("textTitle", "Messages")));
        Set(menu, 0x88, list);
        Set(list, 0x24c, 1);
        Set(tabs, 0x50, 1);
        Set(list, 0x30, tabs);
        nint row = _native.Row(7), cell = _native.Block(0x30);
        // Byte 0x25 marks the player's own line, and the cell is then placed in the pool at 0xe0
        // instead of 0xd8.
        Set(row, 0x25, player);
        Set(list, 0xd0, _native.Cursor(0, 2, row));
        Set(cell, 0x28, _native.Layout(("textName", "Tai"), ("textLine", "See you there")));
        Set(list, player != 0 ? 0xe0 : 0xd8, _native.Pool(7, cell));
        messages.Open(menu);
        return (messages, menu);
    }

    [Fact]
    public void MessagingSpeaksTitleAndCategoryThenTheLine()
    {
        var (messages, menu) = Messaging(4, 4, 0);
        messages.Frame(menu);
        Assert.Equal(["Messages, Friends", "Tai, See you there, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void AReplySwapReadsBackTheCompanionsLineButNotThePlayersOwn()
    {
        var (companion, menu) = Messaging(6, 4, 0);
        companion.Frame(menu);
        var (player, sent) = Messaging(6, 4, 1);
        player.Frame(sent);
        // The backlog (mode 1) reads the list during a swap too.
        var (backlog, swapped) = Messaging(6, 4, 0);
        // Mode 1 at 0xa0 is the backlog, which still reads the companion's line during the swap.
        Set(swapped, 0xa0, 1);
        backlog.Frame(swapped);
        // Two lines only: the companion's and the backlog's; the player's own line is not read
        // back.
        Assert.Equal(["Tai, See you there", "Tai, See you there"], _heard.Lines());
    }

    [Fact]
    public void TutorialsSpeakTitleAndCategoryTabThenTheEntry()
    {
        var tutorials = NativeMenus.Installed(new TutorialsMenuHandler());
        nint menu = _native.Menu(0x100), list = _native.Block(0x1e0), cell = _native.Parts(40, ("textName", "Guarding"));
        // State 4 at 104 browses; 464 holds category 2, and its cursor sits in the matching slot
        // 232 + 2 * 8.
        NativeMenus.State(menu, 104, 4);
        Set(menu, 128, _native.Parts(40, ("textTitle", "Tutorials")));
        Set(menu, 144, list);
        Set(list, 224, 4);
        Set(list, 464, 2);
        Set(list, 40, _native.Parts(24, ("textTabName", "Battle")));
        Set(list, 232 + 2 * 8, _native.Cursor(0, 4, _native.Row(3)));
        // Pool entry 3 matches the cursor row's 3, which is how the cell is found.
        Set(list, 320, _native.Pool(3, cell));
        tutorials.Open(menu);
        tutorials.Frame(menu);
        Assert.Equal(["Tutorials, Battle", "Guarding, 1 of 4"], _heard.Lines());
    }

    [Fact]
    public void AnOpenTutorialSpeaksItsPageAndATurnSaysOnlyTheNewPage()
    {
        var tutorial = NativeMenus.Installed(new TutorialDetailHandler());
        nint menu = _native.Menu(0x320), layout = _native.Layout(("textTitle", "Guarding"), ("textCategory", "Battle"), ("textBody", "Hold to guard."));
        // State 6 at 88; 784 is the page count and 780 the zero-based page, so 0 reads page 1 of
        // 2.
        NativeMenus.State(menu, 88, 6);
        Set(menu, 776, (byte)1);
        Set(menu, 784, 2);
        Set(menu, 144, layout);
        tutorial.Open(menu);
        tutorial.Frame(menu);
        // Turning to page index 1 speaks only page 2 of 2 after [stop], without title and
        // category.
        Set(menu, 780, 1);
        tutorial.Frame(menu);
        Assert.Equal(["Guarding, Battle", "page 1 of 2, Hold to guard.", "[stop]", "page 2 of 2, Hold to guard."], _heard.Lines());
    }

    /// <summary>The mission list on tab 1 (side missions), the detail showing mission 9 or lagging.</summary>
    private (MissionHandler Missions, nint Menu) Missions(int shown)
    {
        // The Done from common_message 151 follows the objective in the spoken line.
        Text("common_message", "151", "Done");
        var missions = NativeMenus.Installed(new MissionHandler());
        nint menu = _native.Menu(0x100), list = _native.Block(0x200), detail = _native.Block(0x100);
        NativeMenus.State(menu, 80, 4);
        Set(menu, 104, _native.Parts(40, ("textTitle", "Missions")));
        Set(menu, 112, list);
        Set(menu, 128, detail);
        // Tab 1 at 440 selects the cursor slot at 296 + 1 * 8.
        Set(list, 440, 1);
        Set(list, 40, _native.Parts(24, ("textTabName", "Side")));
        Set(list, 296 + 8, _native.Cursor(0, 1, _native.Row(9)));
        Set(list, 384, _native.Pool(9, _native.Parts(40, ("textName", "Lost cat"), ("textState", "New"))));
        // The detail is read only when this equals the cursor row's 9; passing 8 leaves title and
        // tab alone.
        Set(detail, 188, shown);
        Set(detail, 24, _native.Layout(("textIndex00", "Client"), ("textRequest", "Old man"), ("textIndex01", "Objectives"), ("textIndex02", "Rewards")));
        nint progress = _native.Block(16), objective = _native.Parts(24, ("textGuide", "Find the cat"));
        Set(progress, 1, (byte)1);
        Set(detail, 160, progress);
        Set(detail, 168, progress + 16);
        Set(objective, 37, (byte)1);
        Set(detail, 32, objective);
        // Byte 193 marks reward row 1 shown, whose parts are at 112 + 1 * 8 and are spoken as 2
        // Potion.
        Set(detail, 192 + 1, (byte)1);
        Set(detail, 112 + 8, _native.Parts(24, ("textNum", "2"), ("textReward", "Potion")));
        missions.Open(menu);
        return (missions, menu);
    }

    [Fact]
    public void MissionsSpeakTheSelectedMissionWithObjectivesAndRewards()
    {
        var (missions, menu) = Missions(9);
        missions.Frame(menu);
        Assert.Equal(["Missions, Side", "Lost cat, New, Client, Old man, Objectives, Find the cat, Done, Rewards, 2 Potion, 1 of 1"], _heard.Lines());
    }

    [Fact]
    public void MissionsGiveOnlyTitleAndTabWhileTheDetailLagsTheCursor()
    {
        var (missions, menu) = Missions(8);
        missions.Frame(menu);
        Assert.Equal(["Missions, Side"], _heard.Lines());
    }

    [Fact]
    public void TheQuestBannerIsSaidOncePerShowing()
    {
        var banner = NativeMenus.Installed(new QuestStartHandler());
        nint menu = _native.Menu(0x120);
        // State 3 at 48 with byte 276 set shows the banner.
        NativeMenus.State(menu, 48, 3);
        Set(menu, 276, (byte)1);
        Set(menu, 64, _native.Layout(("textTitle", "New mission")));
        banner.Open(menu);
        banner.Frame(menu);
        banner.Frame(menu);
        // Leaving state 3 and returning counts as a new showing, so New mission is heard twice
        // across four frames.
        NativeMenus.State(menu, 48, 2);
        banner.Frame(menu);
        NativeMenus.State(menu, 48, 3);
        banner.Frame(menu);
        Assert.Equal(["New mission", "New mission"], _heard.Lines());
    }

    /// <summary>The town map (browse state 5) or the world map (state 4), each at its own offsets.</summary>
    private (WorldMapHandler Map, nint Menu, nint Cell) Map(bool digital)
    {
        var map = NativeMenus.Installed(new WorldMapHandler(digital));
        nint menu = _native.Menu(0x200), list = _native.Block(0x170), cell = _native.Block(0x30);
        // Digital selects the world map's offsets (state 4 at 232, list at 432, title at 408) over
        // the town map's (state 5 at 112, list at 160, title at 136); the list's own layout is
        // shared.
        NativeMenus.State(menu, digital ? 232 : 112, digital ? 4 : 5);
        Set(menu, digital ? 432 : 160, list);
        Set(menu, digital ? 408 : 136, _native.Parts(32, ("textTitleFront", digital ? "World map" : "Town map")));
        Set(list, 364, (byte)1);
        Set(list, 320, (byte)1);
        Set(list, 144, _native.Cursor(0, 2, _native.Row(4)));
        Set(list, 24, _native.Layout(("textListName", "Destinations"), ("textCellDetail", "Shops")));
        Set(list, 160, _native.Pool(4, cell));
        Set(cell, 36, (byte)1);
        Set(cell, 37, (byte)1);
        Set(cell, 24, _native.Layout(("textName", "Market"), ("textInactive", "Not yet open")));
        map.Open(menu);
        return (map, menu, cell);
    }

    [Theory]
    [InlineData(false, "Town map")]
    [InlineData(true, "World map")]
    public void TheMapsSpeakTheirTitleListAndDestination(bool digital, string title)
    {
        var (map, menu, _) = Map(digital);
        map.Frame(menu);
        Assert.Equal([title + ", Destinations", "Market, Shops, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void AnInactiveDestinationAddsItsInactiveText()
    {
        var (map, menu, cell) = Map(false);
        // Byte 41 of the cell adds the textInactive text after the list detail.
        Set(cell, 41, (byte)1);
        map.Frame(menu);
        Assert.Equal(["Town map, Destinations", "Market, Shops, Not yet open, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void DungeonMissionsSpeakTheQuestWithItsShownDetailRows()
    {
        var dungeon = NativeMenus.Installed(new OuterDungeonHandler());
        nint menu = _native.Menu(0x100), list = _native.Block(0x110), detail = _native.Block(0xc0);
        nint component = _native.Cursor(0, 1, _native.Row(5)), cell = _native.Block(0xb0);
        // State 3 at 96; the list at 136 holds the cursor at 120 and the pool at 128.
        NativeMenus.State(menu, 96, 3);
        Set(menu, 136, list);
        Set(menu, 112, _native.Parts(32, ("textTitleFront", "Dungeon")));
        Set(menu, 144, detail);
        Set(list, 260, (byte)1);
        Set(list, 261, (byte)1);
        Set(list, 120, component);
        Set(list, 24, _native.Layout(("textHazamaQuestName", "Quests")));
        Set(list, 128, _native.Pool(5, cell));
        Set(cell, 151, (byte)1);
        Set(cell, 164, 1);
        Set(cell, 40, _native.Layout(("textName", "Rescue"), ("textState", "Open")));
        Set(detail, 177, (byte)1);
        // 180 holds 5, the same number as the cursor row and the pool entry.
        Set(detail, 180, 5);
        Set(detail, 24, _native.Layout(("textIndex00", "Client"), ("textRequest", "Gatekeeper"), ("textIndex01", "Guide"), ("textIndex03", "Rewards")));
        // Eleven detail rows: the first guide row and the first reward row are shown.
        for (int i = 0; i < 11; i++) Set(detail, 32 + i * 8, _native.Block(0x30));
        nint guide = _native.Parts(24, ("textGuide", "Reach the end")), reward = _native.Parts(24, ("textNum", "3"), ("textReward", "Chip"));
        // Bytes 36 and 37 set on a row mark it shown; the other nine rows stay zeroed and are not
        // spoken.
        foreach (nint row in new[] { guide, reward }) { Set(row, 36, (byte)1); Set(row, 37, (byte)1); }
        // The guide is row 0 at 32 and the reward row 6 at 32 + 6 * 8; Rewards comes from
        // textIndex03.
        Set(detail, 32, guide);
        Set(detail, 80, reward);
        dungeon.Open(menu);
        dungeon.Frame(menu);
        Assert.Equal(["Dungeon, Quests", "Rescue, Open, Client, Gatekeeper, Guide, Reach the end, Rewards, 3 Chip, 1 of 1"], _heard.Lines());
    }
}
