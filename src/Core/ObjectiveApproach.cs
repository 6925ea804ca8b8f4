/*
 * Picks navigation targets for objectives whose next step is decided by field scripts rather than
 * by static guide data, keyed on CurrentMap.Id, the destination locator and quest progress read
 * through QuestFlagReader.QuestAtStep and GameFlagReader.Check. Each entry point has its own
 * results: null means no special handling applies, while an empty string or empty array means the
 * case matched but its flags are not yet in a state that yields a target. TryMatch separately
 * resolves a locator against keyed entries and rejects it when those entries disagree.
 */
namespace EVROTEC.Accessibility.Core;

internal static class ObjectiveApproach
{
    // Field-script objective gates: quest step range, ready flag, finished flag and the target
    // that leads to the script's trigger.
    internal static string? BeforeLookup(FieldQuestGuide.Destination destination)
    {
        // Each gate tuple holds the quest id, its current and next step flags, the ready flag, the
        // finished flag and the resulting target; when nothing matches, default leaves Item6 null.
        var gate = CurrentMap.Id == 20604 && destination.Guide == 410020 && destination.Locator == "npc_1000"
            ? (410, 5, 10, "FLAG_MAIN_19_020", "FLAG_MAIN_19_030", "evt_4100")
            : CurrentMap.Id == 20604 && destination.Guide == 410030 && destination.Locator == "obj_switch01"
            ? (410, 10, 15, "FLAG_MAIN_19_040", "FLAG_MAIN_19_050", "evt_4101")
            : CurrentMap.Id == 20903 && destination.Guide == 440120 && destination.Locator == "fa_firenuts_correct"
            ? (440, 22, 25, "FLAG_MAIN_22_220", "FLAG_MAIN_22_230", "evt_0003")
            : CurrentMap.Id == 20906 && destination.Guide == 440370 && destination.Locator == "gim_9000"
            ? (440, 140, 150, "FLAG_MAIN_22_500", "FLAG_MAIN_22_510", "evt_0001")
            : default;
        if (gate.Item6 is null) return null;

        // Outside the step range the result is "", not null, so the gate still matched even though
        // it yields no target.
        if (!QuestFlagReader.QuestAtStep(gate.Item1, gate.Item2, gate.Item3)) return "";
        var finished = GameFlagReader.Check(gate.Item5);
        // Only a finished flag that reads true gives null; the target needs finished explicitly
        // false and ready explicitly true, so any unreadable flag falls to "".
        return finished is true
            ? null
            : finished is false && GameFlagReader.Check(gate.Item4) is true
                ? gate.Item6
                : "";
    }

    // Hardcoded objective routes driven by field scripts.  Goes [] (not null) when the script's
    // flags do not resolve.
    internal static string[]? ScriptTargets(int kind, string locator)
    {
        // Only kinds 0 and 39 are handled; every other kind returns null.
        if (kind != 0 && kind != 39) return null;
        // Cases are tried in order, and the first whose pattern and when clause both hold wins. On
        // map 10303 at gim_9001, QuestAtStep(80, 10, 11) is true while flag 10 is set and flag 11
        // is not, giving fa_0002; once flag 11 is set, the next case gives obj_1000.
        switch (CurrentMap.Id, locator)
        {
            case (20103, "col_d0104_start_00_0") when QuestFlagReader.QuestAtStep(400, 15, 20): return HeatFireWall();
            case (20107, "ice_crystal_01") when QuestFlagReader.QuestAtStep(400, 30, 35):
                // If the D flag is set, this returns null as if no case matched; otherwise the B
                // flag decides between ice_access_01 and an empty array.
                return GameFlagReader.Check("FLAG_MAIN_18_029D") switch
                {
                    true => null,
                    false => GameFlagReader.Check("FLAG_MAIN_18_029B") is true ? ["ice_access_01"] : [],
                    null => [],
                };
            case (10302, "gim_9002") when QuestFlagReader.QuestAtStep(80, 6, 10): return ["gim_0001"];
            case (10303, "gim_9001") when QuestFlagReader.QuestAtStep(80, 10, 11): return ["fa_0002"];
            case (10303, "gim_9001") when QuestFlagReader.QuestAtStep(80, 11, 12): return ["obj_1000"];
            case (10303, "gim_9001") when QuestFlagReader.QuestAtStep(80, 12, 15): return ["obj_1001"];
            case (21102, "obj_1001") when QuestFlagReader.QuestAtStep(80, 15, 16): return ["obj_1001"];
            case (21102, "obj_1002") when QuestFlagReader.QuestAtStep(80, 16, 18): return ["evt_1005"];
            case (21102, "gim_9003" or "obj_1003") when QuestFlagReader.QuestAtStep(80, 18, 19): return ["obj_1003"];
            case (21102, "gim_9004") when QuestFlagReader.QuestAtStep(80, 19, 20): return ["change_0001"];
            case (20502, "gim_9001") when QuestFlagReader.QuestAtStep(150, 60, 65):
                // InCrawlspace is tri-state, and an unknown position yields an empty array rather
                // than a guess.
                return FieldScriptTraversal.InCrawlspace switch { true => ["evt_9012"], false => ["gim_0050"], null => [] };
            case (20502, "gim_9003") when QuestFlagReader.QuestAtStep(150, 95, 105): return FactorialGuards();
            case (20502, "gim_9004") when QuestFlagReader.QuestAtStep(150, 95, 110):
                return FieldScriptTraversal.InCrawlspace switch
                {
                    true => ["evt_9010"],
                    false => GameFlagReader.Check("FLAG_MAIN_04_092") switch
                    {
                        true => ["npc_825"],
                        false => ["npc_824", "gim_0060"],
                        null => [],
                    },
                    null => [],
                };
            default: return null;
        }
    }

    /// <summary>
    /// Targets exist only while flag 025 is true and 027 is false; then flags 060 and 070, checked
    /// in that order, step through gear_access_01, gear_access_02 and finally both evt targets.
    /// </summary>
    private static string[] HeatFireWall()
    {
        return GameFlagReader.Check("FLAG_MAIN_18_025") is true && GameFlagReader.Check("FLAG_MAIN_18_027") is false
            ? GameFlagReader.Check("FLAG_GIMMICK_D01_060") switch
            {
                false => ["gear_access_01"],
                true => GameFlagReader.Check("FLAG_GIMMICK_D01_070") switch
                {
                    false => ["gear_access_02"],
                    true => ["evt_1000", "evt_1001"],
                    null => [],
                },
                null => [],
            }
            : [];
    }

    private static string[] FactorialGuards()
    {
        // Lifted & on bool? gives false if any flag is false, even when another is unreadable;
        // null if none is false but one is null; and true only if all three are set.
        bool? reunion = GameFlagReader.Check("FLAG_MAIN_04_081") & GameFlagReader.Check("FLAG_MAIN_04_082")
            & GameFlagReader.Check("FLAG_MAIN_04_083");
        return reunion switch
        {
            true => ["fa_obstacles_03"],
            false => ["enemy_01", "enemy_02", "enemy_03"],
            null => [],
        };
    }

    /// <summary>
    /// True only on map 20502 for these two NPCs while quest 150 is between steps 95 and 110.
    /// </summary>
    internal static bool IsInteractionNpc(string locator) => CurrentMap.Id == 20502
        && locator is "npc_824" or "npc_825" && QuestFlagReader.QuestAtStep(150, 95, 110);

    /// <summary>
    /// Unlike ScriptTargets, this never returns null: every mismatch yields an empty array.
    /// </summary>
    internal static string[] ReturnTargets(int kind, string locator) =>
        kind is not (0 or 39) || CurrentMap.Id != 20502 || locator is not ("gim_9002" or "gim_9003" or "gim_0008") ||
        !QuestFlagReader.QuestAtStep(150, 110, 115)
            ? []
            : FieldScriptTraversal.InCrawlspace switch { true => ["evt_9009"], false => ["gim_0061"], null => [] };

    // A locator matches only when every entry carrying it names the same target.
    internal static bool TryMatch(string locator, IEnumerable<(string, NavigationTarget)> entries, out NavigationTarget target)
    {
        target = default!;
        if (string.IsNullOrEmpty(locator) || entries == null) return false;
        bool found = false;
        foreach (var (key, candidate) in entries)
        {
            // Keys are compared ordinally, so case differences count as different locators.
            if (!string.Equals(locator, key, StringComparison.Ordinal)) continue;
            // Repeated keys are accepted while they carry an equal target, but a second, different
            // target ends the search with false. For example, (a, T1), (b, T2), (a, T1) matches
            // T1, while (a, T1), (a, T2) does not match.
            if (found && candidate != target) return false;
            target = candidate;
            found = true;
        }
        return found;
    }
}
