/*
 * Builds a spoken reading of the battle status window. ObserveScreens closes tracked screens
 * whenever the window's state field reads 1. Capture produces a reading only when the state is 4,
 * the window is visible and the background is not covered. It combines a complete status summary
 * from DigimonStatusCapture, three titled rows of cell names, and the layout's text.
 */
using System;
using System.Collections.Generic;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class BattleStatusMenu : NativeMenuHandler
{
    protected override string ClassName => "UIBtl_StatusWindow";

    protected override bool ResolveContent(Reloaded.Hooks.Definitions.IReloadedHooks hooks, GameClass gameClass)
        => DigimonStatusCapture.Initialize(hooks);

    protected override void ObserveScreens(nint menu)
    {
        if (Memory.State(menu, 0x48, out var state) && state == 1) CloseScreens(menu);
    }

    protected override Reading? Capture(nint menu)
    {
        if (MenuHandler.IsBackgroundCovered || !Memory.State(menu, 0x48, out var state)
            || state != 4 || !Memory.Read<byte>(menu, 0xa0, out var visible, "battleStatus.visible")
            || visible == 0 || !Memory.Pointer(menu, 0x68, out var content, "battleStatus.panel"))
            return null;
        var status = DigimonStatusCapture.Instance?.Get(content);
        // An incomplete or missing status yields no reading rather than a partial one.
        if (status is not { Complete: true }) return null;

        var lines = new List<string> { status.Summary(true) };
        // Parallel arrays describe the three rows: the vector offset in the panel, the offset of
        // its cell pointer array, the unit argument for Memory.Vector, and the row title's text
        // id.
        int[] vectors = [0x1f8, 0x228, 0x240], direct = [0xe8, 0x108, 0x128], units = [4, 4, 2], titles = [150122, 10036, 10052];
        for (int r = 0; r < 3; r++)
        {
            if (!Memory.Vector(content, vectors[r], 4, units[r], out var ids, out var idCount, "battleStatus.rows"))
                return null;
            var names = new List<string>();
            // Zero ids are skipped but keep their slot, since the cell pointer is taken at the
            // same index i. Any failed read drops the whole reading.
            for (int i = 0; i < idCount; i++)
            {
                if (!Memory.Read<int>(ids, i * 4, out var id, "battleStatus.id")) return null;
                if (id == 0) continue;
                if (!Memory.Pointer(content, direct[r] + i * 8, out var cell, "battleStatus.cell")) return null;
                var name = NativeStatusText.Cell(Memory, cell);
                if (name.Length != 0) names.Add(name);
            }
            // Rows with no names are left out.
            if (names.Count != 0) lines.Add(Join(MenuText.Common(titles[r]), Join(names.ToArray())));
        }
        if (Memory.Pointer(menu, 0x60, out var shell, "battleStatus.layout"))
            lines.Add(NativeMenuText.Read(Memory, shell, "textKH"));
        return new("battleStatus", status.Identity, "", Join(lines.ToArray()), "", "", "");
    }
}
