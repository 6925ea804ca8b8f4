/*
 * Reports the selected entry in the tutorial guide. Once the state at OffState reads visible,
 * Capture follows the menu list, checks its kind and current category, and uses that category to
 * pick a component pointer from an array in the list. It reads the cursor from that component and
 * looks up the selected row's id in the list's item pool. The cell's textName, joined with the
 * cursor position, becomes the entry text. The title and tab name come from separate parts, and
 * any failed pointer or cursor read returns null.
 */
using System;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Tutorial Guide root (UIHelpMenu). Reads the selected entry from the component
/// of the current category in the menu list.
/// </summary>
internal sealed class TutorialsMenuHandler : NativeMenuHandler
{
    private const int OffState = 104;
    private const int StateVisible = 4;
    private const int OffTitle = 128;
    private const int OffMenuList = 144;
    private const int OffListType = 224;
    private const int OffCategory = 464;
    private const int ListKindBarebone = 4;
    /// <summary>
    /// The category indexes the component pointer array, so only 0..3 are accepted.
    /// </summary>
    private const int CategoryCount = 4;
    private const int OffTabList = 40;
    /// <summary>
    /// Each category's component pointer sits PointerSize bytes further on, so category 2 is read
    /// at 232 + 2 × 8 = 248.
    /// </summary>
    private const int OffComponentArray = 232;
    private const int PointerSize = 8;
    private const int OffRowId = 8;
    private const int OffItemPool = 320;
    private const int MaxTutorialItems = 10;

    protected override string ClassName => "UIHelpMenu";

    protected override Reading Capture(System.IntPtr menu)
    {
        if (!Memory.State(menu, OffState, out int state) ||
            state != StateVisible ||
            !Memory.Pointer(menu, OffTitle, out System.IntPtr titlePart, "tutorials.title") ||
            !Memory.Pointer(menu, OffMenuList, out System.IntPtr list, "tutorials.list") ||
            !Memory.Read(list, OffListType, out int listType, "tutorials.listType") ||
            !Memory.Read(list, OffCategory, out int category, "tutorials.category"))
        {
            return null;
        }

        // Only list kind 4 is handled; any other kind, or an out-of-range category, is logged
        // through Memory.Fail.
        if (listType != ListKindBarebone ||
            category is < 0 or >= CategoryCount)
        {
            Memory.Fail("tutorials.listBounds");
            return null;
        }

        if (!Memory.Pointer(list, OffTabList, out System.IntPtr tabs, "tutorials.tabs") ||
            !Memory.Pointer(
                list,
                OffComponentArray + category * PointerSize,
                out System.IntPtr component,
                "tutorials.component") ||
            !Memory.Cursor(component, out int index, out int count, out System.IntPtr item, "tutorials.cursor"))
        {
            return null;
        }

        string title = NativeMenuText.Part(Memory, titlePart, "textTitle", 40, false);
        string tabName = NativeMenuText.Part(Memory, tabs, "textTabName", 24, false);
        // Stays empty when the cursor has no item or the row name is empty, and a Reading is still
        // returned with the index, title and tab name.
        string entry = "";
        if (item != System.IntPtr.Zero)
        {
            // The selected row is looked up in the list's item pool by its row id.
            if (!Memory.Read(item, OffRowId, out int rowId, "tutorials.rowId") ||
                !Memory.Pointer(list, OffItemPool, out System.IntPtr pool, "tutorials.pool") ||
                !Memory.PooledCell(pool, rowId, MaxTutorialItems, out System.IntPtr cell, "tutorials.cell"))
            {
                return null;
            }
            string rowName = NativeMenuText.Part(Memory, cell, "textName", 40, false);
            if (rowName.Length != 0)
            {
                entry = Join(rowName, MenuText.Position(index, count));
            }
        }

        // The category goes in both as its number in text form and as the tab's displayed name.
        return new Reading(
            "tutorials",
            index.ToString(),
            title,
            entry,
            category.ToString(),
            tabName,
            "");
    }
}
