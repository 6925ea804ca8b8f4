/*
 * In state 3, follows the language component's cursor row to its id and resolves the pooled cell
 * for that id. It speaks that cell's menu label with its list position, keyed by the cursor
 * position so that each move produces a new reading.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Speaks the native language selector. Its options and selected index are
/// owned by the selected engine component.
/// </summary>
internal sealed class LangSelectHandler : NativeMenuHandler
{
    protected override string ClassName => "UILanguageWindow";

    protected override Reading? Capture(nint menu)
    {
        if (!Memory.State(menu, 64, out int state) || state != 3
            || !Memory.Pointer(menu, 168, out nint list, "language.component")
            || !Memory.Cursor(list, out int position, out int shown, out nint row, "language.cursor")
            || !Memory.Read<int>(row, 8, out int id, "language.id")
            || !Memory.Pointer(menu, 176, out nint pool, "language.pool")
            || !Memory.PooledCell(pool, id, 8, out nint cell, "language.cell"))
        {
            return null;
        }
        string label = NativeMenuText.Part(Memory, cell, "textMenu", 40, false);
        // An empty label gives no reading rather than a position alone.
        return label.Length == 0
            ? null
            : new Reading("language", position.ToString(), "", Join(label, MenuText.Position(position, shown)));
    }
}
