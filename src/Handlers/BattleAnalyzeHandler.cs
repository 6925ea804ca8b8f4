/*
 * Builds one spoken summary of an enemy each time its analyze panel opens, from hooks on two
 * native routines. The data-refresh detour copies per-attribute and per-element weakness states
 * and discovery flags, plus whether the special skill is discovered, into instance arrays. The
 * open detour reads id, level, HP and stats from the enemy's row and the scan rate from the panel,
 * stores them in pending fields and raises a volatile flag. The next OnFrame clears the flag and
 * calls Announce, which joins the pending values with the snapshot and text-table lookups and
 * speaks the line, interrupting current speech.
 */
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;
using EVROTEC.Accessibility.Data;

namespace EVROTEC.Accessibility.Handlers;

/*
 * BattleAnalyzeHandler — scan/analyze panel for an enemy.
 *
 * Open routine FUN_14067f7c0(panel, csvRow, force) fills the panel from
 * the enemy's CSV row. The announcement is queued after the original
 * call and spoken on the next frame.
 *
 * csvRow field offsets:
 *   +0   int digimonId
 *   +24  int HP_current
 *   +364 int level
 *   +632 int HP_max
 *   +640 int ATK, +644 int DEF, +648 int INT, +652 int SPI, +656 int SPD
 *
 * In-panel scan-rate field (panel+340, int) = the enemy's scan percentage.
 *
 * FUN_140682a70 (dataRefresh) receives the data struct. Offsets into it:
 *   +68..+95   int32[7]  state per attribute
 *   +96..+102  byte[7]   discovered per attribute
 *   +104..+147 int32[11] state per element
 *   +148..+158 byte[11]  discovered per element
 *   +168 ptr   special-skill discovery pointer (0 = not discovered)
 * State flags: 1=weak, 2=very weak, 3=resist, 4=immune.
 * Only attributes 0..5 are announced.
 */
internal sealed class BattleAnalyzeHandler : IFrameHandler, IDisposable
{
    private const string Tag = "BattleAnalyze";

    /// <summary>
    /// Byte pattern SigScanHelper uses to find the open routine; if it is not found, Initialize
    /// returns null and nothing is hooked.
    /// </summary>
    internal const string SIG_OPEN =
        "48 89 5C 24 18 55 56 57 41 54 41 55 41 56 41 57 " +
        "48 8D 6C 24 C0 48 81 EC 40 01 00 00 48 8B 05 D5 " +
        "1E 4E 01 48 33 C4 48 89 45 30 41 0F B6 F8 4C 8B " +
        "FA 48 8B D9";

    /// <summary>
    /// Byte pattern for the data-refresh routine; if it is not found, the handler still works but
    /// the discovery snapshot stays all zero and false.
    /// </summary>
    internal const string SIG_DATA_REFRESH =
        "48 89 5C 24 18 55 56 57 41 54 41 55 41 56 41 57 " +
        "48 8D 6C 24 D9 48 81 EC 00 01 00 00 48 8B 05 25 " +
        "EC 4D 01 48 33 C4 48 89 45 17 45 0F B6 E8 4C 8B " +
        "FA 4C 8B F1 33 FF 89 7C 24 28";

    private const int CSV_OFF_DIGIMON_ID = 0x00;
    private const int CSV_OFF_HP_CUR     = 0x18;
    private const int CSV_OFF_LEVEL      = 0x16C;
    private const int CSV_OFF_HP_MAX     = 0x278;
    private const int CSV_OFF_ATK        = 0x280;
    private const int CSV_OFF_DEF        = 0x284;
    private const int CSV_OFF_INT        = 0x288;
    private const int CSV_OFF_SPI        = 0x28C;
    private const int CSV_OFF_SPD        = 0x290;

    private const int PANEL_OFF_SCAN_RATE_TARGET = 0x154;  // int32 0..100 — in-panel scan %

    // FUN_140682a70 data struct layout offsets.
    private const int DS_ATTR_STATES_OFF      = 0x044;  // int32[7]
    /// <summary>
    /// The discovered bytes start right after the seven int32 states (0x44 + 7*4 = 0x60).
    /// </summary>
    private const int DS_ATTR_DISCOVERED_OFF  = 0x060;  // byte[7]
    private const int DS_ATTR_COUNT           = 7;
    /// <summary>
    /// Only the first six of the seven snapshotted attribute slots feed the spoken banner.
    /// </summary>
    private const int DS_ATTR_VISIBLE         = 6;      // attrs 0..5 render
    /// <summary>
    /// Element states start 0x68, leaving two bytes of padding after the seven attribute discovery
    /// bytes (0x60 + 7 = 0x67).
    /// </summary>
    private const int DS_ELEM_STATES_OFF      = 0x068;  // int32[11]
    private const int DS_ELEM_DISCOVERED_OFF  = 0x094;  // byte[11]
    private const int DS_ELEM_COUNT           = 11;
    private const int DS_SKILL_DISCOVERY_PTR_OFF = 0x0A8; // ptr / null

    /// <summary>
    /// Used only to check that a battle target state exists before an open is announced.
    /// </summary>
    private readonly BattleTargetHandler _target;
    private IHook<OpenDelegate>? _openHook;
    private IHook<DataRefreshDelegate>? _dataRefreshHook;

    // Discovery snapshot — updated under the data-refresh hook, read when
    // the announcement is built.
    private readonly int[] _attrStates = new int[DS_ATTR_COUNT];
    /// <summary>
    /// Filled only by DataRefreshDetour; until it first runs, every entry is false, so the banners
    /// return null and a special skill reads as unknown.
    /// </summary>
    private readonly bool[] _attrDiscovered = new bool[DS_ATTR_COUNT];
    private readonly int[] _elemStates = new int[DS_ELEM_COUNT];
    private readonly bool[] _elemDiscovered = new bool[DS_ELEM_COUNT];
    private bool _skillDiscovered;

    /// <summary>
    /// Written last in OnFrame's producer (OpenDetour), so the volatile write publishes the pending
    /// fields written before it to the frame thread.
    /// </summary>
    private volatile bool _announcePending;
    /// <summary>
    /// A second open before the next frame overwrites these values, so only the latest panel is
    /// spoken.
    /// </summary>
    private int _pendingId;
    private int _pendingLevel;
    private int _pendingScanRate;
    private int _pendingHpCur;
    private int _pendingHpMax;
    private int _pendingAtk;
    private int _pendingDef;
    private int _pendingInt;
    private int _pendingSpi;
    private int _pendingSpd;

    public static BattleAnalyzeHandler? Initialize(
        BattleTargetHandler target,
        IReloadedHooks hooks)
    {
        // A null target returns null before any signature is scanned, so no hook is installed.
        if (target is null)
        {
            Logger.Log(Tag, "FAILED: BattleTargetHandler is null");
            return null;
        }

        nuint openAddr = SigScanHelper.FindPattern("AnalyzePanel_open", SIG_OPEN);
        if ((nint)openAddr == 0)
        {
            Logger.Log(Tag, "FAILED: open signature not found");
            return null;
        }
        // The data-refresh routine is optional: if it is missing, only a warning is logged and the
        // handler is still returned.
        nuint drAddr = SigScanHelper.FindPattern("AnalyzePanel_dataRefresh", SIG_DATA_REFRESH);
        if ((nint)drAddr == 0)
        {
            Logger.Log(Tag, "WARNING: data-refresh signature not found — resistances will be omitted");
        }

        var handler = new BattleAnalyzeHandler(target);
        // The open hook is created only after the handler exists, because the detour delegate is
        // bound to this instance.
        handler._openHook = hooks.CreateHook<OpenDelegate>(handler.OpenDetour, (long)openAddr);
        handler._openHook.Activate();
        handler._openHook.Enable();
        Logger.Log(Tag, $"Open hook at 0x{(long)openAddr:X16} (FUN_14067f7c0)");

        if ((nint)drAddr != 0)
        {
            handler._dataRefreshHook = hooks.CreateHook<DataRefreshDelegate>(handler.DataRefreshDetour, (long)drAddr);
            handler._dataRefreshHook.Activate();
            handler._dataRefreshHook.Enable();
            Logger.Log(Tag, $"Data-refresh hook at 0x{(long)drAddr:X16} (FUN_140682a70)");
        }
        return handler;
    }

    private BattleAnalyzeHandler(BattleTargetHandler target)
    {
        _target = target;
    }

    // --- data-refresh detour (snapshot discovery flags) ----------------

    private unsafe void DataRefreshDetour(nint panel, nint dataStruct, byte force)
    {
        // The original runs first so the data struct holds the values it writes before they are
        // copied.
        _dataRefreshHook!.OriginalFunction(panel, dataStruct, force);

        // On a null struct the previous snapshot is kept unchanged.
        if (dataStruct == nint.Zero) return;
        try
        {
            byte* d = (byte*)dataStruct;
            for (int i = 0; i < DS_ATTR_COUNT; i++)
            {
                // Each attribute state is an int32, so entry i sits at 0x44 + 4*i; for example,
                // attribute 2 is read from 0x4C.
                _attrStates[i] = *(int*)(d + DS_ATTR_STATES_OFF + i * 4);
                _attrDiscovered[i] = (d + DS_ATTR_DISCOVERED_OFF)[i] != 0;
            }
            for (int i = 0; i < DS_ELEM_COUNT; i++)
            {
                _elemStates[i] = *(int*)(d + DS_ELEM_STATES_OFF + i * 4);
                _elemDiscovered[i] = (d + DS_ELEM_DISCOVERED_OFF)[i] != 0;
            }
            // Only whether the pointer is non-zero matters; the pointer itself is never followed.
            _skillDiscovered = *(long*)(d + DS_SKILL_DISCOVERY_PTR_OFF) != 0;
        }
        catch (Exception ex)
        {
            Logger.Log(Tag, "resistance snapshot err: " + ex.Message);
        }
    }

    // --- open detour (announcement trigger) ----------------------------

    private unsafe void OpenDetour(nint panel, nint csvRow, byte force)
    {
        // The panel is read only after the original open routine has run on it.
        _openHook!.OriginalFunction(panel, csvRow, force);

        if (csvRow == nint.Zero) return;
        // Without a current battle target state, the panel is left unannounced.
        if (_target.GetTargetStateOrZero() == nint.Zero) return;
        try
        {
            byte* cb = (byte*)csvRow;
            int digimonId = *(int*)(cb + CSV_OFF_DIGIMON_ID);

            // Accepts ids from 1 to 99999; anything else is treated as an unfilled row and nothing
            // is queued.
            if (digimonId <= 0 || digimonId >= 100000)
            {
                Logger.Log(Tag, $"open: invalid digimonId {digimonId} — skipping");
                return;
            }

            // Level is read directly, unlike the fields below; an out-of-range value is filtered
            // later in Announce.
            int level     = *(int*)(cb + CSV_OFF_LEVEL);
            // A failed read yields 0, which Announce's lower bounds then drop from the speech.
            int hpCur     = SafeReadInt(cb, CSV_OFF_HP_CUR);
            int hpMax     = SafeReadInt(cb, CSV_OFF_HP_MAX);
            int atk       = SafeReadInt(cb, CSV_OFF_ATK);
            int def       = SafeReadInt(cb, CSV_OFF_DEF);
            int intStat   = SafeReadInt(cb, CSV_OFF_INT);
            int spi       = SafeReadInt(cb, CSV_OFF_SPI);
            int spd       = SafeReadInt(cb, CSV_OFF_SPD);
            int scanRate  = SafeReadIntFromPanel(panel, PANEL_OFF_SCAN_RATE_TARGET);

            Logger.Debug(Tag,
                $"open: id={digimonId} lv={level} scan={scanRate}% " +
                $"HP={hpCur}/{hpMax} ATK={atk} DEF={def} INT={intStat} SPI={spi} SPD={spd} " +
                $"force={force}");

            _pendingId       = digimonId;
            _pendingLevel    = level;
            _pendingScanRate = scanRate;
            _pendingHpCur    = hpCur;
            _pendingHpMax    = hpMax;
            _pendingAtk      = atk;
            _pendingDef      = def;
            _pendingInt      = intStat;
            _pendingSpi      = spi;
            _pendingSpd      = spd;
            // Set after every pending field is written, so OnFrame never reads a half-updated set.
            _announcePending = true;
        }
        catch (Exception ex)
        {
            Logger.Log(Tag, "open detour err: " + ex.Message);
        }
    }

    private static unsafe int SafeReadInt(byte* basePtr, int offset)
    {
        // Returns 0 when the read throws, so callers must treat 0 as "unknown".
        try { return *(int*)(basePtr + offset); } catch { return 0; }
    }

    private static unsafe int SafeReadIntFromPanel(nint panel, int offset)
    {
        try { return *(int*)((byte*)panel + offset); } catch { return 0; }
    }

    // --- announce -------------------------------------------------------

    private void Announce(int id, int level, int scanRate,
                          int hpCur, int hpMax,
                          int atk, int def, int intStat, int spi, int spd)
    {
        var row  = DigimonStatusData.Get(id);
        // Never null: with no row or no name, it falls back to "id N".
        string? name = ResolveCharName(row, id);
        string? type = row != null ? ResolveType(row.TypeIndex) : null;
        string? fam  = ResolveFamily(id);
        string? gen  = row != null ? ResolveGeneration(row.GenerationIndex) : null;
        string? traits = row != null ? ResolveTraits(row.TraitIndices) : null;

        var sb = new StringBuilder();
        sb.Append(name);
        // Level must be 1..199; the stats below must be 1..9999 and HP max 1..99999. Scan rate is
        // always spoken, even at 0. Example with no row or family: id 42, level 12, scan 50, HP
        // 150/300 and ATK 80 give "id 42, level 12, scan rate 50%, HP 150 of 300, ATK 80".
        if (level > 0 && level < 200)   sb.Append(", level ").Append(level);
        if (!string.IsNullOrEmpty(type)) sb.Append(", ").Append(type);
        if (!string.IsNullOrEmpty(fam))  sb.Append(", ").Append(fam);
        if (!string.IsNullOrEmpty(gen))  sb.Append(", ").Append(gen);
        sb.Append(", scan rate ").Append(scanRate).Append('%');
        // HP current is spoken unchecked whenever HP max passes the bound.
        if (hpMax > 0 && hpMax < 100000)
            sb.Append(", HP ").Append(hpCur).Append(" of ").Append(hpMax);
        if (atk > 0 && atk < 10000)      sb.Append(", ATK ").Append(atk);
        if (def > 0 && def < 10000)      sb.Append(", DEF ").Append(def);
        if (intStat > 0 && intStat < 10000) sb.Append(", INT ").Append(intStat);
        if (spi > 0 && spi < 10000)      sb.Append(", SPI ").Append(spi);
        if (spd > 0 && spd < 10000)      sb.Append(", SPD ").Append(spd);
        if (!string.IsNullOrEmpty(traits)) sb.Append(", traits ").Append(traits);

        // Both banners read the last snapshot taken by DataRefreshDetour, which may come from an
        // earlier refresh than this open.
        string? attrLine = BuildAttributeResistance();
        if (!string.IsNullOrEmpty(attrLine)) sb.Append(", ").Append(attrLine);
        string? elemLine = BuildElementResistance();
        if (!string.IsNullOrEmpty(elemLine)) sb.Append(", ").Append(elemLine);

        string? special = BuildSpecialSkill(row);
        if (!string.IsNullOrEmpty(special)) sb.Append(", ").Append(special);

        string line = sb.ToString();
        Logger.Debug(Tag, $"announce → \"{line}\"");
        SpeechManager.Instance?.Speak(line, interrupt: true);
    }

    // --- special skill line --------------------------------------------

    // "special skill: <name>", then the first skill_auto_explanation line
    // (keys 1..9) with its brackets stripped, then either the attack
    // sentence or the element, then the SP cost.
    private string? BuildSpecialSkill(DigimonStatusData.Row? row)
    {
        // Returns null when there is no special skill; when one exists but is undiscovered, a
        // fixed placeholder is spoken instead of its details.
        if (row == null || row.SpecialSkillId <= 0) return null;
        if (!_skillDiscovered) return "special skill: unknown";

        var tc = TextCapture.Instance;
        if (tc == null) return null;
        string? skillName = tc.LookupTextById("skill_name", row.SpecialSkillId);
        if (string.IsNullOrWhiteSpace(skillName)) return null;

        var sb = new StringBuilder("special skill: ");
        sb.Append(skillName);

        foreach (var e in tc.FindAllCurrentByTable("skill_auto_explanation"))
        {
            // Only the first entry whose key is 1..9 is used; the loop stops there even if that
            // text is blank.
            if (int.TryParse(e.Key, out int n) && n >= 1 && n <= 9)
            {
                // Trims surrounding whitespace, then every leading '[' and trailing ']'; for
                // example, " [Deals damage] " becomes "Deals damage".
                string explanation = e.Text.Trim().TrimStart('[').TrimEnd(']');
                if (!string.IsNullOrWhiteSpace(explanation)) sb.Append(". ").Append(explanation);
                break;
            }
        }

        // Keys 1014..1016 mark the attack kind.
        string? attackKind = null;
        // Takes the kind from the first key, in enumeration order, that is 1014, 1015 or 1016;
        // other keys leave attackKind null and the scan goes on.
        foreach (var e in tc.FindAllCurrentByTable("skill_auto_explanation"))
        {
            if (!int.TryParse(e.Key, out int n)) continue;
            attackKind = n switch
            {
                1014 => "physical",
                1015 => "magic",
                1016 => "speed",
                _ => null,
            };
            if (attackKind != null) break;
        }

        var skill = BattleSkillData.Get(row.SpecialSkillId);

        // An attack with power reads "Performs <element> <kind> attack at
        // power N"; other skills name their element unless it is "None".
        if (skill != null && attackKind != null && skill.Power > 0)
        {
            // Example: with no element name, power 120 and cost 15, the tail reads ". Performs
            // physical attack at power 120. 15 SP".
            string elemWord = "";
            if (skill.Element >= 0)
            {
                string? elemName = tc.LookupTextById("element", skill.Element);
                if (!string.IsNullOrWhiteSpace(elemName)) elemWord = elemName + " ";
            }
            sb.Append(". Performs ").Append(elemWord).Append(attackKind)
              .Append(" attack at power ").Append(skill.Power);
        }
        else if (skill != null && skill.Element >= 0)
        {
            string? elemName = tc.LookupTextById("element", skill.Element);
            if (!string.IsNullOrWhiteSpace(elemName) && elemName != "None")
                sb.Append(", ").Append(elemName);
        }

        if (skill != null && skill.SpCost > 0)
            sb.Append(". ").Append(skill.SpCost).Append(" SP");
        return sb.ToString();
    }

    // --- resistance banners ---------------------------------------------
    //
    // state: 1 = weak, 2 = very weak, 3 = resist, 4 = immune.
    // Fixed output order: very weak, weak, resistant, immune.
    private string? BuildAttributeResistance()
    {
        var tc = TextCapture.Instance;
        if (tc == null) return null;

        var weak = new List<string>();
        var veryWeak = new List<string>();
        var resist = new List<string>();
        var immune = new List<string>();

        // The attribute index doubles as the id in the digimon_type text table.
        for (int i = 0; i < DS_ATTR_VISIBLE; i++)
        {
            if (!_attrDiscovered[i]) continue;
            int state = _attrStates[i];
            // States of 0 or below mean no effect. Positive states other than 1..4 pass this test
            // but match no case, so they are dropped.
            if (state <= 0) continue;
            string? name = tc.LookupTextById("digimon_type", i);
            if (string.IsNullOrWhiteSpace(name)) continue;

            switch (state)
            {
                case 1: weak.Add(name); break;
                case 2: veryWeak.Add(name); break;
                case 3: resist.Add(name); break;
                case 4: immune.Add(name); break;
            }
        }

        // If every discovered entry was dropped, returns null so no attribute banner is appended.
        if (weak.Count == 0 && veryWeak.Count == 0 && resist.Count == 0 && immune.Count == 0) return null;
        var sb = new StringBuilder("attribute resistance: ");
        bool any = false;
        // Buckets are emitted in this fixed order, regardless of index order. Example: attribute 2
        // weak and attribute 0 resistant gives "attribute resistance: weak to <name 2>, resistant
        // to <name 0>".
        AppendBucket(sb, "very weak to", veryWeak, ref any);
        AppendBucket(sb, "weak to", weak, ref any);
        AppendBucket(sb, "resistant to", resist, ref any);
        AppendBucket(sb, "immune to", immune, ref any);
        return sb.ToString();
    }

    private string? BuildElementResistance()
    {
        var tc = TextCapture.Instance;
        if (tc == null) return null;

        var weak = new List<string>();
        var veryWeak = new List<string>();
        var resist = new List<string>();
        var immune = new List<string>();

        // On-screen element order, same partition as the attribute banner.
        foreach (int i in UiElementOrder)
        {
            // Guards against an entry in UiElementOrder outside the eleven snapshotted elements.
            if (i < 0 || i >= DS_ELEM_COUNT) continue;
            if (!_elemDiscovered[i]) continue;
            int state = _elemStates[i];
            if (state <= 0) continue;
            string? name = tc.LookupTextById("element", i);
            if (string.IsNullOrWhiteSpace(name)) continue;

            switch (state)
            {
                case 1: weak.Add(name); break;
                case 2: veryWeak.Add(name); break;
                case 3: resist.Add(name); break;
                case 4: immune.Add(name); break;
            }
        }

        if (weak.Count == 0 && veryWeak.Count == 0 && resist.Count == 0 && immune.Count == 0) return null;
        var sb = new StringBuilder("element resistance: ");
        bool any = false;
        AppendBucket(sb, "very weak to", veryWeak, ref any);
        AppendBucket(sb, "weak to", weak, ref any);
        AppendBucket(sb, "resistant to", resist, ref any);
        AppendBucket(sb, "immune to", immune, ref any);
        return sb.ToString();
    }

    private static void AppendBucket(StringBuilder sb, string label, List<string> items, ref bool any)
    {
        // Empty buckets add nothing; `any` places ", " only between non-empty buckets.
        if (items.Count == 0) return;
        if (any) sb.Append(", ");
        sb.Append(label).Append(' ').Append(string.Join(", ", items));
        any = true;
    }

    // --- IFrameHandler -------------------------------------------------

    public void OnFrame()
    {
        if (!_announcePending) return;
        // Cleared before announcing, so an exception in Announce is logged once and not retried on
        // later frames.
        _announcePending = false;
        try
        {
            Announce(_pendingId, _pendingLevel, _pendingScanRate,
                     _pendingHpCur, _pendingHpMax,
                     _pendingAtk, _pendingDef, _pendingInt, _pendingSpi, _pendingSpd);
        }
        catch (Exception ex)
        {
            Logger.Log(Tag, "announce err: " + ex.Message);
        }
    }

    // --- resolvers -----------------------------------------------------

    private static string? ResolveCharName(DigimonStatusData.Row? row, int id)
    {
        var tc = TextCapture.Instance;
        if (row != null && tc != null)
        {
            string? name = tc.LookupText("char_name", row.CharNameKey);
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        return $"id {id}";
    }

    private static string? ResolveType(int typeIndex)
    {
        var tc = TextCapture.Instance;
        if (tc == null) return null;
        return tc.LookupTextById("digimon_type", typeIndex)?.Trim();
    }

    private static string? ResolveGeneration(int genIndex)
    {
        var tc = TextCapture.Instance;
        if (tc == null) return null;
        return tc.LookupTextById("generation_name", genIndex)?.Trim();
    }

    private static string? ResolveFamily(int digimonId)
    {
        var tc = TextCapture.Instance;
        if (tc == null) return null;
        // The family table is keyed by the numeric id as a decimal string, for example "42".
        string? family = tc.LookupText("belong", digimonId.ToString());
        return string.IsNullOrWhiteSpace(family) ? null : family.Trim();
    }

    private static string? ResolveTraits(List<int> traitIndices)
    {
        // Null or empty trait lists return null. If no trait text resolves, the result is an empty
        // string, which Announce also skips.
        if (traitIndices == null || traitIndices.Count == 0) return null;
        var tc = TextCapture.Instance;
        if (tc == null) return null;

        var parts = new List<string>();
        foreach (int ci in traitIndices)
        {
            string? text = tc.LookupTextById("digimon_class_name", ci);
            if (!string.IsNullOrWhiteSpace(text)) parts.Add(text.Trim());
        }
        return string.Join(", ", parts);
    }

    // Element rows in on-screen order.
    private static readonly int[] UiElementOrder =
        { 1, 4, 3, 2, 5, 8, 6, 7, 9, 10, 0 };

    public void Dispose()
    {
        // Disables the hooks without releasing them; the data-refresh hook is null when its
        // signature was not found.
        _dataRefreshHook?.Disable();
        _openHook?.Disable();
        Logger.Log(Tag, "Disposed");
    }

    /// <summary>
    /// The three arguments must match the native routine: panel, struct pointer and a force byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void DataRefreshDelegate(nint panel, nint dataStruct, byte force);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void OpenDelegate(nint panel, nint csvRow, byte force);
}
