/*
 * Reads the game's options menu from raw memory and turns the focused category or option into a
 * Reading. Capture follows pointer chains from the menu object. A state field chooses between the
 * category view and the item view, a category cursor selects a cell whose name text is read, and
 * in the item view a pooled cell supplies the option name and, for some render kinds, its value
 * text. ObserveScreens closes the screen when the state reads 20 or 21. An optional native
 * extension is created in ResolveContent and then follows the menu's initialize, destroy and
 * dispose calls.
 */
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class OptionsMenuHandler : NativeMenuHandler
{
    /// <summary>
    /// Null when NativeOptionsExtension.Create yields nothing. Every lifecycle override checks it,
    /// so the handler still reads the menu without it.
    /// </summary>
    private NativeOptionsExtension? _extension;

    protected override string ClassName
    {
        get { return "UIOptionMenu"; }
    }

    internal bool HasNativeMenus
    {
        get { return _extension?.HasLiveMenus ?? false; }
    }

    /// <summary>
    /// Returns true even when the extension is missing, so the handler stays enabled and only the
    /// extension calls are skipped.
    /// </summary>
    protected override bool ResolveContent(IReloadedHooks? hooks, GameClass gameClass)
    {
        _extension = NativeOptionsExtension.Create(hooks, gameClass);

        if (_extension == null)
            Logger.Log(ClassName, "Accessibility extension unavailable; native Options reader remains enabled");

        return true;
    }

    protected override void OnInitialize(IntPtr menu)
    {
        if (_extension != null)
            _extension.Initialize(menu);
    }

    protected override void OnDestroy(IntPtr menu)
    {
        if (_extension != null)
            _extension.Destroy(menu);
    }

    /// <summary>
    /// The extension is disabled before the base disposal runs.
    /// </summary>
    public override void Dispose()
    {
        if (_extension != null)
            _extension.Disable();

        base.Dispose();
    }

    protected override void ObserveScreens(IntPtr menu)
    {
        int state;
        bool valid = Memory.Read<int>(menu, 224, out state, "options.state");

        if (valid && (state == 20 || state == 21))
            CloseScreen(menu, "");
    }

    protected override Reading? Capture(IntPtr menu)
    {
        int state;
        bool valid = Memory.State(menu, 224, out state);

        // Only states 4 and 6 are read. State 4 returns the category reading below, and state 6
        // goes on to the item list; any other state returns null.
        if (valid && state != 4 && state != 6)
            valid = false;

        IntPtr categories;
        IntPtr categoryComponent;
        int row;
        int column;
        IntPtr cursor;
        int category;
        if (!valid ||
            !Memory.Pointer(menu, 264, out categories, "options.categories") ||
            !Memory.Pointer(categories, 80, out categoryComponent, "options.categoryComponent") ||
            !Memory.Cursor(categoryComponent, out row, out column, out cursor, "options.categoryCursor") ||
            !Memory.Read<int>(cursor, 8, out category, "options.category") ||
            category < 0 || category > 6)
        {
            return null;
        }

        IntPtr cell;
        // With column 7 the category list is windowed. window+40 holds the first visible index,
        // which must be 0 or 1, and the slot read is row minus that index. For first=1 and row=3,
        // slot 2 is read from categories+48; rows outside first..first+5 give nothing.
        if (column == 7)
        {
            IntPtr window;
            int first;
            if (!Memory.Pointer(categoryComponent, 24, out window, "options.categoryWindow") ||
                !Memory.Read<int>(window, 40, out first, "options.firstCategory") ||
                first < 0 || first > 1 ||
                row < first ||
                row >= first + 6 ||
                !Memory.Pointer(categories, 32 + (row - first) * 8, out cell, "options.visibleCategory"))
            {
                return null;
            }
        }
        else if (row < 0 || row >= 6 ||
                 !Memory.Pointer(categories, 32 + row * 8, out cell, "options.categoryCell"))
        {
            return null;
        }

        string name = NativeMenuText.Part(Memory, cell, "textName", 24, false);
        if (name.Length == 0)
            return null;

        IntPtr titleHeader;
        string heading = Memory.Pointer(menu, 248, out titleHeader, "options.title")
            ? NativeMenuText.Part(Memory, titleHeader, "textTitle", 40, false)
            : "";

        // In the category view the Reading ends here, pairing the category name with its row and
        // column position.
        if (state == 4)
        {
            return new Reading(
                "optionsCategories", category.ToString(), heading,
                Join(name, MenuText.Position(row, column)), "", "", "");
        }

        IntPtr items, itemComponent, pools;
        int itemRow, valueCount, itemCells, cellId, renderKind, poolOffset;
        IntPtr itemCursor;
        // The item list must belong to the category under the cursor; a mismatch, seen while the
        // list is switching, yields nothing rather than stale items. valueCount bounds itemRow.
        if (!Memory.Pointer(menu, 272, out items, "options.items") ||
            !Memory.Read<int>(items, 552, out int itemCategory, "options.itemCategory") ||
            itemCategory != category ||
            !Memory.Pointer(items, 376, out itemComponent, "options.itemComponent") ||
            !Memory.Cursor(itemComponent, out itemRow, out itemCells, out itemCursor, "options.itemCursor") ||
            !Memory.Vector(items, 528, 4, 256, out pools, out valueCount, "options.values") ||
            itemRow < 0 || itemRow >= valueCount ||
            !Memory.Read<int>(itemCursor, 8, out cellId, "options.cellId") ||
            !Memory.Read<int>(itemCursor, 12, out renderKind, "options.renderKind"))
        {
            return null;
        }

        // Categories 3 and 4 take their cells from the pool at items+400 whatever the render kind.
        // Otherwise render kind 2 uses items+392 and every other kind items+384. The pools value
        // filled by Memory.Vector above is overwritten here.
        poolOffset = category == 3 || category == 4 ? 400 :
            renderKind == 2 ? 392 : 384;
        if (!Memory.Pointer(items, poolOffset, out pools, "options.pool") ||
            !Memory.PooledCell(pools, cellId, 14, out cell, "options.itemCell"))
            return null;

        string item = NativeMenuText.Part(Memory, cell, "textName", 40, false);
        if (item.Length == 0)
            return null;

        // Only render kinds of 1 or less contribute a textOption value; other kinds speak the item
        // name and position alone.
        string adjustment = renderKind <= 1
            ? NativeMenuText.Part(Memory, cell, "textOption", 40, false)
            : "";
        string detail = NativeMenuText.Part(Memory, items, "textIndex", 24, false);

        // The second argument changes whenever the category, index text or cell id changes; for
        // category 2, index text "3" and cell 17 it is "2:3:17".
        return new Reading(
            "optionsItems", category + ":" + detail + ":" + cellId, heading,
            Join(item, adjustment, MenuText.Position(itemRow, valueCount)),
            category + ":" + detail, detail, "") { Adjustment = adjustment };
    }
}
