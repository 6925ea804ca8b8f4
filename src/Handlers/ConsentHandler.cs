/*
 * Reads the consent window while its state at 0x48 is 3 and the document index at 0x6C is 0..3,
 * speaking the title and optional key help. Readings and screens are keyed by document, so
 * switching documents yields a new reading.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

// Consent sheet; one of four documents, read by its title and key help.
internal sealed class ConsentHandler : NativeMenuHandler
{
    protected override string ClassName => "UIConsentWindow";

    /// <summary>
    /// Any speech in progress is stopped when the window loses focus.
    /// </summary>
    protected override void OnFocusLost() { StopSpeech(); }

    protected override Reading? Capture(nint menu)
    {
        if (!Memory.State(menu, 0x48, out int state) || state != 3
            || !Memory.Read(menu, 0x6C, out int document, "consent.document") || document < 0 || document > 3
            || !Memory.Pointer(menu, 0x60, out nint parts, "consent.parts")) return null;
        string caption = NativeMenuText.Part(Memory, parts, "textTitle", 48);
        if (caption.Length == 0) return null;
        string help = Memory.Pointer(menu, 0x58, out nint helpParts, "consent.help")
            ? NativeMenuText.Part(Memory, helpParts, "textKeyHelp", 40) : "";
        return new Reading("consent:" + document, "controls", caption, help) { Screen = "consent:" + document };
    }
}
