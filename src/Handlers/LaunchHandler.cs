/*
 * Chooses a reading from the opening flow's state at offset 136 and step at offset 216. State 4
 * with steps 1 to 3 gives the disclaimer text, state 5 with steps 1 or 2 the autosave prompt, and
 * state 8 with step 1 the brightness screen. Every other combination returns null. The disclaimer
 * and autosave readings have fixed keys, so they do not change while shown.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Speaks the launch sequence: the disclaimer, the autosave prompt and the
/// title screen's brightness calibration.
/// </summary>
internal sealed class LaunchHandler : NativeMenuHandler
{
    protected override string ClassName => "UIOpeningFlow";

    protected override Reading? Capture(nint menu)
    {
        if (!Memory.State(menu, 136, out int state)
            || !Memory.Read<int>(menu, 216, out int step, "opening.step"))
        {
            return null;
        }
        if (state == 4 && step is >= 1 and <= 3)
        {
            string text = MenuText.Common("ui_launch_0010");
            // An empty localized text suppresses the reading.
            if (text.Length == 0) return null;
            return new("disclaimer", "disclaimer", "", text);
        }
        if (state == 5 && step is 1 or 2)
        {
            string sub = MenuText.Common("ui_launch_0030");
            if (sub.Length == 0) return null;
            // Its own Screen name marks the autosave prompt as a separate screen, and the header
            // text is read separately from the body.
            return new Reading("autosave", "autosave",
                MenuText.Common("ui_launch_0020"), sub) { Screen = "autosave" };
        }
        // The brightness layout is reached through two pointers, at offset 192 and then offset 24.
        if (state == 8 && step == 1
            && Memory.Pointer(menu, 192, out nint brightness, "opening.brightness")
            && Memory.Pointer(brightness, 24, out nint layout, "opening.brightnessLayout"))
        {
            // An empty level gives no reading. The introduction, under "instructions", joins the
            // body and key help text.
            string level = NativeMenuText.Read(Memory, layout, "textLightNum", false);
            if (level.Length == 0) return null;
            // A calibration change is identified by its value.
            return new Reading("brightness", level,
                NativeMenuText.Read(Memory, layout, "textIndex", false), level)
            {
                Screen = "brightness", IntroductionKey = "instructions",
                Introduction = Join(NativeMenuText.Read(Memory, layout, "textBody", false),
                    NativeMenuText.Read(Memory, layout, "textKeyHelp", false))
            };
        }
        return null;
    }
}
