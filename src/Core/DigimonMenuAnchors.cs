using System.Linq;

namespace EVROTEC.Accessibility.Core;

internal static class DigimonMenuAnchors
{
    /// <summary>
    /// The label setter called by the wheel submenu builder with "textCellName".
    /// </summary>
    public static nuint WheelLabelSetter()
    {
        return Resolver.CalleeUsing("UIMenuSelectParts.SetLabel", WheelSubmenuBuilder(), "textCellName");
    }

    /// <summary>
    /// The wheel submenu builder: the callee of the wheel input handler that uses
    /// "ui_define_string", accepted only when UIMainMenuTop's vtable slot 2
    /// references that handler.
    /// </summary>
    public static nuint WheelSubmenuBuilder()
    {
        // Both strings must appear in one function; the remaining checks below confirm it belongs
        // to UIMainMenuTop.
        nuint anchor = Resolver.ByStrings("UIMainMenuTop.WheelInput",
            "info_message_lockmenu_10", "ui_define_string");

        // Class-identity check: the wheel handler must be referenced from
        // UIMainMenuTop's vtable slot 2.
        GameClass? menu = Resolver.Class(Resolver.Ui("UIMainMenuTop"));
        // The handler found by strings is trusted only when UIMainMenuTop's vtable slot 2
        // references it, which ties the anchor to that class.
        if (menu == null || !GameImage.TryToRva(menu.Virtual(2), out uint redirect) ||
            !GameImage.TryToRva(anchor, out uint wheelHandler) ||
            !GameImage.ReferencedFunctions(redirect).Contains(wheelHandler))
        {
            return 0;
        }

        return Resolver.CalleeUsing(
            "UIMainMenuTop.BuildSubmenu",
            anchor,
            "ui_define_string");
    }

    public static nuint WheelCountSetter()
    {
        // If the builder cannot be resolved it returns 0, and that 0 is passed on as the function
        // to search.
        return Resolver.CalleeUsing("UIMenuSelectParts.CreateList", WheelSubmenuBuilder(), "ui_digivice_subMenu_base08");
    }

    public static nuint StatusHeader()
    {
        return WithinCallbacks("UISetupDetail", 3, "textLvNumTopSub", "textType");
    }

    public static nuint StatusStats()
    {
        return Resolver.ByStrings("UIStatusParts.StatRow",
            "textHpNumBottom", "textHpNumAdd", "groupAnimTextEff");
    }

    public static nuint StatusExtra()
    {
        return WithinCallbacks("UISetupDetail", 4, "textTalentNum", "textAttrSkillName");
    }

    /// <summary>
    /// The single function that uses all the given strings and is reachable from the
    /// class's vtable slot 2 within the given number of direct-call levels.
    /// </summary>
    private static nuint WithinCallbacks(string className, int depth, params string[] strings)
    {
        GameClass? ui = Resolver.Class(Resolver.Ui(className));
        if (ui == null || !GameImage.TryToRva(ui.Virtual(2), out uint callbacks))
        {
            return 0;
        }

        // The result must use every string; a string no function uses empties the set and the
        // lookup returns 0.
        var matches = new HashSet<uint>(Resolver.FunctionsUsing(strings[0]) ?? new List<uint>());
        foreach (string text in strings.Skip(1))
        {
            matches.IntersectWith(Resolver.FunctionsUsing(text) ?? new List<uint>());
        }

        HashSet<uint> reachable = GameImage.ReferencedFunctions(callbacks).ToHashSet();
        uint[] frontier = reachable.ToArray();
        // A breadth-first walk over direct calls; each function is expanded once, so call cycles
        // cannot loop.
        for (int level = 0; level < depth; level++)
        {
            var next = new List<uint>();
            foreach (uint function in frontier)
            {
                foreach (uint callee in GameImage.DirectCallTargets(function))
                {
                    if (reachable.Add(callee))
                    {
                        next.Add(callee);
                    }
                }
            }

            frontier = next.ToArray();
        }

        matches.IntersectWith(reachable);
        // Zero or several candidates both fail, so a broader search never silently picks one of
        // several.
        if (matches.Count == 1)
        {
            return GameImage.ToVa(matches.Single());
        }

        Logger.Log(className, $"content anchor rejected: {matches.Count} reachable matches for {strings[0]}");
        return 0;
    }

    /// <summary>
    /// Resolves the convert menu's browse callback from the menu's vtable slot 2
    /// through a chain of sole references.
    /// </summary>
    public static nuint ConvertBrowse(GameClass menu)
    {
        // Two sole-reference steps reach the function that must call the menu's Open
        // routine; its own sole reference selects the branches. An unreachable chain
        // disables the feature.
        nuint target = SoleReference(SoleReference(menu.Virtual(2)));
        nuint groups = SoleReference(target);
        nuint descriptor = Resolver.ByStrings("UIConvertMenu.Open",
            "groupEnterPos", "groupEnterDigimonList", "groupEnterFilterIcon");

        // The target must call the Open routine found by its group strings, which confirms the
        // chain reached the convert menu.
        if ((nint)target == 0 || (nint)descriptor == 0 ||
            !Resolver.Calls(target, descriptor) ||
            !GameImage.TryToRva(groups, out uint branches))
        {
            return 0;
        }

        // Exactly two branches, and the browse callback is the one referenced by the other.
        List<uint> callees = GameImage.ReferencedFunctions(branches);
        // A branch counts as re-entering when another branch references it; exactly one such
        // branch must exist.
        var reEntering = callees.Where(candidate =>
            callees.Any(other => other != candidate && GameImage.ReferencedFunctions(other).Contains(candidate)))
            .ToArray();
        if (callees.Count != 2 || reEntering.Length != 1)
        {
            Logger.Log("UIConvertMenu", "disabled: enter/tutorial/browse graph is not unique");
            return 0;
        }

        nuint browse = GameImage.ToVa(reEntering[0]);
        Logger.Log("UIConvertMenu", $"browse callback resolved through RTTI state graph: 0x{browse:X}");
        return browse;
    }

    private static nuint SoleReference(nuint function)
    {
        if ((nint)function == 0 || !GameImage.TryToRva(function, out uint rva))
        {
            return 0;
        }

        List<uint> references = GameImage.ReferencedFunctions(rva);
        // More than one reference is as unusable as none, since picking one would be a guess.
        if (references.Count != 1)
        {
            Logger.Log("DigimonMenuAnchors", $"callback graph rejected: {references.Count} references in 0x{function:X}");
            return 0;
        }

        return GameImage.ToVa(references[0]);
    }
}
