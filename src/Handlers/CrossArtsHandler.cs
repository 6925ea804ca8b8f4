/*
 * Reports the cross-arts menu's focused entry while the menu's phase is 3, and closes the screen
 * when the phase reaches 5. The entry's skill id selects a pooled cell for its name. The spoken
 * text joins that name, a selected marker when the skill is the equipped one, the detail
 * description and the cursor position.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>Cross-arts focus, identity, and transactional state.</summary>
internal sealed class CrossArtsHandler : NativeMenuHandler
{
    protected override string ClassName => "UICrossArtsMenu";
    /// <summary>
    /// Phase 5 closes the screen with an empty reason.
    /// </summary>
    protected override void ObserveScreens(nint menu)
    {
        int phase;
        if (Memory.Read(menu, 64, out phase, "crossArts.state") && phase == 5)
            CloseScreen(menu, "");
    }
    protected override Reading Capture(nint menu)
    {
        int phase;
        nint list, component, pool, detail;
        int index, total, skill, equipped;
        nint row;
        // Any failed read, a null cursor row or a skill id of 0 or less returns null, so nothing
        // is reported for this frame.
        if (!Memory.State(menu, 64, out phase) || phase != 3 ||
            !Memory.Pointer(menu, 112, out list, "crossArts.list") ||
            !Memory.Pointer(list, 120, out component, "crossArts.component") ||
            !Memory.Cursor(component, out index, out total, out row, "crossArts.cursor") || row == IntPtr.Zero ||
            !Memory.Read(row, 8, out skill, "crossArts.skill") || skill <= 0 ||
            !Memory.Read(list, 248, out equipped, "crossArts.equipped") ||
            !Memory.Pointer(list, 128, out pool, "crossArts.pool") ||
            !Memory.PooledCell(pool, skill, 8, out var cell, "crossArts.cell") ||
            !Memory.Pointer(menu, 120, out detail, "crossArts.detail")) return null;
        var name = NativeMenuText.Part(Memory, cell, "textName", 40, false);
        // An empty name is reported as a failure instead of producing an entry with no name.
        if (name.Length == 0) { Memory.Fail("crossArts.name"); return null; }
        var description = NativeStatusText.DescriptionPart(Memory, detail);
        var title = NativeMenuText.Part(Memory, list, "textListName", 24, false);
        // The key combines the skill id and the equipped id, so it differs whenever either one
        // changes.
        return new Reading("crossArts", $"{skill}:{equipped}", MenuText.Common("ui_title_0121"),
            Join(name, skill == equipped ? ModText.Get("MenuSelected") : "", description, MenuText.Position(index, total)), "unlocked", title, "");
    }
}
