/*
 * Records what the game's status window shows for each panel by hooking the native routines that
 * fill its header, stat rows, extra row and resistance icons, and the routines that clear or
 * destroy it. The header hook creates a Status keyed by the panel address and links the panel's
 * stats sub-panel back to it. The stat-row and extra hooks find that Status through the link and
 * fill it in, so they record nothing until a header has been captured. Separate resistance groups,
 * registered per owner, collect icon states for previews. Every hook calls the original routine in
 * a finally block, so the game still runs if capture fails.
 */
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.X86;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Captures the currently displayed status-window model at its record boundary.
/// </summary>
internal sealed class DigimonStatusCapture : IDisposable
{
    private readonly NativeMenuMemory _memory = new("DigimonStatusCapture");
    private readonly Dictionary<nint, Status> _panels = new();
    // Clear marks a panel as empty; the mark stays until a new header is captured
    // or the panel is forgotten.
    private readonly HashSet<nint> _empty = new();
    private readonly Dictionary<nint, nint> _statsOwners = new();
    private readonly Dictionary<nint, (nint Owner, int Index)> _resistanceOwners = new();
    private readonly Dictionary<nint, (nint[] Parts, int?[] Values)> _resistanceGroups = new();

    private IHook<RecordDelegate>? _header;
    private IHook<RecordDelegate>? _stats;
    private IHook<RecordDelegate>? _extra;
    private IHook<DestroyDelegate>? _destroy;
    private IHook<DestroyDelegate>? _clear;
    private IHook<ResistanceDelegate>? _resistance;

    public static DigimonStatusCapture? Instance { get; private set; }

    public static bool Initialize(IReloadedHooks hooks)
    {
        // A second call keeps the existing instance. A failed install disposes the partly built
        // capture, so no hook stays enabled.
        if (Instance is not null) return true;
        var capture = new DigimonStatusCapture();
        if (!capture.Install(hooks))
        {
            capture.Dispose();
            return false;
        }
        Instance = capture;
        return true;
    }

    private bool Install(IReloadedHooks hooks)
    {
        var header = DigimonMenuAnchors.StatusHeader();
        var stats = DigimonMenuAnchors.StatusStats();
        var extra = DigimonMenuAnchors.StatusExtra();
        var clear = Resolver.ByStrings(
            "UIStatusParts.Clear",
            "ui_digivice_status_base",
            "ui_digivice_status_lockIcon");
        var destroy = Resolver.Class(".?AV?$_Ref_count_obj2@VImplClass@?1??MakeShared@UIStatusParts@ui@@SA?AV?$shared_ptr@VUIStatusParts@ui@@@std@@XZ@@std@@")?.Virtual(0) ?? 0;
        var resistance = Resolver.ByStrings(
            "UIStatusParts.Resistance",
            "ui_digivice_status_eff",
            "tex_eff_icon",
            "ui_digivice_status_parameter00");
        // Any anchor that resolves to zero disables the whole capture. The stat and extra rows
        // depend on the header, and stale entries depend on clear and destroy, so a partial set is
        // not installed.
        if (header == 0 || stats == 0 || extra == 0 || clear == 0 || destroy == 0 || resistance == 0)
        {
            Logger.Log("DigimonStatusCapture", "disabled: a content or destruction anchor is missing");
            return false;
        }

        try
        {
            _header = hooks.CreateHook<RecordDelegate>(Header, (long)header);
            _stats = hooks.CreateHook<RecordDelegate>(StatRow, (long)stats);
            _extra = hooks.CreateHook<RecordDelegate>(Extra, (long)extra);
            _destroy = hooks.CreateHook<DestroyDelegate>(Destroy, (long)destroy);
            _clear = hooks.CreateHook<DestroyDelegate>(Clear, (long)clear);
            _resistance = hooks.CreateHook<ResistanceDelegate>(Resistance, (long)resistance);
            // Destroy and clear are enabled before the capture hooks. Once a header can be
            // recorded, the hooks that remove it are already live.
            _destroy.Activate();
            _destroy.Enable();
            _clear.Activate();
            _clear.Enable();
            _header.Activate();
            _header.Enable();
            _stats.Activate();
            _stats.Enable();
            _extra.Activate();
            _extra.Enable();
            _resistance.Activate();
            _resistance.Enable();
            return true;
        }
        catch (Exception exception)
        {
            _memory.Fail("install: " + exception.Message);
            return false;
        }
    }

    public Status? Get(nint panel) =>
        _panels.GetValueOrDefault(panel);

    public bool IsEmpty(nint panel) =>
        _empty.Contains(panel);

    private void Header(nint panel, nint record, byte hidden)
    {
        // These are the offsets for the layout this hook sees. Other callers of CaptureHeader pass
        // their own offsets.
        try { CaptureHeader(panel, record, hidden, 0x160, 0xE0, 0x8C); }
        finally { _header!.OriginalFunction(panel, record, hidden); }
    }

    internal void Forget(nint panel)
    {
        // Also drops the stats-panel back-link, so later rows for that sub-panel no longer reach a
        // discarded Status.
        if (_panels.Remove(panel, out var status))
            _statsOwners.Remove(status.StatsPanel);
        _empty.Remove(panel);
    }

    internal void CaptureHeader(
        nint panel,
        nint record,
        byte hidden,
        int characterOffset,
        int statsOffset,
        int levelOffset)
    {
        try
        {
            // The old entry is removed first, so a failed read below never leaves the previous
            // Digimon's data under this panel.
            Forget(panel);
            if (!_memory.Read<int>(record, 0, out var species, "header.species") ||
                !_memory.Read<nint>(panel, characterOffset, out var character, "header.character") ||
                !_memory.Pointer(panel, statsOffset, out var statsPanel, "header.statsPanel"))
                return;
            if (SafeMemory.ReadStdString(record + 0x10) is not { } name)
            {
                _memory.Fail("header.name");
                return;
            }
            var status = new Status
            {
                Character = character,
                Species = species,
                Name = name,
                StatsPanel = statsPanel,
            };
            // The status is stored before its remaining fields are read. Each failure path
            // afterwards calls Forget, so a half-read status never stays registered.
            _panels[panel] = status;
            _statsOwners[statsPanel] = panel;
            status.Hidden = hidden != 0;
            if (!_memory.Read<int>(record, 0x30, out status.Type, "header.type") ||
                !_memory.Read<int>(record, 0x40, out status.Generation, "header.generation") ||
                !_memory.Read<int>(record, levelOffset, out status.Level, "header.level") ||
                !_memory.Read<int>(record, levelOffset + 4, out status.MaxLevel, "header.maxLevel"))
            {
                Forget(panel);
                return;
            }
            // A characterOffset of 0x138 selects the layout with known-flag bytes. There, the 7
            // attribute ints start at 0x44 and their flags at 0x60, and the 11 element ints start
            // at 0x68 and their flags at 0x94. In the other layout the elements start at 0x60 and
            // have no flags.
            var newLayout = characterOffset == 0x138;
            status.Attributes = new int[7];
            status.Elements = new int[11];
            if (!CaptureResistances(record, 0x44, newLayout ? 0x60 : 0, status.Attributes) ||
                !CaptureResistances(record, newLayout ? 0x68 : 0x60, newLayout ? 0x94 : 0, status.Elements))
                Forget(panel);
        }
        catch (Exception exception)
        {
            Forget(panel);
            _memory.Fail("header: " + exception.Message);
        }
    }

    /// <summary>
    /// Fills values in order from ints spaced 4 bytes apart. For example, index 3 with valuesOffset
    /// 0x44 reads 0x50.
    /// </summary>
    private bool CaptureResistances(
        nint record,
        int valuesOffset,
        int knownOffset,
        int[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            // A knownOffset of zero means the layout has no known-flag bytes, so every value is
            // read directly.
            if (knownOffset != 0)
            {
                if (!_memory.Read<byte>(record, knownOffset + i, out var known, "resistance.known"))
                    return false;
                if (known == 0)
                {
                    // -1 marks a resistance the player has not yet discovered. Resistance()
                    // renders it with its own label.
                    values[i] = -1;
                    continue;
                }
            }
            if (!_memory.Read<int>(record, valuesOffset + i * 4, out var value, "resistance.value"))
                return false;
            // Only states 0 to 4 are accepted. The array may be left partly filled, and
            // CaptureHeader then forgets the whole status.
            if (value is < 0 or > 4)
                return _memory.Fail("resistance.state");
            values[i] = value;
        }
        return true;
    }

    private Status? ForStats(nint statsPanel) =>
        _statsOwners.TryGetValue(statsPanel, out var panel) ? _panels.GetValueOrDefault(panel) : null;

    /// <summary>
    /// Reads 18 part pointers from owner, 8 bytes apart: 7 attributes from attributesOffset, then
    /// 11 elements from elementsOffset. For example, i = 9 reads elementsOffset + 16.
    /// </summary>
    internal bool RegisterResistances(nint owner, int attributesOffset, int elementsOffset)
    {
        ForgetResistances(owner);
        var parts = new nint[18];
        var seen = new HashSet<nint>();
        for (var i = 0; i < parts.Length; i++)
        {
            var offset = i < 7 ? attributesOffset + i * 8 : elementsOffset + (i - 7) * 8;
            if (!_memory.Pointer(owner, offset, out parts[i], "resistance.part"))
                return false;
            // A part may belong to only one group and appear only once in it. Otherwise
            // CaptureResistance could not map a part back to a single slot.
            if (!seen.Add(parts[i]) || _resistanceOwners.ContainsKey(parts[i]))
                return _memory.Fail("resistance.ownerConflict");
        }
        // The group and its reverse map are written only after every pointer has passed. A failure
        // leaves no entries, because the previous group was already forgotten above.
        _resistanceGroups[owner] = (parts, new int?[18]);
        for (var i = 0; i < parts.Length; i++)
            _resistanceOwners[parts[i]] = (owner, i);
        return true;
    }

    internal void ForgetResistances(nint owner)
    {
        if (!_resistanceGroups.Remove(owner, out var group)) return;
        foreach (var part in group.Parts) _resistanceOwners.Remove(part);
    }

    internal void CaptureResistance(nint part, uint value, byte hidden)
    {
        if (!_resistanceOwners.TryGetValue(part, out var ownership) ||
            !_resistanceGroups.TryGetValue(ownership.Owner, out var group)) return;
        // The slot is reset first, so an out-of-range state leaves it null and the preview reports
        // itself incomplete rather than showing an old value.
        group.Values[ownership.Index] = null;
        if (hidden != 0)
            group.Values[ownership.Index] = -1;
        else if (value <= 4)
            group.Values[ownership.Index] = (int)value;
        else
            _memory.Fail("resistance.previewState");
    }

    internal string PreviewResistances(nint owner)
    {
        // All 18 slots must have been set since registration. A single missing one yields an empty
        // string.
        if (!_resistanceGroups.TryGetValue(owner, out var group) ||
            group.Values.Any(v => v is null))
        {
            _memory.Fail("resistance.previewIncomplete");
            return "";
        }
        return Status.ResistanceSummary(
            group.Values.Take(7).Select(v => v!.Value).ToArray(),
            group.Values.Skip(7).Select(v => v!.Value).ToArray());
    }

    private void Resistance(nint part, uint value, byte hidden)
    {
        try { CaptureResistance(part, value, hidden); }
        catch (Exception exception) { _memory.Fail("resistance: " + exception.Message); }
        finally { _resistance!.OriginalFunction(part, value, hidden); }
    }

    private void StatRow(nint panel, nint record, byte hidden)
    {
        try
        {
            // Rows for a sub-panel whose header was never captured are passed through untouched.
            if (ForStats(panel) is not { } status) return;
            if (!_memory.Read<int>(record, 0, out var code, "stat.code") ||
                code is < 0 or > 7) return;
            // Codes 0 to 7 index Stats directly. The slot is cleared before the hidden check, so a
            // hidden or unreadable row leaves it null and Complete becomes false.
            status.Stats[code] = null;
            if (hidden != 0) return;
            if (_memory.Read<int>(record, 4, out var flags, "stat.flags") &&
                _memory.Read<int>(record, 8, out var max, "stat.maximum") &&
                _memory.Read<int>(record, 12, out var current, "stat.current") &&
                _memory.Read<int>(record, 16, out var modifier, "stat.modifier"))
                status.Stats[code] = new Stat(flags, max, current, modifier);
        }
        catch (Exception exception) { _memory.Fail("stat: " + exception.Message); }
        finally { _stats!.OriginalFunction(panel, record, hidden); }
    }

    private void Extra(nint panel, nint record, byte hidden)
    {
        try
        {
            if (ForStats(panel) is not { } status) return;
            // All four are reset together, so a hidden row or a failed read cannot leave values
            // from the previous Digimon. Each later read fills its field independently.
            status.Talent = status.Bond = status.Personality =
                status.PersonalitySkill = null;
            if (hidden != 0) return;
            if (_memory.Read<int>(record, 0, out var talent, "extra.talent"))
                status.Talent = talent;
            if (_memory.Read<int>(record, 4, out var bond, "extra.bond"))
                status.Bond = bond;
            if (_memory.Read<int>(record, 12, out var personality, "extra.personality"))
                status.Personality = personality;
            if (_memory.Read<int>(record, 20, out var skill, "extra.personalitySkill"))
                status.PersonalitySkill = skill;
        }
        catch (Exception exception) { _memory.Fail("extra: " + exception.Message); }
        finally { _extra!.OriginalFunction(panel, record, hidden); }
    }

    private void Destroy(nint control)
    {
        // The hook sits on entry 0 of the class's virtual table. The panel key used by the other
        // hooks is the control address plus 0x10.
        var panel = control + 0x10;
        try { Forget(panel); }
        catch (Exception exception) { _memory.Fail("destroy: " + exception.Message); }
        finally { _destroy!.OriginalFunction(control); }
    }

    private void Clear(nint panel)
    {
        try
        {
            // Clear does not use Forget, because Forget would remove the empty mark that IsEmpty
            // reports.
            if (_panels.Remove(panel, out var status))
                _statsOwners.Remove(status.StatsPanel);
            _empty.Add(panel);
        }
        catch (Exception exception) { _memory.Fail("clear: " + exception.Message); }
        finally { _clear!.OriginalFunction(panel); }
    }

    public void Dispose()
    {
        // Hooks are disabled, not removed. The instance reference is cleared only when it still
        // points here, so an older instance cannot unset a newer one.
        _header?.Disable(); _stats?.Disable(); _extra?.Disable();
        _destroy?.Disable();
        _clear?.Disable();
        _resistance?.Disable();
        if (Instance == this) Instance = null;
    }

    internal sealed class Status
    {
        public nint Character;
        public nint StatsPanel;
        public int Species;
        public string Name = "";
        public int Type, Generation, Level, MaxLevel;
        public readonly Stat?[] Stats = new Stat?[8];
        public int? Talent, Bond, Personality, PersonalitySkill;
        public int[] Attributes = Array.Empty<int>();
        public int[] Elements = Array.Empty<int>();
        public bool Hidden;

        /// <summary>
        /// Combines the character pointer in hex, the species and the name. Two captures of the
        /// same Digimon in the same object compare equal.
        /// </summary>
        public string Identity => $"{Character:X}:{Species}:{Name}";
        /// <summary>
        /// Personality and the personality skill are not required.
        /// </summary>
        public bool Complete => !Hidden && Stats.All(s => s is not null) &&
                                Talent.HasValue && Bond.HasValue;

        /// <summary>
        /// With full false, the result is the name, level, type and generation. With full true,
        /// species, stats, extras and resistances are added. An empty name yields nothing, and a
        /// hidden status yields only the name.
        /// </summary>
        public string Summary(bool full)
        {
            if (string.IsNullOrWhiteSpace(Name)) return "";
            var parts = new List<string> { Name };
            if (Hidden) return Name;
            parts.Add($"{MenuText.Common(10010)} {Level} / {MaxLevel}");
            parts.Add(MenuText.Table("digimon_type", Type));
            if (full) parts.Add(MenuText.Table("belong", Species.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            parts.Add(MenuText.Table("generation_name", Generation));
            if (!full) return MenuText.Join(parts.ToArray());
            // Labels follow the stat codes 0 to 7 used by StatRow.
            var labels = new[] { 100, 101, 10011, 10019, 10020, 10021, 10022, 10023 };
            for (var i = 0; i < Stats.Length; i++)
            {
                if (Stats[i] is not { } stat) continue;
                // Stat 2 is capped at 9,999,999 and the others at 9,999. Flags bit 2 shows
                // current, bit 1 adds the maximum, and bit 4 adds a nonzero modifier. For example,
                // flags 7 with current 12000, max 15000 and modifier -5 on stat 0 gives "9999 /
                // 9999 (-5)".
                var cap = i == 2 ? 9_999_999 : 9_999;
                var value = (stat.Flags & 2) != 0 ? Math.Min(stat.Current, cap).ToString() : "";
                if ((stat.Flags & 1) != 0) value += $" / {Math.Min(stat.Maximum, cap)}";
                if ((stat.Flags & 4) != 0 && stat.Modifier != 0)
                    value += $" ({stat.Modifier:+0;-0})";
                parts.Add(MenuText.Common(labels[i]) + " " + value);
            }
            if (Talent is not null) parts.Add($"{MenuText.Common(10026)} {Talent}");
            if (Bond is not null) parts.Add($"{MenuText.Common(10024)} {Bond}%");
            if (Personality is not null) parts.Add(MenuText.Join(
                MenuText.Common(10025), MenuText.Table("personality_name", Personality.Value)));
            // A skill id of zero or less is treated as absent.
            if (PersonalitySkill is > 0)
                parts.Add(MenuText.Join(MenuText.Common(10073),
                    MenuText.Table("personality_skill_name", PersonalitySkill.Value)));
            parts.Add(ResistanceSummary());
            return MenuText.Join(parts.ToArray());
        }

        public string ResistanceSummary() => ResistanceSummary(Attributes, Elements);

        // Each values array follows the attribute/element name order.
        internal static string ResistanceSummary(int[] attributeValues, int[] elementValues)
        {
            // Maps each element position to its id in the element table. For example, position 0
            // uses id 1 and position 10 uses id 0. Attributes use their position directly as the
            // type id.
            int[] elementIds = { 1, 4, 3, 2, 5, 8, 6, 7, 9, 10, 0 };
            var attributes = MenuText.Join(attributeValues.Select((value, i) =>
                Resistance(MenuText.Table("digimon_type", i), value)).ToArray());
            var elements = MenuText.Join(elementValues.Select((value, i) =>
                Resistance(MenuText.Table("element", elementIds[i]), value)).ToArray());
            // A group whose joined text is empty gets no heading.
            return MenuText.Join(
                attributes.Length == 0 ? "" : MenuText.Join(MenuText.Common(9019), attributes),
                elements.Length == 0 ? "" : MenuText.Join(MenuText.Common(9020), elements));
        }

        private static string Resistance(string name, int value)
        {
            // Zero and unnamed entries produce nothing. States 1 and 2 share a label, and -1 uses
            // the label for undiscovered entries. Any other value produces nothing.
            if (string.IsNullOrWhiteSpace(name) || value == 0) return "";
            var effect = value switch { 1 or 2 => MenuText.Common(150000),
                3 => MenuText.Common(150001), 4 => MenuText.Common("ui_analyse_damage_050"),
                -1 => MenuText.Common(126), _ => "" };
            return effect.Length == 0 ? "" : MenuText.Join(name, effect);
        }
    }

    /// <summary>
    /// Flags selects which of the other fields Summary shows; see the flag bits there.
    /// </summary>
    internal sealed record Stat(int Flags, int Maximum, int Current, int Modifier);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void DestroyDelegate(nint panel);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void RecordDelegate(nint panel, nint record, byte hidden);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ResistanceDelegate(nint part, uint state, byte hidden);
}
