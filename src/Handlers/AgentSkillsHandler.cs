using System.Globalization;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers; // Partner tree, skill detail, and rank information
/// <summary>
/// Reads the partner skill screen: the category list in mode 4, and the tree cell with its captured
/// detail in mode 5. Rank and points are kept aside for the L3 readout.
/// </summary>
internal sealed class AgentSkillsHandler : NativeMenuHandler // Agent skills runtime object
{
    private IHook<DetailDelegate> _detailHook; // Native skill detail writer
    /// <summary>
    /// Holds entries only for detail objects registered in _owners; they are removed on initialize
    /// and destroy.
    /// </summary>
    private readonly Dictionary<nint, Detail> _details = new(); // Completed immutable details keyed by cell
    private readonly Dictionary<nint, nint> _owners = new(); // Tree cell to detail cell
    private string _stats = ""; // Latest rank and points snapshot
    private bool _previousL3; // Previous L3 held state
    protected override string ClassName => "UITamerSkillMenu"; // Compact partner skill screen
    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass) // Resolve details
    {
        nuint address = Resolver.ByStrings("UITamerSkillMenu.Detail", "textSkillName", "ui_kizunaskill_0010"); // Text-filled detail writer
        if (address == 0) return false; // Missing writer disables skill details
        _detailHook = hooks.CreateHook<DetailDelegate>(SetDetail, (long)address); _detailHook.Activate(); _detailHook.Enable(); // Observe detail cache only
        return true; // Detail capture installed
    }
    protected override void OnInitialize(nint menu) // Own the current skill detail object
    {
        // Drops any earlier capture for this detail object, so nothing is read until the native
        // writer fills it again for this menu.
        if (Memory.Pointer(menu, 0xc8, out var detail, "skills.detail")) { _owners[menu] = detail; _details.Remove(detail); } // Skip any stale value
    }
    protected override void OnDestroy(nint menu) // Release skill state
    {
        if (_owners.Remove(menu, out var detail)) _details.Remove(detail); // Leave shared objects intact
    }
    private void SetDetail(nint detail, int node, byte discovered, byte learned) // Seal fully populated detail
    {
        // The original runs first so the text nodes are written before the state is recorded.
        _detailHook.OriginalFunction(detail, node, discovered, learned); // Preserve native behavior first
        // Only details owned by an open menu are recorded. The node must be positive and both
        // flags exactly 0 or 1; otherwise the previous entry stays.
        try { if (_owners.ContainsValue(detail) && node > 0 && discovered <= 1 && learned <= 1) _details[detail] = new(node, discovered != 0, learned != 0); } // Keep immutable completion
        catch (Exception exception) { Memory.Fail("skills.detailCapture: " + exception.Message); } // One failure per object path
    }
    protected override Reading Capture(nint menu) // Category in mode 4, tree plus detail in mode 5
    {
        if (!Memory.State(menu, 0x98, out int mode) || (mode != 4 && mode != 5)) return null; // Only normal skill screens
        // Exactly five categories with the index in 0..4 keeps the pointer slot within five
        // entries; index 3 reads offset 0x38.
        if (!Memory.Pointer(menu, 0xc0, out nint categories, "skills.categories") || !Memory.Pointer(categories, 0x48, out nint categoryList, "skills.categoryList") || !Memory.Cursor(categoryList, out int categoryIndex, out int categoryCount, out _, "skills.categoryCursor") || categoryCount != 5 || categoryIndex < 0 || categoryIndex > 4 || !Memory.Pointer(categories, 0x20 + categoryIndex * 8, out nint categoryCell, "skills.categoryCell")) return null; // Native category must also be valid
        string category = NativeMenuText.Part(Memory, categoryCell, "textName"); if (category.Length == 0) { Memory.Fail("skills.categoryName"); return null; } // Require a complete locale name
        // Refreshed on every capture in either mode, paired with the Volatile.Read in OnFrame.
        Volatile.Write(ref _stats, ReadStats(categories)); string backText = MenuText.Common(100013);
        // Keyed by category index, so moving between categories produces a new reading.
        if (mode == 4) return new("skills", categoryIndex.ToString(), backText, Join(category, MenuText.Position(categoryIndex, categoryCount)), "categories", "", ""); // No localized card separators
        // Column is limited to 0..9 and spoken one-based below.
        if (!Memory.Pointer(menu, 0xd0, out nint tree, "skills.tree") || !Memory.Pointer(menu, 0xc8, out nint detailContainer, "skills.detail") || !Memory.Read<byte>(tree, 0x659, out byte specialSelected, "skills.specialSelection") || !Memory.Read<int>(tree, 0x610, out int column, "skills.treeColumn") || column < 0 || column > 9) return null; // Special and paged cells share state
        int node;
        // The special cell carries its own node, so the flag at 0x659 chooses which object
        // supplies it.
        if (specialSelected != 0) { if (!Memory.Pointer(tree, 0x68, out nint special, "skills.specialCell") || !Memory.Read<int>(special, 0x94, out node, "skills.specialNode")) return null; }
        else if (!Memory.Pointer(tree, 0x5d8, out nint treeList, "skills.treeList") || !Memory.Cursor(treeList, out _, out _, out nint selected, "skills.treeCursor") || selected == 0 || !Memory.Read<byte>(selected, 0x09, out byte empty, "skills.emptyCell") || empty != 0 || !Memory.Read<int>(selected, 0x0c, out node, "skills.node")) return null; // Empty padding is silent
        // The detail must describe the node under the cursor; otherwise its text could belong to
        // the previous cell.
        if (!_details.TryGetValue(detailContainer, out Detail detail) || detail.Node != node) { Memory.Fail("skills.selectedDetailPending"); return null; } // Prevent stale mixed announcements
        string skill = NativeMenuText.Part(Memory, detailContainer, "textSkillName"), description = NativeMenuText.Part(Memory, detailContainer, "textDetail");
        if (skill.Length == 0) { Memory.Fail("skills.name"); return null; } // Current skill name is required
        // Learned uses shared text and undiscovered uses the locked text. Discovered but unlearned
        // starts empty and may become the insufficient-points state.
        string state = detail.Learned ? MenuText.Common(11300) : !detail.Discovered ? ModText.Get("SkillLocked") : "", cost = ""; // Only two states use shared text
        if (!detail.Learned)
        {
            // A nonzero byte here means the detail shows no point cost.
            if (!Memory.Read<byte>(detailContainer, 0x47, out byte noCost, "skills.noCost")) return null; // Rank-gated skills omit points
            // The cost is spoken whenever shown, but compared only for discovered skills. Need
            // "1,200" parses as 1200; with available "800" the state becomes insufficient. An
            // empty shared text keeps the state unchanged.
            if (noCost == 0) { string need = NativeMenuText.Part(Memory, detailContainer, "textBpNum"); cost = Join(NativeMenuText.Part(Memory, detailContainer, "textBp"), need); if (detail.Discovered) { if (int.TryParse(need, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out int required) && required >= 0 && int.TryParse(NativeMenuText.Part(Memory, categories, "textBpNum"), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out int available) && available >= 0) { string insufficient = MenuText.Common(1316); if (available < required && insufficient.Length > 0) state = ModText.Format("SkillInsufficientPoints", insufficient); } else Memory.Fail("skills.pointAmounts"); } } // Absent native wording is silence
        }
        // Column 0 is spoken as position 1.
        return new("skills", node.ToString(), backText, Join(skill, state, cost, description, ModText.Format("SkillTreePosition", column + 1)), "tree:" + categoryIndex, category, ""); // No extra separators around missing parts
    }
    private string ReadStats(nint categories) // Rank, experience, and points sideboard
    {
        string Read(string node) => NativeMenuText.Part(Memory, categories, node);
        string rank = Read("textRankNumTop"), rankTotal = Read("textRankNumBottom"), points = Read("textBpNum");
        // An empty result makes the L3 press speak nothing.
        if (rank.Length == 0 || rankTotal.Length == 0 || points.Length == 0) return ""; // Rank and points are the sideboard
        string experience = Read("textExpNumTop"), experienceTotal = Read("textExpNumBottom"), experienceText = TextProcessor.Process(Read("textExp")); string progress = "";
        // For example, "120" and "500" fill the list-position format.
        if (experienceText.Length > 0 && experience.Length > 0 && experienceTotal.Length > 0) progress = experienceText + " " + ModText.Format("ListPosition", experience, experienceTotal);
        else Memory.Fail("skills.rankProgress"); // Skip unpaired value
        return Join(Join(Read("textRank"), ModText.Format("ListPosition", rank, rankTotal)), progress, Join(Read("textBp"), points)); // Each filled pair remains
    }
    public override void OnFrame() // Gamepad-only readout
    {
        // IsOpen going false releases the claim; Dispose releases it too.
        base.OnFrame(); InputInjection.ClaimL3(InputInjection.L3Owner.AgentSkills, IsOpen); // Claim L3 while the screen is open
        bool held = IsOpen && SDLController.IsAvailable && SDLController.IsButtonHeld(7); // No keyboard or menu binding
        // Edge-triggered: speaks once per press, not on every frame while the button is held.
        if (held && !_previousL3) { string stats = Volatile.Read(in _stats); if (stats.Length > 0) SpeechManager.Instance?.Speak(stats, interrupt: true); } // Speak only on press
        _previousL3 = held;
    }
    /// <summary>
    /// Clearing the snapshot keeps a later press from speaking stale stats.
    /// </summary>
    public override void Dispose() { base.Dispose(); _detailHook?.Disable(); InputInjection.ClaimL3(InputInjection.L3Owner.AgentSkills, false); Volatile.Write(ref _stats, ""); }
    private sealed record Detail(int Node, bool Discovered, bool Learned); // Completed native detail state
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void DetailDelegate(nint detail, int node, byte discovered, byte learned); // Native detail writer signature
}
