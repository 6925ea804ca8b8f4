/*
 * Locates the native functions behind the music settings menu and its evolution route inside the
 * loaded game image, and returns them as records, or null when a check fails. Resolve starts from
 * class and string anchors and narrows candidate functions by the addresses they reference. It
 * then picks functions by their exact call count and checks that specific call slots agree across
 * functions. ResolveEvolution needs the Menu from Resolve, because it searches the route's
 * functions for song-state calls. A failed check returns null rather than a partial record.
 */
namespace EVROTEC.Accessibility.Core;

internal static class NativeMusicAnchors
{
    internal static Menu? Resolve()
    {
        var music=Resolver.Class(Resolver.Ui("UIBGMSettingMenu"));
        var categories=NativeOptionsAnchors.ResolveCategory(true);var drawing=categories==null?null:NativeOptionsAnchors.ResolveDrawing(categories);
        var componentList=Resolver.Class(".?AV?$CUIComponentList@VUIBGMListParts@ui@@@ui@@");var payload=Resolver.Class(".?AUListData@UIBGMListParts@ui@@");
        // Every anchor must resolve and convert to an RVA before any function search starts. The
        // constructor RVA comes from the music class's virtual slot at index 2.
        if(music==null||categories==null||drawing==null||componentList==null||payload==null||!GameImage.TryToRva(music.Virtual(2),out var constructor)||!GameImage.TryToRva(componentList.Vftable,out var componentListRva)||!GameImage.TryToRva(payload.Vftable,out var payloadRva))return null;
        var setup=Resolver.FunctionsUsing("bgm_setting_list");if(setup==null)return null;
        // The list builder must be the single function that both uses the "bgm_setting_list"
        // string and references both vftable RVAs.
        var builder=NativeOptionsAnchors.Unique("music.listBuilder",setup.Intersect(GameImage.FunctionsReferencing(componentListRva)).Intersect(GameImage.FunctionsReferencing(payloadRva)));
        var buildCalls=NativeOptionsAnchors.Calls(builder,40,"music.listBuilderCalls");if(buildCalls==null)return null;
        var menuFunctions=GameImage.ReferencedFunctions(constructor);
        // Among the functions referenced from the constructor, the category and song state
        // handlers differ only by call count: exactly 14 versus exactly 30. Each must also contain
        // the builder's call at index 3.
        var categoryState=NativeOptionsAnchors.Unique("music.categoryState",menuFunctions.Where(fn=>{var calls=NativeOptionsAnchors.CallSequence(GameImage.ToVa(fn));return calls.Length==14&&calls.Contains(buildCalls[3]);}));
        var songState=NativeOptionsAnchors.Unique("music.songState",menuFunctions.Where(fn=>{var calls=NativeOptionsAnchors.CallSequence(GameImage.ToVa(fn));return calls.Length==30&&calls.Contains(buildCalls[3]);}));
        var stateCalls=NativeOptionsAnchors.Calls(categoryState,14,"music.categoryStateCalls");var songCalls=NativeOptionsAnchors.Calls(songState,30,"music.songStateCalls");var renderCalls=NativeOptionsAnchors.Calls(categories.Renderer,23,"music.categoryRenderCalls");var help=Resolver.ByStrings("music.helpFormatter","help_bgm_01","help_bgm_06","help_message");
        var heading=NativeMusicHeading.Resolve(builder);
        // These cross-checks tie the pieces together. Both state handlers must share their calls
        // at indexes 0, 1 and 4. State slot 10 must equal the drawing's Sound, and render slot 9
        // must equal builder slot 6. A single mismatch rejects the whole menu.
        if(stateCalls==null||songCalls==null||renderCalls==null||help==0||heading==null||stateCalls[0]!=songCalls[0]||stateCalls[1]!=songCalls[1]||stateCalls[4]!=songCalls[4]||stateCalls[7]!=buildCalls[3]||songCalls[7]!=buildCalls[3]||stateCalls[11]!=songCalls[3]||stateCalls[10]!=drawing.Sound||renderCalls[9]!=buildCalls[6])return null;
        return new Menu(music,categories,drawing,componentList.Vftable,payload.Vftable,builder,categoryState,songState,help,buildCalls,stateCalls,songCalls,renderCalls,heading);
    }

    internal static Evolution? ResolveEvolution(Menu music)
    {
        var route=Resolver.Class(Resolver.Ui("UIEvolutionMenu"));
        if(route==null||!GameImage.TryToRva(route.Virtual(2),out var initialize))return null;
        // The initializer must make exactly 39 calls. Its slot 10 later gives the direction
        // function and slot 11 gives the cleanup.
        var initializeCalls=NativeOptionsAnchors.Calls(route.Virtual(2),39,"music.evolutionInitializeCalls");if(initializeCalls==null)return null;
        var routeFunctions=GameImage.ReferencedFunctions(initialize);
        // Start and finish are found among the initializer's referenced functions. Start has 13
        // calls and contains song-state call 19; finish has 14 calls and contains song-state call
        // 28.
        var start=NativeOptionsAnchors.Unique("music.evolutionStart",routeFunctions.Where(fn=>{var calls=NativeOptionsAnchors.CallSequence(GameImage.ToVa(fn));return calls.Length==13&&calls.Contains(music.SongCalls[19]);}));
        var finish=NativeOptionsAnchors.Unique("music.evolutionFinish",routeFunctions.Where(fn=>{var calls=NativeOptionsAnchors.CallSequence(GameImage.ToVa(fn));return calls.Length==14&&calls.Contains(music.SongCalls[28]);}));
        var startCalls=NativeOptionsAnchors.Calls(start,13,"music.evolutionStartCalls");var finishCalls=NativeOptionsAnchors.Calls(finish,14,"music.evolutionFinishCalls");if(startCalls==null||finishCalls==null||!GameImage.TryToRva(initializeCalls[10],out var direction))return null;
        // The start function's call at index 11 is the direction start, which must make 17 calls.
        var directionCalls=NativeOptionsAnchors.Calls(startCalls[11],17,"music.directionStartCalls");
        var directionFunctions=GameImage.ReferencedFunctions(direction);
        // The first and second stages are told apart only by call counts of 8 and 6.
        var first=NativeOptionsAnchors.Unique("music.firstStage",directionFunctions.Where(fn=>NativeOptionsAnchors.CallSequence(GameImage.ToVa(fn)).Length==8));
        var second=NativeOptionsAnchors.Unique("music.secondStage",directionFunctions.Where(fn=>NativeOptionsAnchors.CallSequence(GameImage.ToVa(fn)).Length==6));
        var firstCalls=NativeOptionsAnchors.Calls(first,8,"music.firstStageCalls");var secondCalls=NativeOptionsAnchors.Calls(second,6,"music.secondStageCalls");var cleanup=NativeOptionsAnchors.CallSequence(initializeCalls[11]);
        // Both stages must reach the same function: first-stage slot 3 must equal second-stage
        // slot 5.
        if(directionCalls==null||firstCalls==null||secondCalls==null||cleanup.Length==0||firstCalls[3]!=secondCalls[5])return null;
        // The transition must call what the direction start calls at slot 10. The cleanup's slot 5
        // must equal the transition's slot 5.
        var transitionCalls=NativeOptionsAnchors.Calls(firstCalls[3],20,"music.secondStageTransitionCalls");var cleanupCalls=NativeOptionsAnchors.Calls(cleanup[0],8,"music.directionCleanupCalls");if(transitionCalls==null||cleanupCalls==null||transitionCalls[12]!=directionCalls[10]||cleanupCalls[5]!=transitionCalls[5])return null;
        // directionCalls[10] is stored as PlayCue, and startCalls[11] is stored as Start.
        return new Evolution(route,start,finish,startCalls[11],firstCalls[3],cleanup[0],first,second,directionCalls[10],directionCalls);
    }

    internal sealed record Menu(GameClass Class,NativeOptionsAnchors.Category Categories,NativeOptionsAnchors.Drawing Drawing,nuint ListComponent,nuint ListPayload,nuint Builder,nuint CategoryState,nuint SongState,nuint HelpFormatter,nuint[] BuildCalls,nuint[] CategoryCalls,nuint[] SongCalls,nuint[] CategoryRenderCalls,NativeMusicHeading.Site Heading);
    internal sealed record Evolution(GameClass Class,nuint ParentStart,nuint ParentFinish,nuint Start,nuint SecondStage,nuint Cleanup,nuint FirstStageCallback,nuint SecondStageCallback,nuint PlayCue,nuint[] StartCalls);
}
