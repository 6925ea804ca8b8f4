/*
 * Builds a spoken Reading for the focused entry of the dungeon quest list by following pointer
 * chains from the menu object. Capture requires state 3 and a visible, opened, enabled list, then
 * reads the title and a header text. It returns an "empty" reading when the cursor sits in column
 * 0. Otherwise it reads the quest id under the cursor, finds its pooled cell, and requires the
 * detail panel to show the same id before collecting name, state, request and three detail groups
 * through Details. ObserveScreens closes all screens once the next-state field reads 9.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class OuterDungeonHandler : NativeMenuHandler
{
    protected override string ClassName
    {
        get { return "UIDungeonQuestMenu"; }
    }

    protected override void ObserveScreens(IntPtr menu)
    {
        int nextState;
        if (Memory.Read<int>(menu, 100, out nextState, "dungeon.nextState") &&
            nextState == 9)
            CloseScreens(menu);
    }

    protected override Reading? Capture(IntPtr menu)
    {
        int state;
        IntPtr list;
        byte visible, opened, disabled;
        IntPtr component, cursor, layout;
        int row, column;

        // Any failed read or unset flag returns null. Nothing is spoken while the background is
        // covered, the list is hidden or not yet opened, or its component is disabled.
        if (MenuHandler.IsBackgroundCovered ||
            !Memory.State(menu, 96, out state) ||
            state != 3 ||
            !Memory.Pointer(menu, 136, out list, "dungeon.list") ||
            !Memory.Read<byte>(list, 260, out visible, "dungeon.visible") ||
            visible == 0 ||
            !Memory.Read<byte>(list, 261, out opened, "dungeon.opened") ||
            opened == 0 ||
            !Memory.Pointer(list, 120, out component, "dungeon.component") ||
            !Memory.Read<byte>(component, 8, out disabled, "dungeon.disabled") ||
            disabled != 0 ||
            !Memory.Cursor(component, out row, out column, out cursor, "dungeon.cursor") ||
            !Memory.Pointer(list, 24, out layout, "dungeon.layout"))
        {
            return null;
        }

        string title = "";
        IntPtr titlePart;
        IntPtr titleLayout;
        if (Memory.Pointer(menu, 112, out titlePart, "dungeon.titlePart") &&
            Memory.Pointer(titlePart, 32, out titleLayout, "dungeon.titleLayout"))
        {
            title = NativeMenuText.Read(Memory, titleLayout, "textTitleFront", false);
        }

        // Read before the column check so the empty reading also carries this text.
        string hazama = NativeMenuText.Read(Memory, layout, "textHazamaQuestName", false);
        if (column == 0)
            return new Reading("dungeon", "empty", title, "", "missions", hazama, "");

        int questId;
        IntPtr pool, cell, detail;
        byte cellShown, detailShown;
        int cellState, detailId;

        // The detail panel must show the quest under the cursor. While it still shows another
        // quest, detailId differs from questId and null is returned instead of mixing two quests.
        // From here on, layout holds the cell's layout instead of the list's.
        if (cursor == IntPtr.Zero ||
            !Memory.Read<int>(cursor, 8, out questId, "dungeon.questId") ||
            !Memory.Pointer(list, 128, out pool, "dungeon.pool") ||
            !Memory.PooledCell(pool, questId, 10, out cell, "dungeon.cell") ||
            !Memory.Read<byte>(cell, 151, out cellShown, "dungeon.cellShown") ||
            cellShown == 0 ||
            !Memory.Read<int>(cell, 164, out cellState, "dungeon.cellState") ||
            !Memory.Pointer(cell, 40, out layout, "dungeon.cellLayout") ||
            !Memory.Pointer(menu, 144, out detail, "dungeon.detail") ||
            !Memory.Read<byte>(detail, 177, out detailShown, "dungeon.detailShown") ||
            detailShown == 0 ||
            !Memory.Read<int>(detail, 180, out detailId, "dungeon.detailId") ||
            detailId != questId ||
            !Memory.Pointer(detail, 24, out IntPtr detailLayout, "dungeon.detailLayout"))
        {
            return null;
        }

        string name = NativeMenuText.Read(Memory, layout, "textName", false);
        if (name.Length == 0)
            return null;

        List<string> parts = new List<string> { name };
        // A state text is added only when the cell reports a nonzero state.
        if (cellState != 0)
            parts.Add(NativeMenuText.Read(Memory, layout, "textState", false));

        string request = NativeMenuText.Read(Memory, detailLayout, "textRequest", false);
        if (request.Length != 0)
        {
            parts.Add(Join(
                NativeMenuText.Read(Memory, detailLayout, "textIndex00", false),
                request));
        }

        // The three groups read consecutive pointer slots: 3 rows from +32, 3 from +56 and 5
        // reward rows from +80, covering +32 through +112 with no gap. A failure in any group
        // drops the whole reading.
        if (!Details(detail, detailLayout, 32, 3, "textIndex01", false, parts) ||
            !Details(detail, detailLayout, 32 + 3 * 8, 3, "textIndex02", false, parts) ||
            !Details(detail, detailLayout, 80, 5, "textIndex03", true, parts))
        {
            return null;
        }

        parts.Add(MenuText.Position(row, column));
        return new Reading(
            "dungeon", questId + ":" + row, title, Join(parts.ToArray()),
            "missions", hazama, "");
    }

    /// <summary>
    /// Appends one caption-plus-values entry for a group of rows, or nothing when every row is
    /// hidden or unpopulated. Returns false on any unreadable pointer or flag, or when a shown row
    /// has empty text, so the caller discards the reading rather than speaking part of a group.
    /// Reward rows are combined with their textNum through MenuText.QuantityName.
    /// </summary>
    private bool Details(
        IntPtr detail,
        IntPtr layout,
        int offset,
        int count,
        string caption,
        bool rewards,
        List<string> parts)
    {
        List<string> values = new List<string>();

        for (int index = 0; index < count; index++)
        {
            IntPtr row;
            byte visible, populated;
            if (!Memory.Pointer(detail, offset + index * 8, out row, "dungeon.detailRow") ||
                !Memory.Read<byte>(row, 36, out visible, "dungeon.rowVisible") ||
                !Memory.Read<byte>(row, 37, out populated, "dungeon.rowPopulated"))
            {
                return false;
            }

            if (visible == 0 || populated == 0)
                continue;

            IntPtr rowLayout;
            if (!Memory.Pointer(row, 24, out rowLayout, "dungeon.rowLayout"))
                return false;

            string value = NativeMenuText.Read(
                Memory, rowLayout, rewards ? "textReward" : "textGuide", false);
            if (value.Length == 0)
                return false;

            values.Add(rewards
                ? MenuText.QuantityName(NativeMenuText.Read(Memory, rowLayout, "textNum", false), value)
                : value);
        }

        if (values.Count != 0)
            parts.Add(Join(NativeMenuText.Read(Memory, layout, caption, false), Join(values.ToArray())));

        return true;
    }
}
