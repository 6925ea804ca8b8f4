/*
 * Checks each Digivice menu handler by building its native menu from Native blocks, cursors, pools
 * and layouts at the offsets the handler reads. Game texts are registered with Native.Text, and
 * Open and Frame are called as the program calls them. Where the game would call a setter the
 * handler hooks (label, count, detail, message), the hook is replaced with an empty delegate and
 * the detour is called directly with test data. Readings are compared in order from Heard, with
 * "[stop]" marking a reading that cut off the one before.
 */
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The main menu hub and the menus it opens (inventory, shop, agent skills, cross arts,
/// costumes), each driven as the program drives a native menu: the game's Initialize and Update
/// detours record and capture the instance, and DX11Hook calls OnFrame once a frame. Then the
/// rules of NativeMenuHandler, NativeMenuMemory and MenuText they rest on.
/// </summary>
public sealed class DigiviceMenuTests : IDisposable
{
    private readonly Heard _heard = new();
    private readonly Native _native = new();
    /// <summary>
    /// Every handler installed by a test, disposed in Dispose before the native memory it points
    /// into.
    /// </summary>
    private readonly List<NativeMenuHandler> _handlers = [];

    public void Dispose()
    {
        foreach (NativeMenuHandler handler in _handlers) handler.Dispose();
        _native.Dispose();
        _heard.Dispose();
    }

    /// <summary>The handler as installed (disposed with the test).</summary>
    private T Installed<T>(T handler) where T : NativeMenuHandler
    {
        _handlers.Add(handler);
        return NativeMenus.Installed(handler);
    }

    /// <summary>The cross arts menu in its list state, the first of two arts focused and equipped.</summary>
    private (nint Menu, nint List) CrossArts()
    {
        // Registers the title text the menu reads from common_message.
        Native.Text("common_message", "ui_title_0121", "Cross Arts");
        // Menu with state 3 at 64, list at 112 and detail at 120; the list holds its cursor at
        // 120, the equipped art id at 248, the cell pool at 128 and the list name at 24.
        nint menu = _native.Menu(128), list = _native.Block(252), detail = _native.Block(0x32);
        NativeMenus.State(menu, 64, 3);
        Native.Set(menu, 112, list);
        Native.Set(list, 120, _native.Cursor(0, 2, _native.Row(9)));
        // Equal to the focused row's id 9, which makes the reading add "selected".
        Native.Set(list, 248, 9);
        Native.Set(list, 128, _native.Pool(9, _native.Parts(40, ("textName", "Twin Strike"))));
        Native.Set(list, 24, _native.Layout(("textListName", "Unlocked arts")));
        // Both detail bytes are set, so the description is read.
        Native.Set<byte>(detail, 0x30, 1);
        Native.Set<byte>(detail, 0x31, 1);
        Native.Set(detail, 0x28, _native.Layout(("textCellDetail", "Two hits")));
        Native.Set(menu, 120, detail);
        return (menu, list);
    }

    [Fact]
    public void HubReadsTheWheelEntryThenTheOpenSubmenusRowByItsCapturedLabel()
    {
        Native.Text("help_message", "1004", "Use and sort items");
        Native.Text("help_message", "2001", "Use an item");
        var hub = Installed(new DigiviceHub());
        // Empty hooks let SetLabel and SetCount run without calling into the game.
        Native.Function(hub, "_label", (Action<nint, int, nint, byte>)((_, _, _, _) => { }));
        Native.Function(hub, "_count", (Action<nint, int>)((_, _) => { }));
        // The hub's state sits at 392, its wheel index at 872 and the open submenu at 496.
        nint menu = _native.Menu(980), submenu = _native.Block(200);
        Native.Set(menu, 496, submenu);
        NativeMenus.State(menu, 392, 6);
        // Index 2 reads as "3 of 6", since positions count from one.
        Native.Set(menu, 872, 2);
        hub.Open(menu);
        hub.Frame(menu);

        // The game fills the submenu through the count and label setters.
        Native.Call(hub, "SetCount", submenu, 2);
        // The labels captured here become the submenu's row names.
        Native.Call(hub, "SetLabel", submenu, 0, _native.String("Use"), (byte)0);
        Native.Call(hub, "SetLabel", submenu, 1, _native.String("Sort"), (byte)0);
        Native.Set(submenu, 96, _native.Cursor(0, 2));
        Native.Set(submenu, 192, 2);
        // Help id 2001 at 156 supplies the row's help text.
        Native.Set(submenu, 156, 2001);
        // State 11 moves the reading from the wheel to the submenu, which starts a new reading.
        NativeMenus.State(menu, 392, 11);
        hub.Frame(menu);

        Assert.Equal(["Items, Use and sort items, 3 of 6", "[stop]", "Items", "Use, Use an item, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void InventoryReadsTitleAndTabThenTheFocusedItemWithQuantityAndDescription()
    {
        var inventory = Installed(new InventoryHandler());
        nint menu = _native.Menu(208), list = _native.Block(472), row = _native.Row(7), detail = _native.Block(50);
        // State 4 at 152, title parts at 176, list at 192 and detail at 200.
        NativeMenus.State(menu, 152, 4);
        Native.Set(menu, 176, _native.Parts(40, ("textTitle", "Items")));
        Native.Set(menu, 192, list);
        Native.Set(menu, 200, detail);
        Native.Set(list, 464, 1);
        Native.Set(list, 468, 3);
        Native.Set(list, 40, _native.Parts(24, ("textTabName", "Tools")));
        // The sort label is laid out but is not part of the expected reading.
        Native.Set(list, 32, _native.Layout(("textSort", "By name")));
        Native.Set(row, 12, 1);
        Native.Set(list, 232 + 8, _native.Cursor(0, 2, row));
        // The quantity column "3" is placed before the name through MenuText.QuantityName.
        Native.Set(list, 320, _native.Pool(7, _native.Parts(40, ("textName", "Rope"), ("textNum00", "3"))));
        Native.Set<byte>(detail, 49, 1);
        Native.Set(detail, 40, _native.Layout(("textCellDetail", "Climbs walls")));
        inventory.Open(menu);

        inventory.Frame(menu);

        Assert.Equal(["Items, Tools", "3 Rope, Climbs walls, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void ShopReadsTheRowThenOnlyAChangedQuantityAndItsClerkAndSpeaksTheBalanceOnL3()
    {
        Native.Text("common_message", "112", "bits");
        // Clears queued announcements, since the clerk's message arrives through that queue.
        NativeAnnouncements.Clear();
        var shop = Installed(new ShopHandler());
        nint menu = _native.Menu(0xD0), list = _native.Block(0x1C4), row = _native.Row(4), cell = _native.Block(0x100);
        nint money = _native.Block(0x2C), widget = _native.Block(0x20);
        NativeMenus.State(menu, 0x60, 4);
        Native.Set(menu, 0x80, list);
        Native.Set(menu, 0x78, money);
        // Balance 5000, read only on L3, as "5,000 bits".
        Native.Set(money, 0x28, 5000);
        Native.Set<byte>(list, 0x1BD, 1);
        Native.Set(row, 0xC, 31);
        // The cursor row's id 31 matches the cell's id at 0xF8, which picks that cell from the
        // pool.
        Native.Set(list, 0x180, _native.Cursor(0, 1, row));
        Native.Set(list, 0x150, _native.Pool(4, cell));
        Native.Set<byte>(cell, 0xEE, 1);
        Native.Set(cell, 0xF8, 31);
        // Quantity 2 at price 600 is read as a total of 1,200 bits.
        Native.Set(cell, 0x90, 2);
        Native.Set(cell, 0xFC, 600);
        Native.Set(cell, 0x18, _native.Layout(("textName", "Potion")));
        Native.Set(widget, 0x18, _native.Layout(("textName", "Clerk"), ("textLine", "Welcome!")));
        Native.Function(shop, "_message", (Action<nint, nint>)((_, _) => { }));
        shop.Open(menu);

        shop.Frame(menu);
        Assert.True(InputInjection.StripL3); // L3 is kept from the game while the shop is open
        // Only the changed quantity and its new total are read: 3 at 600 makes 1,800.
        Native.Set(cell, 0x90, 3);
        shop.Frame(menu);
        // The message hook is empty, so this detour call only captures the clerk's name and line.
        Native.Call(shop, "Message", widget, (nint)0);
        new NativeAnnouncements().OnFrame();
        // The controller's button state is private and static, so it is reached by reflection and
        // reset in finally for later tests.
        var buttons = (bool[])typeof(SDLController).GetField("_buttonState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        try
        {
            // A pad with L3 pressed.
            Native.Static(typeof(SDLController), "_initialized", true);
            Native.Static(typeof(SDLController), "_gamepad", (nint)1);
            buttons[SDLController.BTN_LEFT_STICK] = true;
            // Two frames with L3 held speak the balance once.
            shop.Frame(menu);
            shop.Frame(menu);
        }
        finally
        {
            buttons[SDLController.BTN_LEFT_STICK] = false;
            Native.Static(typeof(SDLController), "_gamepad", (nint)0);
            Native.Static(typeof(SDLController), "_initialized", false);
        }
        // Disposing the shop gives L3 back to the game.
        shop.Dispose();

        Assert.False(InputInjection.StripL3);
        Assert.Equal(["2 Potion, 1,200 bits, 1 of 1", "[stop]", "3, 1,800 bits", "Clerk, Welcome!", "[stop]", "5,000 bits"],
            _heard.Lines());
    }

    [Fact]
    public void AgentSkillsReadTheFocusedTreeCellFromItsCapturedDetailWithCostAndShortfall()
    {
        Native.Text("common_message", "100013", "Back");
        Native.Text("common_message", "1316", "Not enough points");
        var skills = Installed(new AgentSkillsHandler());
        // With an empty detail hook, SetDetail only records.
        Native.Function(skills, "_detailHook", (Action<nint, int, byte, byte>)((_, _, _, _) => { }));
        // State 5 at 0x98; categories at 0xC0, detail at 0xC8 and tree at 0xD0.
        nint menu = _native.Menu(0xD8), categories = _native.Block(0x50), tree = _native.Block(0x660);
        nint cell = _native.Block(0x10), detail = _native.Block(0x48);
        NativeMenus.State(menu, 0x98, 5);
        Native.Set(menu, 0xC0, categories);
        Native.Set(menu, 0xC8, detail);
        Native.Set(menu, 0xD0, tree);
        Native.Set(categories, 0x48, _native.Cursor(1, 5));
        Native.Set(categories, 0x28, _native.Parts(0x18, ("textName", "Support")));
        // The category shows 800 points against the cell's cost of 1,200, and the expected reading
        // carries the shortfall text.
        Native.Set(categories, 0x18, _native.Layout(("textBpNum", "800")));
        // Value 2 at 0x610 is read as "column 3".
        Native.Set(tree, 0x610, 2);
        // Focused cell id 42; its detail must be written before it is read.
        Native.Set(cell, 0x0C, 42);
        Native.Set(tree, 0x5D8, _native.Cursor(0, 1, cell));
        Native.Set(detail, 0x18, _native.Layout(("textSkillName", "Focus"), ("textDetail", "Raises accuracy"),
            ("textBp", "BP"), ("textBpNum", "1,200")));
        skills.Open(menu);

        skills.Frame(menu); // the detail is not yet written for this cell
        // The detail written for cell 42 is what the next frame reads.
        Native.Call(skills, "SetDetail", detail, 42, (byte)1, (byte)0);
        skills.Frame(menu);

        Assert.Equal(["Back, Support", "Focus, Not enough points, BP, 1,200, Raises accuracy, column 3"], _heard.Lines());
    }

    [Fact]
    public void CrossArtsReadTheFocusedArtAndAgainWhenTheEquippedArtChanges()
    {
        var arts = Installed(new CrossArtsHandler());
        var (menu, list) = CrossArts();
        arts.Open(menu);

        arts.Frame(menu);
        // The equipped id no longer matches, so the changed reading is spoken again without
        // "selected".
        Native.Set(list, 248, 3);
        arts.Frame(menu);

        Assert.Equal(["Cross Arts, Unlocked arts", "Twin Strike, selected, Two hits, 1 of 2", "[stop]", "Twin Strike, Two hits, 1 of 2"],
            _heard.Lines());
    }

    [Fact]
    public void CostumesReadTheTabThenTheFocusedCostumeMarkedWhenWorn()
    {
        Native.Text("common_message", "100007", "Costumes");
        var costumes = Installed(new CostumeHandler());
        nint menu = _native.Menu(0x138), subject = _native.Block(0x1C8);
        NativeMenus.State(menu, 0x70, 3);
        Native.Set<byte>(menu, 0x81, 1);
        Native.Set(menu, 0xB8, subject);
        Native.Set(menu, 0xC0, _native.Block(0x32)); // no description shown
        // Worn costume id 5 matches the focused row's id 5, which adds "selected".
        Native.Set(menu, 0x130, 5);
        Native.Set(subject, 0x1B8, 1);
        Native.Set(subject, 0x1BC, 2);
        Native.Set(subject, 0x128 + 8, _native.Cursor(0, 1, _native.Row(5)));
        Native.Set(subject, 0x180, _native.Pool(5, _native.Parts(40, ("textName", "Coat"))));
        Native.Set(subject, 0x1C0, (nint)1); // the tabs have names
        Native.Set(subject, 0x28, _native.Parts(24, ("textTabName", "Outfits")));
        costumes.Open(menu);

        costumes.Frame(menu);

        Assert.Equal(["Costumes, Outfits", "Coat, selected, 1 of 1"], _heard.Lines());
    }

    [Fact]
    public void AnUnchangedReadingIsSpokenOnceAndAScreenStoppedAndShownAgainIsIntroducedAgain()
    {
        var arts = Installed(new CrossArtsHandler());
        var (menu, _) = CrossArts();
        arts.Open(menu);

        arts.Frame(menu);
        // The same reading again produces no speech.
        arts.Frame(menu);
        Native.Set(menu, 12, 1); // the native stop flag
        arts.Frame(menu);
        Assert.False(arts.IsOpen);
        Native.Set(menu, 12, 0);
        // Clearing the flag with no new Open brings the screen back, introduced from its title
        // again.
        arts.Frame(menu);

        Assert.Equal(["Cross Arts, Unlocked arts", "Twin Strike, selected, Two hits, 1 of 2",
            "[stop]", "Cross Arts, Unlocked arts", "Twin Strike, selected, Two hits, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void OnlyALiveInstanceOpenedAfterInstallAndStillOfItsClassIsRead()
    {
        var arts = Installed(new CrossArtsHandler());
        var (menu, _) = CrossArts();
        arts.Open(menu);
        arts.Frame(menu);

        // The destructor detour stops tracking the instance.
        Native.Call(arts, "Destroy", menu, 1u);
        arts.Frame(menu); // an update without an open after the destructor
        Assert.False(arts.IsOpen);
        // Opened again, but the address then holds another class, so nothing is read.
        arts.Open(menu);
        Native.Set(menu, 0, NativeMenus.Vtable + 0x100); // the address now holds another class
        arts.Frame(menu);
        Assert.False(arts.IsOpen);
        Native.Set(menu, 0, NativeMenus.Vtable);
        // With the type value restored, the open instance is read from its title.
        arts.Frame(menu);

        Assert.Equal(["Cross Arts, Unlocked arts", "Twin Strike, selected, Two hits, 1 of 2",
            "[stop]", "Cross Arts, Unlocked arts", "Twin Strike, selected, Two hits, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void MemoryReadsFailSoftOnUnreadableOrMalformedStructures()
    {
        // Every failing case returns false instead of throwing.
        var memory = new NativeMenuMemory("test");
        nint block = _native.Block(0x70);

        // Address 0x1000 cannot be read, and a zero pointer is refused.
        Assert.False(memory.Pointer(0x1000, 0, out _, "unmapped"));
        Assert.False(memory.Pointer(block, 0, out _, "null"));
        // Vector at 0x10 with begin at 0x10 and end at 0x18; element size 8 and a limit of 4 or 5.
        Native.Set(block, 0x10, block + 0x10);
        Native.Set(block, 0x18, block);
        // End before begin.
        Assert.False(memory.Vector(block, 0x10, 8, 4, out _, out _, "backwards"));
        Native.Set(block, 0x18, block + 0x10 + 12);
        // Twelve bytes is not a whole number of 8-byte elements.
        Assert.False(memory.Vector(block, 0x10, 8, 4, out _, out _, "partial"));
        Native.Set(block, 0x18, block + 0x10 + 40);
        // Forty bytes make 5 elements, over the limit of 4; with a limit of 5 the same span passes
        // with count 5.
        Assert.False(memory.Vector(block, 0x10, 8, 4, out _, out _, "overLimit"));
        Assert.True(memory.Vector(block, 0x10, 8, 5, out _, out int count, "fits") && count == 5);

        nint empty = _native.Cursor(0, 0), past = _native.Cursor(2, 2);
        // An empty cursor succeeds with count zero and no payload; an index equal to the count
        // fails.
        Assert.True(memory.Cursor(empty, out _, out int none, out nint payload, "empty") && none == 0 && payload == 0);
        Assert.False(memory.Cursor(past, out _, out _, out _, "past"));

        nint pool = _native.Block(24), first = _native.Block(16), second = _native.Block(16);
        foreach (nint record in new[] { first, second })
        {
            // Both records carry id 4, a set byte and the same cell pointer.
            Native.Set(record, 0, 4);
            Native.Set<byte>(record, 4, 1);
            Native.Set(record, 8, block);
        }
        _native.Vector(pool, 8, first, second);
        // Two cells with id 4 are refused as ambiguous, and the absent id 5 fails too.
        Assert.False(memory.PooledCell(pool, 4, 10, out _, "ambiguous"));
        Assert.False(memory.PooledCell(pool, 5, 10, out _, "missing"));

        Native.Set(block, 0x60, 3);
        Native.Set(block, 0x64, 4);
        // Current 3 and next 4 differ, so no state is returned.
        Assert.False(memory.State(block, 0x60, out _));
    }

    [Fact]
    public void MenuTextCountsFromOneMapsHelpIdsToKeysAndDropsPlaceholders()
    {
        Native.Text("help_message", "help_conversion_02", "Convert a partner");
        Native.Text("help_message", "90031", "Past the named help");
        Native.Text("common_message", "77", "No Text");

        // Positions count from one; an index at or past the total gives an empty string.
        Assert.Equal("1 of 5", MenuText.Position(0, 5));
        Assert.Equal("", MenuText.Position(5, 5));
        // Help id 90002 is read through its named key help_conversion_02, while 90031 uses its
        // number as the key.
        Assert.Equal("Convert a partner", MenuText.Help(90002));
        Assert.Equal("Past the named help", MenuText.Help(90031));
        // "No Text" counts as a placeholder and comes back empty.
        Assert.Equal("", MenuText.Common(77));
        // The quantity is trimmed and placed before the name; a blank quantity leaves the name
        // alone.
        Assert.Equal("3 Rope", MenuText.QuantityName(" 3 ", "Rope"));
        Assert.Equal("Rope", MenuText.QuantityName(" ", "Rope"));
        // Blank parts are dropped before the rest are joined with ", ".
        Assert.Equal("a, b", MenuText.Join("a", " ", "", "b"));
    }
}
