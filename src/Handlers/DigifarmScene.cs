/*
 * Hooks the per-frame update (virtual slot 25) and the slot-0 destroy function of seven native
 * scene classes. After each update it reads the scene's state, selected tile and tile contents
 * into an immutable Context snapshot shared through a static field. OnFrame speaks that snapshot's
 * tile text when it changes. Focused and the contact-summary members let other handlers check
 * which page is showing. A separate direction hook records results only while an observer's
 * original update runs, and Capture reads them right after. Install must succeed before any
 * snapshot exists, and Dispose disables every hook and clears the shared state.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class DigifarmScene : IFrameHandler
{
    /// <summary>
    /// Latest snapshot from whichever observer updated last, shared by all observers. Readers treat
    /// it as stale once it is more than one second old.
    /// </summary>
    static Context? _context;
    /// <summary>
    /// Cached summary text. ContactSummary returns it only while the identity and species still
    /// match the current contact snapshot.
    /// </summary>
    static (string Identity, int Species, string Text) _contact;
    readonly List<Observer> _observers = [];
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int DirectionDelegate(nint tile, nint vector);
    IHook<DirectionDelegate>? _direction;
    /// <summary>
    /// Filled by Direction only while the flag below is set on the same thread, so it holds results
    /// from the current observer's original update only.
    /// </summary>
    [ThreadStatic] static Dictionary<nint, int>? _directions;
    [ThreadStatic] static bool _observeDirections;
    /// <summary>
    /// Signature of the text last spoken, or empty when nothing is being spoken.
    /// </summary>
    string _spoken = "";

    internal enum Mode { Top, Contact, Editor, Immigration, Goods, Islands, Watch }
    internal readonly record struct TileData(int Terrain, nint Digimon, nint Item);
    internal sealed record Context(nint Owner, Mode Mode, int State, int Tile, long Time, string TileText = "", int Species = 0, string Name = "");
    /// <summary>
    /// Combines the scene pointer and selected tile, for example "4096:7". It is empty outside
    /// contact mode, so SetContactSummary then stores nothing.
    /// </summary>
    internal static string ContactIdentity => _context is { Mode: Mode.Contact } value
        ? $"{value.Owner}:{value.Tile}" : "";
    /// <summary>
    /// If text was stored for tile 7 and the selection moves to tile 8, the identity no longer
    /// matches and only the name is returned. The result is empty until a name has been read.
    /// </summary>
    internal static string ContactSummary => _context is { Mode: Mode.Contact, Name.Length: > 0 } value
        ? MenuText.Join(value.Name, _contact.Identity == ContactIdentity && _contact.Species == value.Species ? _contact.Text : "") : "";
    internal static void ClearContactSummary() => _contact = default;
    internal static void SetContactSummary(int species, string text)
    {
        if (ContactIdentity.Length != 0) _contact = (ContactIdentity, species, text);
    }

    /// <summary>
    /// A missing snapshot, or one older than one second, returns false so a scene that stopped
    /// updating is not reported. Description matches three mode and state pairs, and Done matches
    /// any contact state.
    /// </summary>
    internal static bool Focused(DigifarmHandler.Page page)
    {
        var value = Volatile.Read(ref _context);
        if (value is null || Stopwatch.GetElapsedTime(value.Time).TotalSeconds is > 1) return false;
        return page switch
        {
            DigifarmHandler.Page.Panel => value.Mode is Mode.Top && value.State == 0,
            DigifarmHandler.Page.Residents => value.Mode is Mode.Top && value.State == 1,
            DigifarmHandler.Page.Contact => value.Mode is Mode.Contact && value.State == 0,
            DigifarmHandler.Page.Food => value.Mode is Mode.Contact && value.State == 4,
            DigifarmHandler.Page.Training => value.Mode is Mode.Contact && value.State == 9,
            DigifarmHandler.Page.Islands => value.Mode is Mode.Islands && value.State == 0,
            DigifarmHandler.Page.Goods => value.Mode is Mode.Goods && value.State == 0,
            DigifarmHandler.Page.Description => (value.Mode is Mode.Top && value.State == 0)
                || (value.Mode is Mode.Immigration && value.State == 4)
                || (value.Mode is Mode.Editor && value.State is >= 1 and <= 3),
            DigifarmHandler.Page.Done => value.Mode is Mode.Contact,
            _ => false,
        };
    }

    /// <summary>
    /// The direction hook is optional: if it fails, that is logged and not counted. The result is
    /// true only when all seven observers installed. hooks is dereferenced without a null check.
    /// </summary>
    internal bool Install(IReloadedHooks? hooks)
    {
        if (!DigifarmData.Initialize()) return false;
        if (ResolveDirection() is var directionFunction && directionFunction != 0)
            try
            {
                _direction = hooks!.CreateHook<DirectionDelegate>(Direction, (long)Resolver.HookTarget(directionFunction));
                _direction.Activate();
                _direction.Enable();
            }
            catch (Exception error) { _direction?.Disable(); Logger.Log("Digifarm", $"direction hook: {error.Message}"); }

        // Each index is cast to Mode, so this order must match the enum: SubScenePlacePanel at
        // index 5 becomes Mode.Islands.
        var names = new[] { "SubSceneTop", "SubSceneDigimonContact", "SubSceneEditor",
            "SubScenePlaceImmigration", "SubScenePlaceGoods", "SubScenePlacePanel", "SubSceneWatch" };
        for (var index = 0; index < names.Length; index++)
        {
            var observer = new Observer((Mode)index, names[index]);
            if (observer.Install(hooks!)) _observers.Add(observer);
        }
        Logger.Log("Digifarm", $"native subscene observers: {_observers.Count}/{names.Length}");
        return _observers.Count == names.Length;
    }

    /// <summary>
    /// Takes the function at virtual slot 25 of the editor class and asks UniqueCallee for a callee
    /// containing all four dword values. The result is zero when the class is not found.
    /// </summary>
    internal static nuint ResolveDirection() => Resolver.UniqueCallee(
        "farm.tileDirection", Resolver.Class(".?AVSubSceneEditor@HexDigistar@@")?.Virtual(25) ?? nuint.Zero,
        function => (new uint[] { 0xED0, 0xFA8, 0xEC0, 0xDF0 }).All(value => GameImage.FunctionContainsDword(function, value)));

    /// <summary>
    /// Always returns the original result. It records the result per tile pointer only during an
    /// observed update, and makes no writes once 32 entries exist.
    /// </summary>
    int Direction(nint tile, nint vector)
    {
        var result = _direction!.OriginalFunction(tile, vector);
        if (_observeDirections && _directions is not null && _directions.Count < 32) _directions[tile] = result;
        return result;
    }

    /// <summary>
    /// Silences and resets when the snapshot is missing, stale or has no tile text. The signature
    /// includes owner, mode and state, so the same text is spoken again after a state change.
    /// Otherwise speech happens only on change, and the current utterance is interrupted first.
    /// </summary>
    public void OnFrame()
    {
        var value = Volatile.Read(ref _context);
        if (value is null || Stopwatch.GetElapsedTime(value.Time).TotalSeconds is > 1 || value.TileText.Length == 0)
        {
            if (_spoken.Length != 0) SpeechManager.Instance?.Silence(this);
            _spoken = "";
            return;
        }
        var signature = $"{value.Owner}:{value.Mode}:{value.State}:{value.TileText}";
        if (_spoken == signature) return;
        _spoken = signature;
        SpeechManager.Instance?.Silence(this);
        SpeechManager.Instance?.Speak(value.TileText, false, this);
        Logger.Debug("Digifarm", $"{value.Mode} state={value.State}, tile={value.Tile}: {value.TileText}");
    }

    /// <summary>
    /// _context and _contact are static, so clearing them here affects every reader.
    /// </summary>
    public void Dispose()
    {
        foreach (var observer in _observers) observer.Dispose();
        _observers.Clear();
        (_direction)?.Disable();
        Volatile.Write(ref _context, null);
        _contact = default;
    }

    /// <summary>
    /// One observer per scene class. Its mode selects every memory offset used in Capture, and the
    /// cached keys avoid rebuilding text on every frame.
    /// </summary>
    sealed class Observer(Mode mode, string className) : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void UpdateDelegate(nint scene, float seconds);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate nint DestroyDelegate(nint scene, uint flags);
        IHook<UpdateDelegate>? _update;
        IHook<DestroyDelegate>? _destroy;
        nuint _vtable;
        readonly NativeMenuMemory _memory = new("Digifarm." + className, false);
        /// <summary>
        /// Starts at int.MinValue so the first captured state is always logged.
        /// </summary>
        int _lastState = int.MinValue;
        string _tileKey = "", _tileText = "", _directionText = "";
        string _contactKey = "", _contactName = "";
        int _contactSpecies;

        /// <summary>
        /// Returns false if the class or either slot cannot be resolved. Destroy is enabled before
        /// update, so no update is observed without the destroy hook active.
        /// </summary>
        internal bool Install(IReloadedHooks hooks)
        {
            var sceneClass = Resolver.Class(".?AV" + className + "@HexDigistar@@");
            if (sceneClass is null) return false;
            var update = Resolver.HookTarget(sceneClass.Virtual(25));
            var destroy = Resolver.HookTarget(sceneClass.Virtual(0));
            if (update == 0 || destroy == 0) return false;
            try
            {
                // Capture compares each scene's table pointer with this value and rejects any
                // scene whose table differs.
                _vtable = sceneClass.Vftable;
                _update = hooks.CreateHook<UpdateDelegate>(Update, (long)update);
                _destroy = hooks.CreateHook<DestroyDelegate>(Destroy, (long)destroy);
                _destroy.Activate();
                _destroy.Enable();
                _update.Activate();
                _update.Enable();
                return true;
            }
            catch (Exception error)
            {
                _memory.Fail("install: " + error.Message);
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// The original runs first, with direction recording on, so this frame's directions are
        /// available to Capture. The finally block turns recording off even if the original throws.
        /// </summary>
        void Update(nint scene, float seconds)
        {
            _directions ??= [];
            _directions.Clear();
            _observeDirections = true;
            try { _update!.OriginalFunction(scene, seconds); }
            finally { _observeDirections = false; }
            try
            {
                // Any exception clears the shared snapshot so that stale text is not spoken.
                using var protection = _memory.BeginReadScope();
                _memory.BeginCapture();
                var context = Capture(scene);
                // A null result is written as well, replacing any other observer's snapshot.
                Volatile.Write(ref _context, context);
                if (context is not null && context.State != _lastState)
                {
                    _lastState = context.State;
                    Logger.Debug("Digifarm", $"{mode}: state={context.State}, tile={context.Tile}");
                }
            }
            catch (Exception error)
            {
                Volatile.Write(ref _context, null);
                _memory.Fail("update: " + error.Message);
            }
        }

        /// <summary>
        /// Returns null on a table mismatch, a nonzero leaving flag, a top scene whose next value
        /// is not -1, a state outside 0..32 or a tile outside -1..811.
        /// </summary>
        Context? Capture(nint scene)
        {
            if (!_memory.Read(scene, 0, out nuint vft, "scene.vtable")) return null;
            if (vft != _vtable) { _memory.Fail("scene.vtableMismatch"); return null; }
            // Zero means the mode has no leaving flag to check (Islands and Watch).
            var leavingOffset = mode switch { Mode.Top => 44, Mode.Contact => 168, Mode.Editor or Mode.Goods => 32, Mode.Immigration => 40, _ => 0 };
            if (leavingOffset != 0 && (!_memory.Read(scene, leavingOffset, out byte leaving, "scene.leaving") || leaving != 0)) return null;
            if (mode == Mode.Top && (!_memory.Read(scene, 40, out int next, "scene.next") || next != -1)) return null;

            var stateOffset = mode switch
            {
                Mode.Top => 36, Mode.Contact => 192, Mode.Editor => 40, Mode.Immigration => 60, Mode.Goods => 52, Mode.Islands => 32, _ => 0
            };
            var state = 0;
            if (stateOffset != 0 && !_memory.Read(scene, stateOffset, out state, "scene.state")) return null;
            if (state is < 0 or > 32) { _memory.Fail("scene.stateBounds"); return null; }

            // Watch reads no selection, so its tile stays -1.
            var tile = -1;
            if (mode != Mode.Watch)
            {
                var selectionOffset = mode == Mode.Contact ? 152 : mode == Mode.Top ? 8 : 24;
                if (!_memory.Pointer(scene, selectionOffset, out var selection, "scene.selection")
                    || !_memory.Read(selection, 20, out tile, "scene.tile")) return null;
                // -1 is allowed and means nothing is selected. The 812 limit matches ReadTileData.
                if (tile is < -1 or >= 812) { _memory.Fail("scene.tileBounds"); return null; }
            }

            // Only these mode and state pairs produce tile text. For every other pair the text
            // caches are cleared below.
            var remembersTile = mode == Mode.Editor && state is >= 0 and <= 3
                || mode == Mode.Immigration && state == 4 || mode is Mode.Goods or Mode.Islands && state == 0;
            var text = "";
            if (remembersTile && tile >= 0 && _memory.Pointer(scene, 16, out var tiles, "scene.grid")
                && ReadTileData(_memory, tiles, tile) is { } data)
            {
                // The key includes the tile record, so the text is rebuilt when the terrain,
                // digimon or item changes. The direction text is reset then.
                var key = $"{scene}:{state}:{tiles}:{tile}:{data}";
                if (_tileKey != key)
                {
                    _tileKey = key;
                    _tileText = TileText(_memory, tile, data);
                    _directionText = "";
                }
                // Uses the same formula as ReadTileData: tile 2 gives grid + 15632 + 8384. If
                // Direction did not see this pointer in this frame, the previous direction text is
                // kept until the key changes.
                var tilePointer = tiles + 15632 + tile * 4192;
                if (_directions is not null && _directions.TryGetValue(tilePointer, out var direction)
                    && _memory.Read(tilePointer, 3792, out int shape, "tile.shape"))
                    _directionText = DirectionText(shape, direction);
                // Only immigration, and editor in state 1, read a range, and only values 1..3 are
                // spoken.
                var rangeOffset = mode == Mode.Immigration ? 112 : mode == Mode.Editor && state == 1 ? 96 : 0;
                var rangeText = rangeOffset != 0 && _memory.Read(scene, rangeOffset, out int range, "placement.range")
                    && range is >= 1 and <= 3 ? ModText.Format("FarmRange", range) : "";
                text = MenuText.Join(_tileText, _directionText, rangeText);
            }
            else { _tileKey = _tileText = _directionText = ""; }

            if (mode == Mode.Contact && tile >= 0 && _memory.Pointer(scene, 144, out var contactTiles, "contact.grid")
                && ReadTileData(_memory, contactTiles, tile) is { Digimon: not 0 } contact)
            {
                var key = $"{scene}:{state}:{contactTiles}:{tile}:{contact.Digimon}";
                // An empty name forces a new read, so a failed lookup is retried on every frame.
                if (_contactKey != key || _contactName.Length == 0)
                {
                    _contactKey = key;
                    _contactName = "";
                    _contactSpecies = 0;
                    // The name is read only when the character pointer is nonzero and its species
                    // read succeeds.
                    if (DigifarmData.PlacedCharacter(_memory, contact.Digimon) is var character and not 0
                        && _memory.Read(character, 4, out _contactSpecies, "contact.species"))
                        _contactName = NativeDigimon.Character(_memory, character);
                }
            }
            else { _contactKey = _contactName = ""; _contactSpecies = 0; }
            // The timestamp drives the one-second staleness checks in Focused and OnFrame.
            return new(scene, mode, state, tile, Stopwatch.GetTimestamp(), text, _contactSpecies, _contactName);
        }

        /// <summary>
        /// The shared snapshot is cleared only if this scene owns it, so another scene's snapshot
        /// survives. The caches are reset and the original is called last.
        /// </summary>
        nint Destroy(nint scene, uint flags)
        {
            var current = Volatile.Read(ref _context);
            if (current?.Owner == scene) Volatile.Write(ref _context, null);
            _tileKey = _tileText = _directionText = _contactKey = _contactName = "";
            _contactSpecies = 0;
            _lastState = int.MinValue;
            return _destroy!.OriginalFunction(scene, flags);
        }

        public void Dispose()
        {
            _update?.Disable();
            _destroy?.Disable();
        }
    }

    /// <summary>
    /// Returns null for an index outside 0..811, a terrain outside 0..5 or any failed read. Index 0
    /// starts at grid + 15632.
    /// </summary>
    internal static TileData? ReadTileData(NativeMenuMemory memory, nint grid, int index)
    {
        if (index is < 0 or >= 812) return null;
        var tilePointer = grid + 15632 + index * 4192;
        if (!memory.Read(tilePointer, 4064, out int terrain, "tile.terrain") || terrain is < 0 or > 5
            || !memory.Read(tilePointer, 4080, out nint digimon, "tile.digimon")
            || !memory.Read(tilePointer, 4112, out nint gameItem, "tile.item")) return null;
        return new(terrain, digimon, gameItem);
    }

    internal static string TileText(NativeMenuMemory memory, int index, TileData data)
    {
        var contents = data.Digimon != 0 ? DigifarmData.PlacedDigimon(memory, data.Digimon) : "";
        if (data.Item != 0 && memory.Pointer(data.Item, 24, out var itemData, "tile.itemData")
            && memory.Read(itemData, 0, out int itemId, "tile.itemId")) contents = MenuText.Join(contents, MenuText.Table("item_name", itemId));
        // The tile number is one-based, and terrain 0..5 maps to key suffixes 01..06: terrain 2
        // gives "ui_digifarm_island_03".
        return MenuText.Join(ModText.Format("FarmTile", index + 1), MenuText.Common($"ui_digifarm_island_{data.Terrain + 1:00}"), contents);
    }

    /// <summary>
    /// Shape 0 gives six directions, shape 1 gives five and any other shape gives empty text.
    /// Facing may equal the count and wraps through the modulo: with shape 1, facing 5 gives 1 of 5
    /// and facing 3 gives 4 of 5.
    /// </summary>
    internal static string DirectionText(int shape, int facing)
    {
        var directions = shape switch { 0 => 6, 1 => 5, _ => 0 };
        return directions != 0 && facing is >= 0 && facing <= directions
            ? ModText.Format("FarmDirection", facing % directions + 1, directions) : "";
    }
}
