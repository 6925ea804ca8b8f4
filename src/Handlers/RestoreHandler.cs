/*
 * Reads the restore menu's list into a Reading when the menu state at 0xE8 is 4 and the list's
 * input byte is non-zero. The Reading holds the title, the selected entry or an empty-list
 * message, the selected count, the cursor position and the sort order. Content resolution
 * initializes DigimonStatusCapture with the hooks.
 */
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class RestoreHandler : NativeMenuHandler
{
    protected override string ClassName => "UIRestoreMenu";

    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass) =>
        DigimonStatusCapture.Initialize(hooks);

    protected override Reading? Capture(nint menu)
    {
        // The chain stops at the first failed read or unmet condition, so each pointer is followed
        // only after the earlier ones were valid; null means nothing is read this pass.
        if (!Memory.State(menu, 0xE8, out int state) || state != 4 ||
            !Memory.Pointer(menu, 0x118, out nint list, "restore.list") ||
            !Memory.Read<byte>(list, 0x424, out byte input, "restore.input") || input == 0 ||
            !NativeDigimon.WideSelection(Memory, list, out int cursor, out int total, out nint cell) ||
            !NativeDigimon.SelectedCount(Memory, list, out int selected) ||
            !Memory.Pointer(menu, 0x120, out nint sorter, "restore.sorter"))
            return null;

        var order = NativeDigimon.Sort(Memory, sorter, out int orderId);
        // The second argument combines cursor and selected count, e.g. '3:1', so it differs
        // whenever either changes; when total is 0, common message 1213 replaces the selection
        // text.
        return new Reading("restore",
            $"{cursor}:{selected}",
            MenuText.Common("ui_title_0104"),
            Join(total == 0 ? MenuText.Common(1213) : NativeDigimon.Selection(Memory, cell),
                 MenuText.Common(152) + " " + selected,
                 MenuText.Position(cursor, total)),
            "", "", order);
    }
}
