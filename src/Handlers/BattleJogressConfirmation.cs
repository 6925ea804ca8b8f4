using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers; // Battle Jogress runtime object
internal sealed class BattleJogressConfirmation : NativeMenuHandler // Battle Jogress confirmation
{
    protected override string ClassName => "UIBtl_SkillJoglessWindow"; // UIParam class name
    protected override void ObserveScreens(nint menu) // Reset when the window is dismissed
    { if (Memory.State(menu, 0x48, out int state) && state == 1) CloseScreens(menu); } // Use close-line transition
    protected override Reading Capture(nint menu) // Current visible Jogress window
    {
        // Requires state 4 and a nonzero visibility byte; any failed read keeps the window silent.
        if (MenuHandler.IsBackgroundCovered || !Memory.State(menu, 0x48, out int state) || state != 4 || !Memory.Read<byte>(menu, 0xbd, out byte visible, "jogress.visible") || visible == 0 || !Memory.Pointer(menu, 0x60, out nint layout, "jogress.layout") || !Memory.Pointer(menu, 0x88, out nint help, "jogress.help")) return null;
        string line = Text("textLine"); if (string.IsNullOrWhiteSpace(line) || line == "DummyText") return null; // Literal native placeholder means unavailable
        // The whole prompt is also the key, so any change to its text re-announces it.
        string prompt = Join(line, Text("textName00"), Text("textName01"), Text("textCaution"), NativeMenuText.Part(Memory, help, "textKeyHelp", 40)); return new("jogress", prompt, "", prompt, "", "", ""); // Native visible state is sufficient

        string Text(string node) => NativeMenuText.Read(Memory, layout, node, false); // Current window layout
    }
}
