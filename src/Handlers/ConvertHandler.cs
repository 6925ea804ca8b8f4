/*
 * Reads the list screen of a menu and hooks a status header routine so DigimonStatusCapture
 * records each header drawn on a panel. Setup fails unless the status capture starts and both the
 * browse callback anchor and the header routine resolve. Capture runs only while the menu's
 * callback at 0x18 equals that anchor and no pending value is held. Each reading shows the species
 * name, progress percentage and position, keyed as index:species:progress.
 */
using Reloaded.Hooks.Definitions;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class ConvertHandler : NativeMenuHandler
{
    /// <summary>
    /// Maps each menu address to its parts panel so that panel's captured status can be forgotten
    /// on destroy.
    /// </summary>
    private readonly Dictionary<nint, nint> _panels = [];
    private nuint _browse;
    private IHook<HeaderDelegate>? _header;
    protected override string ClassName => "UIConvertMenu";

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void HeaderDelegate(nint panel, nint record);

    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass)
    {
        if (!DigimonStatusCapture.Initialize(hooks)) return false;
        _browse = DigimonMenuAnchors.ConvertBrowse(gameClass);
        nuint header = Resolver.ByStrings("UIConvertStatusParts.Header",
            "textLvNumTopSub", "tex_convStatus_gaugeEff", "belong");
        if (_browse == 0 || header == 0) return false;
        _header = hooks.CreateHook<HeaderDelegate>(Header, (long)header);
        _header.Activate(); _header.Enable();
        return true;
    }

    protected override void OnInitialize(nint menu)
    {
        if (!Memory.Pointer(menu, 0x58, out nint panel, "convert.parts")) return;
        _panels[menu] = panel;
        DigimonStatusCapture.Instance?.Forget(panel);
    }

    protected override void OnDestroy(nint menu)
    {
        if (_panels.Remove(menu, out nint panel)) DigimonStatusCapture.Instance?.Forget(panel);
    }

    /// <summary>
    /// The original routine runs in the finally block, so the game's header is drawn even when no
    /// capture exists or capturing throws.
    /// </summary>
    private void Header(nint panel, nint record)
    {
        try
        {
            DigimonStatusCapture? capture = DigimonStatusCapture.Instance;
            if (capture is null) return;
            capture.CaptureHeader(panel, record, 0, 0x138, 0xC8, 0xA0);
        }
        finally { _header!.OriginalFunction(panel, record); }
    }

    protected override Reading? Capture(nint menu)
    {
        // Any other callback or a nonzero pending value means the list is not browsable, so
        // nothing is read.
        if (!Memory.Read(menu, 0x18, out nuint callback, "convert.callback") || callback != _browse
            || !Memory.Read(menu, 0x28, out nuint transitions, "convert.pending")
            || (nint)transitions != 0 || !Memory.Pointer(menu, 0x50, out nint list, "convert.list")
            || !Memory.Pointer(list, 0x390, out nint component, "convert.component")
            || !Memory.Cursor(component, out int index, out int count, out nint item, "convert.cursor")
            || !Memory.Pointer(menu, 0x88, out nint sorter, "convert.sorter")) return null;
        string button = NativeDigimon.Sort(Memory, sorter, out int direction);
        if (button.Length == 0) return null;
        // An empty list still reports the sort button.
        if (count == 0) return new Reading("convert", "empty",
            MenuText.Common(100014), MenuText.Common(21003), "", "", button);
        if (!Memory.Read(item, 0x8, out int species, "convert.species") || !Memory.Read(item, 0x18, out int progress, "convert.scan")
            ) return null;
        string name = MenuText.Species(species);
        if (name.Length == 0) return null;
        // For index 2, species 15 and progress 40 the key is "2:15:40", so a change in any of them
        // yields a new reading.
        return new Reading("convert", index + ":" + species + ":" + progress,
            MenuText.Common(100014), Join(name, MenuText.Common(1414) + " " + progress + "%",
            MenuText.Position(index, count)), "", "", button);
    }

    /// <summary>
    /// Base disposal runs before the header hook is disabled.
    /// </summary>
    public override void Dispose() { base.Dispose(); _header?.Disable(); }
}
