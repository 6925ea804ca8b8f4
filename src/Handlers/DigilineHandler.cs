/*
 * Reads a native menu object through Memory and turns it into Reading values for the main list, a
 * reply picker and a backlog. ObserveScreens works from the state int at 0x60. A state of 1 closes
 * all screens, and a state of 4 with a mode of 0 or 1 closes one named screen. Capture compares
 * the current and requested state ints at 0x60 and 0x64 to choose between Reply, Backlog and the
 * main list. Every path returns null as soon as one memory read fails.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class DigilineHandler : NativeMenuHandler
{
    protected override string ClassName => "UIDigilineMenu";

    protected override void ObserveScreens(nint menu)
    {
        if (!Memory.Read(menu, 0x60, out int state, "digiline.screenState")) return;
        if (state == 1) CloseScreens(menu);

        if (state == 4
            && Memory.Read(menu, 0xa0, out int mode, "digiline.screenMode")
            && mode is 0 or 1)
        {
            // Mode 0 closes the screen named "backlog" and mode 1 closes "digiline". Any other
            // mode closes nothing.
            CloseScreen(menu, mode == 0 ? "backlog" : "digiline");
        }
    }

    protected override Reading Capture(nint menu)
    {
        if (!Memory.Read(menu, 0x60, out int cur, "state.current")
            || !Memory.Read(menu, 0x64, out int req, "state.requested")) return null;

        // The && pairs bind before ||, so a swap is current 5 or 6 with requested 6, or current 6
        // with requested 4. For example, cur 5 with req 6 is a swap.
        bool swap = cur is 5 or 6 && req == 6 || cur == 6 && req == 4;
        // Outside a swap, a reading is made only when the state is settled (current equals
        // requested) at 4 or 5. For example, cur 4 with req 5 returns null.
        if (!swap && (cur != req || cur is not (4 or 5))) return null;

        // A settled state of 5 is the reply picker. A swap away from 5 falls through to the list
        // path instead.
        if (!swap && cur == 5) return Reply(menu);

        if (!Memory.Pointer(menu, 0x78, out nint window, "digiline.title")
            || !Memory.Read(menu, 0xa0, out int mode, "digiline.mode")) return null;
        string header = NativeMenuText.Part(Memory, window, "textTitle", 0x28, false);
        // Mode 1 reads the backlog unless a swap is running. During a swap, mode 1 goes on to the
        // list read below.
        if (mode == 1 && !swap) return Backlog(menu, header);
        // Any mode other than 0 or 1 is recorded as a failure and gives no reading.
        if (mode is not (0 or 1))
        {
            Memory.Fail("digiline.modeBounds");
            return null;
        }
        if (!Memory.Pointer(menu, 0x88, out nint list, "digiline.list")
            || !Memory.Read(list, 0x24c, out int category, "digiline.category")
            || !Memory.Pointer(list, 0x30, out nint tabs, "digiline.tabs")
            || !Memory.Read(tabs, 0x50, out int selected, "digiline.tab")
            || !Memory.Pointer(list, 0xd0, out nint component, "digiline.component")
            || !Memory.Cursor(component, out int cursor, out int count, out nint row, "digiline.cursor")) return null;
        // The category must be 0 to 5 and must equal the selected tab index. For example, category
        // 2 with tab 3 is logged and returns null.
        if (category is < 0 or > 5 || selected != category)
        {
            Memory.Fail("digiline.categoryBounds");
            return null;
        }

        string category_name = NativeMenuText.Part(Memory, tabs, "textTabName", 0x18, false);
        // Both stay empty when the cursor has no row, so the Reading still carries the header and
        // category.
        string item = "", reply = "";
        if (row != 0)
        {
            // The row's flags choose the pool. A set player byte uses 0xe0, otherwise a set
            // companion byte uses 0xe8, otherwise 0xd8. The row id then finds the cell in that
            // pool.
            if (!Memory.Read(row, 0x8, out int id, "digiline.rowId")
                || !Memory.Read(row, 0x25, out byte player, "digiline.playerReply")
                || !Memory.Read(row, 0x26, out byte companion, "digiline.companionReply")
                || !Memory.Pointer(list, player != 0 ? 0xe0 : companion != 0 ? 0xe8 : 0xd8, out nint pool, "digiline.pool")
                || !Memory.PooledCell(pool, id, 4, out nint cell, "digiline.cell")
                || !Memory.Pointer(cell, 0x28, out nint layout, "digiline.cellLayout")) return null;
            string text = NativeMenuText.Read(Memory, layout, "textLine");
            // A row with empty line text adds nothing, so item and reply stay empty.
            if (text.Length > 0)
            {
                string named = Join(NativeMenuText.Read(Memory, layout, "textName"), text);
                item = Join(named, MenuText.Position(cursor, count));
                // reply holds the speaker and line without the position, and it is filled only for
                // rows whose player byte is zero.
                if (player == 0) reply = named;
            }
        }
        // AutomaticMessage is null on a settled list reading. During a swap it is reply, which is
        // empty for player rows or when there is no row.
        return new Reading("digiline", cursor.ToString(), header, item, category.ToString(), category_name, "")
        {
            Screen = "digiline",
            AutomaticMessage = swap ? reply : null,
        };
    }

    /// <summary>
    /// Every count must agree before the answer string is read, so the cursor cannot index past the
    /// stored answers.
    /// </summary>
    private Reading Reply(nint menu)
    {
        if (!Memory.Pointer(menu, 0x98, out nint window, "reply.window")
            || !Memory.Pointer(window, 0x70, out nint component, "reply.component")
            || !Memory.Read(component, 0x8, out byte disabled, "reply.disabled")
            || disabled != 0
            || !Memory.Cursor(component, out int cursor, out int count, out _, "reply.cursor")) return null;
        // Allows 1 to 5 choices with the cursor inside them. For example, a count of 3 accepts
        // cursors 0 to 2.
        if (count is < 1 or > 5 || cursor is < 0 || cursor >= count)
        {
            Memory.Fail("reply.bounds");
            return null;
        }
        if (!Memory.Vector(menu, 0xe0, 0x20, 5, out nint answers, out int answer_count, "reply.answers")
            || !Memory.Read(window, 0x94, out int displayed, "reply.displayedCount")) return null;
        // The vector length, the displayed count and the cursor count must all match before the
        // cursor is used as an answer index.
        if (answer_count != count || displayed != count)
        {
            Memory.Fail("reply.countMismatch");
            return null;
        }
        // Answers are 0x20 bytes apart, so cursor 2 reads the string stored at answers + 0x40.
        string text = SafeMemory.ReadStdString(answers + cursor * 0x20);
        if (string.IsNullOrWhiteSpace(text))
        {
            Memory.Fail("reply.answerText");
            return null;
        }
        return new Reading("reply", cursor.ToString(), "", Join(text, MenuText.Position(cursor, count)), "", "", "")
        {
            Screen = "reply"
        };
    }

    /// <summary>
    /// A missing row gives an "empty" backlog reading, so the header is still reported.
    /// </summary>
    private Reading Backlog(nint menu, string header)
    {
        if (!Memory.Pointer(menu, 0x90, out nint list, "backlog.list")
            || !Memory.Pointer(list, 0x68, out nint component, "backlog.component")
            || !Memory.Cursor(component, out int cursor, out int count, out nint row, "backlog.cursor")) return null;
        if (row == 0) return new Reading("backlog", "empty", header, "", "", "", "") { Screen = "backlog" };
        if (!Memory.Read(row, 0x8, out int id, "backlog.rowId")
            || !Memory.Pointer(list, 0x70, out nint pool, "backlog.pool")
            || !Memory.PooledCell(pool, id, 5, out nint cell, "backlog.cell")
            || !Memory.Read(cell, 0x2f, out byte named, "backlog.named")
            || !Memory.Pointer(cell, 0x18, out nint layout, "backlog.layout")) return null;
        // Cells with the named byte set read textLine plus textName. Other cells read
        // textMonologue with no name.
        string text = NativeMenuText.Read(Memory, layout, named != 0 ? "textLine" : "textMonologue");
        // When the line is empty the position is dropped as well, leaving the item empty.
        string item = text.Length == 0 ? "" : Join(
            named != 0 ? NativeMenuText.Read(Memory, layout, "textName") : "",
            text,
            MenuText.Position(cursor, count));
        return new Reading("backlog", cursor.ToString(), header, item, "", "", "") { Screen = "backlog" };
    }
}
