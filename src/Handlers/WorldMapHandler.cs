/*
 * Reports the highlighted travel destination on the town map or the world map. A constructor flag
 * chooses the class name and the matching set of state, list and title offsets. Capture accepts
 * only browse states and a list that is ready, visible and has no input pending. It then reads the
 * cursor of the highlighted group, resolves the row id to a pooled cell, and combines the cell
 * name with the list detail, an inactive note and the position. ObserveScreens watches the field 4
 * bytes after the state and closes the screens as soon as it holds a confirm value.
 */
using System;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Travel selection for the town map (UITownMapMenu) and the world map
/// (UIWorldMapMenu). Cursor items and adjacent text blocks live on the C++ heap;
/// the instance exposes the current list through pointers.
/// </summary>
internal sealed class WorldMapHandler : NativeMenuHandler
{
    private const int TownState = 112;
    private const int WorldState = 232;
    private const int TownList = 160;
    private const int WorldList = 432;
    private const int TownTitlePart = 136;
    private const int WorldTitlePart = 408;
    private const int ListReady = 364;
    private const int ListInputPending = 365;
    private const int ListVisible = 320;
    private const int ListHighlightedGroup = 144;
    private const int ListLayout = 24;
    private const int ListItemPool = 160;
    private const int TitleLayout = 32;
    private const int CursorRowId = 8;
    private const int MaxTravelRows = 10;
    private const int CellPopulated = 36;
    private const int CellShown = 37;
    private const int CellInactive = 41;
    private const int CellLayout = 24;

    /// <summary>
    /// When true, world-map offsets apply and every state number is one lower than on the town map:
    /// browse is 4/5 instead of 5/6, and confirm is 9/10 instead of 10/11.
    /// </summary>
    private readonly bool digital;

    public WorldMapHandler(bool digital = false)
    {
        this.digital = digital;
    }

    protected override string ClassName =>
        digital ? "UIWorldMapMenu" : "UITownMapMenu";

    private int StateOffset => digital ? WorldState : TownState;

    protected override void ObserveScreens(System.IntPtr menu)
    {
        // Button confirm advances the next state immediately; close the screens
        // then instead of waiting for the close animation.
        bool confirmed =
            Memory.Read(menu, StateOffset + 4, out int nextState, "travel.nextState") &&
            (digital
                ? nextState is 9 or 10
                : nextState is 10 or 11);
        if (confirmed)
            CloseScreens(menu);
    }

    protected override Reading Capture(System.IntPtr menu)
    {
        if (MenuHandler.IsBackgroundCovered ||
            !Memory.State(menu, StateOffset, out int state))
        {
            return null;
        }

        bool browseState = digital
            ? state is 4 or 5
            : state is 5 or 6;
        // Each gate must pass in order: ready nonzero, inputPending zero, visible nonzero, then
        // the group, cursor and layout pointers. Any failure returns null, so a list that is still
        // being built or is in the middle of handling input is never read.
        if (!browseState ||
            !Memory.Pointer(
                menu,
                digital ? WorldList : TownList,
                out System.IntPtr list,
                "travel.list") ||
            !Memory.Read(list, ListReady, out byte ready, "travel.ready") ||
            ready == 0 ||
            !Memory.Read(list, ListInputPending, out byte inputPending, "travel.inputPending") ||
            inputPending != 0 ||
            !Memory.Read(list, ListVisible, out byte visible, "travel.visible") ||
            visible == 0 ||
            !Memory.Pointer(
                list,
                ListHighlightedGroup,
                out System.IntPtr group,
                "travel.highlightedGroup") ||
            !Memory.Cursor(group, out int index, out int count, out System.IntPtr item, "travel.cursor") ||
            !Memory.Pointer(list, ListLayout, out System.IntPtr layout, "travel.layout"))
        {
            return null;
        }

        // The title is optional: if either title pointer read fails, it stays empty instead of
        // aborting the capture.
        string title = "";
        if (Memory.Pointer(
                menu,
                digital ? WorldTitlePart : TownTitlePart,
                out System.IntPtr titlePart,
                "travel.titlePart") &&
            Memory.Pointer(
                titlePart,
                TitleLayout,
                out System.IntPtr titleLayout,
                "travel.titleLayout"))
        {
            title = NativeMenuText.Read(Memory, titleLayout, "textTitleFront", false);
        }

        string listName = NativeMenuText.Read(Memory, layout, "textListName", false);
        string ad = NativeMenuText.Read(Memory, layout, "textAd", false);
        // Combines the raw state with the list name and ad text, for example "5:Towns:" when ad is
        // empty, so a change in any of them gives a different string.
        string place = $"{state}:{listName}:{ad}";

        // An empty list still returns a Reading, keyed "empty" with no entry text, before the
        // cursor item is touched.
        if (count == 0)
            return new Reading("travel", "empty", title, "", place, Join(listName, ad), "");

        // The cell must be both populated and shown; the inactive byte only decides whether
        // textInactive is added.
        if (item == System.IntPtr.Zero ||
            !Memory.Read(item, CursorRowId, out int rowId, "travel.rowId") ||
            !Memory.Pointer(list, ListItemPool, out System.IntPtr pool, "travel.pool") ||
            !Memory.PooledCell(pool, rowId, MaxTravelRows, out System.IntPtr cell, "travel.cell") ||
            !Memory.Read(cell, CellPopulated, out byte populated, "travel.cellPopulated") ||
            populated == 0 ||
            !Memory.Read(cell, CellShown, out byte shown, "travel.cellShown") ||
            shown == 0 ||
            !Memory.Read(cell, CellInactive, out byte inactive, "travel.inactive") ||
            !Memory.Pointer(cell, CellLayout, out System.IntPtr cellLayout, "travel.cellLayout"))
        {
            return null;
        }

        string name = NativeMenuText.Read(Memory, cellLayout, "textName", false);
        if (name.Length == 0) return null;

        string detail = NativeMenuText.Read(Memory, layout, "textCellDetail", false);
        string inactiveText = inactive != 0
            ? NativeMenuText.Read(Memory, cellLayout, "textInactive", false)
            : "";
        // The key combines the pool row id and the cursor index, so row 7 at index 2 becomes
        // "7:2".
        return new Reading(
            "travel",
            $"{rowId}:{index}",
            title,
            Join(name, detail, inactiveText, MenuText.Position(index, count)),
            place,
            Join(listName, ad),
            "");
    }
}
