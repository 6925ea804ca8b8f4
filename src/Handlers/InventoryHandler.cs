/*
 * Polls the item menu through a chain of pointers: state, header, list, the current tab (0 to 7),
 * that tab's component and its cursor row. The row's item id then selects a pooled cell that holds
 * the item's name and quantity. The result is a Reading keyed by tab and item id, carrying the
 * title, item text, tab and sort label. Any failed read or out-of-range value gives null, and
 * states 15 and 16 close the screen.
 */
using System;
using Reloaded.Hooks.Definitions;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Speaks item categories and contents in the inventory.
/// The active list belongs to the selected engine component, while the visible
/// rows are cells resolved from that component's id within its pool allocation.
/// </summary>
internal sealed class InventoryHandler : NativeMenuHandler
{
    protected override string ClassName => "UIItemMenu";

    protected override void ObserveScreens(nint menu)
    {
        // The pattern binds to state, so the screen closes only after a successful read of state
        // 15 or 16.
        bool closed = Memory.Read<int>(menu, 152, out int state, "items.state")
                      && state is 15 or 16;
        if (closed) CloseScreen(menu, "");
    }

    protected override Reading? Capture(nint menu)
    {
        // Capture needs state 4 with no background cover, and a tab below both 8 and the tab
        // count. The tab picks the component pointer at 232 + tab * 8; for example, tab 3 reads
        // offset 256.
        if (!Memory.State(menu, 152, out int state)
            || state != 4
            || MenuHandler.IsBackgroundCovered
            || !Memory.Pointer(menu, 176, out nint header, "items.header")
            || !Memory.Pointer(menu, 192, out nint list, "items.list")
            || !Memory.Read<int>(list, 464, out int tab, "items.tab")
            || tab < 0 || tab > 7
            || !Memory.Read<int>(list, 468, out int tabCount, "items.tabCount")
            || tab >= tabCount
            || !Memory.Pointer(list, 40, out nint tabs, "items.tabs")
            || !Memory.Pointer(list, 232 + tab * 8, out nint component, "items.component")
            || !Memory.Cursor(component, out int position, out int shown, out nint row, "items.cursor"))
        {
            return null;
        }

        string title = NativeMenuText.Part(Memory, header, "textTitle", 40, false);
        string tabName = NativeMenuText.Part(Memory, tabs, "textTabName", 24, false);
        // Tab 7 has no sort label.
        string sortLabel = tab == 7
            ? "" : NativeMenuText.Part(Memory, list, "textSort", 32, false);
        if (shown == 0)
        {
            // An empty tab is keyed "empty:{tab}", so each empty tab is its own reading with no
            // item text.
            return new("items", $"empty:{tab}", title, "", tab.ToString(), tabName, sortLabel);
        }
        // A row whose category differs from the current tab, or whose id is not positive, is
        // rejected rather than spoken under the wrong tab.
        if (!Memory.Read<int>(row, 8, out int id, "items.id")
            || id <= 0
            || !Memory.Read<int>(row, 12, out int category, "items.category")
            || category != tab
            || !Memory.Pointer(list, 320, out nint pool, "items.pool")
            || !Memory.PooledCell(pool, id, 10, out nint cell, "items.cell")
            || !Memory.Pointer(menu, 200, out nint detail, "items.detail")
            || !Memory.Read<byte>(detail, 49, out byte detailed, "items.hasDescription"))
        {
            return null;
        }

        string name = NativeMenuText.Part(Memory, cell, "textName", 40, false);
        string quantity = NativeMenuText.Part(Memory, cell, "textNum00", 40, false);
        // Both name and quantity are required, and a missing one records a failure.
        if (name.Length == 0 || quantity.Length == 0)
        {
            Memory.Fail("items.nameOrQuantity");
            return null;
        }

        // The description is read only when the detail flag at offset 49 is nonzero.
        string description = detailed == 0
            ? ""
            : NativeMenuText.Part(Memory, detail, "textCellDetail", 40, false);
        // The key is tab and id, such as "2:57". The text joins the quantity and name, the
        // description and the list position.
        return new("items", $"{tab}:{id}", title,
            Join(MenuText.QuantityName(quantity, name), description, MenuText.Position(position, shown)),
            tab.ToString(), tabName, sortLabel);
    }
}
