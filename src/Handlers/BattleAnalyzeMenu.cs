using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Reads the battle analyse panel: the analysed unit's name, level, scan rate, HP and stats, its
/// discovered attribute and element resistances, its special skill and the buffs the panel shows.
/// </summary>
internal sealed class BattleAnalyzeMenu : NativeMenuHandler
{
    // The panel's open routine receives the unit's status block, which starts 232 bytes into the
    // unit; the data refresh receives the discovery record. Both are kept per panel.
    private readonly Dictionary<nint, nint> _rows = [];
    private readonly Dictionary<nint, (int[] Attributes, int[] Elements, bool Skill)> _discovery = [];
    private readonly BattleAnalysisEffects _effects = new();
    private IHook<PanelDelegate>? _open;
    private IHook<PanelDelegate>? _refresh;

    protected override string ClassName => "UIBtl_AnalyzePanel";

    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass)
    {
        nuint open = SigScanHelper.FindPattern("AnalyzePanel_open", BattleAnalyzeHandler.SIG_OPEN);
        nuint refresh = SigScanHelper.FindPattern("AnalyzePanel_dataRefresh", BattleAnalyzeHandler.SIG_DATA_REFRESH);
        if (open == 0) return false;
        // Without the buff table the buffs are left out; without the data refresh the resistances
        // and the special skill are.
        if (!_effects.Initialize()) Logger.Log(ClassName, "buff table unavailable: buffs will be omitted");
        _open = hooks.CreateHook<PanelDelegate>(Open, (long)open).Activate();
        _open.Enable();
        if (refresh == 0)
        {
            Logger.Log(ClassName, "data refresh not found: resistances will be omitted");
            return true;
        }
        _refresh = hooks.CreateHook<PanelDelegate>(Refresh, (long)refresh).Activate();
        _refresh.Enable();
        return true;
    }

    protected override void OnInitialize(nint menu) { _rows.Remove(menu); _discovery.Remove(menu); }
    protected override void OnDestroy(nint menu) { _rows.Remove(menu); _discovery.Remove(menu); }

    private void Open(nint panel, nint row, byte force)
    {
        _open!.OriginalFunction(panel, row, force);
        Opened(panel, row);
    }

    private void Refresh(nint panel, nint data, byte force)
    {
        // The original runs first so the record holds the refreshed flags.
        _refresh!.OriginalFunction(panel, data, force);
        Refreshed(panel, data);
    }

    internal void Opened(nint panel, nint row)
    {
        if (row == 0) return;
        // Another unit's discovery record is not this one's.
        if (_rows.TryGetValue(panel, out nint previous) && previous != row) _discovery.Remove(panel);
        _rows[panel] = row;
    }

    /// <summary>
    /// Copies the discovery record, which lives only for the call: attributes at 0x44 with their
    /// known bytes at 0x60, elements at 0x68 with theirs at 0x94, the same layout the status
    /// capture reads, and the special skill's discovery pointer at 0xA8.
    /// </summary>
    internal void Refreshed(nint panel, nint data)
    {
        try
        {
            _discovery.Remove(panel);
            int[] attributes = new int[7], elements = new int[11];
            if (!Resistances(data, 0x44, 0x60, attributes) || !Resistances(data, 0x68, 0x94, elements)
                || !Memory.Read(data, 0xA8, out nint skill, "analyze.skillDiscovery")) return;
            _discovery[panel] = (attributes, elements, skill != 0);
        }
        catch (Exception exception) { Memory.Fail("analyze.refresh: " + exception.Message); }
    }

    private bool Resistances(nint data, int values, int known, int[] into)
    {
        for (int i = 0; i < into.Length; i++)
        {
            if (!Memory.Read(data, known + i, out byte shown, "analyze.known")) return false;
            // An undiscovered entry is -1, spoken as unknown, and its state is not read; a known
            // entry's state outside 0..4 drops the record.
            if (shown == 0) { into[i] = -1; continue; }
            if (!Memory.Read(data, values + i * 4, out int state, "analyze.resistance")) return false;
            if (state is < 0 or > 4) return Memory.Fail("analyze.resistanceState");
            into[i] = state;
        }
        return true;
    }

    protected override Reading? Capture(nint menu)
    {
        if (MenuHandler.IsBackgroundCovered || !_rows.TryGetValue(menu, out nint row)) return null;
        string text = Describe(menu);
        if (text.Length == 0) return null;
        // A refreshed record changes the text, which speaks the panel again.
        return new Reading("analyze", row.ToString(), "", text, "", "", "");
    }

    /// <summary>
    /// Returns "" when the panel has no opened unit or a read fails.
    /// </summary>
    internal string Describe(nint panel)
    {
        if (!_rows.TryGetValue(panel, out nint row)) return "";
        string name = BattleRuntime.Name(Memory, row - 232);
        if (name.Length == 0 || !Memory.Read(row, 0, out int species, "analyze.species")
            || !Memory.Read(row, 364, out int level, "analyze.level")
            || !BattleEffects.CurrentValues(Memory, row, out long hp, out _)
            || !Memory.Read(row, 632, out int maxHp, "analyze.maxHp")
            || !Memory.Read(panel, 0x154, out int scan, "analyze.scanRate")) return "";
        var parts = new List<string>
        {
            name, MenuText.Common(128) + " " + level, MenuText.Common(1414) + " " + scan + "%",
            ModText.Format("BattleVital", MenuText.Common(100), hp, maxHp),
        };
        // ATK, DEF, INT, SPI and SPD follow each other from 640, in the status window's label order.
        for (int stat = 0; stat < 5; stat++)
        {
            if (!Memory.Read(row, 640 + stat * 4, out int value, "analyze.stat")) return "";
            parts.Add(MenuText.Common(10019 + stat) + " " + value);
        }
        if (_discovery.TryGetValue(panel, out var discovery))
        {
            parts.Add(DigimonStatusCapture.Status.ResistanceSummary(discovery.Attributes, discovery.Elements));
            // An undiscovered special skill is spoken as unknown, without its name.
            int skill = Data.DigimonStatusData.Get(species)?.SpecialSkillId ?? 0;
            if (skill > 0) parts.Add(discovery.Skill ? MenuText.Table("skill_name", skill) : MenuText.Common(126));
        }
        parts.Add(_effects.Read(panel, row));
        return MenuText.Join(parts.ToArray());
    }

    public override void Dispose()
    {
        base.Dispose();
        _refresh?.Disable();
        _open?.Disable();
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void PanelDelegate(nint panel, nint record, byte force);
}
