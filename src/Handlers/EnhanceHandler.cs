/*
 * Turns the native enhance menu's memory into a Reading for one of four views: the result screen,
 * the personality picker, the skill grid or the material list. OnInitialize stores each menu's
 * parts pointer and registers its resistances with DigimonStatusCapture, so Capture can add a
 * resistance preview to the status text. OnDestroy removes that entry and forgets those
 * resistances. ObserveScreens closes the personality screen once the menu is back in state 4 with
 * mode 0. Every failed read makes Capture return null, so a partly read menu produces no Reading.
 */
using System.Collections.Generic;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class EnhanceHandler : NativeMenuHandler
{
    /// <summary>
    /// Holds the parts pointer registered for each menu, so OnDestroy forgets exactly what
    /// OnInitialize registered even if the menu's field at 320 later points elsewhere.
    /// </summary>
    private readonly Dictionary<nint, nint> _parts = new();

    protected override string ClassName => "UIEnhanceMenu";
    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass) => DigimonStatusCapture.Initialize(hooks);
    protected override void OnInitialize(nint menu)
    {
        // Clearing any earlier entry first means a menu initialized twice at the same address does
        // not leave its old parts registered.
        OnDestroy(menu);
        if (!Memory.Pointer(menu, 320, out nint parts, "enhance.initialParts")) return;
        _parts[menu] = parts;
        DigimonStatusCapture.Instance?.RegisterResistances(parts, 72, 128);
    }
    protected override void OnDestroy(nint menu)
    {
        if (_parts.Remove(menu, out nint parts)) DigimonStatusCapture.Instance?.ForgetResistances(parts);
    }

    protected override void ObserveScreens(nint menu)
    {
        // Mode 1 is the personality view in Capture, so state 4 with mode 0 means that view has
        // been left and its screen can be closed.
        if (Memory.Read(menu, 296, out int state, "enhance.screenState") && state == 4 && Memory.Pointer(menu, 320, out nint screenParts, "enhance.screenParts") && Memory.Read(screenParts, 440, out int mode, "enhance.screenMode") && mode == 0) CloseScreen(menu, "personality");
    }

    protected override Reading Capture(nint menu)
    {
        // The && pair binds tighter than the surrounding ||, so any state other than 4 or 11
        // returns null.
        if (!Memory.State(menu, 296, out int state) || state != 4 && state != 11 || !Memory.Pointer(menu, 320, out nint parts, "enhance.parts") || !Memory.Pointer(parts, 216, out nint stats, "enhance.stats") || !Memory.Pointer(menu, 400, out nint target, "enhance.target")) return null;
        string character = NativeDigimon.Character(Memory, target);
        string title = MenuText.Common("ui_title_0103"), level = NativeMenuText.Part(Memory, parts, "textLvNumBottom", 48);
        // This status text becomes the Introduction of both the result and the skill readings; an
        // empty level adds no " / " separator.
        string status = Join(MenuText.Common("ui_reinforcement_0102"), character + (string.IsNullOrWhiteSpace(level) ? "" : " / " + level), NativeMenuText.Part(Memory, parts, "textType", 48), NativeStatusText.Stats(Memory, stats, true), DigimonStatusCapture.Instance?.PreviewResistances(parts));
        if (state == 11)
        {
            // While the byte at 704 is nonzero nothing is read, so the result is only reported
            // once that byte reaches zero.
            if (!Memory.Read(menu, 704, out byte counter, "enhance.resultAnimation") || counter != 0) return null;
            return new("enhanceResult", character, title, "", "", "", "") { Introduction = status };
        }
        if (!Memory.Read(parts, 440, out int mode, "enhance.mode")) return null;
        if (mode == 1)
        {
            if (!Memory.Pointer(parts, 288, out nint personality, "enhance.personality") || !NativeDigimon.Personality(Memory, personality, out string personalityDescription, out string selectedPersonality)) return null;
            // Marking the Screen as "personality" is what lets ObserveScreens close it later.
            return new("enhancePersonality", selectedPersonality, MenuText.Common(10025), personalityDescription, "", "", "") { Screen = "personality" };
        }
        // Modes other than 0 and 1 return null here.
        if (mode != 0 || !Memory.Pointer(parts, 320, out nint skill, "enhance.skills") || !Memory.Read(skill, 8, out byte disabled, "enhance.skillsDisabled")) return null;
        if (disabled == 0)
        {
            // Section 0 reads cells from offset 224 and any other section from 256, 8 bytes per
            // column, and only columns 0 to 3 are accepted. For example, section 1 and column 2
            // give 256 + 16 = 272.
            if (!Memory.Jagged(skill, 2, out int section, out nint cells, "enhance.skillSection") || !Memory.Cursor(cells, out int colN, out int rowN, out nint colEntry, "enhance.skillRow") || colN < 0 || colN >= 4 || !Memory.Pointer(parts, (section == 0 ? 224 : 256) + colN * 8, out nint cell, "enhance.skillCell")) return null;
            return new("enhanceSkills", $"{section}:{colN}", title, Join(NativeStatusText.Cell(Memory, cell), NativeStatusText.Description(Memory, parts, 304), MenuText.Position(colN, rowN)), section.ToString(), MenuText.Common(section == 0 ? 150122 : 10036), "") { Introduction = status };
        }
        // A zero listInput byte returns null, so the list is only read while it accepts input.
        if (!Memory.Pointer(menu, 344, out nint list, "enhance.list") || !Memory.Read(list, 1060, out byte listInput, "enhance.listInput") || listInput == 0 || !NativeDigimon.WideSelection(Memory, list, out int cursor, out int total, out nint selected) || !NativeDigimon.SelectedCount(Memory, list, out int count) || !Memory.Pointer(menu, 352, out nint sorter, "enhance.sorter")) return null;
        string sort = NativeDigimon.Sort(Memory, sorter, out int sortValue);
        // The level part reads as the current level, an arrow and the next level, followed by the
        // stats' next-level text.
        string requirement = Join(MenuText.Common(10010), NativeMenuText.Part(Memory, parts, "textCrtLvNum", 48) + " → " + NativeMenuText.Part(Memory, parts, "textNxtLvNum", 48), NativeMenuText.Part(Memory, stats, "textNextLevel", 24));
        // A total of 0 is read as a fixed common text rather than the selected entry.
        return new("enhance", $"{cursor}:{count}", title, Join(total == 0 ? MenuText.Common(1213) : NativeDigimon.Selection(Memory, selected), MenuText.Common(152) + " " + count, requirement, MenuText.Position(cursor, total)), "", "", sort);
    }
}
