/*
 * Reads a detail screen for one entry of a list, using DigimonStatusCapture data tied to the parts
 * panel at 0x88. Panels are tracked per menu and forgotten on initialise and destroy so stale
 * status is not reused. The parts mode at 0x1C8 picks the personality page (1) or the skill rows
 * (0). An introduction built from position, header, stats and resistances is keyed by the entry's
 * identity, and row readings carry section, position and input state.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class ConvertDetailHandler : NativeMenuHandler
{
    /// <summary>
    /// Maps each menu address to the panel registered for it, so that panel can be forgotten later.
    /// </summary>
    private readonly Dictionary<nint, nint> _panels = [];
    protected override string ClassName => "UIConvertDetail";

    protected override bool ResolveContent(Reloaded.Hooks.Definitions.IReloadedHooks hooks,
        GameClass gameClass) => DigimonStatusCapture.Initialize(hooks);

    protected override void OnInitialize(nint menu)
    {
        // A menu address seen again first forgets the panel from its earlier life before the new
        // one is registered.
        if (_panels.Remove(menu, out nint panel)) DigimonStatusCapture.Instance?.Forget(panel);
        if (Memory.Pointer(menu, 0x88, out nint initialParts, "convertDetail.initialParts"))
        {
            _panels[menu] = initialParts;
            DigimonStatusCapture.Instance?.Forget(initialParts);
        }
    }

    protected override void OnDestroy(nint menu)
    {
        if (_panels.Remove(menu, out nint panel)) DigimonStatusCapture.Instance?.Forget(panel);
    }

    protected override void ObserveScreens(nint menu)
    {
        if (!Memory.Read(menu, 0x58, out int screenState, "convertDetail.screenState")) return;
        // State 1 closes all screens; state 3 with mode 0 closes the personality screen on the
        // return to the rows.
        if (screenState == 1) CloseScreens(menu);
        if (screenState == 3 && Memory.Pointer(menu, 0x88, out nint parts, "convertDetail.screenParts")
            && Memory.Read(parts, 0x1C8, out int panelMode, "convertDetail.screenMode") && panelMode == 0) CloseScreen(menu, "personality");
    }

    protected override Reading? Capture(nint menu)
    {
        if (!Memory.State(menu, 0x58, out int state) || state != 3
            || !Memory.Pointer(menu, 0x88, out nint parts, "convertDetail.parts")
            || !Memory.Read(menu, 0xC0, out int itemIndex, "convertDetail.index")
            || !Memory.Vector(menu, 0xA8, 8, 8192,
                out nint items, out int count, "convertDetail.digimon")
            || !Memory.Read(parts, 0x1C8, out int mode, "convertDetail.mode")) return null;
        DigimonStatusCapture.Status? status = DigimonStatusCapture.Instance?.Get(parts);
        if (status is null) return null;
        // Mode 1 reads the personality page; a failed read yields no reading.
        if (mode == 1)
        {
            if (!Memory.Pointer(parts, 0x110, out nint personality, "convertDetail.personality")
                || !NativeDigimon.Personality(Memory, personality,
                    out string text, out string caption)) return null;
            return new Reading(status.Identity + ":personality", caption,
                MenuText.Common(10025), text) { Screen = "personality" };
        }
        // Any mode other than 0 or 1 yields no reading.
        if (mode != 0 || !Memory.Pointer(parts, 0x130, out nint jagged, "convertDetail.jagged")
            || !Memory.Read(jagged, 0x8, out byte skillsDisabled, "convertDetail.skillInput")) return null;
        string title = MenuText.Common(772);
        string introduction = Join(MenuText.Position(itemIndex, count),
            NativeStatusText.Header(Memory, parts, 48), NativeStatusText.Stats(Memory, status.StatsPanel),
            status.ResistanceSummary());
        // While skillsDisabled is nonzero only the introduction and title are spoken, with no row.
        if (skillsDisabled != 0)
        {
            return new Reading(status.Identity, "convert", title, MenuText.Common(772), "", "", "") {
                Introduction = introduction,
                IntroductionKey = status.Identity
            };
        }
        if (!Memory.Jagged(jagged, 0x2, out int section, out nint rows, "convertDetail.sections")
            || !Memory.Cursor(rows, out int position, out int rowCount, out _, "convertDetail.rows"))
            return null;
        // An empty row list still carries the introduction.
        if (rowCount == 0) return new Reading(status.Identity, "empty", title, MenuText.Common(1213)) {
            Introduction = introduction,
            IntroductionKey = status.Identity
        };
        // Only positions 0..3 are used; the cell pointer sits at 0xD0 for section 0 and 0xF0
        // otherwise, so section 1 position 2 reads at 0x100.
        if ((uint)position >= 4 || !Memory.Pointer(parts, (section == 0 ? 0xD0 : 0xF0) + position * 8,
            out nint cell, "convertDetail.cell")) return null;
        string rowText = Join(NativeStatusText.Cell(Memory, cell),
            NativeStatusText.Description(Memory, parts, 0x120), MenuText.Position(position, rowCount));
        // The key holds section, position and skillsDisabled, so a change in any of them gives a new
        // reading.
        return new Reading(status.Identity, section + ":" + position + ":" + skillsDisabled,
            title, rowText, section.ToString(), MenuText.Common(section == 0 ? 150122 : 10036), "") {
            Introduction = introduction,
            IntroductionKey = status.Identity
        };
    }
}
