/*
 * Reads the costume menu while its state at 0x70 is 3 and its input byte is set. The focused item
 * comes from the active tab's list component. Its name is looked up in a pooled cell, and the
 * selected marker is added when it matches the equipped value. States 7 and 8 close the screen.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class CostumeHandler : NativeMenuHandler
{
    protected override string ClassName => "UI_CostumeMenu";

    protected override void ObserveScreens(nint menu)
    {
        // States 7 and 8 close the current screen.
        bool back = Memory.Read(menu, 0x70, out int state, "costume.state") && state is 7 or 8;
        if (back) CloseScreen(menu, "");
    }

    protected override Reading? Capture(nint menu)
    {
        // The tab must be 0..10 and below the tab count, and its component pointer sits at 0x128 +
        // tab * 8, so tab 2 reads at 0x138; item values of zero or below are rejected.
        if (!Memory.State(menu, 0x70, out int state) || state != 3
            || !Memory.Read(menu, 0x81, out byte input, "costume.input") || input == 0
            || !Memory.Pointer(menu, 0xB8, out nint list, "costume.list")
            || !Memory.Read(list, 0x1B8, out int tab, "costume.tab")
            || tab < 0 || tab > 10
            || !Memory.Read(list, 0x1BC, out int tabs, "costume.tabs")
            || tab >= tabs
            || !Memory.Pointer(list, 0x128 + tab * 8, out nint component, "costume.component")
            || !Memory.Cursor(component, out int index, out int count, out nint item, "costume.cursor")
            || !Memory.Read(item, 0x8, out int value, "costume.item") || value <= 0
            || !Memory.Read(menu, 0x130, out int equipped, "costume.equipped")
            || !Memory.Pointer(list, 0x180, out nint pool, "costume.pool")
            || !Memory.PooledCell(pool, value, 0xA, out nint cell, "costume.cell")
            || !Memory.Pointer(menu, 0xC0, out nint detail, "costume.detail")
            || !Memory.Read(list, 0x1C0, out nint tabNames, "costume.tabNames")) return null;
        string tabName;
        // With a zero tab-name pointer the list's own name part is used; otherwise the tab parts
        // at 0x28 supply the name.
        if (tabNames == 0) tabName = NativeMenuText.Part(Memory, list, "textListName", 32);
        else
        {
            if (!Memory.Pointer(list, 0x28, out nint parts, "costume.tabParts")) return null;
            tabName = NativeMenuText.Part(Memory, parts, "textTabName", 24);
        }
        string name = NativeMenuText.Part(Memory, cell, "textName", 40);
        if (name.Length == 0)
        {
            Memory.Fail("costume.name");
            return null;
        }
        // The equipped value is part of the key, so equipping the focused item yields a new
        // reading with the selected marker.
        return new Reading("costume", tab + ":" + value + ":" + equipped,
            MenuText.Common(100007), Join(name,
            value == equipped ? ModText.Get("MenuSelected") : "",
            NativeStatusText.DescriptionPart(Memory, detail), MenuText.Position(index, count)), tab.ToString(), tabName, "");
    }
}
