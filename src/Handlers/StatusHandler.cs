/*
 * Turns the native status-detail menu into spoken Readings for the screen reader. Capture checks
 * the menu's current and requested state, keeps a session id per menu pointer, and reads only once
 * both states agree on 4, 8 or 9 and the status capture reports complete data. States 8 and 9 go
 * to Picker, mode 1 of state 4 goes to Personality, and mode 0 reads the selected cell of one of
 * three sections. ObserveScreens closes the picker and personality screens once the menu is back
 * at state 4. DetailReturnStamp counts focus losses so other threads can see when one happened.
 */
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class StatusHandler : NativeMenuHandler
{
    /// <summary>
    /// Keyed by menu pointer. Entries are removed on initialize and destroy, so a reused pointer
    /// always starts a fresh session.
    /// </summary>
    private readonly Dictionary<nint, (long Id, bool Character)> _sessions = [];
    private long _nextSession;
    /// <summary>
    /// Static and shared by every instance; written only through Interlocked and read through
    /// Volatile.
    /// </summary>
    private static int _detailReturnStamp;
    protected override string ClassName => "UISetupDetail";

    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass)
    {
        return DigimonStatusCapture.Initialize(hooks);
    }

    /// <summary>
    /// If two reads differ, OnFocusLost ran at least once between them.
    /// </summary>
    public static int DetailReturnStamp => Volatile.Read(ref _detailReturnStamp);

    protected override void OnFocusLost()
    {
        Interlocked.Increment(ref _detailReturnStamp);
    }
    protected override void OnInitialize(nint menu) => _sessions.Remove(menu);
    protected override void OnDestroy(nint menu) => _sessions.Remove(menu);
    protected override void ObserveScreens(nint menu)
    {
        // Picker screens close whenever the state is 4. The personality screen closes only if the
        // mode at parts+480 reads 0, and a failed read leaves it open.
        if (!Memory.Read(menu, 120, out int state, "status.screenState") || state != 4) return;
        CloseScreen(menu, "picker:8");
        CloseScreen(menu, "picker:9");
        if (Memory.Pointer(menu, 168, out var parts, "status.screenParts")
            && Memory.Read(parts, 480, out int mode, "status.screenMode") && mode == 0)
            CloseScreen(menu, "personality");
    }

    protected override Reading? Capture(nint menu)
    {
        if (!Memory.Read(menu, 120, out int state, "state.current")
            || !Memory.Read(menu, 124, out int requested, "state.requested")) return null;
        // Both values must fall in 0–12. Anything else is reported through Memory.Fail and
        // produces no Reading.
        if (state is < 0 or > 12 || requested is < 0 or > 12)
        {
            Memory.Fail("status.stateRange");
            return null;
        }
        // States 0–3 count as the character range.
        var character = state <= 3;
        // A new id is issued when the menu has no entry, or when it enters 0–3 from outside. For
        // example, 5 → 2 gives a new id, 2 → 3 keeps it, and 3 → 5 keeps it but stores Character =
        // false.
        if (!_sessions.TryGetValue(menu, out var session) || (character && !session.Character))
        {
            session = (++_nextSession, character);
            CloseScreens(menu);
        }
        // The flag is rewritten on every call, so the next entry into 0–3 is detected.
        _sessions[menu] = (session.Id, character);
        // Nothing is read while a transition is pending (state != requested).
        if (state != requested || state is not (4 or 8 or 9)
            || !Memory.Pointer(menu, 168, out var parts, "status.parts")) return null;
        var status = DigimonStatusCapture.Instance?.Get(parts);
        if (status == null || !status.Complete) return null;
        if (state is 8 or 9) return Picker(menu, state, status);
        if (!Memory.Read(parts, 480, out int mode, "status.mode")) return null;
        if (mode == 1) return Personality(parts, status);
        if (mode != 0) return null;
        if (!Memory.Pointer(parts, 344, out var jagged, "status.jagged")
            || !Memory.Jagged(jagged, 3, out int section, out var rows, "status.sections")
            || !Memory.Cursor(rows, out int index, out int total, out var first, "status.rows")) return null;
        // section picks the id vector offset and the section label key. Both arrays hold exactly
        // three entries.
        int[] offsets = [504, 552, 576], labels = [150122, 10036, 10052];
        // index must lie inside the id vector, so a stale cursor yields null instead of reading
        // past it.
        if (!Memory.Vector(parts, offsets[section], 4, 64, out var ids, out int idCount, "status.ids")
            || index < 0 || index >= idCount || !Memory.Read(ids, index * 4, out int id, "status.id")) return null;
        // Sections 0 and 1 allow four cells and section 2 allows two. A cell pointer sits at a
        // section base plus index*8. For example, section 1, index 2 reads 264+16 = 280.
        if (index >= (section == 2 ? 2 : 4) || !Memory.Pointer(parts, section switch { 0 => 232, 1 => 264, _ => 296 }
            + index * 8, out var cell, "status.cell")) return null;
        // An id of 0 gets common text 1213 and no description. Otherwise the cell text and the
        // description at parts+328 are used, followed by the position.
        var item = Join([id == 0 ? MenuText.Common(1213) : NativeStatusText.Cell(Memory, cell),
            id == 0 ? "" : NativeStatusText.Description(Memory, parts, 328), MenuText.Position(index, total)]);
        // The title is read only when the title-parts pointer is nonzero.
        var title = Memory.Read(menu, 256, out nint titleParts, "status.titleParts") && titleParts != 0
            ? NativeMenuText.Part(Memory, titleParts, "textTitle", 40, false) : "";
        // The item key combines section, index and id. IntroductionKey includes the session id, so
        // a new session produces a new key.
        return new Reading($"{status.Identity}:status", $"{section}:{index}:{id}", title, item, section.ToString(),
            MenuText.Common(labels[section]), "")
            { Introduction = Join([status.Summary(true), History(status.Character)]), IntroductionKey = $"{session.Id}:{status.Character:X}:{status.Species}", IntroductionBeforeSection = true };
    }

    private Reading? Picker(nint menu, int state, DigimonStatusCapture.Status status)
    {
        // State 9 uses the item_name table and the sort value at 272. Other states use skill_name
        // and 268.
        var itemPicker = state == 9;
        // Any failed read or out-of-range tab (outside 0–10 or not below the tab count) ends the
        // picker with null. The tab's component pointer is at 232 + tab*8.
        if (!Memory.Pointer(menu, 200, out var parts, "picker.parts")
            || !Memory.Read(parts, 464, out int tab, "picker.tab") || tab is < 0 or > 10
            || !Memory.Read(parts, 468, out int tabs, "picker.tabs") || tab >= tabs
            || !Memory.Pointer(parts, 232 + tab * 8, out var component, "picker.component")
            || !Memory.Cursor(component, out int index, out int total, out var first, "picker.rows")
            || !Memory.Read(menu, itemPicker ? 272 : 268, out int mode, "picker.sort")
            || !Memory.Pointer(menu, 208, out var description, "picker.description")
            || !Memory.Read(parts, 472, out nint tabNames, "picker.tabNames")
            || !Memory.Read(parts, 483, out byte showLabels, "picker.showLabels")) return null;
        // mode indexes this list, so the item picker accepts modes 0–2 and the skill picker
        // accepts 0–3.
        int[] titles = itemPicker ? [1415, 1401, 1402] : [1415, 10092, 10093, 1402];
        if (mode < 0 || mode >= titles.Length) return null;
        // The list name is used only when labels are shown and no tab-name table exists.
        var current = showLabels != 0 && tabNames == 0 ? NativeMenuText.Part(Memory, parts, "textListName", 32, false) : "";
        var currentTab = "";
        if (showLabels != 0 && tabNames != 0)
        {
            if (!Memory.Pointer(parts, 40, out var tabParts, "picker.tabParts")
                || !Memory.Read(tabParts, 128, out int visible, "picker.visibleTabs")) return null;
            // A tab label is added only when at least two tabs are visible. It is paired with "tab
            // of tabs" from MenuText.Position.
            if (visible >= 2)
            {
                var label = NativeMenuText.Part(Memory, tabParts, "textTabName", 24, false);
                if (!string.IsNullOrWhiteSpace(label)) currentTab = Join([label, MenuText.Position(tab, tabs)]);
            }
        }
        var instructions = Join([MenuText.Common(1400), MenuText.Common(titles[mode])]);
        string item;
        // An empty list speaks common text 1213 without reading a row.
        if (total == 0) item = MenuText.Common(1213);
        else
        {
            // The id is read 8 bytes into the row pointer that Memory.Cursor returned.
            if (!Memory.Read(first, 8, out int id, "picker.id")) return null;
            item = Join([id == 0 ? MenuText.Common(1213) : MenuText.Table(itemPicker ? "item_name" : "skill_name", id),
                id == 0 ? "" : NativeStatusText.DescriptionPart(Memory, description), MenuText.Position(index, total)]);
        }
        // The Screen names match the names ObserveScreens passes to CloseScreen.
        return new Reading($"{status.Identity}:picker:{state}", $"{index}",
            current, item, tab.ToString(), currentTab, instructions)
            { Screen = $"picker:{state}" };
    }

    private Reading? Personality(nint panel, DigimonStatusCapture.Status status)
    {
        // panel is the status parts pointer, and the personality parts are at panel+312.
        if (!Memory.Pointer(panel, 312, out var parts, "personality.parts")
            || !NativeDigimon.Personality(Memory, parts, out var trait, out var explanation)) return null;
        // The explanation serves as the item key, so a changed explanation counts as a new item.
        return new Reading($"{status.Identity}:personality", explanation, MenuText.Common(10025), trait, "", "", "")
        { Screen = "personality" };
    }

    /// <summary>
    /// Reads five ints at character+268…+284 and skips zeros. Any failed read returns "". The list
    /// is reversed, so [A, B, 0, 0, 0] is spoken as "B, A" after label 10027.
    /// </summary>
    private string History(nint character)
    {
        List<string> species = [];
        for (int i = 0; i < 5; ++i)
        {
            if (!Memory.Read(character, 268 + i * 4, out int value, "history.species")) return "";
            if (value != 0) species.Add(MenuText.Species(value));
        }
        species.Reverse();
        return species.Count == 0 ? "" : Join([MenuText.Common(10027), Join([.. species])]);
    }
}
