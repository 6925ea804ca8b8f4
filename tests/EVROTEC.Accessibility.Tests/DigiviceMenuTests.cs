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
    private static readonly nint Vtable = unchecked((nint)0x7FF6_4321_0000);
    private readonly Heard _heard = new();
    private readonly Native _native = new();
    private readonly List<NativeMenuHandler> _handlers = [];

    public void Dispose()
    {
        foreach (NativeMenuHandler handler in _handlers) handler.Dispose();
        _native.Dispose();
        _heard.Dispose();
    }

    /// <summary>
    /// The menu, laid out by the test, opened as the program sees it: the class bound at install,
    /// then the game's Initialize detour.
    /// </summary>
    private void Open(NativeMenuHandler handler, nint menu)
    {
        Native.Set(menu, 0, Vtable);
        Native.Member(handler, "_vtable", (nuint)Vtable);
        Native.Member(handler, "_installed", true);
        Native.Hook(handler, "_init", (Action<nint>)(_ => { }));
        Native.Hook(handler, "_update", (Action<nint, float>)((_, _) => { }));
        Native.Hook(handler, "_destroy", (Func<nint, uint, nint>)((_, _) => 0));
        if (!_handlers.Contains(handler)) _handlers.Add(handler);
        Native.Call(handler, "Initialize", menu);
    }

    /// <summary>One game frame: the menu's Update detour, then the Present hook's OnFrame.</summary>
    private static void Frame(NativeMenuHandler handler, nint menu)
    {
        Native.Call(handler, "Update", menu, 0f);
        handler.OnFrame();
    }

    /// <summary>A list component: controller at +0x18 (16-byte entries, payload at +8; index at +0x20), count at +0x6C.</summary>
    private nint Cursor(int index, params nint[] payloads)
    {
        nint component = _native.Block(0x70), controller = _native.Block(0x24), entries = _native.Block(payloads.Length * 16);
        for (int i = 0; i < payloads.Length; i++) Native.Set(entries, i * 16 + 8, payloads[i]);
        Native.Set(controller, 0x08, entries);
        Native.Set(controller, 0x10, entries + payloads.Length * 16);
        Native.Set(controller, 0x20, index);
        Native.Set(component, 0x18, controller);
        Native.Set(component, 0x6C, payloads.Length);
        return component;
    }

    /// <summary>A cell pool whose one in-use record holds <paramref name="cell"/> under <paramref name="id"/>.</summary>
    private nint Pool(int id, nint cell)
    {
        nint pool = _native.Block(24), record = _native.Block(16);
        Native.Set(record, 0, id);
        Native.Set<byte>(record, 4, 1);
        Native.Set(record, 8, cell);
        _native.Vector(pool, 8, record);
        return pool;
    }

    /// <summary>A block with <paramref name="layout"/> at <paramref name="offset"/>, as a parts or cell object holds it.</summary>
    private nint Parts(int offset, nint layout)
    {
        nint parts = _native.Block(offset + 8);
        Native.Set(parts, offset, layout);
        return parts;
    }

    /// <summary>The cross arts menu in its list state, the first of two arts focused and equipped.</summary>
    private (nint Menu, nint List) CrossArts()
    {
        Native.Text("common_message", "ui_title_0121", "Cross Arts");
        nint menu = _native.Block(128), list = _native.Block(252), row = _native.Block(12), detail = _native.Block(0x32);
        Native.Set(menu, 64, 3);
        Native.Set(menu, 68, 3);
        Native.Set(menu, 112, list);
        Native.Set(row, 8, 9);
        Native.Set(list, 120, Cursor(0, row, 0));
        Native.Set(list, 248, 9);
        Native.Set(list, 128, Pool(9, Parts(40, _native.Layout(("textName", "Twin Strike")))));
        Native.Set(list, 24, _native.Layout(("textListName", "Unlocked arts")));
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
        var hub = new DigiviceHub();
        Native.Hook(hub, "_label", (Action<nint, int, nint, byte>)((_, _, _, _) => { }));
        Native.Hook(hub, "_count", (Action<nint, int>)((_, _) => { }));
        nint menu = _native.Block(980), submenu = _native.Block(200);
        Native.Set(menu, 496, submenu);
        Native.Set(menu, 392, 6);
        Native.Set(menu, 396, 6);
        Native.Set(menu, 872, 2);
        Open(hub, menu);
        Frame(hub, menu);

        // The game fills the submenu through the count and label setters.
        Native.Call(hub, "SetCount", submenu, 2);
        Native.Call(hub, "SetLabel", submenu, 0, _native.String("Use"), (byte)0);
        Native.Call(hub, "SetLabel", submenu, 1, _native.String("Sort"), (byte)0);
        Native.Set(submenu, 96, Cursor(0, 0, 0));
        Native.Set(submenu, 192, 2);
        Native.Set(submenu, 156, 2001);
        Native.Set(menu, 392, 11);
        Native.Set(menu, 396, 11);
        Frame(hub, menu);

        Assert.Equal(["Items, Use and sort items, 3 of 6", "[stop]", "Items", "Use, Use an item, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void InventoryReadsTitleAndTabThenTheFocusedItemWithQuantityAndDescription()
    {
        var inventory = new InventoryHandler();
        nint menu = _native.Block(208), list = _native.Block(472), row = _native.Block(16), detail = _native.Block(50);
        Native.Set(menu, 152, 4);
        Native.Set(menu, 156, 4);
        Native.Set(menu, 176, Parts(40, _native.Layout(("textTitle", "Items"))));
        Native.Set(menu, 192, list);
        Native.Set(menu, 200, detail);
        Native.Set(list, 464, 1);
        Native.Set(list, 468, 3);
        Native.Set(list, 40, Parts(24, _native.Layout(("textTabName", "Tools"))));
        Native.Set(list, 32, _native.Layout(("textSort", "By name")));
        Native.Set(row, 8, 7);
        Native.Set(row, 12, 1);
        Native.Set(list, 232 + 8, Cursor(0, row, 0));
        Native.Set(list, 320, Pool(7, Parts(40, _native.Layout(("textName", "Rope"), ("textNum00", "3")))));
        Native.Set<byte>(detail, 49, 1);
        Native.Set(detail, 40, _native.Layout(("textCellDetail", "Climbs walls")));
        Open(inventory, menu);

        Frame(inventory, menu);

        Assert.Equal(["Items, Tools", "3 Rope, Climbs walls, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void ShopReadsTheRowThenOnlyAChangedQuantityAndItsClerkAndSpeaksTheBalanceOnL3()
    {
        Native.Text("common_message", "112", "bits");
        NativeAnnouncements.Clear();
        var shop = new ShopHandler();
        nint menu = _native.Block(0xD0), list = _native.Block(0x1C4), row = _native.Block(16), cell = _native.Block(0x100);
        nint money = _native.Block(0x2C), widget = _native.Block(0x20);
        Native.Set(menu, 0x60, 4);
        Native.Set(menu, 0x64, 4);
        Native.Set(menu, 0x80, list);
        Native.Set(menu, 0x78, money);
        Native.Set(money, 0x28, 5000);
        Native.Set<byte>(list, 0x1BD, 1);
        Native.Set(row, 8, 4);
        Native.Set(row, 0xC, 31);
        Native.Set(list, 0x180, Cursor(0, row));
        Native.Set(list, 0x150, Pool(4, cell));
        Native.Set<byte>(cell, 0xEE, 1);
        Native.Set(cell, 0xF8, 31);
        Native.Set(cell, 0x90, 2);
        Native.Set(cell, 0xFC, 600);
        Native.Set(cell, 0x18, _native.Layout(("textName", "Potion")));
        Native.Set(widget, 0x18, _native.Layout(("textName", "Clerk"), ("textLine", "Welcome!")));
        Native.Hook(shop, "_message", (Action<nint, nint>)((_, _) => { }));
        Open(shop, menu);

        Frame(shop, menu);
        Assert.True(InputInjection.StripL3); // L3 is kept from the game while the shop is open
        Native.Set(cell, 0x90, 3);
        Frame(shop, menu);
        Native.Call(shop, "Message", widget, (nint)0);
        new NativeAnnouncements().OnFrame();
        var buttons = (bool[])typeof(SDLController).GetField("_buttonState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        try
        {
            // A pad with L3 pressed.
            Native.Static(typeof(SDLController), "_initialized", true);
            Native.Static(typeof(SDLController), "_gamepad", (nint)1);
            buttons[SDLController.BTN_LEFT_STICK] = true;
            Frame(shop, menu);
            Frame(shop, menu);
        }
        finally
        {
            buttons[SDLController.BTN_LEFT_STICK] = false;
            Native.Static(typeof(SDLController), "_gamepad", (nint)0);
            Native.Static(typeof(SDLController), "_initialized", false);
        }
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
        var skills = new AgentSkillsHandler();
        Native.Hook(skills, "_detailHook", (Action<nint, int, byte, byte>)((_, _, _, _) => { }));
        nint menu = _native.Block(0xD8), categories = _native.Block(0x50), tree = _native.Block(0x660);
        nint cell = _native.Block(0x10), detail = _native.Block(0x48);
        Native.Set(menu, 0x98, 5);
        Native.Set(menu, 0x9C, 5);
        Native.Set(menu, 0xC0, categories);
        Native.Set(menu, 0xC8, detail);
        Native.Set(menu, 0xD0, tree);
        Native.Set(categories, 0x48, Cursor(1, 0, 0, 0, 0, 0));
        Native.Set(categories, 0x28, Parts(0x18, _native.Layout(("textName", "Support"))));
        Native.Set(categories, 0x18, _native.Layout(("textBpNum", "800")));
        Native.Set(tree, 0x610, 2);
        Native.Set(cell, 0x0C, 42);
        Native.Set(tree, 0x5D8, Cursor(0, cell));
        Native.Set(detail, 0x18, _native.Layout(("textSkillName", "Focus"), ("textDetail", "Raises accuracy"),
            ("textBp", "BP"), ("textBpNum", "1,200")));
        Open(skills, menu);

        Frame(skills, menu); // the detail is not yet written for this cell
        Native.Call(skills, "SetDetail", detail, 42, (byte)1, (byte)0);
        Frame(skills, menu);

        Assert.Equal(["Back, Support", "Focus, Not enough points, BP, 1,200, Raises accuracy, column 3"], _heard.Lines());
    }

    [Fact]
    public void CrossArtsReadTheFocusedArtAndAgainWhenTheEquippedArtChanges()
    {
        var arts = new CrossArtsHandler();
        var (menu, list) = CrossArts();
        Open(arts, menu);

        Frame(arts, menu);
        Native.Set(list, 248, 3);
        Frame(arts, menu);

        Assert.Equal(["Cross Arts, Unlocked arts", "Twin Strike, selected, Two hits, 1 of 2", "[stop]", "Twin Strike, Two hits, 1 of 2"],
            _heard.Lines());
    }

    [Fact]
    public void CostumesReadTheTabThenTheFocusedCostumeMarkedWhenWorn()
    {
        Native.Text("common_message", "100007", "Costumes");
        var costumes = new CostumeHandler();
        nint menu = _native.Block(0x138), subject = _native.Block(0x1C8), item = _native.Block(12);
        Native.Set(menu, 0x70, 3);
        Native.Set(menu, 0x74, 3);
        Native.Set<byte>(menu, 0x81, 1);
        Native.Set(menu, 0xB8, subject);
        Native.Set(menu, 0xC0, _native.Block(0x32)); // no description shown
        Native.Set(menu, 0x130, 5);
        Native.Set(subject, 0x1B8, 1);
        Native.Set(subject, 0x1BC, 2);
        Native.Set(item, 8, 5);
        Native.Set(subject, 0x128 + 8, Cursor(0, item));
        Native.Set(subject, 0x180, Pool(5, Parts(40, _native.Layout(("textName", "Coat")))));
        Native.Set(subject, 0x1C0, (nint)1); // the tabs have names
        Native.Set(subject, 0x28, Parts(24, _native.Layout(("textTabName", "Outfits"))));
        Open(costumes, menu);

        Frame(costumes, menu);

        Assert.Equal(["Costumes, Outfits", "Coat, selected, 1 of 1"], _heard.Lines());
    }

    [Fact]
    public void AnUnchangedReadingIsSpokenOnceAndAScreenStoppedAndShownAgainIsIntroducedAgain()
    {
        var arts = new CrossArtsHandler();
        var (menu, _) = CrossArts();
        Open(arts, menu);

        Frame(arts, menu);
        Frame(arts, menu);
        Native.Set(menu, 12, 1); // the native stop flag
        Frame(arts, menu);
        Assert.False(arts.IsOpen);
        Native.Set(menu, 12, 0);
        Frame(arts, menu);

        Assert.Equal(["Cross Arts, Unlocked arts", "Twin Strike, selected, Two hits, 1 of 2",
            "[stop]", "Cross Arts, Unlocked arts", "Twin Strike, selected, Two hits, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void OnlyALiveInstanceOpenedAfterInstallAndStillOfItsClassIsRead()
    {
        var arts = new CrossArtsHandler();
        var (menu, _) = CrossArts();
        Open(arts, menu);
        Frame(arts, menu);

        Native.Call(arts, "Destroy", menu, 1u);
        Frame(arts, menu); // an update without an open after the destructor
        Assert.False(arts.IsOpen);
        Open(arts, menu);
        Native.Set(menu, 0, Vtable + 0x100); // the address now holds another class
        Frame(arts, menu);
        Assert.False(arts.IsOpen);
        Native.Set(menu, 0, Vtable);
        Frame(arts, menu);

        Assert.Equal(["Cross Arts, Unlocked arts", "Twin Strike, selected, Two hits, 1 of 2",
            "[stop]", "Cross Arts, Unlocked arts", "Twin Strike, selected, Two hits, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void MemoryReadsFailSoftOnUnreadableOrMalformedStructures()
    {
        var memory = new NativeMenuMemory("test");
        nint block = _native.Block(0x70);

        Assert.False(memory.Pointer(0x1000, 0, out _, "unmapped"));
        Assert.False(memory.Pointer(block, 0, out _, "null"));
        Native.Set(block, 0x10, block + 0x10);
        Native.Set(block, 0x18, block);
        Assert.False(memory.Vector(block, 0x10, 8, 4, out _, out _, "backwards"));
        Native.Set(block, 0x18, block + 0x10 + 12);
        Assert.False(memory.Vector(block, 0x10, 8, 4, out _, out _, "partial"));
        Native.Set(block, 0x18, block + 0x10 + 40);
        Assert.False(memory.Vector(block, 0x10, 8, 4, out _, out _, "overLimit"));
        Assert.True(memory.Vector(block, 0x10, 8, 5, out _, out int count, "fits") && count == 5);

        nint empty = Cursor(0), past = Cursor(2, 0, 0);
        Assert.True(memory.Cursor(empty, out _, out int none, out nint payload, "empty") && none == 0 && payload == 0);
        Assert.False(memory.Cursor(past, out _, out _, out _, "past"));

        nint pool = _native.Block(24), first = _native.Block(16), second = _native.Block(16);
        foreach (nint record in new[] { first, second })
        {
            Native.Set(record, 0, 4);
            Native.Set<byte>(record, 4, 1);
            Native.Set(record, 8, block);
        }
        _native.Vector(pool, 8, first, second);
        Assert.False(memory.PooledCell(pool, 4, 10, out _, "ambiguous"));
        Assert.False(memory.PooledCell(pool, 5, 10, out _, "missing"));

        Native.Set(block, 0x60, 3);
        Native.Set(block, 0x64, 4);
        Assert.False(memory.State(block, 0x60, out _));
    }

    [Fact]
    public void MenuTextCountsFromOneMapsHelpIdsToKeysAndDropsPlaceholders()
    {
        Native.Text("help_message", "help_conversion_02", "Convert a partner");
        Native.Text("help_message", "90031", "Past the named help");
        Native.Text("common_message", "77", "No Text");

        Assert.Equal("1 of 5", MenuText.Position(0, 5));
        Assert.Equal("", MenuText.Position(5, 5));
        Assert.Equal("Convert a partner", MenuText.Help(90002));
        Assert.Equal("Past the named help", MenuText.Help(90031));
        Assert.Equal("", MenuText.Common(77));
        Assert.Equal("3 Rope", MenuText.QuantityName(" 3 ", "Rope"));
        Assert.Equal("Rope", MenuText.QuantityName(" ", "Rope"));
        Assert.Equal("a, b", MenuText.Join("a", " ", "", "b"));
    }
}
