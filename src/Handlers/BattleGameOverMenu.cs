using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers; // Battle game-over runtime object
/// <summary>
/// Reads the game-over list only in state 4; state 1 closes the tracked screens.
/// </summary>
internal sealed class BattleGameOverMenu : NativeMenuHandler // Battle completion summary
{
    protected override string ClassName => "UIBtl_GameOver"; // UIParam class name
    protected override void ObserveScreens(nint menu) // Reset when the menu closes
    { if (Memory.State(menu, 0x68, out int state) && state == 1) CloseScreens(menu); } // Use close-line transition
    protected override Reading Capture(nint menu) // Current member of the native list
    {
        // The cell is found through the id stored in the list item, not through the cursor index.
        if (MenuHandler.IsBackgroundCovered || !Memory.State(menu, 0x68, out int state) || state != 4 || !Memory.Pointer(menu, 0xc0, out nint list, "gameOver.list") || !Memory.Cursor(list, out int index, out int count, out nint current, "gameOver.cursor") || !Memory.Read<int>(current, 0x08, out int memberIndex, "gameOver.id") || !Memory.Pointer(menu, 0xc8, out nint pool, "gameOver.pool") || !Memory.PooledCell(pool, memberIndex, 5, out nint cell, "gameOver.cell")) return null;
        string name = NativeMenuText.Part(Memory, cell, "textCellName"); if (name.Length == 0 || name == "DummyText") return null; // Literal native placeholder is not content
        // The key combines cursor index and member id, so either change re-announces.
        return new("gameOver", index + ":" + memberIndex, NativeMenuText.Part(Memory, menu, "textGameover0", 128), Join(name, MenuText.Position(index, count)), "", "", ""); // Context precedes result
    }
}
