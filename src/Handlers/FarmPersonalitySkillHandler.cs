/*
 * Reads the farm's personality skill confirmation window and reports its title, both skills and
 * their descriptions as a single reading. ObserveScreens closes the screens when the window's
 * state is 1. Capture reads only in state 3 while the open byte is set.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class FarmPersonalitySkillHandler : NativeMenuHandler
{
    protected override string ClassName => "UIPersonalitySkillWindow";

    protected override void ObserveScreens(nint menu)
    {
        if (Memory.Read(menu, 64, out int state, "skillWindow.state") && state == 1) CloseScreens(menu);
    }

    protected override Reading Capture(nint menu)
    {
        if (!Memory.State(menu, 64, out int state) || state != 3 || !Memory.Read(menu, 120, out byte isOpen, "skillWindow.open") || isOpen == 0 || !Memory.Pointer(menu, 88, out nint layout, "skillWindow.layout")) return null;
        string title = NativeMenuText.Read(Memory, layout, "textConf");
        string first = NativeMenuText.Read(Memory, layout, "textSkill00");
        string second = NativeMenuText.Read(Memory, layout, "textSkill01");
        // If the title or either skill name is empty, nothing is reported, so a half-filled layout
        // is not read.
        if (title.Length == 0 || first.Length == 0 || second.Length == 0) return null;
        string status = Join(title, MenuText.Common("ui_digifarm_digimon_0040"), first,
            NativeMenuText.Read(Memory, layout, "textDes00"), MenuText.Common("ui_digifarm_digimon_0050"),
            second, NativeMenuText.Read(Memory, layout, "textDes01"));
        // The key joins both skill names, so a change in either one gives a different key.
        return new Reading("farmSkill", first + ":" + second, "", status, "", "", "");
    }
}
