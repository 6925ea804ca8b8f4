/*
 * Reads three in-battle native menus from game memory and turns the focused row into a Reading.
 * Each Capture walks a chain of state checks, pointer reads and bounds checks. It returns null as
 * soon as a read fails or the menu is not in its interactive state, and reports out-of-range
 * values through Memory.Fail. The items and reserve menus derive from BattleListMenu and supply
 * their state offset. The change confirmation also calls CloseScreens when its mode is 1.
 */
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class BattleItemsMenu : BattleListMenu
{
    protected override string ClassName => "UIBtl_ItemMenu";
    protected override int StateOffset => 0x60;
    protected override Reading? Capture(nint menu)
    {
        // A reading is produced only in state 3 with the input byte set. Rows come from a vector
        // of 16-byte entries capped at 0x1000.
        if (MenuHandler.IsBackgroundCovered || !Memory.State(menu, StateOffset, out var state) || state != 3 || !Memory.Read<byte>(menu, 0x70, out var input, "items.input") || input == 0 || !Memory.Pointer(menu, 0x130, out var controller, "items.controller") || !Memory.Vector(controller, 8, 16, 0x1000, out var rows, out var count, "items.rows"))
            return null;

        var title = Title(menu, 0x80);
        // An empty list still yields a reading whose second field is "empty", carrying the menu's
        // "none" text.
        if (count == 0) return new Reading("items", "empty", title, Text(menu, 0xe0, "textNone"), "", "", "");
        if (!Memory.Read<int>(controller, 0x20, out var rowRaw, "items.cursor"))
            return null;
        // The cursor must index an existing row; with count 5, only 0 to 4 pass.
        if (rowRaw < 0 || rowRaw >= count)
        {
            Memory.Fail("items.cursorBounds");
            return null;
        }
        // Each row's item pointer sits 8 bytes into its 16-byte entry, so row 2 reads offset 0x28.
        // The item id then selects the pooled cell that holds the displayed texts.
        if (!Memory.Pointer(rows, rowRaw * 0x10 + 8, out var item, "items.row") || !Memory.Read<int>(item, 8, out var id, "items.id") || !Memory.Read<int>(item, 12, out var quantity, "items.quantity") || !Memory.Pointer(menu, 0x128, out var pool, "items.pool") || !Memory.PooledCell(pool, id, 0x20, out var cell, "items.cell"))
            return null;
        if (quantity < 0)
        {
            Memory.Fail("items.quantityBounds");
            return null;
        }
        var name = NativeMenuText.Read(Memory, cell, "textName");
        // A blank name or the "DummyText" placeholder suppresses the reading.
        if (string.IsNullOrWhiteSpace(name) || name == "DummyText") return null;
        var quantityText = NativeMenuText.Read(Memory, cell, "textNum");
        // The second field joins row and id, such as "2:417", so it differs when either changes.
        return new("items", $"{rowRaw}:{id}", title, Join([MenuText.QuantityName(quantityText, name), Text(menu, 0xd8, "textCellDetail"), MenuText.Position(rowRaw, count)]), "", "", Text(menu, 0x80, "textSort"));
    }
}
internal sealed class BattleChangeConfirmation : NativeMenuHandler
{
    protected override string ClassName => "UIBtl_ChangeWindow";

    private string Text(nint layout, string node)
        => NativeMenuText.Read(Memory, layout, node);

    protected override void ObserveScreens(nint menu)
    {
        // Readings are only produced in mode 4; mode 1 triggers CloseScreens instead.
        if (Memory.State(menu, 0x48, out var mode) && mode == 1) CloseScreens(menu);
    }

    protected override Reading? Capture(nint menu)
    {
        if (MenuHandler.IsBackgroundCovered || !Memory.State(menu, 0x48, out var mode) || mode != 4 || !Memory.Read<byte>(menu, 0xd1, out var visible, "change.visible") || visible == 0 || !Memory.Pointer(menu, 0x60, out var layout, "change.layout") || !Memory.Pointer(menu, 0x98, out var help, "change.help"))
            return null;
        var question = Text(layout, "textLine");
        if (string.IsNullOrWhiteSpace(question)) return null;
        // The second field concatenates the question and both names. The body lists each name
        // followed by its level label and number, then part of the key help text.
        return new("changeConfirmation", question + Text(layout, "textName00") + Text(layout, "textName01"), "", Join([question, Text(layout, "textName00"), Join([Text(layout, "textLV00"), Text(layout, "textLVNum00")]), Text(layout, "textName01"), Join([Text(layout, "textLV01"), Text(layout, "textLVNum01")]), NativeMenuText.Part(Memory,help,"textKeyHelp",40)]), "", "", "");
    }
}
internal sealed class BattleReserveMenu : BattleListMenu
{
    protected override string ClassName => "UIBtl_ReserveMenu";
    protected override int StateOffset => 0x58;
    protected override Reading? Capture(nint menu)
    {
        // States 3 and 6 are accepted, but only with input enabled, the value at 0x70 equal to
        // zero and nothing pending. Variant, cursor, last index and mode are read for the checks
        // that follow.
        if (MenuHandler.IsBackgroundCovered || !Memory.State(menu, StateOffset, out var state) || (state != 3 && state != 6) || !Memory.Read<byte>(menu, 0x68, out var input, "reserve.input") || input == 0 || !Memory.Read<int>(menu, 0x70, out var child, "reserve.child") || child != 0 || !Memory.Read<byte>(menu, 0x134, out var pending, "reserve.pending") || pending != 0 || !Memory.Read<int>(menu, 0x130, out var variant, "reserve.variant") || !Memory.Read<int>(menu, 0x6c, out var cursor, "reserve.cursor") || !Memory.Read<int>(menu, 0x108, out var last, "reserve.last") || !Memory.Read<int>(menu, 0x10c, out var reserveMode, "reserve.mode"))
            return null;
        // Variant selects one of two cell sets, and last is the highest slot index, at most 2. The
        // cursor must fall within 0 to last.
        if (variant < 0 || variant > 1 || cursor < 0 || cursor > last || last > 2)
        {
            Memory.Fail("reserve.bounds");
            return null;
        }
        nint cell = 0;
        // The variant's three cell pointers lie 8 bytes apart, with variant 1 starting 0x18
        // further on. An unmapped cell uses its loop index as its slot, and a mapped one uses its
        // stored slot. Exactly one cell must match the cursor; none or two matches fail.
        for (var i = 0; i < 3; i++)
        {
            if (!Memory.Pointer(menu, 0xd8 + (variant * 0x18) + (i * 8), out var candidate, "reserve.cell") || !Memory.Read<byte>(candidate, 0x288, out var mapped, "reserve.mapped"))
                return null;
            int slot = i;
            if (mapped != 0 && !Memory.Read<int>(candidate, 0xd8, out slot, "reserve.slot"))
                return null;
            if (slot != cursor) continue;
            if (cell != 0)
            {
                Memory.Fail("reserve.ambiguousSlot");
                return null;
            }
            cell = candidate;
        }
        if (cell == 0)
        {
            Memory.Fail("reserve.missingSlot");
            return null;
        }
        if (!Memory.Read<int>(cell, 0x8c, out var species, "reserve.species")) return null;
        // Mode 2 drops the title; otherwise the title pointer is chosen per variant, 8 bytes
        // apart.
        var menuTitle = reserveMode == 2 ? "" : Title(menu, 0x110 + (variant * 8));
        // Species 0 is an empty slot. The position uses last + 1 as the count, so last 2 gives
        // three slots.
        if (species == 0) return new("reserve", cursor.ToString(), menuTitle, Join([ModText.Get("BattleEmptySlot"), MenuText.Position(cursor, last + 1)]), "", "", "");
        // The name is read as a std::string stored inline at 0x90.
        var name = SafeMemory.ReadStdString(cell + 0x90);
        if (string.IsNullOrWhiteSpace(name) || !Memory.Read<int>(cell, 0xb0, out var level, "reserve.level") || !Memory.Read<int>(cell, 0xc0, out var hp, "reserve.hp") || !Memory.Read<int>(cell, 0xc4, out var maxHp, "reserve.maxHp") || !Memory.Read<int>(cell, 0xcc, out var sp, "reserve.sp") || !Memory.Read<int>(cell, 0xd0, out var maxSp, "reserve.maxSp")) return null;
        return new("reserve", $"{cursor}:{species}", menuTitle, Join([name, MenuText.Common(0x80)+" "+level, ModText.Format("BattleVital", MenuText.Common(0x64), hp, maxHp), ModText.Format("BattleVital", MenuText.Common(0x65), sp, maxSp), MenuText.Position(cursor, last + 1)]),"", "", "");
    }
}
