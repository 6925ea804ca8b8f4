using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers; // Battle evolution runtime object
/// <summary>
/// Selection is read in state 3, unlike the other battle menus' state 4; state 1 closes screens.
/// </summary>
internal sealed class BattleEvolutionMenu : NativeMenuHandler // Battle evolution selection
{
    protected override string ClassName => "UIBtl_AegiomonEvolMenu"; // UIParam class name
    protected override void ObserveScreens(nint menu) // Reset when the evolution body is dismissed
    { if (Memory.State(menu, 0x50, out int state) && state == 1) CloseScreens(menu); } // Use its close-line transition
    protected override Reading Capture(nint menu) // Current evolution selection
    {
        // The cell comes from the pool by the id in the list item, and its text from that cell's
        // layout.
        if (MenuHandler.IsBackgroundCovered || !Memory.State(menu, 0x50, out int state) || state != 3 || !Memory.Pointer(menu, 0x90, out nint list, "evolution.list") || !Memory.Cursor(list, out int index, out int count, out nint current, "evolution.cursor") || !Memory.Read<int>(current, 0x08, out int id, "evolution.id") || !Memory.Pointer(menu, 0x98, out nint pool, "evolution.pool") || !Memory.PooledCell(pool, id, 4, out nint cell, "evolution.cell") || !Memory.Pointer(cell, 0x60, out nint layout, "evolution.cellLayout") || !Memory.Pointer(menu, 0x60, out nint heading, "evolution.heading")) return null;
        string name = Text("textName");
        if (string.IsNullOrWhiteSpace(name) || name == "DummyText") return null; // Literal native placeholder is not content
        // Level label and number are joined first so they stay adjacent. The key index:id
        // re-announces when either changes.
        return new("evolution", index + ":" + id, NativeMenuText.Read(Memory, heading, "textTitleLocal", false), Join(name, Join(Text("textLV"), Text("textLVNum")), Text("textHP"), Text("textSP"), MenuText.Position(index, count)), "list", NativeMenuText.Read(Memory, heading, "textSubitle", false), "");

        string Text(string node) => NativeMenuText.Read(Memory, layout, node, false); // Current cell layout
    }
}
