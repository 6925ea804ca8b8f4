/*
 * Turns the native menu named by ClassName into readings by following pointer chains at fixed
 * offsets through the Memory helpers, treating any failed read as "nothing to report".
 * ResolveContent first locates a function address through string references and the call graph,
 * and Details compares that address against the detail screen's state pointer to recognise the
 * browse state. OnInitialize registers two objects per menu with DigimonStatusCapture and
 * OnDestroy unregisters them, with _resistances tracking which objects belong to which menu.
 * Capture reads the list at screen state 3 and the detail pages at state 4, while ObserveScreens
 * closes screens when the state moves to 3 or 5.
 */
using System.Linq;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class FieldGuideHandler : NativeMenuHandler
{
    /// <summary>
    /// Zero until ResolveContent resolves it; Details returns null while it is zero.
    /// </summary>
    private nuint _detailBrowse;
    /// <summary>
    /// Per menu pointer, the objects registered in OnInitialize, kept so that OnDestroy can
    /// unregister exactly those.
    /// </summary>
    private readonly Dictionary<nint, nint[]> _resistances = new();
    protected override string ClassName => "UIDigipedia";

    /// <summary>
    /// Finds the function that references both strings, requires some function referenced from the
    /// menu's virtual slot 2 to call it directly, then follows two single-reference steps upward;
    /// any missing link, or more than one candidate at either step, returns 0.
    /// </summary>
    internal static nuint DetailBrowse(GameClass menu)
    {
        if (!GameImage.TryToRva(Resolver.ByStrings("FieldGuide.OpenDetail", "groupEnterReferenceNum", "groupEnterSkillDetail"), out uint opening)
            || !GameImage.TryToRva(menu.Virtual(2), out var key)
            || !GameImage.ReferencedFunctions(key).Any(fn => GameImage.DirectCallTargets(fn).Contains(opening))) return 0;
        var found = GameImage.ReferencedFunctions(opening);
        if (found.Count != 1) return 0;
        var store = GameImage.ReferencedFunctions(found[0]);
        return store.Count != 1 ? 0 : GameImage.ToVa(store[0]);
    }

    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass)
    {
        _detailBrowse = DetailBrowse(gameClass);
        // Short-circuits, so DigimonStatusCapture is not initialised when the address cannot be
        // resolved.
        return _detailBrowse != 0 && DigimonStatusCapture.Initialize(hooks);
    }

    protected override void OnInitialize(nint menu)
    {
        // Clearing first means that initialising the same menu twice unregisters the earlier pair
        // instead of registering duplicates.
        OnDestroy(menu);
        if (!Memory.Pointer(menu, 168, out var summaryScreen, "guide.initialSummary")
            || !Memory.Pointer(summaryScreen, 56, out var preview, "guide.initialPreview")
            || !Memory.Pointer(menu, 176, out var detailScreen, "guide.initialDetail")
            || !Memory.Pointer(detailScreen, 72, out var pages, "guide.initialPages")
            || !Memory.Pointer(pages, 56, out var status, "guide.initialStatus")
            || !Memory.Pointer(status, 32, out var parameters, "guide.initialParameters")) return;
        // One object comes from the summary screen's preview and the other from the detail
        // screen's status parameters; each is registered with the same offsets, 56 and 112.
        _resistances[menu] = [preview, parameters];
        foreach (var data in _resistances[menu])
            DigimonStatusCapture.Instance?.RegisterResistances(data, 56, 112);
    }

    protected override void OnDestroy(nint menu)
    {
        // A menu that was never registered returns here without touching the capture.
        if (!_resistances.Remove(menu, out var texts)) return;
        foreach (var data in texts) DigimonStatusCapture.Instance?.ForgetResistances(data);
    }

    protected override void ObserveScreens(nint menu)
    {
        // The detail screen closes from its own buttons, and it overlays the page below — Escape
        // elsewhere has to discard it too (state 5: the whole encyclopedia closing).
        if (!Memory.Read(menu, 120, out int state, "guide.screenState")) return;
        // State 3 closes only the detail screen, state 5 also closes the root screen, and any
        // other state closes nothing.
        if (state is 3 or 5) CloseScreen(menu, "detail");
        if (state == 5) CloseScreen(menu, "");
    }

    protected override Reading? Capture(nint menu)
    {
        // Nothing is read while the state cannot be read or the background is covered.
        if (!Memory.State(menu, 120, out int state)) return null;
        if (MenuHandler.IsBackgroundCovered) return null;
        if (state == 4) return Details(menu);
        // The list path requires state 3 and a non-zero input byte on the list, so a list that is
        // not taking input reports nothing.
        if (state != 3 || !Memory.Pointer(menu, 144, out var header, "guide.header")
            || !Memory.Pointer(menu, 160, out var list, "guide.list")
            || !Memory.Read(list, 641, out byte armed, "guide.listInput") || armed == 0
            || !Memory.Pointer(list, 472, out var component, "guide.component")
            || !Memory.Cursor(component, out int index, out int count, out var metrics, "guide.cursor")) return null;
        var title = NativeMenuText.Part(Memory, header, "textTitle", 40);
        var sort = NativeMenuText.Part(Memory, list, "textSort", 24);
        // An empty list still reports the title and the sort text under the key "empty".
        if (count == 0) return new Reading("guide", "empty", title, "", "", "", sort);
        if (!Memory.Read(metrics, 8, out int id, "guide.id")
            || !Memory.Read(metrics, 12, out ushort known, "guide.known")
            || !Memory.Pointer(menu, 168, out var summary, "guide.summary")) return null;
        var name = NativeMenuText.Part(Memory, summary, "textName", 48);
        // Bits 0 and 2 mark a summary that must show a name: known = 4 gives 4 & 5 = 4, so the
        // name is required, while known = 2 gives 0, so an empty name is accepted and
        // classification is skipped.
        if ((known & 5) != 0 && name.Length == 0) { Memory.Fail("guide.name"); return null; }
        var reference = Join(NativeMenuText.Part(Memory, summary, "textReference", 48),
            NativeMenuText.Part(Memory, summary, "textReferenceNum", 48));
        var classification = "";
        // Shown only for summaries with their data loaded — unavailable entries never load it.
        if ((known & 5) != 0)
        {
            if (!Memory.Read(summary, 217, out byte populated, "guide.summaryPopulated") || populated == 0
                || !Memory.Pointer(summary, 56, out var preview, "guide.previewParameters")) return null;
            classification = Classification(preview);
        }
        // The key is the entry id, so moving to a different entry produces a different key.
        return new("guide", id.ToString(), title,
            Join(name, reference, classification, MenuText.Position(index, count)), "", "", sort);
    }

    /// <summary>
    /// Returns a reading only when the detail screen is in the resolved browse state, the record
    /// index lies inside the record vector and the pages show that same record, so stale pages are
    /// not spoken.
    /// </summary>
    private Reading? Details(nint menu)
    {
        if (!Memory.Pointer(menu, 176, out var screen, "guide.detail")
            || !Memory.Read(screen, 8, out nuint state, "guide.detailState")
            || state != _detailBrowse || _detailBrowse == 0
            || !Memory.Vector(screen, 464, 8, 4096, out var records, out int count, "guide.records")
            || !Memory.Read(screen, 488, out int recordIndex, "guide.recordIndex")
            || recordIndex < 0 || recordIndex >= count
            || !Memory.Pointer(records, recordIndex * 8, out var record, "guide.record")
            || !Memory.Read(record, 0, out int id, "guide.recordId")
            || !Memory.Pointer(screen, 72, out var pages, "guide.pages")
            || !Memory.Read(pages, 84, out int page, "guide.page") || page is < 0 or > 3
            || !Memory.Pointer(pages, 176, out var shown, "guide.shownRecord") || shown != record
            || !Memory.Pointer(pages, 48, out var tabs, "guide.tabs")
            || !Memory.Pointer(pages, 56, out var status, "guide.status")
            || !Memory.Read(status, 57, out byte statusPopulated, "guide.statusPopulated") || statusPopulated == 0
            || !Memory.Pointer(status, 32, out var parameters, "guide.parameters")) return null;
        var tab = NativeMenuText.Part(Memory, tabs, "textTabName", 24);
        var name = NativeMenuText.Part(Memory, status, "textName", 24);
        // Both caption parts must be non-empty; otherwise the failure is reported through
        // Memory.Fail.
        if (name.Length == 0 || tab.Length == 0) { Memory.Fail("guide.detailCaption"); return null; }
        var level = NativeMenuText.Part(Memory, parameters, "textLvNum", 40);
        // Paired with IntroductionKey "id:level", so the introduction changes key when the record
        // or its level changes.
        var introduction = Join(name, Stats(parameters));
        var detail = "";
        var key = id.ToString();
        var position = page.ToString();
        // Example on the skills page: id 42, group 1 and skill 2 give the key "42:1:2" and the
        // position "0:1".
        if (page == 0)
        {
            // The skill grid is only read while it's the focused child.
            if (!Memory.Read(pages, 80, out byte focused, "guide.skillsFocused")) return null;
            if (focused != 0)
            {
                if (!Memory.Pointer(parameters, 408, out var skills, "guide.skills")
                    || !Memory.Jagged(skills, 2, out int group, out var cells, "guide.skillGroup")
                    || !Memory.Cursor(cells, out int skillIndex, out int skillCount, out var skillMetrics, "guide.skillCursor")
                    || skillIndex is < 0 or > 3
                    || !Memory.Pointer(parameters, (group == 0 ? 200 : 232) + skillIndex * 8, out var skill, "guide.skillCell")) return null;
                tab = Join(tab, NativeMenuText.Part(Memory, parameters, group == 0 ? "textIndex00" : "textIndex01", 24));
                position += ":" + group;
                var description = "";
                if (!Memory.Read(screen, 514, out byte described, "guide.skillDescription")) return null;
                if (described != 0) description = NativeMenuText.Part(Memory, screen, "textSkillDetail", 96);
                // The SP label and value are added only for group 1.
                if (described != 0 && group == 1)
                    description = Join(description, NativeMenuText.Part(Memory, screen, "textSp", 96),
                        NativeMenuText.Part(Memory, screen, "textSpNum", 96));
                detail = Join(SkillCell(skill, group), description, MenuText.Position(skillIndex, skillCount));
                key += ":" + group + ":" + skillIndex;
            }
        }
        else if (page is 1 or 2)
        {
            // The evolution pane's direction has to match the page (page 1 → 0, page 2 → 1).
            if (!Memory.Pointer(pages, 64, out var evolution, "guide.evolution")
                || !Memory.Read(evolution, 248, out int direction, "guide.direction")
                || direction != page - 1
                || !Memory.Pointer(evolution, 168, out var list, "guide.evolutionList")
                || !Memory.Cursor(list, out int lineIndex, out int lines, out var metrics, "guide.evolutionCursor")) return null;
            // With no lines the detail stays empty, but the key still gains the line index.
            if (lines != 0)
            {
                if (!Memory.Pointer(evolution, 144, out var requirements, "guide.requirements")
                    || !Memory.Read(requirements, 104, out byte reqPopulated, "guide.requirementsPopulated") || reqPopulated == 0
                    || !Memory.Read(requirements, 100, out int rows, "guide.requirementCount") || rows is < 0 or > 8) return null;
                var lineParts = new List<string>
                {
                    NativeMenuText.Part(Memory, requirements, "textName", 24),
                    NativeMenuText.Part(Memory, requirements, "textKind", 24),
                    NativeMenuText.Part(Memory, requirements, "textIndex", 24),
                };
                for (int row = 0; row < rows; row++)
                {
                    if (!Memory.Pointer(requirements, 32 + row * 8, out var text, "guide.requirementLine")) return null;
                    lineParts.Add(NativeMenuText.Read(Memory, text, "textName"));
                }
                lineParts.Add(MenuText.Position(lineIndex, lines));
                detail = Join(lineParts.ToArray());
            }
            // The key becomes "id:lineIndex", separating evolution lines of the same record.
            key += ":" + lineIndex;
        }
        else
        {
            // Page 3 reads profile text as a vector of 32-byte string objects, up to 512 entries,
            // joined with spaces.
            if (!Memory.Pointer(pages, 72, out var profile, "guide.profile")
                || !Memory.Vector(profile, 200, 32, 512, out var lines, out int lineCount, "guide.profileLines"))
                return null;
            var parts = new List<string>();
            for (int i = 0; i < lineCount; i++)
            {
                var text = SafeMemory.ReadStdString(lines + i * 32, null);
                if (text == null) { Memory.Fail("guide.profileText"); return null; }
                parts.Add(text);
            }
            detail = string.Join(" ", parts).Trim();
        }
        // Screen "detail" matches the screen that ObserveScreens closes when the state leaves the
        // detail view.
        return new("guideDetail", key, "", detail, position, tab, "")
        {
            Screen = "detail", IntroductionKey = id + ":" + level, Introduction = introduction,
        };
    }

    /// <summary>
    /// Joins the two type labels with the generation label between them.
    /// </summary>
    private string Classification(nint parameters) =>
        Join(NativeMenuText.Part(Memory, parameters, "textTypeName00", 32), NativeMenuText.Part(Memory, parameters, "textGenName", 32), NativeMenuText.Part(Memory, parameters, "textTypeName01", 32));

    private string Stats(nint parameters)
    {
        // Order: level, classification, the seven stats as label and value pairs, attribute, then
        // resistance text, which is empty when no capture instance exists.
        var parts = new List<string> { Join(NativeMenuText.Part(Memory, parameters, "textLv", 40), NativeMenuText.Part(Memory, parameters, "textLvNum", 40)), Classification(parameters) };
        foreach (var stat in new[] { "Hp", "Sp", "Atk", "Def", "Int", "Mnd", "Spd" })
            parts.Add(Join(NativeMenuText.Part(Memory, parameters, "text" + stat, 24), NativeMenuText.Part(Memory, parameters, "text" + stat + "Num", 24)));
        parts.Add(Join(NativeMenuText.Part(Memory, parameters, "textAttr", 24), NativeMenuText.Part(Memory, parameters, "textAttrName", 24)));
        parts.Add(DigimonStatusCapture.Instance?.PreviewResistances(parameters) ?? "");
        return Join(parts.ToArray());
    }

    private string SkillCell(nint cell, int group)
    {
        var number = NativeMenuText.Part(Memory, cell, "textSpNum", 40);
        // Group 0 uses common text 101 as its level label instead of the cell's own, and an empty
        // number leaves the second column empty.
        var lv = group == 0 ? MenuText.Common(101) : NativeMenuText.Part(Memory, cell, "textLv", 40);
        var columns = new[] { NativeMenuText.Part(Memory, cell, "textName", 40), number.Length == 0 ? "" : Join(lv, number) };
        return Join(columns);
    }
}
