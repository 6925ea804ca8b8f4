/*
 * Locates native option-menu functions and vtables in the game image, starting from RTTI class
 * names and referenced strings and narrowing candidates by who references or calls whom and by the
 * exact number of distinct direct call targets each function has. ResolveItems must succeed before
 * ResolveMenu, because the menu's state functions are cross-checked against the value-input calls.
 * ResolveCategory feeds ResolveDrawing, and both feed Bind, which turns raw addresses into
 * callable delegates. Every step demands exactly one match or an exact call count; any deviation
 * logs a reason and yields null or 0.
 */
using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Core;

/// <summary>Resolves the native option tables from RTTI and callable roles.</summary>
internal static class NativeOptionsAnchors
{
    /// <summary>
    /// Four state functions, each kept with its ordered sequence of distinct call targets, which
    /// later code indexes into.
    /// </summary>
    internal sealed record Menu(nuint CategoryState, nuint ItemState, nuint DialogState, nuint InfoState,
        nuint[] CategoryCalls, nuint[] ItemCalls, nuint[] DialogCalls, nuint[] InfoCalls);
    internal sealed record Items(nuint Component, nuint Payload, nuint Builder, nuint Renderer, nuint ValueInput,
        nuint[] BuildCalls, nuint[] RenderCalls, nuint[] InputCalls);
    internal sealed record Category(nuint Component, nuint Payload, nuint Builder, nuint Renderer, nuint Deselect, nuint Mouse);
    internal sealed record Drawing(nuint Controller, nuint ControllerConstructor, nuint Allocate, nuint Append,
        nuint Animate, nuint ModelVisible, nuint TextVisible, nuint SetText, nuint Sound, nuint Move);

    /// <summary>
    /// Candidates are the functions referenced from the function returned by options.Virtual(2).
    /// They are told apart by call count: 29 for category, 55 for item, 13 for dialog and 22 for
    /// info. The dialog and info candidates are further narrowed by which already-resolved calls
    /// they contain.
    /// </summary>
    internal static Menu? ResolveMenu(GameClass options, Items items)
    {
        if (!GameImage.TryToRva(options.Virtual(2), out var reset)) return null;
        var parents = GameImage.ReferencedFunctions(reset);
        var category = Unique("options.categoryState", parents.Where(fn => CallSequence(GameImage.ToVa(fn)).Length == 29));
        var item = Unique("options.itemState", parents.Where(fn => CallSequence(GameImage.ToVa(fn)).Length == 55));
        var categoryCalls = Calls(category, 29, "options.categoryStateCalls");
        var itemCalls = Calls(item, 55, "options.itemStateCalls");
        if (categoryCalls is null || itemCalls is null) return null;
        var dialog = Unique("options.dialogState", parents.Where(fn =>
        {
            var calls = CallSequence(GameImage.ToVa(fn));
            return calls.Length == 13 && calls.Contains(categoryCalls[4]);
        }));
        var dialogCalls = Calls(dialog, 13, "options.dialogStateCalls");
        // Consistency check across the two resolvers. The category state's first two calls must
        // equal the value input's calls at indices 1 and 2. The item state must share those first
        // two calls, and its third call must equal the category's 16th (index 15). Any mismatch
        // disables the whole menu.
        if (dialogCalls is null || categoryCalls[0] != items.InputCalls[1] || categoryCalls[1] != items.InputCalls[2]
            || itemCalls[0] != categoryCalls[0] || itemCalls[1] != categoryCalls[1] || itemCalls[2] != categoryCalls[15])
        { Logger.Log("NativeOptions", "options.stateCallGraphMismatch; disabled"); return null; }
        var info = Unique("options.infoState", parents.Where(fn =>
        {
            var calls = CallSequence(GameImage.ToVa(fn));
            return calls.Length == 22 && calls.Contains(items.Builder) && calls.Contains(categoryCalls[1]);
        }));
        var infoCalls = Calls(info, 22, "options.infoStateCalls");
        return infoCalls is null ? null : new(category, item, dialog, info, categoryCalls, itemCalls, dialogCalls, infoCalls);
    }

    /// <summary>
    /// The builder is the single function that references both the component vftable and the
    /// list-data vftable. The renderer is the single builder-referenced function with exactly 50
    /// calls.
    /// </summary>
    internal static Items? ResolveItems()
    {
        var component = Resolver.Class(".?AV?$CUIComponentList@VUIOptionListParts@ui@@@ui@@"); var payload = Resolver.Class(".?AUListData@UIOptionListParts@ui@@");
        if (component is null || payload is null || !GameImage.TryToRva(component.Vftable, out var b) || !GameImage.TryToRva(payload.Vftable, out var p)) return null;
        var builder = Unique("options.itemsBuilder", GameImage.FunctionsReferencing(b).Intersect(GameImage.FunctionsReferencing(p)));
        var buildCalls = Calls(builder, 41, "options.itemsBuilderCalls");
        if (buildCalls is null || !GameImage.TryToRva(builder, out var buildRva)) return null;
        var renderer = Unique("options.itemsRenderer", GameImage.ReferencedFunctions(buildRva).Where(fn => CallSequence(GameImage.ToVa(fn)).Length == 50));
        var renderCalls = Calls(renderer, 50, "options.itemsRendererCalls");
        // Indices 31 and 32 depend on the order CallSequence produces. They are taken as the input
        // routine and the value getter used to find valueInput.
        if (renderCalls is null || !GameImage.TryToRva(renderCalls[31], out var input) || !GameImage.TryToRva(renderCalls[32], out var valueGet)) return null;
        var valueInput = Unique("options.valueInput", GameImage.FunctionsCalling(input).Where(fn =>
        {
            var calls = CallSequence(GameImage.ToVa(fn));
            // valueGet is converted back to a virtual address because CallSequence returns virtual
            // addresses, while FunctionsCalling works on RVAs.
            return calls.Length == 21 && calls.Contains(GameImage.ToVa(valueGet));
        }));
        var inputCalls = Calls(valueInput, 21, "options.valueInputCalls");
        return inputCalls is null ? null : new(component.Vftable, payload.Vftable, builder, renderer, valueInput, buildCalls, renderCalls, inputCalls);
    }

    /// <summary>
    /// music selects the BGM category parts instead of the general option category parts. The rest
    /// of the search is identical for both.
    /// </summary>
    internal static Category? ResolveCategory(bool music)
    {
        var prefix = music ? "UIBGMCategoryParts" : "UIOptionCategoryParts";
        var component = Resolver.Class(".?AV?$CUIComponentList@V" + prefix + "@ui@@@ui@@"); var payload = Resolver.Class(".?AUListData@" + prefix + "@ui@@");
        if (component is null || payload is null || !GameImage.TryToRva(component.Vftable, out var c) || !GameImage.TryToRva(payload.Vftable, out var p)) return null;
        var builder = Unique(prefix + ".Build", GameImage.FunctionsReferencing(c).Intersect(GameImage.FunctionsReferencing(p)));
        if (builder == 0 || !GameImage.TryToRva(builder, out var buildRva)) return null;
        var builderFunctions = GameImage.ReferencedFunctions(buildRva);
        var selectFrame = Resolver.FunctionsUsing("ui_digivice_option_catList_cell_selectFrame");
        if (selectFrame is null) return null;
        // The renderer is the builder-referenced function that also uses the selectFrame string.
        var renderer = Unique(prefix + ".Render", builderFunctions.Intersect(selectFrame));
        // Deselect must be the only other builder-referenced function. If the renderer failed and
        // is 0, this filter excludes nothing, so it fails too unless exactly one function is
        // referenced.
        var deselect = Unique(prefix + ".Deselect", builderFunctions.Where(fn => GameImage.ToVa(fn) != renderer));
        var rows = Resolver.FunctionsUsing("cell_pos%02d");
        if (rows is null) return null;
        // Setup is the single function that both calls the builder and uses the "cell_pos%02d"
        // string. Mouse must be the only function that setup references.
        var setup = Unique(prefix + ".Setup", GameImage.FunctionsCalling(buildRva).Intersect(rows));
        if (setup == 0 || !GameImage.TryToRva(setup, out var setupRva)) return null;
        var setupFunctions = GameImage.ReferencedFunctions(setupRva);
        var mouse = Unique(prefix + ".Mouse", setupFunctions);
        return renderer == 0 || deselect == 0 || mouse == 0 ? null : new(component.Vftable, payload.Vftable, builder, renderer, deselect, mouse);
    }

    /// <summary>
    /// Every address here is taken by fixed index from call sequences whose lengths were checked
    /// first. For example, Append is the seventh call of the function found at builder[5], and the
    /// constructor is the second call of builder[4].
    /// </summary>
    internal static Drawing? ResolveDrawing(Category category)
    {
        var builder = Calls(category.Builder, 13, "category.builderCalls");
        var renderer = Calls(category.Renderer, 23, "category.rendererCalls");
        var mouse = Calls(category.Mouse, 7, "category.mouseCalls");
        if (builder is null || renderer is null || mouse is null) return null;
        var install = Calls(builder[5], 8, "category.installCalls");
        if (install is null) return null;
        var controller = Resolver.Class(Resolver.Global("CListDispManager"));
        if (controller is null) return null;
        var construct = Calls(builder[4], 2, "category.initializeCalls");
        if (construct is null) return null;
        var constructor = construct[1];
        return new(controller.Vftable, constructor, builder[1], install[6], renderer[2], renderer[3], renderer[4],
            renderer[10], renderer[16], mouse[3]);
    }

    /// <summary>
    /// Component, payload, controller and the four category functions pass through as raw
    /// addresses. Only the drawing helpers become delegates.
    /// </summary>
    internal static NativeCategoryList.Bindings Bind(Category c, Drawing d) => new(c.Component, c.Payload, d.Controller,
        c.Builder, c.Renderer, c.Deselect, c.Mouse, Function<NativeCategoryList.Allocate>(d.Allocate),
        Function<NativeCategoryList.Append>(d.Append), Function<NativeCategoryList.Animation>(d.Animate),
        Function<NativeCategoryList.Visibility>(d.ModelVisible), Function<NativeCategoryList.Visibility>(d.TextVisible),
        Function<NativeCategoryList.Text>(d.SetText), Function<NativeCategoryList.Sound>(d.Sound),
        Function<NativeCategoryList.Move>(d.Move));

    /// <summary>
    /// Wraps an address as a managed delegate of type T. T's signature must match the native
    /// function, since nothing checks it here.
    /// </summary>
    internal static T Function<T>(nuint address) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>((nint)address);

    /// <summary>
    /// Returns an empty array for an address outside the image, so Calls then reports 0 calls.
    /// Repeated calls to one target count once.
    /// </summary>
    internal static nuint[] CallSequence(nuint owner)
    {
        if (!GameImage.TryToRva(owner, out var rva)) return [];
        return GameImage.DirectCallSites(rva, true).Select(site => site.Target).Distinct().Select(GameImage.ToVa).ToArray();
    }

    /// <summary>
    /// On a count mismatch, reason is logged with the actual and expected counts.
    /// </summary>
    internal static nuint[]? Calls(nuint owner, int expected, string reason)
    {
        var calls = CallSequence(owner);
        if (calls.Length == expected) return calls;
        Logger.Log("NativeOptions", $"{reason}: {calls.Length} calls, expected {expected}; disabled");
        return null;
    }

    /// <summary>
    /// Duplicates are collapsed first, so a function reached along two paths still counts as one
    /// match. Zero or several matches log the count and return 0, which callers treat as failure.
    /// </summary>
    internal static nuint Unique(string name, IEnumerable<uint> functions)
    {
        var all = functions.Distinct().ToArray();
        if (all.Length == 1) return GameImage.ToVa(all[0]);
        Logger.Log("NativeOptions", $"{name}: {all.Length} matches; disabled"); return 0;
    }
}
