/*
 * Reads the quest menu's native memory and turns the selected entry into a Reading. ObserveScreens
 * closes the screen once the state field holds 5 or 6. Capture runs only while that state is 4 and
 * no covering menu is open, and walks header, list, tab, cursor, pooled cell and detail panel to
 * collect name, state, objectives, rewards and list position. Most failed reads make Capture
 * return null, so no partial line is built. Only tabs 0 and 1 are handled: tab 0 takes objective
 * completion from QuestFlagReader, tab 1 from a progress vector in the detail panel.
 */
using System;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class MissionHandler : NativeMenuHandler
{
    protected override string ClassName => "UIQuestMenu";

    protected override void ObserveScreens(nint menu)
    {
        // A failed read leaves closing false, so an unreadable state never closes the screen.
        bool closing = Memory.Read<int>(menu, 80, out int state, "mission.state") &&
            state is 5 or 6;
        if (closing)
            CloseScreen(menu, "");
    }

    protected override Reading? Capture(nint menu)
    {
        // The chain short-circuits on the first failure. The tab check keeps the component slot at
        // list+296 for tab 0 or list+304 for tab 1 (296 + 1 * 8).
        if (!Memory.State(menu, 80, out int stateValue) ||
            stateValue != 4 ||
            MenuHandler.IsBackgroundCovered ||
            !Memory.Pointer(menu, 104, out nint header, "mission.header") ||
            !Memory.Pointer(menu, 112, out nint list, "mission.list") ||
            !Memory.Read<int>(list, 440, out int tab, "mission.tab") ||
            tab is not (0 or 1) ||
            !Memory.Pointer(list, 40, out nint tabs, "mission.tabs") ||
            !Memory.Pointer(list, 296 + tab * 8, out nint components, "mission.component") ||
            !Memory.Cursor(components, out int selected, out int entries, out nint item, "mission.cursor"))
            return null;

        string title = NativeMenuText.Part(Memory, header, "textTitle", 40, false);
        string type = NativeMenuText.Part(Memory, tabs, "textTabName", 24, false);
        // An empty list still produces a Reading with title and tab name, keyed "empty:0" or
        // "empty:1".
        if (entries == 0)
            return new Reading("mission", "empty:" + tab, title, "", tab.ToString(), type, "");

        // Each tab has its own detail panel and id field: tab 0 reads panel menu+120 and the id at
        // +120, tab 1 reads panel menu+128 and the id at +188.
        if (!Memory.Read<int>(item, 8, out int mission, "mission.id") ||
            !Memory.Pointer(list, 384, out nint pool, "mission.pool") ||
            !Memory.PooledCell(pool, mission, 32, out nint cell, "mission.cell") ||
            !Memory.Pointer(menu, tab == 0 ? 120 : 128, out nint detail, "mission.detail") ||
            !Memory.Read<int>(detail, tab == 0 ? 120 : 188, out int detailMission, "mission.detailId"))
            return null;
        // If the panel shows another mission than the highlighted item (cursor on id 12, panel
        // still on 7), only the title and tab are returned, with an empty body.
        if (detailMission != mission)
            return new Reading("mission", $"{tab}:{mission}", title, "", tab.ToString(), type, "");

        string name = NativeMenuText.Part(Memory, cell, "textName", 40, false);
        // A missing name is recorded as a failure instead of being spoken as a blank entry.
        if (name.Length == 0)
        {
            Memory.Fail("mission.name");
            return null;
        }

        var line = new System.Collections.Generic.List<string>
        {
            name,
            NativeMenuText.Part(Memory, cell, "textState", 40, false)
        };
        if (tab == 1)
        {
            line.Add(NativeMenuText.Part(Memory, detail, "textIndex00", 24, false));
            line.Add(NativeMenuText.Part(Memory, detail, "textRequest", 24, false));
        }

        bool[] objectives;
        if (tab == 0)
        {
            if (!QuestFlagReader.TryMainObjectives(mission, out objectives))
                return null;
        }
        else
        {
            // Progress entries are 16 bytes apart, and the done flag is byte 1 of each entry;
            // entry 2's flag is at progress+33.
            if (!Memory.Vector(detail, 160, 16, 10, out nint progress, out int progressCount,
                    "mission.objectives"))
                return null;
            objectives = new bool[progressCount];
            for (int i = 0; i < progressCount; i++)
            {
                // Any byte other than 0 or 1 is not a valid flag, so the whole capture is
                // abandoned.
                if (!Memory.Read<byte>(progress, i * 16 + 1, out byte value,
                        "mission.objectiveDone") || value > 1)
                    return null;
                objectives[i] = value != 0;
            }
        }

        // The objectives heading is added only when at least one objective exists.
        if (objectives.Length > 0)
            line.Add(NativeMenuText.Part(Memory, detail, "textIndex01", 24, false));

        for (int i = 0; i < objectives.Length; i++)
        {
            // Objective pointers start at detail+32, eight bytes apart. An objective whose byte 37
            // is zero aborts the capture instead of being skipped.
            if (!Memory.Pointer(detail, 32 + i * 8, out nint objective,
                    "mission.objective") ||
                !Memory.Read<byte>(objective, 37, out byte active,
                    "mission.objectiveActive") ||
                active == 0)
                return null;

            string text = NativeMenuText.Part(Memory, objective, "textGuide", 24, false);
            if (text.Length == 0)
            {
                Memory.Fail("mission.objectiveText");
                return null;
            }

            // Completed objectives get Common(151) appended. Others pass an empty second part.
            line.Add(Join(text,
                objectives[i] ? MenuText.Common(151) : ""));
        }

        if (tab == 1)
        {
            var rewards = new System.Collections.Generic.List<string>();
            // Tab 1 has five reward slots. The active flags are at detail+192..196 and the
            // pointers at detail+112 + i * 8. Inactive slots are skipped, but a failed read
            // aborts.
            for (int i = 0; i < 5; i++)
            {
                if (!Memory.Read<byte>(detail, 192 + i, out byte active,
                        "mission.rewardActive"))
                    return null;
                if (active == 0)
                    continue;
                if (!Memory.Pointer(detail, 112 + i * 8, out nint reward,
                        "mission.reward"))
                    return null;

                rewards.Add(MenuText.QuantityName(
                    NativeMenuText.Part(Memory, reward, "textNum", 24, false),
                    NativeMenuText.Part(Memory, reward, "textReward", 24, false)));
            }
            // The rewards heading is spoken only if at least one reward is active.
            if (rewards.Count > 0)
            {
                line.Add(NativeMenuText.Part(Memory, detail, "textIndex02", 24, false));
                line.AddRange(rewards);
            }
        }
        line.Add(MenuText.Position(selected, entries));
        return new Reading(
            "mission",
            tab + ":" + mission,
            title,
            Join(line.ToArray()),
            tab.ToString(),
            type,
            "");
    }
}
