/*
 * Announces the selection screen and tracks resistance registrations per menu. OnInitialize
 * registers the menu's parts pointer with DigimonStatusCapture and stores it in _parts keyed by
 * menu. OnDestroy removes that entry and forgets the registration. OnInitialize calls OnDestroy
 * first, so a reused menu address doesn't leave an old registration behind. In state 3, Capture
 * finds the selected column's cell and builds a Reading with name, number, description and
 * position. It also adds an introduction of header, six stats and resistance preview.
 */
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class StarterSelectionHandler : NativeMenuHandler
{
    protected override string ClassName => "UIPartnerSelectMenu";

    private readonly Dictionary<nint, nint> _parts = new();

    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass) =>
        DigimonStatusCapture.Initialize(hooks);

    protected override void OnInitialize(nint menu)
    {
        OnDestroy(menu);
        if (Memory.Pointer(menu, 0x68, out var parts, "starter.parts") &&
            DigimonStatusCapture.Instance.RegisterResistances(parts, 0x50, 0x88)) _parts[menu] = parts;
    }

    protected override void OnDestroy(nint menu)
    {
        if (_parts.Remove(menu, out var parts)) DigimonStatusCapture.Instance?.ForgetResistances(parts);
    }

    protected override void ObserveScreens(nint menu)
    {
        // States 6 and 7 close the screen, passing an empty string.
        if (Memory.Read<int>(menu, 0x50, out var state, "starter.state") && state is 6 or 7) CloseScreen(menu, "");
    }

    protected override Reading? Capture(nint menu)
    {
        if (!Memory.State(menu, 0x50, out var state) || state != 3 ||
            !Memory.Pointer(menu, 0x68, out var parts, "starter.parts") ||
            !Memory.Pointer(parts, 0x140, out var jagged, "starter.jagged") ||
            !Memory.Jagged(jagged, 2, out var section, out var component, "starter.sections") ||
            !Memory.Cursor(component, out var column, out var columns, out var begin, "starter.cursor") ||
            column is < 0 or >= 4 ||
            !Memory.Pointer(parts, (section == 0 ? 0xE8 : 0x108) + column * 8, out var cell, "starter.cell") ||
            !Memory.Pointer(parts, 0x128, out var detail, "starter.detail") ||
            !Memory.Pointer(parts, 0xE0, out var stats, "starter.stats"))
            return null;

        var name = NativeMenuText.Part(Memory, parts, "textName", 0x40);
        var number = NativeStatusText.Cell(Memory, cell);
        if (name.Length == 0 || number.Length == 0) { Memory.Fail("starter.text"); return null; }

        var introduction = new List<string> { NativeStatusText.Header(Memory, parts, 0x40) };
        // labels and ids are parallel arrays: each value is prefixed with the common message at
        // the same index, and the first also appends the bottom number after ' / '.
        var labels = new[] { "HpNumTop", "AtkNum", "DefNum", "IntNum", "MndNum", "SpdNum" };
        var ids = new[] { 100, 10019, 10020, 10021, 10022, 10023 };
        for (var i = 0; i < labels.Length; i++)
        {
            var value = NativeMenuText.Part(Memory, stats, "text" + labels[i], 0x18);
            // A missing stat value fails the whole capture rather than announcing a partial list.
            if (value.Length == 0) { Memory.Fail("starter.stat." + labels[i]); return null; }
            if (i == 0) value += " / " + NativeMenuText.Part(Memory, stats, "textHpNumBottom", 0x18);
            introduction.Add(MenuText.Common(ids[i]) + " " + value);
        }
        introduction.Add(DigimonStatusCapture.Instance?.PreviewResistances(parts) ?? "");

        // The second argument combines section and column; IntroductionKey is the name read from
        // the parts text.
        return new("starter:" + name,
            $"{section}:{column}",
            "",
            Join(number, NativeStatusText.DescriptionPart(Memory, detail), MenuText.Position(column, columns)),
            section.ToString(),
            NativeMenuText.Part(Memory, parts, "textIndex0" + section, 0x40),
            "")
        { Introduction = Join(introduction.ToArray()), IntroductionKey = name };
    }
}
