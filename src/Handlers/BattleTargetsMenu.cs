/*
 * Turns the battle target cursor into a spoken reading of every unit the current choice affects.
 * ObserveScreens keeps _active in step with a target-active byte read off the battle processor,
 * and OnInitialize and OnDestroy drop a menu's entry. Capture walks a chain of memory reads from
 * that processor and from the menu's widget cells. It counts the choices on the cursor's side to
 * give a position, then describes each distinct affected unit with name, level, vitals, table
 * names and, when visible, matchup text. Any failed or out-of-range read makes Capture return null
 * rather than a partial reading.
 */
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EVROTEC.Accessibility.Handlers
{
    internal sealed class BattleTargetsMenu : NativeMenuHandler
    {
        // Active frames are keyed by menu instance.
        private readonly HashSet<nint> _active = new HashSet<nint>();

        protected override string ClassName => "UIBtl_TargetCursorMan";

        /// <summary>
        /// Clearing the entry on initialize means a menu created at a reused address starts
        /// untracked.
        /// </summary>
        protected override void OnInitialize(nint menu) => _active.Remove(menu);
        protected override void OnDestroy(nint menu) => _active.Remove(menu);

        protected override void ObserveScreens(nint menu)
        {
            // If the context or flag read fails, tracking is left unchanged for this frame.
            if (!BattleRuntime.Context(Memory, out nint processor) ||
                !Memory.Read(processor, 126088, out byte active, "target.active"))
                return;
            // Remove returns true only for a tracked menu, so speech is stopped once when the flag
            // clears, not on every inactive frame.
            if (active != 0)
                _active.Add(menu);
            else if (_active.Remove(menu))
                StopSpeech();
        }

        protected override Reading? Capture(nint menu)
        {
            if (MenuHandler.IsBackgroundCovered || !BattleRuntime.Context(Memory, out nint processor))
                return null;
            nint target = processor + 126088;
            // The cursor must be within the 31 slot pointers and the affected list must be
            // non-empty. A reading is refused while both ally bytes are nonzero. The cursor's slot
            // pointer sits at 1384 + cursor * 8, so cursor 3 reads offset 1408.
            if (!Memory.Read(target, 0, out byte active, "target.active") || active == 0 ||
                !Memory.Read(target, 1632, out int cursor, "target.cursor") ||
                !Memory.Vector(target, 1640, 8, 31, out nint affected, out int count,
                    "target.affected") || !Memory.Read(target, 1692, out byte allyList, "target.allyList") ||
                !Memory.Read(target, 1693, out byte allyBanner, "target.allySelected") ||
                (allyList != 0 && allyBanner != 0) ||
                cursor < 0 || cursor >= 31 || count is 0 ||
                !Memory.Pointer(target, 1384 + cursor * 8, out nint selected,
                    "target.selected") || !Memory.Read(selected, 244, out int side, "target.side"))
                return null;

            // Counts non-empty slots whose unit shares the selected unit's side; selectedIndex is
            // the cursor's rank among them. With same-side units in slots 0, 2 and 5 and the
            // cursor on 5, selectedIndex is 2 and choices is 3.
            int selectedIndex = -1;
            int choices = 0;
            for (int slot = 0; slot < 31; slot++)
            {
                if (!Memory.Read(target, 1384 + slot * 8, out nint choice,
                        "target.choice"))
                    return null;
                if (choice is 0)
                    continue;
                if (!Memory.Read(choice, 244, out int choiceSide,
                        "target.choiceSide"))
                    return null;
                if (choiceSide != side)
                    continue;
                if (slot == cursor) selectedIndex = choices;
                choices++;
            }

            List<string> spoken = new List<string>();
            List<string> identities = new List<string>();
            // A unit listed twice in the affected vector is spoken and identified only once.
            HashSet<nint> announced = new HashSet<nint>();
            for (int slot = 0; slot < count; slot++)
            {
                if (!Memory.Pointer(affected, slot * 8, out nint unit, "target.affectedUnit")) return null;
                if (!announced.Add(unit)) continue;
                string description = Describe(Memory, unit);
                // Describe returns an empty string on any failed read, so an empty result aborts
                // the whole reading.
                if (description.Length == 0)
                    return null;

                string matchup = "";
                int widget = BattleRuntime.CursorWidgetIndex(Memory, processor, unit);
                // A widget index outside the 31 cell pointers is logged through Fail before giving
                // up.
                if (widget is < 0 or >= 31)
                {
                    Memory.Fail("target.widgetMapping");
                    return null;
                }

                // The reading is withheld while the unit's cell is pending, not yet opened,
                // entering or holding an action.
                if (!Memory.Pointer(menu, 3792 + widget * 8, out nint cell,
                        "target.widget") ||
                    !Memory.Read(cell, 453, out byte pending, "target.pending") || pending != 0 ||
                    !Memory.Read(cell, 472, out byte opened, "target.opened") || opened is 0 ||
                    !Memory.Read(cell, 469, out byte entering, "target.entering") || entering != 0 ||
                    !Memory.Read(cell, 473, out byte hold, "target.action") || hold != 0 ||
                    !Memory.Read(cell, 470, out byte shown, "target.matchupShown") ||
                    !Memory.Read(cell, 336, out byte hidden, "target.matchupHidden"))
                    return null;
                // Matchup text is added only when the cell reports it shown and not hidden.
                if (shown != 0 && hidden is 0)
                {
                    if (!Memory.Pointer(cell, 48, out nint info, "target.info"))
                        return null;
                    string entry = NativeMenuText.Read(Memory, info, "textNumSub");
                    if (!Memory.Read(cell, 460, out int affinity,
                            "target.advantage")) return null;
                    // The advantage label is read only for a nonzero affinity; a non-empty number
                    // entry then gets the percent text appended.
                    string relation = affinity is 0 ? "" : NativeMenuText.Read(Memory, info, "textAdvSub");
                    if (entry.Length > 0) relation = Join(relation, entry + NativeMenuText.Read(Memory, info, "textPercentSub"));
                    matchup = relation;
                }
                spoken.Add(Join(description, matchup));
                identities.Add(unit.ToString());
            }
            // The identity is the cursor slot followed by each distinct unit address in decimal,
            // for example "2:A:B" for cursor 2 and units A and B.
            return new Reading("targets", cursor + ":" + string.Join(":", identities), "",
                Join(string.Join(". ", spoken), MenuText.Position(selectedIndex, choices)));
        }

        internal static string Describe(NativeMenuMemory memory, nint unit)
        {
            string name = BattleRuntime.Name(memory, unit);
            if (name.Length == 0 || !memory.Read(unit, 244, out int side, "target.side") ||
                !memory.Read(unit, 232, out int species, "target.species") ||
                !memory.Read(unit, 596, out int level, "target.level"))
                return "";
            if (!BattleRuntime.Vitals(memory, unit, out long hp, out long maxHp, out long sp,
                    out long maxSp)) return "";

            // Sides 1 and 3 get exact current and maximum HP and SP. Other sides get an integer HP
            // percentage, so 37 of 120 HP gives 3700 / 120 = 30.
            string stats = side is 1 or 3
                ? Join(ModText.Format("BattleVital", MenuText.Common(100), hp, maxHp),
                    ModText.Format("BattleVital", MenuText.Common(101), sp, maxSp))
                : ModText.Format("BattlePercent", MenuText.Common(100), hp * 100 / maxHp);
            // Generation and type names are added only when the species has a status data entry.
            var data = Data.DigimonStatusData.Get(species);
            return Join(name,
                MenuText.Common(128) + " " + level,
                stats,
                data == null ? "" : MenuText.Table("generation_name", data.GenerationIndex),
                data == null ? "" : MenuText.Table("digimon_type", data.TypeIndex));
        }
    }
}
