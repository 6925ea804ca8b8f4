using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The battle menus Program installs, each opened and updated through NativeMenuHandler's own
/// detours on a menu laid out in unmanaged memory, and heard after the frame.
/// </summary>
public sealed class BattleMenuTests : IDisposable
{
    /// <summary>
    /// Every menu block starts with MenuVtable, which Open also writes into each handler; units
    /// start with UnitVtable, which Runtime hands to BattleRuntime.
    /// </summary>
    internal const ulong MenuVtable = 0x7100, UnitVtable = 0x7200;
    private readonly Native _n = new();
    private readonly Heard _heard = new();

    public BattleMenuTests() => Runtime(_n);

    public void Dispose()
    {
        Restore();
        _heard.Dispose();
        _n.Dispose();
    }

    /// <summary>
    /// What the blank game image cannot resolve: the battle unit class, the battle getters (the
    /// stat functions answer from the status block), command captions, and the common labels.
    /// </summary>
    internal static void Runtime(Native n)
    {
        // A block is taken as a battle unit only when its first word equals this.
        Native.Static(typeof(BattleRuntime), "_unitVtable", (nuint)UnitVtable);
        Native.Function(typeof(BattleRuntime), "_stat", new Func<nint, int, ulong>((status, stat) => (ulong)Native.Get<int>(status, 1204)));
        Native.Function(typeof(BattleRuntime), "_hpMaximum", new Func<nint, uint>(status => (uint)Native.Get<int>(status, 1200)));
        // Language 1 selects the caption set registered under "1" on the next line.
        Native.Function(typeof(BattleArtworkText), "_language", new Func<ulong>(() => 1));
        Captions()["1"] = new() { ["10"] = "Skill", ["20"] = "Guard", ["30"] = "Change", ["40"] = "Item", ["50"] = "Cross art",
            ["60"] = "Attack", ["70"] = "Evolve", ["100"] = "Guard broken", ["140"] = "Stunned" };
        foreach (var (id, text) in new[] { ("100", "HP"), ("101", "SP"), ("128", "Lv"), ("119", "On"), ("120", "Off"), ("150130", "Info"), ("150122", "Skills") })
            Native.Text("common_message", id, text);
        // Drops announcements left pending by an earlier test.
        NativeAnnouncements.Clear();
    }

    internal static void Restore()
    {
        foreach (string field in new[] { "_currentActor", "_context", "_stat", "_hpMaximum" })
            Native.Static(typeof(BattleRuntime), field, null);
        Native.Static(typeof(BattleRuntime), "_unitVtable", (nuint)0);
        Native.Static(typeof(BattleArtworkText), "_language", null);
        // Removes only the test language; other caption sets stay.
        Captions().Remove("1");
        NativeAnnouncements.Clear();
    }

    /// <summary>
    /// The private static caption table, read by reflection so tests can add a language and remove
    /// it.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Captions() =>
        (Dictionary<string, Dictionary<string, string>>)typeof(BattleArtworkText)
            .GetField("Captions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;

    /// <summary>A battle unit: name at 482, species, side and level, HP/SP in its status block at 232.</summary>
    internal static nint Unit(Native n, string name, int side, int level, int hp, int maxHp, int sp, int maxSp)
    {
        nint unit = n.Block(38_560); // through the hit queues at 38504 and 38544
        Native.Set(unit, 0, UnitVtable);
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(name);
        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, unit + 482, bytes.Length);
        Native.Set(unit, 232, 1);
        Native.Set(unit, 244, side);
        Native.Set(unit, 596, level);
        Native.Set(unit, 232 + 24, hp);
        Native.Set(unit, 232 + 32, sp);
        Native.Set(unit, 232 + 1200, maxHp);
        Native.Set(unit, 232 + 1204, maxSp);
        return unit;
    }

    private nint Layout(params (string, string)[] texts) => _n.Layout(texts);

    /// <summary>A parts structure holding its layout at <paramref name="offset"/>.</summary>
    private nint Parts(int offset, params (string, string)[] texts)
    {
        // The block is just large enough to hold the layout pointer at offset.
        nint parts = _n.Block(offset + 8);
        Native.Set(parts, offset, Layout(texts));
        return parts;
    }

    private nint Menu(int size, int stateOffset, int state)
    {
        nint menu = _n.Block(size);
        Native.Set(menu, 0, MenuVtable);
        State(menu, stateOffset, state);
        return menu;
    }

    /// <summary>
    /// Writes the state into the two adjacent ints at offset and offset + 4; every state change in
    /// these tests goes through here.
    /// </summary>
    private static void State(nint menu, int offset, int state)
    {
        Native.Set(menu, offset, state);
        Native.Set(menu, offset + 4, state);
    }

    /// <summary>A list component as NativeMenuMemory.Cursor reads it, over one payload per row.</summary>
    private nint List(int index, params nint[] payloads)
    {
        // Entries are 16 bytes with the payload at +8; the controller holds begin at 8, end at 16
        // and the cursor index at 0x20, and the list holds its row count at 0x6c. For two payloads
        // the end is entries + 32.
        nint list = _n.Block(0x70), controller = _n.Block(0x28), entries = _n.Block(payloads.Length * 16);
        for (int i = 0; i < payloads.Length; i++) Native.Set(entries, i * 16 + 8, payloads[i]);
        Native.Set(list, 0x18, controller);
        Native.Set(controller, 8, entries);
        Native.Set(controller, 16, entries + payloads.Length * 16);
        Native.Set(controller, 0x20, index);
        Native.Set(list, 0x6c, payloads.Length);
        return list;
    }

    /// <summary>A payload whose id is at 8, as the list items hold it.</summary>
    private nint Item(int id)
    {
        nint item = _n.Block(16);
        Native.Set(item, 8, id);
        return item;
    }

    /// <summary>A cell pool as NativeMenuMemory.PooledCell reads it: in-use records of id and cell.</summary>
    private nint Pool(params (int Id, nint Cell)[] cells)
    {
        nint pool = _n.Block(24);
        // Each record maps an id to its cell and is marked in use by the byte at 4; the record
        // pointers form a vector at pool + 8, through which a row's cell is found by its payload
        // id.
        nint[] records = cells.Select(c =>
        {
            nint record = _n.Block(16);
            Native.Set(record, 0, c.Id);
            Native.Set(record, 4, (byte)1);
            Native.Set(record, 8, c.Cell);
            return record;
        }).ToArray();
        _n.Vector(pool, 8, records);
        return pool;
    }

    /// <summary>Installs the handler as on a resolved class and opens the menu through its Initialize detour.</summary>
    private static T Open<T>(nint menu) where T : NativeMenuHandler, new()
    {
        var handler = new T();
        Native.Function(handler, "_init", new Action<nint>(_ => { }));
        Native.Function(handler, "_update", new Action<nint, float>((_, _) => { }));
        Native.Function(handler, "_destroy", new Func<nint, uint, nint>((_, _) => 0));
        Native.Member(handler, "_vtable", (nuint)MenuVtable);
        Native.Member(handler, "_installed", true);
        // Initialize is the detour the game would call on creating the menu, so the handler sees
        // this block as opened.
        Native.Call(handler, "Initialize", menu);
        return handler;
    }

    /// <summary>One game update of the menu, then the frame: what was said since the last call.</summary>
    private string[] Frame(NativeMenuHandler handler, nint menu)
    {
        // The count is taken before the update so only lines from this frame are returned.
        int before = _heard.Lines().Length;
        Native.Call(handler, "Update", menu, 0f);
        handler.OnFrame();
        // Posted speech reaches the heard log only in the announcements frame, after the handler
        // has posted it.
        new NativeAnnouncements().OnFrame();
        return _heard.Lines()[before..];
    }

    // ----- console and speed ------------------------------------------------------------------

    private nint Console(nint actor)
    {
        // The console asks BattleRuntime for the current actor, answered here with the given unit.
        Native.Function(typeof(BattleRuntime), "_currentActor", new Func<nint>(() => actor));
        // State 3 at 88 and the byte at 536 set; the layout at 112 holds the auto battle text and
        // the speed text with its {n0} placeholder.
        nint menu = Menu(560, 88, 3);
        Native.Set(menu, 536, (byte)1);
        Native.Set(menu, 112, Layout(("textKh03", "Auto battle"), ("textKh02", "Speed"), ("textKh02Multi", "x{n0}")));
        return menu;
    }

    [Fact]
    public void ConsoleSpeaksTheActorAndItsCommandsBehindCurrentSpeech()
    {
        nint menu = Console(Unit(_n, "Testmon", 1, 12, 80, 100, 20, 30));
        var console = Open<BattleConsoleMenu>(menu);

        // With no flag set every command is offered, items on Left and change on Down.
        Assert.Equal(["Testmon, Lv 12, A button Attack, Up Skill, Right Guard, Left Item, Down Change, LT button Info"], Frame(console, menu));
    }

    [Fact]
    public void ConsoleOffersOnlyTheCommandsItsFlagsAllowAndOnlyWhileAskingForOne()
    {
        nint menu = Console(Unit(_n, "Testmon", 1, 12, 80, 100, 20, 30));
        var console = Open<BattleConsoleMenu>(menu);
        Native.Set(menu, 540, (byte)1); // items greyed
        Native.Set(menu, 550, (byte)1); // down evolves
        Assert.Equal(["Testmon, Lv 12, A button Attack, Up Skill, Right Guard, Down Evolve, LT button Info"], Frame(console, menu));

        // With both bytes at 552 and 548 set, only the cross art is offered, on X.
        Native.Set(menu, 552, (byte)1); // limit: only the cross art
        Native.Set(menu, 548, (byte)1);
        Assert.Equal(["Testmon, Lv 12, X button Cross art"], Frame(console, menu));

        State(menu, 88, 4); // no longer asking: its speech is cut
        // Only a stop line is heard, cutting the command list spoken before.
        Assert.Equal(["[stop]"], Frame(console, menu));
    }

    [Fact]
    public void ConsoleAutoSettingIsSpokenOnlyWhenItChanges()
    {
        nint menu = Console(Unit(_n, "Testmon", 1, 12, 80, 100, 20, 30));
        var console = Open<BattleConsoleMenu>(menu);
        // Discards the first frame's command list so only the setting's change is asserted next.
        Frame(console, menu);

        Native.Set(menu, 543, (byte)1);
        Assert.Equal(["Auto battle, On"], Frame(console, menu));
        // A frame with the value unchanged says nothing.
        Assert.Empty(Frame(console, menu));
        Native.Set(menu, 543, (byte)2); // out of bounds: not a setting
        Assert.Empty(Frame(console, menu));
    }

    [Fact]
    public void SpeedChangeIsSpokenOnceTheConsoleAsksForACommand()
    {
        nint menu = Console(Unit(_n, "Testmon", 1, 12, 80, 100, 20, 30));
        var console = Open<BattleConsoleMenu>(menu);
        var speed = new BattleSpeedHandler();
        Native.Function(speed, "_display", new Action<nint, int>((_, _) => { }));
        // Answers 1 << (id - 50), e.g. 4 for id 52, the value that fills x{n0} to give "x4".
        Native.Function(speed, "_define", new Func<int, int>(id => 1 << (id - 50)));
        // Links the speed handler into the console, which speaks the change once it asks for a
        // command.
        Native.Member(console, "_speed", speed);

        Native.Call(speed, "Display", menu, 0); // the first speed is the baseline
        Native.Call(speed, "Display", menu, 1); // not yet asking for a command
        Frame(console, menu);
        Native.Call(speed, "Display", menu, 2);
        // The repeated Display with the same speed adds nothing: one line is heard.
        Native.Call(speed, "Display", menu, 2);

        Assert.Equal(["Speed, x4"], Frame(console, menu));
    }

    // ----- lists ----------------------------------------------------------------------------------

    [Fact]
    public void SkillsSpeakTitleModeAndTheRowUnderTheCursor()
    {
        // State 3 at 104 and the byte at 120 set; the cursor value 5 at 1972 matches the second
        // row's 5 at +16, so the row counts as 2 of 2, while the cell read is the sixth, at 160 +
        // 5 × 184 = 1080.
        nint menu = Menu(2000, 104, 3);
        Native.Set(menu, 120, (byte)1);
        Native.Set(menu, 1972, 5);
        nint rows = _n.Block(40);
        Native.Set(rows, 0, 301);
        Native.Set(rows, 16, 4);
        Native.Set(rows, 20, 302);
        Native.Set(rows, 36, 5);
        Native.Set(menu, 1632, rows);
        Native.Set(menu, 1640, rows + 40);
        nint cell = menu + 160 + 5 * 184;
        Native.Set(cell, 40, Layout(("textName", "Fire Claw"), ("textNum", "12")));
        Native.Set(cell, 160, 2);
        // The cell's word 2 at 160 is looked up in the element table as "Fire".
        Native.Text("element", "2", "Fire");
        Native.Set(menu, 128, Layout(("textTitleLocal", "Skills"), ("textSub01", "Special")));
        Native.Set(menu, 1664, Layout(("textCellDetail", "Hits one foe")));

        // The cell's number "12" is spoken as the SP cost, after the detail text from the layout
        // at 1664.
        Assert.Equal(["Skills, Special", "Fire Claw, Fire, Hits one foe, SP 12, 2 of 2"], Frame(Open<BattleSkillsMenu>(menu), menu));
    }

    private nint Items(params (int Id, int Quantity)[] items)
    {
        // Cursor at 0x20 is the last row, items.Length - 1; for (6, 1) and (7, 3) that is item 7
        // with quantity 3, spoken "3 Potion 7, …, 2 of 2".
        nint menu = Menu(0x140, 0x60, 3);
        Native.Set(menu, 0x70, (byte)1);
        // At least 16 bytes, so an empty list still gets a block, with its end equal to its begin.
        nint controller = _n.Block(0x28), rows = _n.Block(Math.Max(16, items.Length * 16));
        Native.Set(menu, 0x130, controller);
        Native.Set(controller, 8, rows);
        Native.Set(controller, 16, rows + items.Length * 16);
        Native.Set(controller, 0x20, items.Length - 1);
        for (int i = 0; i < items.Length; i++)
        {
            nint item = Item(items[i].Id);
            Native.Set(item, 12, items[i].Quantity);
            Native.Set(rows, i * 16 + 8, item);
        }
        // The pool maps each item id to a layout with its name and quantity.
        Native.Set(menu, 0x128, Pool(items.Select(i => (i.Id, Layout(("textName", "Potion " + i.Id), ("textNum", i.Quantity.ToString())))).ToArray()));
        Native.Set(menu, 0x80, Layout(("textTitleLocal", "Items"), ("textSort", "By type")));
        Native.Set(menu, 0xd8, Layout(("textCellDetail", "Restores HP")));
        Native.Set(menu, 0xe0, Layout(("textNone", "No items")));
        return menu;
    }

    [Fact]
    public void ItemsSpeakQuantityNameDetailAndPosition()
    {
        nint menu = Items((6, 1), (7, 3));
        Assert.Equal(["Items", "3 Potion 7, Restores HP, 2 of 2"], Frame(Open<BattleItemsMenu>(menu), menu));
    }

    [Fact]
    public void EmptyItemListSpeaksTitleAndItsNoneText()
    {
        nint menu = Items();
        // With no rows the cursor is -1 and the none text from 0xe0 is spoken instead of a row.
        Assert.Equal(["Items", "No items"], Frame(Open<BattleItemsMenu>(menu), menu));
    }

    private nint Reserve(int cursor)
    {
        // State 3 at 0x58, the byte at 0x68 set and the cursor at 0x6c; three cell pointers follow
        // from 0xd8.
        nint menu = Menu(0x140, 0x58, 3);
        Native.Set(menu, 0x68, (byte)1);
        Native.Set(menu, 0x6c, cursor);
        Native.Set(menu, 0x108, 2);
        Native.Set(menu, 0x110, Layout(("textTitleLocal", "Reserve")));
        for (int i = 0; i < 3; i++)
        {
            nint cell = _n.Block(0x290);
            Native.Set(menu, 0xd8 + i * 8, cell);
            // Cells are not in slot order: each carries its own slot number.
            Native.Set(cell, 0x288, (byte)1);
            // Cell i carries slot 2 - i, so cursor 1 finds cell 1 (Testmon) and cursor 2 finds the
            // empty cell 0, spoken "2 of 3" and "3 of 3".
            Native.Set(cell, 0xd8, 2 - i);
            if (i == 0) continue; // slot 2 stays empty
            Native.Set(cell, 0x8c, 9 + i);
            _n.StdString(cell + 0x90, i == 1 ? "Testmon" : "Othermon");
            foreach (var (offset, value) in new[] { (0xb0, 20), (0xc0, 50), (0xc4, 60), (0xcc, 5), (0xd0, 9) })
                Native.Set(cell, offset, value * i);
        }
        return menu;
    }

    [Fact]
    public void ReserveSpeaksTheSlotUnderTheCursorWithItsVitals()
    {
        nint menu = Reserve(1);
        Assert.Equal(["Reserve", "Testmon, Lv 20, HP 50 of 60, SP 5 of 9, 2 of 3"], Frame(Open<BattleReserveMenu>(menu), menu));
    }

    [Fact]
    public void ReserveEmptySlotIsNamedAndAPendingChangeSilencesIt()
    {
        nint menu = Reserve(2);
        var reserve = Open<BattleReserveMenu>(menu);
        Assert.Equal(["Reserve", "Empty slot, 3 of 3"], Frame(reserve, menu));

        // Moving to slot 0 while the byte at 0x134 is set gives no speech for the new slot.
        Native.Set(menu, 0x6c, 0);
        Native.Set(menu, 0x134, (byte)1);
        Assert.Empty(Frame(reserve, menu));
    }

    // ----- targets ------------------------------------------------------------------------------

    /// <summary>
    /// The target cursor inside the battle context: the selected unit among the choices, each
    /// affected unit's on-screen widget found through its side's roster.
    /// </summary>
    private (nint Menu, nint Target) Targets(nint selected, params nint[] choices)
    {
        // The target record sits 126088 bytes into the context; the ally and enemy roster pointers
        // are at 272 and 280.
        nint context = _n.Block(128_000), target = context + 126088;
        Native.Function(typeof(BattleRuntime), "_context", new Func<nint>(() => context));
        nint allies = _n.Block(400), enemies = _n.Block(400), menu = Menu(4040, 0x48, 0);
        Native.Set(context, 272, allies);
        Native.Set(context, 280, enemies);
        Native.Set(target, 0, (byte)1);
        _n.Vector(target, 1640, selected);
        for (int slot = 0; slot < choices.Length; slot++)
        {
            // Choices are pointers from 1384 in steps of 8, and the selected one's slot goes at
            // 1632; for other, enemy, ally that is slot 2, spoken "2 of 2" among the two allies.
            Native.Set(target, 1384 + slot * 8, choices[slot]);
            if (choices[slot] == selected) Native.Set(target, 1632, slot);
        }
        // The widget: roster member 0 of category 2, identity 5; allies' widgets are numbered from 24.
        int side = Native.Get<int>(selected, 244);
        Native.Set(selected, 248, 2);
        Native.Set(selected, 252, 5);
        nint widget = _n.Block(256), cell = _n.Block(480);
        Native.Set(widget, 248, 2);
        Native.Set(widget, 252, 5);
        Native.Set(side == 1 ? allies : enemies, 360, widget);
        // Ally widgets start at 24, so an ally's cell pointer goes at 3792 + 24 × 8 = 3984 and an
        // enemy's at 3792.
        Native.Set(menu, 3792 + (side == 1 ? 24 : 0) * 8, cell);
        Native.Set(cell, 472, (byte)1);
        Native.Set(cell, 48, Layout(("textAdvSub", "Strong"), ("textNumSub", "150"), ("textPercentSub", "%")));
        return (menu, target);
    }

    [Fact]
    public void TargetSpeaksTheAffectedAllyWithExactVitalsAndItsPlaceOnItsSide()
    {
        nint ally = Unit(_n, "Testmon", 1, 12, 80, 100, 20, 30);
        nint other = Unit(_n, "Othermon", 1, 9, 1, 1, 1, 1), enemy = Unit(_n, "Foe", 2, 9, 1, 1, 1, 1);
        var (menu, _) = Targets(ally, other, enemy, ally);

        Assert.Equal(["Testmon, Lv 12, HP 80 of 100, SP 20 of 30, 2 of 2"], Frame(Open<BattleTargetsMenu>(menu), menu));
    }

    [Fact]
    public void TargetEnemyIsSpokenAsAPercentWithItsMatchupOnceTheCellIsIdle()
    {
        nint enemy = Unit(_n, "Foe", 2, 30, 450, 600, 9, 9);
        var (menu, _) = Targets(enemy, enemy);
        // The enemy's cell is the one at 3792; with the byte at 469 set, the handler waits.
        nint cell = Native.Get<nint>(menu, 3792);
        Native.Set(cell, 470, (byte)1);
        Native.Set(cell, 460, 1);
        Native.Set(cell, 469, (byte)1); // still entering: nothing yet
        var targets = Open<BattleTargetsMenu>(menu);
        Assert.Empty(Frame(targets, menu));

        Native.Set(cell, 469, (byte)0);
        // HP 450 of 600 is spoken as 75%, without the exact values, followed by the cell's matchup
        // texts.
        Assert.Equal(["Foe, Lv 30, HP 75%, Strong, 150%, 1 of 1"], Frame(targets, menu));
    }

    // ----- windows ------------------------------------------------------------------------------

    [Fact]
    public void ChangeConfirmationSpeaksTheQuestionBothCandidatesAndKeyHelp()
    {
        // State 4 at 0x48 and the byte at 0xd1 set; the layout texts are joined in order, and the
        // key help comes from parts at 0x98 holding their layout at 40.
        nint menu = Menu(0x100, 0x48, 4);
        Native.Set(menu, 0xd1, (byte)1);
        Native.Set(menu, 0x60, Layout(("textLine", "Switch?"), ("textName00", "Testmon"), ("textLV00", "Lv"), ("textLVNum00", "12"),
            ("textName01", "Othermon"), ("textLV01", "Lv"), ("textLVNum01", "20")));
        Native.Set(menu, 0x98, Parts(40, ("textKeyHelp", "A button Yes")));

        Assert.Equal(["Switch?, Testmon, Lv, 12, Othermon, Lv, 20, A button Yes"], Frame(Open<BattleChangeConfirmation>(menu), menu));
    }

    [Fact]
    public void JogressConfirmationSpeaksTheWholePrompt()
    {
        // Same shape as the change window, with the byte at 0xbd set and the key help parts at
        // 0x88.
        nint menu = Menu(0x100, 0x48, 4);
        Native.Set(menu, 0xbd, (byte)1);
        Native.Set(menu, 0x60, Layout(("textLine", "Combine?"), ("textName00", "Testmon"), ("textName01", "Othermon"), ("textCaution", "Both are used")));
        Native.Set(menu, 0x88, Parts(40, ("textKeyHelp", "A button Yes")));

        Assert.Equal(["Combine?, Testmon, Othermon, Both are used, A button Yes"], Frame(Open<BattleJogressConfirmation>(menu), menu));
    }

    [Fact]
    public void StatusWindowSpeaksTheCapturedStatusItsNamedRowsAndKeyHelp()
    {
        nint menu = Menu(0x100, 0x48, 4), content = _n.Block(0x260), cell = _n.Block(0xb8);
        Native.Set(menu, 0xa0, (byte)1);
        Native.Set(menu, 0x68, content);
        Native.Set(menu, 0x60, Layout(("textKH", "B button Back")));
        // The id vector holds two ints, 0 in slot 0 and 11 in slot 1; cell pointers start at
        // content + 0xe8, so slot 1's cell is at 0xe8 + 8 and only "Blaze" is spoken.
        nint ids = _n.Block(8);
        Native.Set(ids, 4, 11); // slot 0 empty, slot 1 named
        Native.Set(content, 0x1f8, ids);
        Native.Set(content, 0x200, ids + 8);
        Native.Set(content, 0xe8 + 8, cell);
        Native.Set(cell, 0xb0, 1);
        Native.Set(cell, 0x28, Layout(("textName", "Blaze")));
        var capture = new DigimonStatusCapture();
        var status = new DigimonStatusCapture.Status { Name = "Testmon", Talent = 5, Bond = 50 };
        for (int i = 0; i < 8; i++) status.Stats[i] = new(0, 0, 0, 0);
        ((Dictionary<nint, DigimonStatusCapture.Status>)Native.Read(capture, "_panels")!)[content] = status;
        // The status sits in the capture's private table under the content pointer the menu holds
        // at 0x68; the menu finds the capture through Instance, which finally clears.
        Native.Static(typeof(DigimonStatusCapture), "Instance", capture);
        try
        {
            string[] heard = Frame(Open<BattleStatusMenu>(menu), menu);
            Assert.Single(heard);
            // Only the ends are checked; the middle holds the formatted stats.
            Assert.StartsWith("Testmon, ", heard[0]);
            Assert.EndsWith(", Skills, Blaze, B button Back", heard[0]);
        }
        finally { Native.Static(typeof(DigimonStatusCapture), "Instance", null); }
    }

    private nint Evolution(int index)
    {
        // The list's cursor runs over payload ids 41 and 42, and the pool maps each id to its
        // cell, the first with only a name.
        nint menu = Menu(0xa0, 0x50, 3);
        nint[] cells = [Parts(0x60, ("textName", "Smallmon")), Parts(0x60, ("textName", "Bigmon"), ("textLV", "Lv"), ("textLVNum", "16"), ("textHP", "HP 300"), ("textSP", "SP 80"))];
        Native.Set(menu, 0x90, List(index, Item(41), Item(42)));
        Native.Set(menu, 0x98, Pool((41, cells[0]), (42, cells[1])));
        Native.Set(menu, 0x60, Layout(("textTitleLocal", "Evolve"), ("textSubitle", "Choose a form")));
        return menu;
    }

    [Fact]
    public void EvolutionSpeaksHeadingThenTheFormUnderTheCursor()
    {
        nint menu = Evolution(1);
        // Cursor 1 is the second form, Bigmon, spoken with every text of its cell.
        Assert.Equal(["Evolve, Choose a form", "Bigmon, Lv, 16, HP 300, SP 80, 2 of 2"], Frame(Open<BattleEvolutionMenu>(menu), menu));
    }

    [Fact]
    public void MenuSpeaksAMoveOnlyOnceAndItsHeadingAgainOnlyAfterItClosed()
    {
        nint menu = Evolution(1);
        var evolution = Open<BattleEvolutionMenu>(menu);
        Frame(evolution, menu);
        Assert.Empty(Frame(evolution, menu));

        // Moves the cursor to 0 through list, then controller at 0x18, then the index at 0x20.
        Native.Set(Native.Get<nint>(Native.Get<nint>(menu, 0x90), 0x18), 0x20, 0);
        Assert.Equal(["[stop]", "Smallmon, 1 of 2"], Frame(evolution, menu));
        State(menu, 0x50, 2); // out of its state: silent, but the same opening (no heading again)
        Assert.Empty(Frame(evolution, menu));
        State(menu, 0x50, 3);
        // Back in state 3 the subtitle and row are repeated after a stop, without the title.
        Assert.Equal(["[stop]", "Choose a form", "Smallmon, 1 of 2"], Frame(evolution, menu));

        State(menu, 0x50, 1); // closing
        Frame(evolution, menu);
        State(menu, 0x50, 3);
        // After passing through state 1 the menu counts as opened again, so the title returns too.
        Assert.Equal(["[stop]", "Evolve, Choose a form", "Smallmon, 1 of 2"], Frame(evolution, menu));
    }

    [Fact]
    public void LevelGainSpeaksEachValueChangeAndTheNewSkills()
    {
        // State 5 at 0x50, the bytes at 0x18D and 0x18E set, and -1 at 0x188.
        nint menu = Menu(0x190, 0x50, 5);
        Native.Set(menu, 0x18D, (byte)1);
        Native.Set(menu, 0x18E, (byte)1);
        Native.Set(menu, 0x188, -1);
        var texts = new List<(string, string)> { ("textLvNumBefore", "12"), ("textLvNumAfter", "13"), ("textLvAfter", "Lv"),
            ("textTitleGetSkill", "New skill"), ("textTitleStatus", "Status") };
        foreach (string stat in new[] { "HP", "SP", "ATK", "DEF", "INT", "MND", "AGI" })
            texts.AddRange([("text" + stat, stat), ("text" + stat + "Count", "10"), ("text" + stat + "CountAfter", "11")]);
        // Each stat contributes its name, before and after texts, spoken as "HP, 10 to 11".
        Native.Set(menu, 0x70, Layout(texts.ToArray()));
        // Skill ids are ints from 0x128; slot 1 holds 55, and its parts pointer at 0xB8 + 8 holds
        // the name and SP layout at 24.
        Native.Set(menu, 0x128 + 4, 55); // skill slot 1; the others empty
        Native.Set(menu, 0xB8 + 8, Parts(24, ("textName", "Ember"), ("textSPNum", "4")));

        Assert.Equal(["Status", "Lv, 12 to 13, HP, 10 to 11, SP, 10 to 11, ATK, 10 to 11, DEF, 10 to 11, INT, 10 to 11, MND, 10 to 11, AGI, 10 to 11, New skill, Ember, SP 4"],
            Frame(Open<LevelGainMenu>(menu), menu));
    }

    [Fact]
    public void GameOverSpeaksItsHeadingAndTheChoiceUnderTheCursor()
    {
        // State 4 at 0x68; cursor 0 over payloads 0 and 1 gives "Retry, 1 of 2", and the heading
        // comes from the layout at 128.
        nint menu = Menu(0xd0, 0x68, 4);
        Native.Set(menu, 0xc0, List(0, Item(0), Item(1)));
        Native.Set(menu, 0xc8, Pool((0, Parts(24, ("textCellName", "Retry"))), (1, Parts(24, ("textCellName", "Give up")))));
        Native.Set(menu, 128, Layout(("textGameover0", "Defeated")));

        Assert.Equal(["Defeated", "Retry, 1 of 2"], Frame(Open<BattleGameOverMenu>(menu), menu));
    }
}
