/*
 * Starts the accessibility mod, keeps it running and shuts it down again. StartEx runs once when
 * the loader starts the mod. It sets up logging, crash-time log flushing and speech first, then
 * gets the shared hooks library. After that it installs each game subsystem and menu group in a
 * fixed order, and registers every frame-driven handler with the DX11 frame hook. A failed install
 * is logged and skipped, so the game still runs with fewer features. The handler lists and fields
 * filled here are what Unload disposes and what CanUnload checks later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Reloaded.Hooks.Definitions;
using Reloaded.Mod.Interfaces;
using Reloaded.Mod.Interfaces.Internal;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Data;
using EVROTEC.Accessibility.Handlers;
using EVROTEC.Accessibility.Navigation;

namespace EVROTEC.Accessibility;

/// <summary>
/// Mod entry point. Brings up logging, speech, the frame hook and every menu, field
/// and battle handler, and tears them down again on unload.
/// </summary>
public class Program : IMod
{
    /// <summary>
    /// Holds the loader interface passed to StartEx, cast to the full loader type; it is used to
    /// look up the mod folder and the shared hooks controller.
    /// </summary>
    private IModLoader _modLoader;
    private SpeechManager _speechManager;
    /// <summary>
    /// Null when DX11Hook.Initialize fails. Every registration goes through ?., so in that case
    /// handlers are still built and installed but never get frame callbacks.
    /// </summary>
    private DX11Hook _dx11Hook;
    private TextCapture _textCapture;
    private InputInjection _inputInjection;
    private ControllerVibration _controllerVibration;
    private SpatialAudioEngine _spatialAudio;
    private FieldAudioHandler _fieldAudioHandler;
    private FieldNavMenuHandler _fieldNavMenuHandler;
    private FieldSprintHandler _fieldSprintHandler;
    private BattleReviewMenu _battleReviewMenu;
    private ModeSelectHandler _modeSelectHandler;
    private TitleMenuHandler _titleMenuHandler;
    private BlackGatomonHandler _blackGatomonHandler;
    private FieldEventHandler _fieldEventHandler;
    private DialogHandler _dialogHandler;
    private CharacterIntroductionHandler _characterIntroductionHandler;
    private EventTitleHandler _eventTitleHandler;
    private CreditsHandler _creditsHandler;
    private CharacterSelectHandler _characterSelectHandler;
    private CharaSelectHandler _charaSelectHandler;
    private RenameHandler _renameHandler;
    private TextSelectionHandler _textSelectionHandler;
    private BattleCommandHandler _battleCommandHandler;
    private BattleSkillHandler _battleSkillHandler;
    private BattleTargetHandler _battleTargetHandler;
    private BattleItemHandler _battleItemHandler;
    private BattleTurnHandler _battleTurnHandler;
    private BattleAnalyzeHandler _battleAnalyzeHandler;
    private FieldLogHandler _fieldLogHandler;
    private DigifarmScene _digifarmScene;
    private FieldNavigator _fieldNavigator;
    private NativeArrival _nativeArrival;
    private LadderClimbing _ladderClimbing;
    private BeamCrossing _beamCrossing;
    private FieldNavigationTopology _navigationTopology;
    private BattleMessages _battleMessages;
    private BattleEffects _battleEffects;
    private NativeFieldLog _nativeFieldLog;

    private const bool EnableLegacyHandlers = false;

    /// <summary>
    /// Windows exception codes that VehFilter treats as fatal. Exceptions with any other code pass
    /// through it without logging.
    /// </summary>
    private const uint EXCEPTION_ACCESS_VIOLATION = 0xC0000005u;
    private const uint EXCEPTION_STACK_OVERFLOW = 0xC00000FDu;
    private const uint EXCEPTION_ILLEGAL_INSTRUCTION = 0xC000001Du;
    private const uint EXCEPTION_PRIV_INSTRUCTION = 0xC0000096u;
    private const uint EXCEPTION_INT_DIVIDE_BY_ZERO = 0xC0000094u;

    // Kept alive for the process lifetime so native code never calls a collected delegate.
    private static UnhandledExceptionFilterDelegate _sehFilterDelegate;
    /// <summary>
    /// Vectored-handler delegate, rooted in this static field for the same reason as the filter
    /// delegate above.
    /// </summary>
    private static UnhandledExceptionFilterDelegate _vehFilterDelegate;
    /// <summary>
    /// Stays 0 until the first fatal exception. VehFilter swaps it to 1 so that only one crash
    /// entry is written, even if several threads fault.
    /// </summary>
    private static int _vehAlreadyFired;

    /// <summary>
    /// Each of these lists holds only handlers whose Install returned true. Unload disposes each
    /// list, and CanUnload looks through _flowMenus.
    /// </summary>
    private readonly List<NativeMenuHandler> _farmMenus = new();
    private readonly List<MenuHandler> _menuHandlers = new();
    private readonly List<NativeMenuHandler> _digimonMenus = new();
    private readonly List<NativeMenuHandler> _flowMenus = new();
    private readonly List<NativeMenuHandler> _battleMenus = new();

    /// <summary>
    /// Replaces the process-wide top-level exception filter. The previous filter it returns is
    /// discarded here.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetUnhandledExceptionFilter", SetLastError = true)]
    private static extern nint SetUnhandledExceptionFilter(nint lpTopLevelExceptionFilter);

    /// <summary>
    /// A first argument of 1 puts the handler at the front of the vectored chain, so it runs before
    /// other vectored handlers and before frame-based handlers.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "AddVectoredExceptionHandler", SetLastError = true)]
    private static extern nint AddVectoredExceptionHandler(uint first, nint handler);

    /// <summary>
    /// Both filters return 0, which Windows reads as EXCEPTION_CONTINUE_SEARCH, so normal exception
    /// handling continues after the log is flushed.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int UnhandledExceptionFilterDelegate(nint exceptionInfo);

    /// <summary>
    /// Held weakly, so this static property alone does not keep the instance reachable.
    /// </summary>
    public static WeakReference<Program> Instance { get; private set; }

    /// <summary>
    /// Set only after the hooks controller resolves. It stays null if StartEx returns early.
    /// </summary>
    public static IReloadedHooks Hooks { get; private set; }

    public Action Disposing { get; set; }

    /// <summary>
    /// Order matters here. The logger comes first because every later step logs, and the crash
    /// handlers follow right after so that a crash during start-up still gets flushed to disk.
    /// </summary>
    public void StartEx(IModLoaderV1 loaderApi, IModConfigV1 modConfig)
    {
        Instance = new WeakReference<Program>(this);
        // These casts throw InvalidCastException if the loader does not implement IModLoader and
        // IModLoaderV2.
        _modLoader = (IModLoader)loaderApi;
        string modDirectory = ((IModLoaderV2)_modLoader).GetDirectoryForModId(modConfig.ModId);

        Logger.Initialize(modDirectory);
        Logger.Log("Mod", "EVROTEC Accessibility v" + modConfig.ModVersion + " starting...");
        Logger.Log("Mod", "Mod directory: " + modDirectory);
        InstallCrashTimeFlushHandlers();

        // Speech needs only the mod folder and the logger, so it exists before the resolver check
        // and can speak its failure. From here on _speechManager is used without null checks,
        // both in the Hooks failure path and in Unload through ?.
        _speechManager = SpeechManager.Initialize(modDirectory);

        SigScanHelper.Initialize();
        if (!Resolver.Initialize())
        {
            Logger.Log("Mod", "FATAL: resolver could not parse the game image");
            // Start-up still goes on after a resolver failure.
            _speechManager.Speak("Error: could not read the game program", true, null);
        }
        // Runs whether or not the resolver succeeded.
        QuestFlagReader.Initialize();

        var hooksController = _modLoader.GetController<IReloadedHooks>();
        // TryGetTarget fails if the shared library has been collected. On this early return only
        // logging, speech, the resolver and quest flags have been set up, and Hooks stays null.
        if (hooksController == null || !hooksController.TryGetTarget(out IReloadedHooks hooks))
        {
            Logger.Log("Mod", "FATAL: Could not get IReloadedHooks from shared library");
            _speechManager.Speak("Error: Hooks library not available", true, null);
            return;
        }
        Hooks = hooks;

        // Later code checks this hook with ?. instead of stopping here, so text, dialog and other
        // hook-based features still install without it.
        _dx11Hook = DX11Hook.Initialize(hooks);
        if (_dx11Hook == null)
            Logger.Log("Mod", "WARNING: DX11 hook failed. Frame-based features will not work.");

        _textCapture = TextCapture.Initialize(hooks);
        if (_textCapture != null)
            _dx11Hook?.RegisterHandler(_textCapture);
        else
            Logger.Log("Mod", "WARNING: Text capture failed. Menus will speak untranslated fallbacks.");

        if (!FormattedText.Initialize(hooks))
            Logger.Log("Mod", "WARNING: finished-text capture unavailable — dialog and popup messages will be silent");

        _dialogHandler = DialogHandler.Initialize(hooks);
        if (_dialogHandler == null)
            Logger.Log("Mod", "WARNING: Dialog handler failed to initialize — story text will be silent");

        _characterIntroductionHandler = new CharacterIntroductionHandler();
        if (!_characterIntroductionHandler.Install(hooks))
            Logger.Log("Mod", "WARNING: character introduction captions unavailable");

        _eventTitleHandler = new EventTitleHandler();
        if (!_eventTitleHandler.Install(hooks))
            Logger.Log("Mod", "WARNING: story title logo speech unavailable");

        _creditsHandler = new CreditsHandler();
        if (!_creditsHandler.Install(hooks))
            Logger.Log("Mod", "WARNING: credits speech unavailable");

        _characterSelectHandler = CharacterSelectHandler.Initialize(hooks);
        if (_characterSelectHandler != null)
            _dx11Hook?.RegisterHandler(_characterSelectHandler);
        else
            Logger.Log("Mod", "WARNING: Character select handler failed — the ADAMAS cards will be silent");

        _blackGatomonHandler = BlackGatomonHandler.Initialize(hooks);
        if (_blackGatomonHandler == null)
            Logger.Log("Mod", "WARNING: flee suppression unavailable — the flee setting will have no effect");

        // Takes _dx11Hook even when it is null. The field features registered below depend on this
        // gate's frame callbacks.
        if (!MovementGate.Initialize(hooks, _dx11Hook))
            Logger.Log("Mod", "WARNING: movement gate unavailable — field features will stay silent");

        if (CurrentMap.Initialize())
            MovementGate.AddFieldFrameCallback(_ => CurrentMap.Sample(), -20);
        else
            Logger.Log("Mod", "WARNING: map tracking unavailable — the Doors category will stay empty");

        if (FieldReady.Initialize(MovementGate.FieldSceneGlobal))
            MovementGate.AddFieldFrameCallback(_ => FieldReady.Sample(), -30);

        if (FieldPlayer.Initialize(MovementGate.FieldSceneGlobal))
            MovementGate.AddFieldFrameCallback(new Action<bool>(FieldPlayer.Sample), -25);

        // Skipped when the field scene global could not be found. The FieldAnnouncements instance
        // is referenced only by the delegate it registers.
        if ((nint)MovementGate.FieldSceneGlobal != 0)
            MovementGate.AddFieldFrameCallback(
                new Action<bool>(new FieldAnnouncements(MovementGate.FieldSceneGlobal).Sample), -10);

        GameFlagReader.Initialize();

        // In a first run _spatialAudio is still null here, so these checks only matter if StartEx
        // runs again on the same instance. The same applies to _inputInjection below.
        if (_spatialAudio == null)
            _spatialAudio = SpatialAudioEngine.Initialize(modDirectory);
        if (_spatialAudio == null)
        {
            Logger.Log("Mod", "WARNING: spatial audio failed — field sounds and navigation unavailable");
        }
        else
        {
            // The navigator and the wall sonar share one PathFinder. This whole block is skipped
            // when spatial audio fails, which leaves _fieldNavigator null.
            PathFinder pathFinder = PathFinder.Initialize(MovementGate.FieldSceneGlobal);
            _fieldNavigator = FieldNavigator.Initialize(pathFinder);
            WallSonar.Initialize(pathFinder);
        }

        // Menu groups install in this order. Each group logs how many of its candidates bound, for
        // example "Battle menus: 10/12 bound".
        InitializeMenuFramework(hooks);
        InitializeDigimonMenus(hooks);
        InitializeFarmMenus(hooks);
        InitializeFlowMenus(hooks);
        InitializeBattleMenus(hooks);

        FieldDestructibles.Initialize();
        FieldEntityAvailability.Initialize();
        FieldRumorNpcs.Initialize();
        FieldElevators.Initialize();
        if (!FieldLadders.Initialize())
            Logger.Log("Mod", "WARNING: ladder discovery unavailable");
        if (!FieldWallTraversal.Initialize())
            Logger.Log("Mod", "WARNING: narrow-crossing discovery unavailable");

        _ladderClimbing = new LadderClimbing();
        if (!_ladderClimbing.Install(hooks))
            Logger.Log("Mod", "WARNING: climbing announcements unavailable");

        _beamCrossing = new BeamCrossing();
        if (!_beamCrossing.Install(hooks))
            Logger.Log("Mod", "WARNING: beam crossing guidance unavailable");

        _navigationTopology = new FieldNavigationTopology();
        if (!_navigationTopology.Initialize(hooks))
            Logger.Log("Mod", "WARNING: navigation collision notifications unavailable");

        _nativeArrival = new NativeArrival();
        if (!_nativeArrival.Install(hooks))
            Logger.Log("Mod", "WARNING: native arrival detection unavailable");

        // Receives _spatialAudio even when it is null, and is registered only if it comes back
        // non-null.
        _fieldAudioHandler = FieldAudioHandler.Initialize(_spatialAudio);
        if (_fieldAudioHandler != null)
            _dx11Hook?.RegisterHandler(_fieldAudioHandler);

        InputSuppression.Initialize(hooks);
        if (_inputInjection == null)
            _inputInjection = InputInjection.Initialize(hooks);

        if (!SDLController.Initialize(modDirectory))
            Logger.Log("Mod", "WARNING: SDL3 controller unavailable — nav menu cannot be operated");

        _controllerVibration = ControllerVibration.Initialize(hooks);

        if (!FieldMapMarkers.Initialize(hooks))
            Logger.Log("Mod", "WARNING: field map objective markers unavailable");

        FieldTransitions.Initialize();

        _fieldNavMenuHandler = FieldNavMenuHandler.Initialize(modDirectory);
        if (_fieldNavMenuHandler != null)
            _dx11Hook?.RegisterHandler(_fieldNavMenuHandler);
        else
            Logger.Log("Mod", "WARNING: Field nav menu handler failed to initialize");

        _fieldSprintHandler = FieldSprintHandler.Initialize(hooks);
        if (_fieldSprintHandler != null)
            _dx11Hook?.RegisterHandler(_fieldSprintHandler);
        else
            Logger.Log("Mod", "WARNING: sprint action observer unavailable");

        // These two lines are logged regardless of how many warnings came before them.
        Logger.Log("Mod", "Legacy AOB handlers gated OFF (rebuild in progress). Menu framework + field audio.");
        Logger.Log("Mod", "Initialization complete (framework build)");
    }

    /// <summary>
    /// Installs the generic menu handlers. Each Install is wrapped in its own try, so a handler
    /// that throws is only logged and the loop moves on to the next. With 6 handlers plus 1 probe,
    /// a run where 5 install logs "5/7".
    /// </summary>
    private void InitializeMenuFramework(IReloadedHooks hooks)
    {
        var candidates = new List<MenuHandler>
        {
            new SaveLoadMenuHandler(),
            new YesNoWindowHandler(),
            new InfoWindowHandler(),
            new DifficultySelectHandler(),
            new RenameMenuHandler(),
            new TalkChoicesHandler()
        };
        // Adds one lifecycle probe per name in this array, currently a single entry. The false
        // argument is passed through unchanged.
        foreach (string menuName in new[] { "UIStatusMenu" })
            candidates.Add(new MenuLifecycleProbe(menuName, false));

        int bound = 0;
        foreach (MenuHandler handler in candidates)
        {
            try
            {
                if (handler.Install(hooks))
                {
                    _menuHandlers.Add(handler);
                    _dx11Hook?.RegisterHandler(handler);
                    bound++;
                }
            }
            catch (Exception error)
            {
                Logger.Log("Mod", "Menu handler threw during install: " + error.Message);
            }
        }
        Logger.Log("Mod", $"Menu framework: {bound}/{candidates.Count} handlers bound");
        // Forces the buffered log to disk right after this group, before the other groups start
        // installing.
        Logger.FlushNow();
    }

    private void InitializeDigimonMenus(IReloadedHooks hooks)
    {
        // Loads the status data before any Digimon handler is built.
        DigimonStatusData.EnsureLoaded();
        NativeMenuHandler[] candidates =
        {
            new DigiviceHub(),
            new DigimonSetupHandler(),
            new ConvertHandler(),
            new ConvertDetailHandler(),
            new DigivolutionHandler(),
            new EnhanceHandler(),
            new RestoreHandler(),
            new StatusHandler()
        };
        foreach (NativeMenuHandler handler in candidates)
        {
            try
            {
                // A handler that returns false is neither kept nor registered. It is left for the
                // garbage collector and is not disposed.
                if (!handler.Install(hooks))
                    continue;
                _digimonMenus.Add(handler);
                _dx11Hook?.RegisterHandler(handler);
            }
            catch (Exception error)
            {
                Logger.Log("Mod", "Digimon menu handler threw during install: " + error.Message);
            }
        }
        Logger.Log("Mod", $"Digivice/Digimon menus: {_digimonMenus.Count}/{candidates.Length} bound");
    }

    private void InitializeFarmMenus(IReloadedHooks hooks)
    {
        // The scene's Install result is ignored. It is still registered for frames at the end of
        // this method, after the page handlers.
        _digifarmScene = new DigifarmScene();
        _digifarmScene.Install(hooks);

        // One handler is created per Page enum value, so adding a page to the enum adds a farm
        // handler here automatically.
        foreach (DigifarmHandler.Page page in Enum.GetValues<DigifarmHandler.Page>())
        {
            var handler = new DigifarmHandler(page);
            if (handler.Install(hooks))
            {
                _farmMenus.Add(handler);
                _dx11Hook?.RegisterHandler(handler);
            }
        }

        var personalitySkills = new FarmPersonalitySkillHandler();
        if (personalitySkills.Install(hooks))
        {
            _farmMenus.Add(personalitySkills);
            _dx11Hook?.RegisterHandler(personalitySkills);
        }

        _dx11Hook?.RegisterHandler(_digifarmScene);
        // The denominator is the page count plus one for the personality-skill handler; the scene
        // is not counted. For example, 4 pages would log "/5".
        Logger.Log("Mod", $"DigiFarm menus: {_farmMenus.Count}/{Enum.GetValues<DigifarmHandler.Page>().Length + 1} bound");
    }

    private void InitializeBattleMenus(IReloadedHooks hooks)
    {
        BattleRuntime.Initialize();
        NativeMenuHandler[] candidates =
        {
            new BattleConsoleMenu(),
            new BattleSkillsMenu(),
            new BattleItemsMenu(),
            new BattleTargetsMenu(),
            new BattleReserveMenu(),
            new BattleChangeConfirmation(),
            new BattleStatusMenu(),
            new BattleJogressConfirmation(),
            new BattleEvolutionMenu(),
            new LevelGainMenu(),
            new BattleAnalyzeMenu(),
            new BattleGameOverMenu()
        };
        // Unlike the framework and Digimon groups, there is no try here. An exception thrown by
        // Install propagates out of StartEx.
        foreach (NativeMenuHandler handler in candidates)
        {
            if (handler.Install(hooks))
            {
                _battleMenus.Add(handler);
                _dx11Hook?.RegisterHandler(handler);
            }
        }

        // These three install without checking the result and are kept only so Unload can dispose
        // them.
        _battleMessages = new BattleMessages();
        _battleMessages.Install(hooks);
        _battleEffects = new BattleEffects();
        _battleEffects.Install(hooks);
        _nativeFieldLog = new NativeFieldLog();
        _nativeFieldLog.Install(hooks);
        // This instance is not stored. Unload clears it through the static
        // NativeAnnouncements.Clear instead.
        _dx11Hook?.RegisterHandler(new NativeAnnouncements());

        Logger.Log("Mod", $"Battle menus: {_battleMenus.Count}/{candidates.Length} bound");

        // The review menu reads the first five battle menus (console through reserve).
        _battleReviewMenu = BattleReviewMenu.Initialize(hooks, candidates.Take(5).ToArray());
        // The review menu gets the candidates array rather than _battleMenus, so it receives all
        // five even if some of them failed to install.
        if (_battleReviewMenu != null)
        {
            _dx11Hook?.RegisterHandler(_battleReviewMenu);
            return;
        }
        Logger.Log("Mod", "WARNING: battle review unavailable");
    }

    private void InitializeFlowMenus(IReloadedHooks hooks)
    {
        // WorldMapHandler appears twice, with false and with true, giving two separate handlers.
        NativeMenuHandler[] candidates =
        {
            new LaunchLogoHandler(),
            new LaunchHandler(),
            new LangSelectHandler(),
            new ConsentHandler(),
            new TitleScreenHandler(),
            new OptionsMenuHandler(),
            new AgentSkillsHandler(),
            new CrossArtsHandler(),
            new CostumeHandler(),
            new BgmHandler(),
            new QuestStartHandler(),
            new StarterSelectionHandler(),
            new MissionHandler(),
            new InventoryHandler(),
            new FieldGuideHandler(),
            new DigilineHandler(),
            new TutorialsMenuHandler(),
            new TutorialDetailHandler(),
            new ShopHandler(),
            new WorldMapHandler(false),
            new WorldMapHandler(true),
            new OuterDungeonHandler()
        };
        foreach (NativeMenuHandler handler in candidates)
        {
            if (handler.Install(hooks))
            {
                _flowMenus.Add(handler);
                _dx11Hook?.RegisterHandler(handler);
            }
        }
        Logger.Log("Mod", $"Startup and Digivice flows: {_flowMenus.Count}/{candidates.Length} bound");
    }

    /// <summary>
    /// Lets other code add frame handlers after start-up. It does nothing when the DX11 hook is
    /// absent.
    /// </summary>
    internal void RegisterHandler(IFrameHandler handler)
    {
        _dx11Hook?.RegisterHandler(handler);
    }

    internal void UnregisterHandler(IFrameHandler handler)
    {
        _dx11Hook?.UnregisterHandler(handler);
    }

    /// <summary>
    /// Does nothing while _charaSelectHandler is null.
    /// </summary>
    internal void InvalidateCharaSelect()
    {
        if (_charaSelectHandler != null)
            _charaSelectHandler.InvalidateOnResume = true;
    }

    /// <summary>
    /// Suspend only stops current speech. Resume is empty, so every hook stays installed while the
    /// mod is suspended.
    /// </summary>
    public void Suspend()
    {
        _speechManager?.Silence();
    }

    public void Resume()
    {
    }

    /// <summary>
    /// Tears down in three stages: first the menu lists, then the standalone handlers, then shared
    /// infrastructure. The logger shuts down last, after the final "Unloaded" entry.
    /// </summary>
    public void Unload()
    {
        foreach (MenuHandler handler in _menuHandlers)
            handler.Dispose();
        foreach (NativeMenuHandler handler in _digimonMenus)
            handler.Dispose();
        foreach (NativeMenuHandler handler in _flowMenus)
            handler.Dispose();
        foreach (NativeMenuHandler handler in _battleMenus)
            handler.Dispose();
        foreach (NativeMenuHandler handler in _farmMenus)
            handler.Dispose();

        _battleMessages?.Dispose();
        _battleEffects?.Dispose();
        _nativeFieldLog?.Dispose();
        _characterIntroductionHandler?.Dispose();
        _eventTitleHandler?.Dispose();
        _creditsHandler?.Dispose();
        NativeAnnouncements.Clear();
        DigimonStatusCapture.Instance?.Dispose();
        InputSuppression.Dispose();
        MovementGate.Dispose();
        _nativeArrival?.Dispose();
        _fieldSprintHandler?.Dispose();
        _battleReviewMenu?.Dispose();
        _ladderClimbing?.Dispose();
        _beamCrossing?.Dispose();
        _navigationTopology?.Dispose();
        FormattedText.Dispose();
        _digifarmScene?.Dispose();
        _fieldLogHandler?.Dispose();
        _battleAnalyzeHandler?.Dispose();
        _battleTurnHandler?.Dispose();
        _battleItemHandler?.Dispose();
        _battleTargetHandler?.Dispose();
        _battleSkillHandler?.Dispose();
        _battleCommandHandler?.Dispose();
        _spatialAudio?.Dispose();
        _textSelectionHandler?.Dispose();
        _renameHandler?.Dispose();
        _charaSelectHandler?.Dispose();
        _characterSelectHandler?.Dispose();
        _dialogHandler?.Dispose();
        _blackGatomonHandler?.Dispose();
        _fieldEventHandler?.Dispose();
        _titleMenuHandler?.Dispose();
        _modeSelectHandler?.Dispose();
        _inputInjection?.Dispose();
        _controllerVibration?.Dispose();
        _textCapture?.Dispose();
        // The frame hook is disposed only after every handler registered with it.
        _dx11Hook?.Dispose();
        SDLController.Shutdown();
        _speechManager?.Dispose();

        Logger.Log("Mod", "Unloaded");
        Logger.Shutdown();
    }

    public bool CanSuspend() => true;

    /// <summary>
    /// Refuses to unload while any options handler reports native menus. Otherwise every BGM
    /// handler must allow it; All is true when there is none.
    /// </summary>
    public bool CanUnload()
    {
        if (_flowMenus.OfType<OptionsMenuHandler>().Any(menu => menu.HasNativeMenus))
            return false;
        return _flowMenus.OfType<BgmHandler>().All(menu => menu.CanUnload);
    }

    /// <summary>Makes sure the buffered log reaches disk when the game goes down.</summary>
    private static void InstallCrashTimeFlushHandlers()
    {
        // Each registration has its own try, so a failure in one does not stop the others. Four
        // are set up: managed unhandled exceptions, ProcessExit, the top-level native filter, and
        // a vectored handler.
        try
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // The Log call has its own try so that a failure while formatting the message
                // still lets the flush run.
                try
                {
                    Logger.Log("Crash", $"Unhandled managed exception (terminating={e.IsTerminating}): {e.ExceptionObject}");
                }
                catch
                {
                }
                Logger.FlushNow();
            };
        }
        catch
        {
        }

        try
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try
                {
                    Logger.Log("Crash", "ProcessExit fired");
                }
                catch
                {
                }
                Logger.FlushNow();
            };
        }
        catch
        {
        }

        try
        {
            // The delegate is stored before its pointer is taken, so the pointer stays valid for
            // the life of the process.
            _sehFilterDelegate = SehFilter;
            SetUnhandledExceptionFilter(Marshal.GetFunctionPointerForDelegate(_sehFilterDelegate));
        }
        catch
        {
        }

        try
        {
            _vehFilterDelegate = VehFilter;
            nint handler = Marshal.GetFunctionPointerForDelegate(_vehFilterDelegate);
            AddVectoredExceptionHandler(1u, handler);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called only for native exceptions that no other handler dealt with. Logging and flushing
    /// each have their own catch, so the filter itself never throws back into native code.
    /// </summary>
    private static int SehFilter(nint exceptionInfo)
    {
        try
        {
            Logger.Log("Crash", "SEH filter: unhandled native exception, flushing log");
        }
        catch
        {
        }
        try
        {
            Logger.FlushNow();
        }
        catch
        {
        }
        return 0;
    }

    /// <summary>
    /// A vectored handler sees every exception, including first-chance ones that would later be
    /// handled. That is why it checks the code first and ignores everything that is not on the
    /// fatal list.
    /// </summary>
    private static unsafe int VehFilter(nint exceptionInfo)
    {
        try
        {
            // EXCEPTION_POINTERS.ExceptionRecord
            nint record = *(nint*)exceptionInfo;
            // A null record pointer leaves nothing to read, so the handler returns 0 at once.
            if (record == IntPtr.Zero)
                return 0;

            // ExceptionCode is the first field of EXCEPTION_RECORD, so reading a uint at the
            // record start gives the code.
            uint code = *(uint*)record;
            if (code != EXCEPTION_ACCESS_VIOLATION
                && code != EXCEPTION_STACK_OVERFLOW
                && code != EXCEPTION_ILLEGAL_INSTRUCTION
                && code != EXCEPTION_PRIV_INSTRUCTION
                && code != EXCEPTION_INT_DIVIDE_BY_ZERO)
                return 0;

            // Only the first caller sees 0 from the exchange. Every later fatal exception, on any
            // thread, returns without logging.
            if (Interlocked.Exchange(ref _vehAlreadyFired, 1) != 0)
                return 0;

            // EXCEPTION_RECORD.ExceptionAddress
            nint address = *(nint*)((byte*)record + 16);
            try
            {
                Logger.Log("Crash", $"VEH: code=0x{code:X8} at 0x{(long)address:X16} — flushing log");
            }
            catch
            {
            }
            try
            {
                Logger.FlushNow();
            }
            catch
            {
            }
        }
        catch
        {
        }
        // Returns 0, EXCEPTION_CONTINUE_SEARCH, so the exception carries on to the game's own
        // handlers or to process termination.
        return 0;
    }
}
