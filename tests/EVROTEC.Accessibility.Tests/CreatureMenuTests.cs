/*
 * Drives each creature-menu handler as the game would: the test lays out native blocks at the
 * offsets the handler reads, installs the handler through NativeMenus, calls Open and then Frame,
 * and compares what Heard collected, where "[stop]" marks an interruption before the next line.
 * The constructor fills the text tables the spoken words come from and swaps in its own species
 * table and DigimonStatusCapture.Instance, which Dispose puts back. Status panels get their header
 * through the capture's CaptureHeader, and Drawn then overwrites the stats so every number in the
 * expected lines is known.
 */
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Data;
using EVROTEC.Accessibility.Handlers;
using Xunit;
using static EVROTEC.Accessibility.Tests.Native;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The creature menus: party setup, status, convert and its detail, evolution, enhance, restore
/// and the starter choice, laid out at the offsets their handlers read, with the status panels
/// filled by the status capture's own header capture.
/// </summary>
public sealed class CreatureMenuTests : IDisposable
{
    private readonly Native _native = new();
    private readonly Heard _heard = new();
    private readonly DigimonStatusCapture _capture = new();
    /// <summary>
    /// Holds the real private species table, read by reflection, so Dispose can restore it after
    /// the constructor replaces it.
    /// </summary>
    private readonly object? _species = typeof(DigimonStatusData).GetField("_byId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null);

    public CreatureMenuTests()
    {
        // Each key is a common_message entry; the handlers build their phrases from these texts,
        // which is why the expected lines contain words such as Level, Talent and Sort.
        foreach (var (key, text) in new[]
        {
            ("100", "HP"), ("101", "SP"), ("10010", "Level"), ("10011", "EXP"), ("10019", "ATK"), ("10020", "DEF"),
            ("10021", "INT"), ("10022", "SPI"), ("10023", "SPD"), ("10024", "Friendship"), ("10026", "Talent"),
            ("10027", "History"), ("152", "Selected"), ("119", "Yes"), ("120", "No"), ("1213", "Empty"), ("1400", "Sort"),
            ("1451", "Protected"), ("ui_sort_0005", "Number"), ("ui_sort_0020", "Level"), ("150122", "Skills"),
            ("1263", "Conditions"), ("1265", "Met"), ("100000", "Party"), ("100002", "Evolution"), ("153", "Front"),
            ("772", "Details"), ("100014", "Convert"), ("1414", "Scan"), ("ui_title_0103", "Enhance"),
            ("ui_title_0104", "Restore"), ("ui_reinforcement_0102", "Target"),
        })
            Text("common_message", key, text);
        Text("digimon_type", "1", "Vaccine");
        Text("generation_name", "3", "Rookie");
        Text("belong", "25", "Dragon");
        Text("char_name", "char_025", "Koromon");
        // A single species, id 25, whose name key resolves to Koromon through the char_name text
        // above.
        Static(typeof(DigimonStatusData), "_byId", new Dictionary<int, DigimonStatusData.Row> { [25] = new() { Id = 25, CharNameKey = "char_025" } });
        // Handlers that go through the shared capture instance now read this test's capture.
        Static(typeof(DigimonStatusCapture), "Instance", _capture);
    }

    public void Dispose()
    {
        // The capture is disposed before the static table is restored; then the collected speech
        // and the native memory are released.
        _capture.Dispose();
        Static(typeof(DigimonStatusData), "_byId", _species);
        _heard.Dispose();
        _native.Dispose();
    }

    /// <summary>
    /// The status capture's header detour drawing Koromon (level 5 of 50) on the panel, with its
    /// stat rows and extras drawn: HP 10 of 40, the others from 11 up.
    /// </summary>
    private DigimonStatusCapture.Status Drawn(nint panel)
    {
        // The record holds species 25, the name Koromon, 1 at 0x30 and 3 at 0x40 (matching the
        // Vaccine and Rookie keys), level 5 at 0x8C and cap 50 at 0x90, spoken together as "Level
        // 5 / 50".
        nint record = _native.Block(0xC0);
        Set(record, 0, 25);
        _native.StdString(record + 0x10, "Koromon");
        Set(record, 0x30, 1);
        Set(record, 0x40, 3);
        Set(record, 0x8C, 5);
        Set(record, 0x90, 50);
        // A block already present at 0xE0 is kept, so drawing the same panel twice reuses it.
        if (Get<nint>(panel, 0xE0) == 0) Set(panel, 0xE0, _native.Block(8));
        _capture.CaptureHeader(panel, record, 0, 0x160, 0xE0, 0x8C);
        var status = _capture.Get(panel)!;
        // Every stat gets 40 as its second value and 10 + i as its third, so HP reads "HP 10 / 40"
        // and the rest run from SP 11 to SPD 17; talent 3 and bond 50 become "Talent 3" and
        // "Friendship 50%".
        for (int i = 0; i < 8; i++) status.Stats[i] = new(i == 0 ? 3 : 2, 40, 10 + i, 0);
        status.Talent = 3;
        status.Bond = 50;
        return status;
    }

    /// <summary>A skill cell: its kind at 0xb0 (0 carries an SP cost) and its texts.</summary>
    private nint Cell(string name, string cost) => _native.Parts(0x28, ("textName", name), ("textSpNum", cost));

    /// <summary>A jagged list on section <paramref name="section"/> whose rows' cursor is given.</summary>
    private nint Jagged(int section, nint rows)
    {
        nint jagged = _native.Block(0x38);
        // The section goes at 0x20; the rows cursor goes into the vector at 0x28, at index 0 for
        // section 0 and otherwise at index 1 behind a zero entry.
        Set(jagged, 0x20, section);
        _native.Vector(jagged, 0x28, section == 0 ? [rows] : [0, rows]);
        return jagged;
    }

    [Fact]
    public void PartySetupSpeaksTheColumnThenTheCreatureUnderTheCursor()
    {
        var setup = NativeMenus.Installed(new DigimonSetupHandler());
        nint menu = _native.Menu(0x170), roster = _native.Block(0x398), panel = _native.Block(0x170), sorter = _native.Block(16);
        // The menu is put in state 3 through 0x88, and the roster's list at 0x390 has its cursor
        // on row 1 of 3, spoken as "2 of 3".
        NativeMenus.State(menu, 0x88, 3);
        Set(menu, 0xb0, roster);
        Set(menu, 0xb8, panel);
        Set(menu, 0xc8, sorter);
        Set(roster, 0x390, Jagged(0, _native.Cursor(1, 3)));
        Drawn(panel);
        setup.Open(menu);
        setup.Frame(menu);
        // First comes the column, Party with the Front section; then the drawn panel, spoken
        // without the Dragon and stats that the status screen adds.
        Assert.Equal(["Party, Front", "Koromon, Level 5 / 50, Vaccine, Rookie, 2 of 3"], _heard.Lines());
    }

    /// <summary>The status screen (state 4) on the skills section, its cursor on cell 0 of 2.</summary>
    private (StatusHandler Status, nint Menu, nint Parts) StatusScreen()
    {
        var handler = NativeMenus.Installed(new StatusHandler());
        nint menu = _native.Menu(0x108), parts = _native.Block(0x260), ids = _native.Block(8);
        NativeMenus.State(menu, 120, 4);
        Set(menu, 168, parts);
        // The title layout at 256 provides "Status" as the first spoken line.
        Set(menu, 256, _native.Parts(40, ("textTitle", "Status")));
        Set(parts, 0x160, _native.Block(0x120));
        Set(parts, 344, Jagged(0, _native.Cursor(0, 2)));
        // Ids 5 and 6, one per skill, are bounded by the begin and end pointers at 504 and 512;
        // their cells at 232 and 240 hold Bubble and Guard.
        Set(ids, 0, 5);
        Set(ids, 4, 6);
        Set(parts, 504, ids);
        Set(parts, 512, ids + 8);
        Set(parts, 232, Cell("Bubble", "2"));
        Set(parts, 240, Cell("Guard", "1"));
        Drawn(parts);
        handler.Open(menu);
        return (handler, menu, parts);
    }

    [Fact]
    public void StatusSpeaksTheSummaryOncePerCreatureThenOnlyTheCell()
    {
        var (status, menu, parts) = StatusScreen();
        status.Frame(menu);
        // Moving to cell 1 of the same creature stops the current line and speaks only the new
        // cell, without repeating the summary or the section.
        Set(parts, 344, Jagged(0, _native.Cursor(1, 2)));
        status.Frame(menu);
        Assert.Equal(["Status", "Koromon, Level 5 / 50, Vaccine, Dragon, Rookie, HP 10 / 40, SP 11, EXP 12, ATK 13, DEF 14, INT 15, SPI 16, SPD 17, Talent 3, Friendship 50%",
            "Skills", "Bubble, SP 2, 1 of 2", "[stop]", "Guard, SP 1, 2 of 2"], _heard.Lines());
    }

    [Fact]
    public void StatusIsSilentWhileATransitionIsPending()
    {
        var (status, menu, _) = StatusScreen();
        // A nonzero value at 124, right after the state at 120, is enough to keep the frame
        // silent.
        Set(menu, 124, 8);
        status.Frame(menu);
        Assert.Empty(_heard.Lines());
    }

    /// <summary>The convert list on its browse callback, the cursor on Koromon scanned to the percentage.</summary>
    private (ConvertHandler Convert, nint Menu, nint Item) Convert()
    {
        var convert = NativeMenus.Installed(new ConvertHandler());
        // The handler's stored browse callback and the value at 0x18 are the same 0x4321, which
        // puts the menu on its browse callback.
        Member(convert, "_browse", (nuint)0x4321);
        nint menu = _native.Menu(0x90), subject = _native.Block(0x398), item = _native.Block(0x20);
        Set(menu, 0x18, (nuint)0x4321);
        Set(menu, 0x50, subject);
        Set(menu, 0x58, _native.Block(8));
        Set(menu, 0x88, _native.Block(16));
        // The item under the cursor carries species 25 at 0x8 and scan 40 at 0x18.
        Set(subject, 0x390, _native.Cursor(0, 2, item));
        Set(item, 0x8, 25);
        Set(item, 0x18, 40);
        convert.Open(menu);
        return (convert, menu, item);
    }

    [Fact]
    public void ConvertSpeaksTheCreatureAndItsScanAgainWhenTheScanChanges()
    {
        var (convert, menu, item) = Convert();
        convert.Frame(menu);
        // Raising the scan to 60 with the cursor unchanged is enough to trigger a stop and a fresh
        // line.
        Set(item, 0x18, 60);
        convert.Frame(menu);
        Assert.Equal(["Convert", "Koromon, Scan 40%, 1 of 2", "[stop]", "Koromon, Scan 60%, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void ConvertDetailSpeaksPositionHeaderAndStatsThenTheSkill()
    {
        var detail = NativeMenus.Installed(new ConvertDetailHandler());
        nint menu = _native.Menu(0xC8), parts = _native.Block(0x1D0), stats = _native.Block(0x28), jagged = Jagged(0, _native.Cursor(0, 1));
        NativeMenus.State(menu, 0x58, 3);
        Set(menu, 0x88, parts);
        // The two values at 0xA8 give the position, spoken as "1 of 2" ahead of the header.
        _native.Vector(menu, 0xA8, 1, 2);
        Set(parts, 0x30, _native.Layout(("textName", "Koromon"), ("textLvNumTop", "5"), ("textLvNumBottom", "50"), ("textType", "Vaccine")));
        Set(parts, 0x130, jagged);
        Set(parts, 0xD0, Cell("Bubble", "2"));
        // The stats block's two layouts add HP and the talent and friendship pairs, each spoken as
        // a label followed by its number.
        Set(stats, 0x18, _native.Layout(("textHpNumTop", "40"), ("textHpNumBottom", "40")));
        Set(stats, 0x20, _native.Layout(("textTalentNum", "3"), ("textFriendNum", "50")));
        Set(parts, 0xE0, stats);
        detail.Open(menu);
        Drawn(parts);
        detail.Frame(menu);
        // The title joins Details with the Skills section, and the cell line counts one skill.
        Assert.Equal(["Details, Skills", "1 of 2, Koromon, Level 5 / 50, Vaccine, HP 40 / 40, Talent, 3, Friendship, 50",
            "Bubble, SP 2, 1 of 1"], _heard.Lines());
    }

    /// <summary>The evolution screen on a destination whose one condition shows the given icon.</summary>
    private (DigivolutionHandler Evolution, nint Menu) Evolution(string icon)
    {
        var evolution = NativeMenus.Installed(new DigivolutionHandler());
        nint menu = _native.Menu(0x218), requirements = _native.Block(0x60);
        NativeMenus.State(menu, 0xa0, 4);
        Set(menu, 0xf8, _native.Block(0x28));
        Set(menu, 0x1d9, (byte)1);
        // The destination cursor is on entry 0 of 2, spoken as "1 of 2".
        Set(menu, 0x160, _native.Cursor(0, 2));
        Set(menu, 0x100, requirements);
        Set(requirements, 0x18, _native.Layout(("textName", "Agumon"), ("textType", "Vaccine"), ("textPersonal", "Brave")));
        // All eight condition slots from 0x20 get an empty block; only the first is then replaced
        // with a filled row whose byte at 0x24 is set.
        for (int i = 0; i < 8; i++) Set(requirements, 0x20 + i * 8, _native.Block(0x28));
        nint row = _native.Parts(0x18, ("textName", "Level 15"), ("textIcon", icon));
        Set(row, 0x24, (byte)1);
        Set(requirements, 0x20, row);
        evolution.Open(menu);
        return (evolution, menu);
    }

    [Fact]
    public void EvolutionSpeaksTheDestinationWithItsConditions()
    {
        var (evolution, menu) = Evolution("<img ui_icon_textDeco_011>");
        evolution.Frame(menu);
        // With the 011 icon, the condition follows the Conditions label and is spoken as Met.
        Assert.Equal(["Evolution", "Agumon, Vaccine, Brave, Conditions, Level 15, Met, 1 of 2"], _heard.Lines());
    }

    [Fact]
    public void AnUnknownConditionIconDropsTheConditions()
    {
        var (evolution, menu) = Evolution("<img ui_icon_textDeco_099>");
        evolution.Frame(menu);
        // With the 099 icon, no part of the destination is spoken, only its position.
        Assert.Equal(["Evolution", "1 of 2"], _heard.Lines());
    }

    /// <summary>A character record: species, name and level where NativeDigimon reads them.</summary>
    private nint Character()
    {
        nint character = _native.Block(0x128);
        // Species 25 goes at 4, a null-terminated name at 8, and a 16-bit level 5 at 104.
        Set(character, 4, 25);
        System.Runtime.InteropServices.Marshal.Copy("Koromon\0"u8.ToArray(), 0, character + 8, 8);
        Set(character, 104, (short)5);
        return character;
    }

    [Fact]
    public void EnhanceSpeaksTheTargetThenTheSkillUnderTheCursor()
    {
        var enhance = NativeMenus.Installed(new EnhanceHandler());
        nint menu = _native.Menu(0x198), parts = _native.Block(0x1C0), stats = _native.Block(0x28), skill = Jagged(0, _native.Cursor(1, 4));
        // State 4 at 296, the parts at 320 and the character at 400; the level 5 comes from the
        // character, and the cap 50 from the layout's textLvNumBottom.
        NativeMenus.State(menu, 296, 4);
        Set(menu, 320, parts);
        Set(menu, 400, Character());
        Set(parts, 48, _native.Layout(("textLvNumBottom", "50"), ("textType", "Vaccine")));
        Set(parts, 216, stats);
        Set(stats, 0x18, _native.Layout(("textHpNumTop", "40"), ("textHpNumBottom", "40"), ("textNextLevel", "Next 120")));
        // Talent is the only number given here, so Friendship is spoken on its own.
        Set(stats, 0x20, _native.Layout(("textTalentNum", "3")));
        Set(parts, 320, skill);
        nint cell = _native.Parts(0x28, ("textName", "Guard Up"));
        // Kind 1 carries no SP cost, so the line holds only the name and the position 2 of 4.
        Set(cell, 0xb0, 1);
        Set(parts, 232, cell);
        enhance.Open(menu);
        enhance.Frame(menu);
        Assert.Equal(["Enhance, Skills", "Target, Koromon, Level 5 / 50, Vaccine, HP 40 / 40, Next 120, Talent, 3, Friendship",
            "Guard Up, 2 of 4"], _heard.Lines());
    }

    /// <summary>The restore list (state 4) taking input, its one entry Koromon, selected.</summary>
    private (RestoreHandler Restore, nint Menu, nint Sorter) Restore()
    {
        var restore = NativeMenus.Installed(new RestoreHandler());
        nint menu = _native.Menu(0x128), list = _native.Block(0x428), sorter = _native.Block(16);
        NativeMenus.State(menu, 0xE8, 4);
        Set(menu, 0x118, list);
        Set(menu, 0x120, sorter);
        Set(list, 0x424, (byte)1);
        // The list's map of entries by id: one node, on the selected ring and in the only bucket,
        // holding its id at 16 and its data (character, selected) from 24.
        nint head = _native.Block(16), node = _native.Block(64), buckets = _native.Block(16), entry = _native.Row(31);
        // Head and node point at each other, making a one-node ring; both bucket slots hold the
        // node.
        Set(head, 0, node);
        Set(node, 0, head);
        Set(node, 8, head);
        Set(node, 16, 31);
        Set(node, 48, Character());
        Set(node, 56, (byte)1);
        Set(buckets, 0, node);
        Set(buckets, 8, node);
        // The cursor's entry row carries id 31, the same id stored in the node at 16.
        Set(list, 904, _native.Cursor(0, 1, entry));
        Set(list, 1000, head);
        Set(list, 1016, buckets);
        restore.Open(menu);
        return (restore, menu, sorter);
    }

    [Fact]
    public void RestoreSpeaksTheEntryAndTheSelectedCount()
    {
        var (restore, menu, _) = Restore();
        restore.Frame(menu);
        // The node's selected byte is spoken as "Selected, Yes", and the number of selected
        // entries as "Selected 1".
        Assert.Equal(["Restore", "Koromon, Level 5, Selected, Yes, Selected 1, 1 of 1"], _heard.Lines());
    }

    [Fact]
    public void ChangingTheSortOrderSpeaksTheOrderThenTheEntry()
    {
        var (restore, menu, sorter) = Restore();
        restore.Frame(menu);
        // The new value at the sorter's offset 8 stops speech, is spoken as "Sort, Level", and is
        // followed by the entry again.
        Set(sorter, 8, 1);
        restore.Frame(menu);
        Assert.Equal(["Restore", "Koromon, Level 5, Selected, Yes, Selected 1, 1 of 1", "[stop]", "Sort, Level",
            "Koromon, Level 5, Selected, Yes, Selected 1, 1 of 1"], _heard.Lines());
    }

    [Fact]
    public void StarterChoiceSpeaksThePartnerStatsThenItsSkill()
    {
        var starter = NativeMenus.Installed(new StarterSelectionHandler());
        nint menu = _native.Menu(0x70), parts = _native.Block(0x148), stats = _native.Block(0x20), detail = _native.Parts(0x28, ("textCellDetail", "Blows bubbles"));
        NativeMenus.State(menu, 0x50, 3);
        Set(menu, 0x68, parts);
        // textIndex00 supplies the title Partners, and the other texts form the header.
        Set(parts, 0x40, _native.Layout(("textName", "Koromon"), ("textLvNumTop", "1"), ("textLvNumBottom", "50"), ("textType", "Vaccine"), ("textIndex00", "Partners")));
        Set(parts, 0x140, Jagged(0, _native.Cursor(0, 2)));
        Set(parts, 0xE8, Cell("Bubble", "2"));
        // Both bytes of the detail parts are set, and with them the cell's detail text joins the
        // skill line.
        Set(detail, 0x30, (byte)1);
        Set(detail, 0x31, (byte)1);
        Set(parts, 0x128, detail);
        Set(stats, 0x18, _native.Layout(("textHpNumTop", "40"), ("textHpNumBottom", "40"), ("textAtkNum", "10"), ("textDefNum", "11"),
            ("textIntNum", "12"), ("textMndNum", "13"), ("textSpdNum", "14")));
        Set(parts, 0xE0, stats);
        starter.Open(menu);
        starter.Frame(menu);
        // The stats layout's textMndNum is spoken as SPI, and the skill line carries the cost, the
        // detail text and the position.
        Assert.Equal(["Partners", "Koromon, Level 1 / 50, Vaccine, HP 40 / 40, ATK 10, DEF 11, INT 12, SPI 13, SPD 14",
            "Bubble, SP 2, Blows bubbles, 1 of 2"], _heard.Lines());
    }
}
