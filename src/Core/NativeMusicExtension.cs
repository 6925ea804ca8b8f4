/*
 * Adds a Digivolution music category to the game's music settings menu and ties it to the mod's
 * own setting. Create resolves every native anchor first and returns null if any is missing.
 * Install hooks the native saved-setting get, set and reset calls so category 7 reads and writes
 * Logger.Settings.DigivolutionMusicId; it also hooks help text, song state and the heading.
 * Sessions opened by Initialize and removed by Destroy track failed saves: SongState marks the
 * applying session, Save flags the failure, and Tick shows and later dismisses an error dialog.
 * Disable removes the hooks only when no menu is open and evolution music is not active.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Core;

internal sealed class NativeMusicExtension
{
    /// <summary>
    /// Category id whose saved value is served from the mod's setting instead of the game's config.
    /// </summary>
    internal const int CategoryId=7;
    /// <summary>
    /// Help id for the added category, equal to int.MinValue; the formatter hook answers it with
    /// the text for HelpKey.
    /// </summary>
    internal const int HelpId=unchecked((int)0x80000000);
    /// <summary>
    /// Help ids for rows 0 to 5 of the category list; row 6 uses HelpId instead.
    /// </summary>
    internal static readonly int[] HelpIds={90023,90024,90028,90025,90026,90027};
    private static readonly string[] Captions={"ui_bgm_0010","ui_bgm_0020","ui_bgm_0021","ui_bgm_0030","ui_bgm_0040","ui_bgm_0050"};
    /// <summary>
    /// Allocated once in unmanaged memory so one fixed UTF-8 pointer can be passed to the native
    /// text lookup.
    /// </summary>
    private static readonly IntPtr HelpKey=Marshal.StringToCoTaskMemUTF8("__evrotec_MusicHelp");
    /// <summary>
    /// Holds each extension from Create until Disable succeeds.
    /// </summary>
    private static readonly List<NativeMusicExtension> Installed=new List<NativeMusicExtension>();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SavedGet(IntPtr config,int category);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SavedSet(IntPtr config,int category,int sound);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SavedReset(IntPtr config,int category);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr HelpText(IntPtr text,int id);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr CommonText(IntPtr text,IntPtr key);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Help(IntPtr unused,int id);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr Getter();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate byte Pressed(IntPtr input,int id);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Focus(IntPtr list,byte active);

    /// <summary>
    /// PendingError means a save failed and the dialog has not been shown yet; ErrorDialog means
    /// the dialog is open.
    /// </summary>
    private sealed class Session { internal bool PendingError; internal bool ErrorDialog; }

    private readonly Dictionary<IntPtr,Session> _sessions=new Dictionary<IntPtr,Session>();
    private readonly NativeMusicAnchors.Menu _anchors;
    private readonly NativeMusicAudio _audio;
    private readonly NativeEvolutionMusic _evolution;
    private readonly NativeOptionsDialogs _dialogs;
    private readonly NativeCategoryFocus _focus=new NativeCategoryFocus();
    private readonly NativeCategoryList _categories;
    private readonly NativeMusicExtension.CommonText _common;
    private readonly NativeMusicExtension.Help _help;
    private readonly NativeMusicExtension.Getter _input;
    private readonly NativeMusicExtension.Pressed _pressed;
    private readonly NativeMusicExtension.Focus _songFocus;
    private readonly UIntPtr _inputType;
    private readonly NativeMenuMemory _memory=new NativeMenuMemory("NativeMusicExtension",false);
    /// <summary>
    /// Per-thread session of the SongState call in progress; Save accepts writes only while it is
    /// set.
    /// </summary>
    [ThreadStatic] private static Session _applying;
    private bool _enabled;
    private Reloaded.Hooks.Definitions.IHook<SavedGet> _get;
    private Reloaded.Hooks.Definitions.IHook<SavedSet> _set;
    private Reloaded.Hooks.Definitions.IHook<SavedReset> _reset;
    private Reloaded.Hooks.Definitions.IHook<HelpText> _format;
    private Reloaded.Hooks.Definitions.IHook<NativeCategoryList.Build> _songState;
    private Reloaded.Hooks.Definitions.IAsmHook _heading;

    internal bool HasLiveMenus=>_sessions.Count!=0;
    /// <summary>
    /// Unloading requires no open menu sessions and evolution music that is not active.
    /// </summary>
    internal bool CanUnload=>!HasLiveMenus&&!_evolution.Active;

    private NativeMusicExtension(NativeMusicAnchors.Menu menu,NativeMusicAnchors.Evolution evolution,
        NativeMusicCatalogue catalogue,NativeOptionsAnchors.Menu options,UIntPtr inputType)
    {
        _anchors=menu;
        _inputType=inputType;
        _audio=new NativeMusicAudio(menu);
        // Evolution playback reads the stored id through a callback each time, so it sees later
        // saves.
        _evolution=new NativeEvolutionMusic(evolution,()=>Logger.Settings.DigivolutionMusicId,
            catalogue.Available,_audio.CanReplace,_audio.PlayBgm,_audio.StopBgm,_audio.ResumeBgm);
        _dialogs=new NativeOptionsDialogs(options);
        _common=NativeOptionsAnchors.Function<CommonText>(menu.BuildCalls[6]);
        _help=NativeOptionsAnchors.Function<Help>(menu.CategoryRenderCalls[15]);
        _input=NativeOptionsAnchors.Function<Getter>(menu.SongCalls[0]);
        _pressed=NativeOptionsAnchors.Function<Pressed>(menu.SongCalls[1]);
        _songFocus=NativeOptionsAnchors.Function<Focus>(menu.SongCalls[3]);
        // Caption lookup: id 7 gives common text 10038, ids 0 to 5 use Captions, and anything else
        // is empty.
        _categories=new NativeCategoryList(NativeOptionsAnchors.Bind(menu.Categories,menu.Drawing),
            ()=>_enabled,id=>id==CategoryId?MenuText.Common("10038"):id>=0&&id<6?MenuText.Common(Captions[id]):"",
            12,CategoryId,"groupStayCell0","groupChangeCell1",
            row=>_help(IntPtr.Zero,row==6?HelpId:HelpIds[row]));
    }

    internal static NativeMusicExtension Create(Reloaded.Hooks.Definitions.IReloadedHooks hooks)
    {
        if (TextCapture.Instance?.NativeStringsAvailable!=true) return null;
        var menu=NativeMusicAnchors.Resolve();
        var evolution=menu==null?null:NativeMusicAnchors.ResolveEvolution(menu);
        var catalogue=menu==null?null:NativeMusicCatalogue.Create(menu);
        var options=Resolver.Class(Resolver.Ui("UIOptionMenu"));
        var items=NativeOptionsAnchors.ResolveItems();
        var optionMenu=options==null||items==null?null:NativeOptionsAnchors.ResolveMenu(options,items);
        var controller=Resolver.Class(Resolver.Global("CController"));
        if(menu==null||evolution==null||catalogue==null||optionMenu==null||controller==null)return null;
        var extension=new NativeMusicExtension(menu,evolution,catalogue,optionMenu,controller.Vftable);
        // Registered before Install, so a failed Install calls Disable on a listed extension
        // before the exception is rethrown.
        Installed.Add(extension);
        try
        {
            extension.Install(hooks);
        }
        catch
        {
            extension.Disable();
            throw;
        }
        return extension;
    }

    private void Install(Reloaded.Hooks.Definitions.IReloadedHooks hooks)
    {
        // For category 7, returns the stored id, raised to -1 if lower (for example, -5 gives -1);
        // other categories go to the original function.
        _get=hooks.CreateHook<SavedGet>((config,category)=>category==CategoryId?
            Math.Max(-1,Logger.Settings.DigivolutionMusicId):_get.OriginalFunction(config,category),
            (long)_anchors.BuildCalls[3]);
        // Set and reset for category 7 both go to Save, with reset saving -1.
        _set=hooks.CreateHook<SavedSet>((config,category,sound)=>
        {if(category==CategoryId)Save(sound);else _set.OriginalFunction(config,category,sound);},
            (long)_anchors.SongCalls[26]);
        _reset=hooks.CreateHook<SavedReset>((config,category)=>
        {if(category==CategoryId)Save(-1);else _reset.OriginalFunction(config,category);},
            (long)_anchors.SongCalls[23]);
        _format=hooks.CreateHook<HelpText>((text,id)=>id==HelpId?_common(text,HelpKey):
            _format.OriginalFunction(text,id),(long)_anchors.HelpFormatter);
        _songState=hooks.CreateHook<NativeCategoryList.Build>(SongState,(long)_anchors.SongState);
        // The assembly hook runs in place of the original heading instructions over the given
        // length.
        _heading=hooks.CreateAsmHook(NativeMusicHeading.Assembly(_anchors.Heading,(nuint)NativeMusicHeading.KeyPointer),
            (long)_anchors.Heading.Address,Reloaded.Hooks.Definitions.Enums.AsmHookBehaviour.DoNotExecuteOriginal,
            _anchors.Heading.Length);
        _get.Activate();_get.Enable();_set.Activate();_set.Enable();_reset.Activate();_reset.Enable();
        _format.Activate();_format.Enable();_songState.Activate();_songState.Enable();
        _heading.Activate();_heading.Enable();
        _evolution.Install(hooks,_anchors.SongCalls[28]);
        _focus.Install(hooks,_anchors.CategoryRenderCalls[7],
            [(_anchors.CategoryCalls[9],_anchors.Categories.Component),
            (_anchors.SongCalls[12],_anchors.Categories.Component)]);
        // Set before the category list installs, because the list reads this flag through its
        // lambda.
        _enabled=true;
        _categories.Install(hooks);
        Logger.Log("NativeMusic","Native Digivolution category, catalogue, persistence and playback bound");
    }

    internal void Initialize(IntPtr menu){_sessions[menu]=new Session();}
    internal bool DialogOpen(IntPtr menu){return _sessions.TryGetValue(menu,out Session state)&&state.ErrorDialog;}

    internal void Destroy(IntPtr menu)
    {
        // Only sessions opened by Initialize are handled, and the preview is closed only when the
        // menu's first word matches the music menu class.
        if(!_sessions.Remove(menu))return;
        if(_memory.Read<UIntPtr>(menu,0,out UIntPtr type,"music.destroyType")&&type==_anchors.Class.Vftable)
            _audio.ClosePreview(menu);
    }

    internal void Disable()
    {
        // Throws while a menu is open or evolution music is active, leaving every hook in place.
        if(!CanUnload)throw new InvalidOperationException("Close Music Settings and finish digivolution before unloading");
        _enabled=false;_categories.Disable();_focus.Disable();_evolution.Disable();
        _heading?.Disable();_songState?.Disable();_format?.Disable();_reset?.Disable();_set?.Disable();_get?.Disable();
        Installed.Remove(this);
    }

    private void Save(int sound)
    {
        // Rejects calls outside SongState and ids below -1, reporting them through Fail.
        if(_applying==null||sound<-1){_memory.Fail("music.saveOutsideSongState");return;}
        Logger.Settings.DigivolutionMusicId=sound;
        // On failure, the new id stays in memory, and the session is flagged so Tick shows the
        // error.
        if(Logger.Settings.TrySave(out string error))return;
        _applying.PendingError=true;
        Logger.Log("NativeMusic","Selection active but save failed: "+error);
    }

    private void SongState(IntPtr menu)
    {
        // The previous session is restored in finally, so a nested call does not clear the outer
        // one.
        Session previous=_applying;
        try
        {
            _applying=null;
            // A session is applied only when the menu validates and the list's category field at
            // 0x128 equals 7.
            if(_sessions.TryGetValue(menu,out Session state)&&Validate(menu,out IntPtr list)&&
               _memory.Read<int>(list,0x128,out int submenu,"music.applyCategory")&&
               submenu==CategoryId) _applying=state;
            _songState.OriginalFunction(menu);
        }
        catch(Exception exception){_memory.Fail("music.songState: "+exception.Message);}
        finally{_applying=previous;}
    }

    internal unsafe void Tick(IntPtr menu)
    {
        // Returns quickly unless a save error is pending or its dialog is open.
        if(!_sessions.TryGetValue(menu,out Session state)||
           (!state.ErrorDialog&&!state.PendingError))return;
        using var snapshot=_memory.BeginReadScope();
        if(!Validate(menu,out IntPtr list))return;
        // The dialog closes only once it is ready and the confirm input is pressed; then the list
        // regains focus and 5 is written at 0x74.
        if(state.ErrorDialog)
        {
            if(!_dialogs.ErrorReady()||!ConfirmInfo())return;
            _dialogs.CloseError();state.ErrorDialog=false;
            _songFocus(list,1);*(int*)(menu+0x74)=5;
            return;
        }
        // The error dialog is shown only when the state at 0x70 is 5; the list then loses focus
        // and 12 is written at 0x74.
        if(_memory.State(menu,0x70,out int phase)&&phase==5&&
           _dialogs.ShowResource("MusicSaveFailed"))
        {state.PendingError=false;state.ErrorDialog=true;_songFocus(list,0);*(int*)(menu+0x74)=12;}
    }

    /// <summary>
    /// Checks that the input object has the expected type and that its 0x18 bytes at 0x1A0 are
    /// readable before calling the native pressed check with 0x2B.
    /// </summary>
    private bool ConfirmInfo()
    {
        nint input=_input();
        return _memory.Read<UIntPtr>(input,0,out UIntPtr type,"music.inputType")&&
            (type==_inputType||_memory.Fail("music.inputTypeMismatch")) &&
            (SafeMemory.IsReadable(input+0x1A0,0x18)||_memory.Fail("music.inputBits"))&&
            _pressed(input,0x2B)!=0;
    }

    /// <summary>
    /// Each link must hold in order: menu type, list pointer, list extent, component type, the
    /// component's owner equal to the list, and a readable collision block. Any mismatch is
    /// reported through Fail.
    /// </summary>
    private bool Validate(IntPtr menu,out IntPtr list)
    {
        list=IntPtr.Zero;
        return _memory.Read<UIntPtr>(menu,0,out UIntPtr type,"music.menuType") &&
            (type==_anchors.Class.Vftable||_memory.Fail("music.menuTypeMismatch"))&&
            _memory.Pointer(menu,0xA0,out list,"music.list")&&
            (SafeMemory.IsReadable(list,0x160)||_memory.Fail("music.listExtent"))&&
            _memory.Pointer(list,0xD8,out IntPtr component,"music.component") &&
            _memory.Read<UIntPtr>(component,0,out type,"music.componentType") &&
            (type==_anchors.ListComponent||_memory.Fail("music.componentTypeMismatch"))&&
            _memory.Read<IntPtr>(component,0x98,out IntPtr owner,"music.listOwner") &&
            (owner==list||_memory.Fail("music.listOwnerMismatch"))&&
            _memory.Pointer(list,0x158,out nint collision,"music.collision") &&
            (SafeMemory.IsReadable(collision,9)||_memory.Fail("music.collisionExtent"));
    }
}
