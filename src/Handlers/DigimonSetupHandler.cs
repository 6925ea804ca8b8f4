/*
 * Reads a native menu whose class name is UIDigibankMenu and reports the focused entry's status,
 * the sort name and a column label. ResolveContent initializes DigimonStatusCapture with the
 * hooks, and Capture later reads status through that class's shared Instance. Capture accepts only
 * state 3 or 11 and mode 0 to 4. In mode 3, a set whole-party byte hands off to WholeParty, which
 * lists filled party cells in three groups of three.
 */
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class DigimonSetupHandler : NativeMenuHandler
{
    protected override string ClassName => "UIDigibankMenu";

    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass) =>
        DigimonStatusCapture.Initialize(hooks);

    protected override void ObserveScreens(nint menu)
    {
        if (Memory.Read(menu, 0x88, out int state, "bank.screenState") && state == 1)
            CloseScreens(menu);
    }

    protected override Reading Capture(nint menu)
    {
        // Every read in the chain must succeed, the state must be 3 or 11 and the mode 0 to 4.
        // Otherwise no reading is made.
        if (!Memory.State(menu, 0x88, out int current)
            || current is not (3 or 11)
            || !Memory.Read(menu, 0xd0, out int mode, "bank.mode")
            || mode is < 0 or > 4
            || !Memory.Pointer(menu, 0xb0, out nint roster, "bank.roster")
            || !Memory.Pointer(menu, 0xb8, out nint bank_status, "bank.status")
            || !Memory.Pointer(roster, 0x390, out nint jagged, "bank.jagged")
            || !Memory.Jagged(jagged, 2, out int section, out nint component, "bank.sections")
            || !Memory.Cursor(component, out int row, out int count, out _, "bank.rows")
            || !Memory.Pointer(menu, 0xc8, out nint sorter, "bank.sorter")) return null;

        string sort = NativeDigimon.Sort(Memory, sorter, out int sort_id);
        if (sort.Length == 0) return null;

        if (mode == 3)
        {
            // The whole-party byte must be 0 or 1. Any larger value returns null.
            if (!Memory.Read(menu, 0x160, out byte whole, "bank.wholeParty") || whole > 1) return null;
            if (whole != 0) return WholeParty(roster);
        }

        DigimonStatusCapture bank = DigimonStatusCapture.Instance;
        // Instance is used through ?., so a null instance gives a null status and a false empty
        // check, and the method then returns null.
        DigimonStatusCapture.Status status = bank?.Get(bank_status);
        string item = "";
        if (status != null)
        {
            item = status.Summary(false);
            // In mode 3 the first two stats are appended with labels from common ids 100 and 101.
            // A missing stat aborts the reading.
            if (mode == 3) for (int i = 0; i < 2; i++)
            {
                DigimonStatusCapture.Stat stat = status.Stats[i];
                if (stat == null) return null;
                // Mask 2 shows the current value and mask 1 shows the maximum, each capped at
                // 9999. For example, flags 3 with current 12000 and maximum 15000 give "9999 /
                // 9999".
                string current_value = (stat.Flags & 2) == 0 ? "" :
                    Math.Min(stat.Current, 9999).ToString();
                string maximum = (stat.Flags & 1) == 0 ? "" :
                    " / " + Math.Min(stat.Maximum, 9999);
                item = Join(item, MenuText.Common(100 + i) + " " + current_value + maximum);
            }
        }
        else if (bank?.IsEmpty(bank_status) == true) item = MenuText.Common(1213);
        else return null;

        // Modes 0 and 3 share one title id. The fallback arm cannot be reached after the 0 to 4
        // check above.
        string title = MenuText.Common(mode switch { 0 or 3 => "100000", 1 => "100002", 2 => "ui_title_0103", 4 => "100400", _ => "" });
        // In section 1 the column is 104. Otherwise rows 0 to 2, 3 to 5 and 6 and up map to
        // 153, 154 and 130; for example, row 4 gives 154.
        int column = section == 1 ? 104 : row < 3 ? 153 : row < 6 ? 154 : 130;
        string columns = MenuText.Common(column);
        // The first two strings join mode with state, and section with row and status identity.
        // The identity part is an empty string when status is null.
        return new Reading($"bank:{mode}:{current}", $"{section}:{row}:{status?.Identity}", title,
            Join(item, MenuText.Position(row, count)), column.ToString(), columns, sort);
    }

    /// <summary>
    /// Walks nine cell pointers at 8-byte steps from roster+0x28, grouped as cells 0-2, 3-5 and
    /// 6-8. The groups use the same labels 153, 154 and 130 as the row columns.
    /// </summary>
    private Reading WholeParty(nint roster)
    {
        List<string> sections = new();
        for (int group = 0; group < 3; group++)
        {
            List<string> row = new();
            for (int index = group * 3; index < group * 3 + 3; index++)
            {
                if (!Memory.Pointer(roster, 0x28 + index * 8, out nint cell, "bank.partyCell")
                    || !Memory.Read(cell, 0x120, out byte empty, "bank.partyEmpty")) return null;
                // Empty cells are skipped. However, a non-empty cell whose selected byte is zero
                // aborts the whole reading.
                if (empty != 0) continue;
                if (!Memory.Read(cell, 0x121, out byte selected, "bank.partySelected")
                    || selected == 0
                    || !Memory.Read(cell, 0xbc, out int species, "bank.partySpecies")) return null;
                string name = MenuText.Species(species);
                // A species with no name is logged and ends the capture instead of adding a blank
                // entry.
                if (name.Length == 0)
                {
                    Memory.Fail("bank.partyName");
                    return null;
                }
                row.Add(Join(name,
                    NativeMenuText.Part(Memory, cell, "textLv", 0x28, false),
                    NativeMenuText.Part(Memory, cell, "textLvNum", 0x28, false)));
            }
            // Groups with no filled cells are left out. For example, if only cells 0 and 4 are
            // filled, there are two sections, labelled 153 and 154.
            if (row.Count > 0) sections.Add(Join(
                MenuText.Common(group == 0 ? 153 : group == 1 ? 154 : 130),
                Join(row.ToArray())));
        }
        // If no cell is filled at all, the result is null.
        if (sections.Count == 0) return null;
        return new Reading("bank:3:party", "party", MenuText.Common(100000),
            Join(sections.ToArray()), "", "", "");
    }
}
