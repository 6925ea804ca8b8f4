/*
 * Speaks the quest banner title. Capture needs state 3, a nonzero showing flag and a layout, and
 * ObserveScreens closes the screen when the state reads 2.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class QuestStartHandler : NativeMenuHandler
{
    protected override string ClassName
    {
        get { return "UIQuestReceiveDirection"; }
    }

    protected override void ObserveScreens(IntPtr menu)
    {
        int state;
        if (Memory.Read<int>(menu, 48, out state, "questBanner.state") &&
            state == 2)
            CloseScreen(menu, "");
    }

    protected override Reading? Capture(IntPtr menu)
    {
        int state;
        byte showing;
        IntPtr layout;
        if (!Memory.State(menu, 48, out state) ||
            state != 3 ||
            !Memory.Read<byte>(menu, 276, out showing, "questBanner.showing") ||
            showing == 0 ||
            !Memory.Pointer(menu, 64, out layout, "questBanner.layout"))
        {
            return null;
        }

        // An empty title in this state is reported through Memory.Fail and yields no reading.
        string title = NativeMenuText.Read(Memory, layout, "textTitle", false);
        if (title.Length == 0)
        {
            Memory.Fail("questBanner.title");
            return null;
        }

        // The title fills both the second and fourth arguments and is also set as
        // AutomaticMessage.
        return new Reading(
            "mission", title, "", title, "", "", "")
        { AutomaticMessage = title };
    }
}
