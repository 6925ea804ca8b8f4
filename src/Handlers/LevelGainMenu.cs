/*
 * Reads the level-up summary screen as one reading: the level change, seven stat changes and any
 * newly learned skills with their SP cost. Capture returns null until the screen is fully built
 * and visible. Mode 1 closes the tracked screens.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

// Level-up summary screen.
internal sealed class LevelGainMenu : NativeMenuHandler
{
    protected override string ClassName => "UILevelUp";

    protected override void ObserveScreens(nint menu)
    {
        // Mode 1 at offset 0x50 leads to CloseScreens being called for this menu.
        if (Memory.State(menu, 0x50, out int mode) && mode == 1) CloseScreens(menu);
    }

    protected override Reading? Capture(nint menu)
    {
        // Requires mode 5, non-zero populated and visible bytes, a result of -1 and a layout
        // pointer; otherwise it returns null so the screen is read again later.
        if (MenuHandler.IsBackgroundCovered || !Memory.State(menu, 0x50, out int mode) || mode != 5 ||
            !Memory.Read(menu, 0x18D, out byte populated, "level.populated") || populated == 0 ||
            !Memory.Read(menu, 0x18E, out byte visible, "level.visible") || visible == 0 ||
            !Memory.Read(menu, 0x188, out int action, "level.result") || action != -1 ||
            !Memory.Pointer(menu, 0x70, out var layout, "level.layout")) return null;
        string Text(string node) => NativeMenuText.Read(Memory, layout, node);
        string before = Text("textLvNumBefore");
        string after = Text("textLvNumAfter");
        if (before.Length == 0 || after.Length == 0) return null;
        var values = new List<string> { Join(Text("textLvAfter"), ModText.Format("ValueChange", before, after)) };
        foreach (string stat in new[] { "HP", "SP", "ATK", "DEF", "INT", "MND", "AGI" })
        {
            string old = Text($"text{stat}Count"), current = Text($"text{stat}CountAfter");
            // Any blank stat value means the screen is not filled yet, so the whole reading is
            // dropped rather than spoken partly.
            if (old.Length == 0 || current.Length == 0) return null;
            values.Add(Join(Text($"text{stat}"), ModText.Format("ValueChange", old, current)));
        }
        var skills = new List<string>();
        for (var i = 0; i < 4; i++)
        {
            // Four skill slots: ids are int32s at 0x128 + 4*i and cells are pointers at 0xB8 +
            // 8*i, so slot 2 reads 0x130 and 0xC8.
            if (!Memory.Read(menu, 0x128 + i * 4, out int skillId, "level.skillId")) return null;
            if (skillId <= 0) continue;
            if (!Memory.Pointer(menu, 0xB8 + i * 8, out var cell, "level.skillCell")) return null;
            string name = NativeMenuText.Part(Memory, cell, "textName");
            // A blank or "DummyText" name marks a cell not yet filled, so the whole reading is
            // retried.
            if (name.Length == 0 || name == "DummyText") return null;
            string cost = NativeMenuText.Part(Memory, cell, "textSPNum");
            skills.Add(Join(name, cost.Length == 0 ? "" : MenuText.Common(101) + " " + cost));
        }
        if (skills.Count != 0) values.Add(Join(Text("textTitleGetSkill"), Join(skills.ToArray())));
        // The key joins both level texts, for example "12:13".
        return new("levelGain", before + ":" + after, "", Join(values.ToArray()), "status", Text("textTitleStatus"), "");
    }
}
