/*
 * Reads a native menu whose class name is UIEvolutionMenu and reports base and result details, an
 * action prompt, a destination list and two DNA dialogs. OnInitialize and OnDestroy keep _parts in
 * step with DigimonStatusCapture's resistance registrations, so each register call has a matching
 * forget. Capture dispatches on the state int at 0xa0. States 8 and 9 go to the DNA dialogs,
 * states 4 to 6 go to the detail, action, header or destination readings, and every other state
 * gives null. FullStatus is attached as the Introduction to the detail readings and to the action
 * reading.
 */
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class DigivolutionHandler : NativeMenuHandler
{
    /// <summary>
    /// Maps each menu pointer to the two part pointers registered for it, so OnDestroy forgets
    /// exactly those.
    /// </summary>
    private readonly Dictionary<nint, nint[]> _parts = new();

    protected override string ClassName => "UIEvolutionMenu";

    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass) =>
        DigimonStatusCapture.Initialize(hooks);

    protected override void OnInitialize(nint menu)
    {
        // Clears any earlier registration for the same menu first, so repeated initialization does
        // not leave old pointers registered.
        OnDestroy(menu);
        if (!Memory.Pointer(menu, 0xf8, out nint wrapper, "evolution.initialWrapper")
            || !Memory.Pointer(wrapper, 0x18, out nint before, "evolution.initialBefore")
            || !Memory.Pointer(wrapper, 0x20, out nint after, "evolution.initialAfter")) return;
        // If any pointer read fails, nothing is stored or registered for this menu.
        _parts[menu] = new[] { before, after };
        DigimonStatusCapture.Instance?.RegisterResistances(before, 0x20, 0x58);
        DigimonStatusCapture.Instance?.RegisterResistances(after, 0x20, 0x58);
    }

    protected override void OnDestroy(nint menu)
    {
        // Remove returns false for a menu that was never stored, so destroying such a menu does
        // nothing.
        if (!_parts.Remove(menu, out nint[] values)) return;
        foreach (nint value in values)
            DigimonStatusCapture.Instance?.ForgetResistances(value);
    }

    protected override void ObserveScreens(nint menu)
    {
        // States 4 to 6 close both DNA screens, which Capture reads only in states 8 and 9.
        if (Memory.Read(menu, 0xa0, out int state, "evolution.screenState")
            && state is 4 or 5 or 6)
        {
            CloseScreen(menu, "dna");
            CloseScreen(menu, "dnaDevolve");
        }
    }

    protected override Reading Capture(nint menu)
    {
        if (!Memory.State(menu, 0xa0, out int state)
            || !Memory.Pointer(menu, 0xf8, out nint wrapper, "evolution.statusWrapper")) return null;
        // The DNA states return before the flag bytes are read, so those reads do not affect them.
        if (state == 8) return DnaPartners(menu);
        if (state == 9) return DnaDevolution(menu);
        if (state is not (4 or 5 or 6)
            || !Memory.Read(menu, 0x1da, out byte base_selected, "evolution.baseSelected")
            || !Memory.Read(menu, 0x1d9, out byte direction, "evolution.direction")
            || !Memory.Read(menu, 0x210, out int digimon, "evolution.digimonIndex")) return null;
        string title = MenuText.Common("100002");
        // State 5 reads the base details. State 6 reads the after details or the action, and state
        // 4 goes on to the header or destination list.
        if (state == 5) return Details(wrapper, false, $"base:{digimon}", title);
        if (state == 6)
        {
            if (!Memory.Read(menu, 0x1f0, out byte action_focused, "evolution.actionFocused")) return null;
            // When the action is not focused, state 6 reports the after part's details.
            if (action_focused == 0) return Details(wrapper, true, $"after:{digimon}", title);
            // The action-valid byte chooses the text source: nonzero uses 0xe0 and zero uses 0xe8.
            if (!Memory.Read(menu, 0x1d8, out byte action_valid, "evolution.actionValid")
                || !Memory.Pointer(menu, action_valid != 0 ? 0xe0 : 0xe8, out nint action_parts, "evolution.actionLayout")
                || !Memory.Pointer(wrapper, 0x20, out nint after_action, "evolution.after")) return null;
            string action = NativeMenuText.Read(Memory, action_parts, "textEvolve");
            return new Reading("action", $"{digimon}:{direction}:{action}", title, action, "", "", "")
            {
                Introduction = FullStatus(after_action)
            };
        }
        // When the base is selected, only its header is reported, without the destination list.
        if (base_selected != 0)
        {
            if (!Memory.Pointer(wrapper, 0x18, out nint base_parts, "evolution.before")) return null;
            return new Reading("evolution", $"base:{digimon}", title,
                NativeStatusText.Header(Memory, base_parts), "", "", "");
        }
        // A nonzero direction reads the destination cursors at 0x160 and zero reads them at 0x168.
        // The same flag selects the evolve wording in Requirements.
        if (!Memory.Pointer(menu, direction != 0 ? 0x160 : 0x168, out nint cursors, "evolution.destinations")
            || !Memory.Cursor(cursors, out int cursor, out int count, out nint row, "evolution.destination")
            || !Memory.Pointer(menu, 0x100, out nint requirements, "evolution.requirements")) return null;
        // An empty destination list reports common text 1213 under an identity that includes the
        // direction.
        if (count == 0) return new Reading("evolution", $"empty:{direction}", title, MenuText.Common(1213), "", "", "");
        string text = Requirements(requirements, direction != 0);
        return new Reading("evolution", $"{digimon}:{direction}:{cursor}", title,
            Join(text, MenuText.Position(cursor, count)), "", "", "");
    }

    /// <summary>
    /// Lists the name, the type, the personal line (only when evolving) and a heading of 1263 or
    /// 1264. It then adds one line for each populated row among eight rows read at 8-byte steps
    /// from 0x20.
    /// </summary>
    private string Requirements(nint parts, bool evolve)
    {
        List<string> lines = new()
        {
            NativeMenuText.Part(Memory, parts, "textName"),
            NativeMenuText.Part(Memory, parts, "textType"),
            evolve ? NativeMenuText.Part(Memory, parts, "textPersonal") : "",
            MenuText.Common(evolve ? 1263 : 1264)
        };
        for (int index = 0; index < 8; index++)
        {
            // A row that cannot be read empties the whole text instead of giving a partial list.
            if (!Memory.Pointer(parts, 0x20 + index * 8, out nint row, "requirements.row")
                || !Memory.Read(row, 0x24, out byte populated, "requirements.populated")) return "";
            if (populated == 0) continue;
            string name = NativeMenuText.Part(Memory, row, "textName");
            string icon = NativeMenuText.Part(Memory, row, "textIcon");
            // The icon must contain one of two markers: 011 maps to common text 1265 and 012 maps
            // to 1266. Any other icon is logged and empties the result.
            int resource = icon.Contains("ui_icon_textDeco_011", StringComparison.Ordinal) ? 1265 :
                           icon.Contains("ui_icon_textDeco_012", StringComparison.Ordinal) ? 1266 : 0;
            if (resource == 0)
            {
                Memory.Fail("requirements.completionIcon");
                return "";
            }
            lines.Add(Join(name, MenuText.Common(resource)));
        }
        return Join(lines.ToArray());
    }

    private string FullStatus(nint parts)
    {
        // If the stats pointer cannot be read, the whole status is an empty string.
        if (!Memory.Pointer(parts, 0xb0, out nint stats, "evolution.stats")) return "";
        return Join(
            NativeStatusText.Header(Memory, parts),
            NativeStatusText.Stats(Memory, stats),
            DigimonStatusCapture.Instance?.PreviewResistances(parts));
    }

    /// <summary>
    /// The after flag chooses the part at 0x20 with skills at 0x110, or the base part at 0x18 with
    /// skills at 0x128. It also passes 2 or 3 to Jagged.
    /// </summary>
    private Reading Details(nint wrapper, bool after, string identity, string title)
    {
        if (!Memory.Pointer(wrapper, after ? 0x20 : 0x18, out nint parts, "evolution.detailParts")
            || !Memory.Pointer(parts, after ? 0x110 : 0x128, out nint skills, "evolution.skills")
            || !Memory.Jagged(skills, after ? 2 : 3, out int section, out nint cursor, "evolution.section")
            || !Memory.Cursor(cursor, out int index, out int count, out _, "evolution.skill")) return null;
        if (count == 0) return new Reading(identity, "empty", title, MenuText.Common(1213), "", "", "")
        {
            Introduction = FullStatus(parts)
        };
        // Section 2 allows indexes 0 to 1 and the other sections allow 0 to 3. For example,
        // section 0 with index 4 is logged and rejected.
        if (index >= (section == 2 ? 2 : 4))
        {
            Memory.Fail("evolution.skillBounds");
            return null;
        }
        // Each section's cell array has its own start. After parts use 0xb8 for section 0 and 0xd8
        // otherwise, and base parts use 0xc0, 0xe0 and 0x100. For example, base section 1 with
        // index 2 reads the pointer at parts+0xf0.
        int cellBase = after
            ? section == 0 ? 0xb8 : 0xd8
            : section switch
            {
                0 => 0xc0,
                1 => 0xe0,
                _ => 0x100
            };
        if (!Memory.Pointer(parts, cellBase + index * 8, out nint cell, "evolution.skillCell")) return null;
        string description = "";
        // Base details always get a description. After details get one only when the byte at 0x19a
        // reads as zero.
        if (!after || Memory.Read(parts, 0x19a, out byte hidden, "evolution.hidden") && hidden == 0)
            description = NativeStatusText.Description(Memory, parts, after ? 0x100 : 0x118);
        // Sections past 1 all share the label from common id 10052.
        string sectionLabel = MenuText.Common(section switch
        {
            0 => 150122,
            1 => 10036,
            _ => 10052
        });
        return new Reading(identity, $"{section}:{index}", title,
            Join(NativeStatusText.Cell(Memory, cell), description, MenuText.Position(index, count)),
            section.ToString(), sectionLabel, "")
        {
            Introduction = FullStatus(parts)
        };
    }

    /// <summary>
    /// Reads only while the dialog state is 3. A linear scan finds the selected row id among the
    /// cell map's node pointers, and the first node whose leading int equals that id supplies the
    /// name, level and location text.
    /// </summary>
    private Reading DnaPartners(nint menu)
    {
        if (!Memory.Pointer(menu, 0x110, out nint dialog, "dna.dialog")
            || !Memory.State(dialog, 0x48, out int state)
            || state != 3
            || !Memory.Pointer(dialog, 0xb8, out nint dialog_list, "dna.list")
            || !Memory.Cursor(dialog_list, out int cursor, out int count, out nint row, "dna.cursor")) return null;
        if (count == 0) return new Reading("dna", "empty", MenuText.Common(1267),
            MenuText.Common(1213), "", "", "") { Screen = "dna" };
        if (!Memory.Read(row, 0x8, out int id, "dna.rowId")
            || !Memory.Pointer(dialog, 0xc0, out nint cells, "dna.cellMap")
            || !Memory.Vector(cells, 0x8, 8, 64, out nint cell_nodes, out int cell_count, "dna.cells")) return null;
        for (int i = 0; i < cell_count; i++)
        {
            if (!Memory.Pointer(cell_nodes, i * 8, out nint node, "dna.cellEntry")
                || !Memory.Read(node, 0, out int cell_id, "dna.cellId")) return null;
            if (cell_id != id) continue;
            if (!Memory.Pointer(node, 0x8, out nint cell, "dna.cell")) return null;
            return new Reading("dna", cursor.ToString(), MenuText.Common(1267), Join(
                NativeMenuText.Part(Memory, cell, "textName"),
                MenuText.Common(10010) + " " + NativeMenuText.Part(Memory, cell, "textLvNum"),
                NativeMenuText.Part(Memory, cell, "textLoc"),
                MenuText.Position(cursor, count)), "", "", "") { Screen = "dna" };
        }
        // A row id that matches no node is logged and gives null.
        Memory.Fail("dna.selectedCellMissing");
        return null;
    }

    private Reading DnaDevolution(nint menu)
    {
        if (!Memory.Pointer(menu, 0x118, out nint dialog, "dnaDevolve.dialog")
            || !Memory.Pointer(dialog, 0x80, out nint dialog_list, "dnaDevolve.list")
            || !Memory.Cursor(dialog_list, out int cursor, out int count, out nint row, "dnaDevolve.cursor")) return null;
        // Unlike the other empty cases, an empty devolution list reports nothing.
        if (count == 0) return null;
        if (!Memory.Pointer(row, 0x10, out nint character, "dnaDevolve.character")
            || !Memory.Read(row, 0x18, out int primary, "dnaDevolve.primary")) return null;
        // A primary of zero picks common text 604 and any nonzero value picks 605. The cursor and
        // primary together form the identity.
        return new Reading("dnaDevolve", $"{cursor}:{primary}", MenuText.Common(1268),
            Join(NativeDigimon.Character(Memory, character),
                 MenuText.Common(primary == 0 ? 604 : 605),
                 MenuText.Position(cursor, count)), "", "", "")
        {
            Screen = "dnaDevolve"
        };
    }
}
