/*
 * In state 4 at step 0, maps the logo index at offset 408 to a mod text key and speaks that text.
 * The reading is keyed by index, so each new logo produces a new reading.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Identifies the launch logo being presented by its index: the copyright
/// notice is index 0, followed by the studio and middleware logos at 1-6.
/// </summary>
internal sealed class LaunchLogoHandler : NativeMenuHandler
{
    protected override string ClassName => "UILaunchLogo";

    protected override Reading? Capture(nint menu)
    {
        if (!Memory.State(menu, 80, out int state)
            || state != 4
            || !Memory.Read<int>(menu, 416, out int step, "logo.step")
            || step != 0
            || !Memory.Read<int>(menu, 408, out int index, "logo.index"))
        {
            return null;
        }
        // The keys cover indexes 0 through 6, and any other index maps to an empty key.
        string key = index switch
        {
            0 => "StartupCopyrightNotice",
            1 => "StartupBandaiNamco",
            2 => "StartupMediaVision",
            3 => "StartupSoundPrestige",
            4 => "Startup24Frame",
            5 => "StartupCriware",
            6 => "StartupSimplygon",
            _ => ""
        };
        // Indexes outside 0 to 6 record a failure and speak nothing.
        if (key.Length == 0)
        {
            Memory.Fail("logo.unverifiedArtwork");
            return null;
        }
        string text = ModText.Get(key);
        // A key with no text gives no reading.
        return text.Length == 0 ? null : new Reading("logo", index.ToString(), "", text);
    }
}
