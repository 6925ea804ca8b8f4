/*
 * Tracks changes to the game's navigation mesh and collision state so that stored routes can tell
 * whether they are still valid. Native hooks on collision on/off callbacks, tile add/remove and
 * navigation rebuild feed shared, lock-guarded counters. Tile changes stamp their tile and mesh
 * with a new global epoch, while collision changes bump a separate barrier epoch. CaptureRoute
 * records these stamps for a path, and RouteStamp.IsCurrent later compares them with the live
 * tables.
 */
namespace EVROTEC.Accessibility.Core;

using System.Linq;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Runtime.CompilerServices;
using Reloaded.Hooks.Definitions;

/// <summary>
/// The counters and tables are static, so every instance shares them.
/// </summary>
internal sealed class FieldNavigationTopology : IDisposable
{
    private static readonly NativeMenuMemory Memory = new("NavTopology", false);
    /// <summary>
    /// Tiles maps a mesh and tile id to the epoch of that tile's last change, and Meshes maps a
    /// mesh to its latest tile change; both are touched only under Sync.
    /// </summary>
    private static readonly object Sync = new(); private static readonly Dictionary<(nint Mesh, uint Tile), int> Tiles = new();
    private static readonly Dictionary<nint, int> Meshes = new();
    /// <summary>
    /// _epoch rises on every recorded change, while _barrierEpoch rises only on collision changes
    /// and table resets, and each such rise invalidates every existing stamp.
    /// </summary>
    private static int _epoch, _barrierEpoch;
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CollisionDelegate(nint name);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint AddTileDelegate(nint mesh, nint data, uint length, nint registrations, int flags, ulong previous, nint result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint RemoveTileDelegate(nint mesh, ulong reference, nint data, nint length, nint registrations);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void RebuildDelegate(nint container);

    internal static int Epoch => Volatile.Read(ref _epoch);
    internal static int BarrierEpoch => Volatile.Read(ref _barrierEpoch);
    private IHook<CollisionDelegate>? _on, _off; private IHook<RebuildDelegate>? _rebuild; private IHook<AddTileDelegate>? _addTile; private IHook<RemoveTileDelegate>? _removeTile;
    /// <summary>
    /// A tile never seen reads as revision 0.
    /// </summary>
    private static int Revision(nint mesh, uint tile) => Tiles.GetValueOrDefault((mesh, tile)); internal sealed record RouteStamp(nint Mesh, int Barriers, (uint Tile, int Revision)[] Tiles, ulong[] Polygons, Vector3? LiftOrigin = null, Vector3? Landing = null, Vector3? LiftLanding = null, PlatformLeg? Platform = null, WalkingLeg[]? Steps = null, TerminalApproach? Terminal = null)
    {
        /// <summary>
        /// Nested leg checks re-enter the same Monitor lock, which is allowed.
        /// </summary>
        internal bool IsCurrent { get { lock (Sync) return Barriers == _barrierEpoch && Tiles.All(t => Revision(Mesh, t.Tile) == t.Revision) && (Platform?.Route.IsCurrent ?? true) && (Steps?.All(leg => leg.Route.IsCurrent) ?? true); } }
    }
    internal sealed record PlatformLeg(Vector3 Centre, Vector3 Origin, NavigationTarget Target, RouteStamp Route);
    internal sealed record WalkingLeg(Vector3 Origin, NavigationTarget Target, RouteStamp Route, Vector3 Exit, bool Passage = false);
    internal sealed record TerminalApproach(Vector3 From, Vector3 To);
    /// <summary>
    /// Returns null for a zero mesh or an empty path. Tile ids are bits 20–47 of each polygon
    /// reference, so 0x300005 gives tile 3, and each tile is stored once with its current revision.
    /// </summary>
    internal static RouteStamp? CaptureRoute(nint mesh, IReadOnlyList<ulong> path) { if (mesh == 0 || path.Count == 0) return null; lock (Sync) return new(mesh, _barrierEpoch, path.Select(p => (unchecked((uint)(p >> 20) & 0xFFFFFFF))).Distinct().Select(t => (t, Revision(mesh, t))).ToArray(), path.ToArray()); }
    internal static void CollisionChanged() { lock (Sync) { _barrierEpoch++; Interlocked.Increment(ref _epoch); } }
    /// <summary>
    /// At 131072 entries both tables are cleared and the barrier is bumped, because cleared tiles
    /// would read as revision 0 and could wrongly match older stamps.
    /// </summary>
    private static void TileChanged(nint mesh, ulong reference) { lock (Sync) { if (Tiles.Count >= 131072) { Tiles.Clear(); Meshes.Clear(); _barrierEpoch++; } int epoch = Interlocked.Increment(ref _epoch); Tiles[(mesh, unchecked((uint)(reference >> 20) & 0xFFFFFFF))] = epoch; Meshes[mesh] = epoch; } }
    /// <summary>
    /// Picks the single callee of the rebuild routine whose body contains both given constants.
    /// </summary>
    internal static (nuint Add, nuint Remove) ResolveTileUpdates(nuint rebuild) => (
        Resolver.UniqueCallee("native navmesh add tile", rebuild, fn => GameImage.FunctionContainsDword(fn, 0x444E4156) && GameImage.FunctionContainsDword(fn, 0x80000001)),
        Resolver.UniqueCallee("native navmesh remove tile", rebuild, fn => GameImage.FunctionContainsDword(fn, 0x80000008) && GameImage.FunctionContainsDword(fn, 0x0FFFFFFF)));
    /// <summary>
    /// Returns false without hooking anything if any of the five addresses is unresolved. If a hook
    /// throws, the error is logged and Dispose disables whatever was enabled.
    /// </summary>
    internal bool Initialize(IReloadedHooks hooks)
    {
        nuint on = Resolver.RegisteredCallback("ColOn"), off = Resolver.RegisteredCallback("ColOff");
        nuint rebuild = Resolver.ByAssertLine("native navigation rebuild", "digi_recastnavigation.cpp", 3045);
        var tileUpdates = ResolveTileUpdates(rebuild);
        if (on == 0 || off == 0 || rebuild == 0 || tileUpdates.Add == 0 || tileUpdates.Remove == 0) return false;
        try
        {
            _on = hooks.CreateHook<CollisionDelegate>(On, (long)on);
            _off = hooks.CreateHook<CollisionDelegate>(Off, (long)off);
            _rebuild = hooks.CreateHook<RebuildDelegate>(Rebuilt, (long)rebuild);
            _addTile = hooks.CreateHook<AddTileDelegate>(AddedTile, (long)tileUpdates.Add);
            _removeTile = hooks.CreateHook<RemoveTileDelegate>(RemovedTile, (long)tileUpdates.Remove);
            _addTile.Activate(); _addTile.Enable(); _removeTile.Activate(); _removeTile.Enable();
            _on.Activate(); _off.Activate(); _on.Enable(); _off.Enable(); _rebuild.Activate(); _rebuild.Enable();
            return true;
        }
        catch (Exception ex) { Logger.Log("NavTopology", $"collision hooks unavailable: {ex.Message}"); Dispose(); return false; }
    }
    /// <summary>
    /// The original runs first, so the change is recorded after the game applies it.
    /// </summary>
    private void On(nint name) { _on!.OriginalFunction(name); CollisionChanged(); }
    private void Off(nint name) { _off!.OriginalFunction(name); CollisionChanged(); }
    /// <summary>
    /// Only results whose top two bits are 01 count. The new tile reference is read back through
    /// the result pointer, and a failed read or zero marks the whole state changed.
    /// </summary>
    private uint AddedTile(nint mesh, nint data, uint length, nint registrations, int flags, ulong previous, nint result) { var result32 = _addTile!.OriginalFunction(mesh, data, length, registrations, flags, previous, result); if ((result32 & 0xC0000000) == 0x40000000) { if (Memory.Read<ulong>(result, 0, out var reference, "tile.added") && reference != 0) TileChanged(mesh, reference); else CollisionChanged(); } return result32; }
    private uint RemovedTile(nint mesh, ulong reference, nint data, nint length, nint registrations) { var result = _removeTile!.OriginalFunction(mesh, reference, data, length, registrations); if ((result & 0xC0000000) == 0x40000000) TileChanged(mesh, reference); return result; }
    private unsafe void Rebuilt(nint container)
    {
        // The mesh epoch is captured before the rebuild so that tile hooks firing during it can be
        // detected.
        bool haveMesh = Memory.Pointer(container, 0xA8, out var mesh, "rebuild.mesh"); int meshEpoch; lock (Sync) meshEpoch = Meshes.GetValueOrDefault(mesh);
        bool haveFlags = Memory.Read(container, 0x234, out byte pending, "rebuild.pending");
        // Clearing the byte lets the later read see only what this rebuild set.
        if (haveFlags) *(sbyte*)(container + 0x234) = 0;
        // Afterwards the saved pending bits are OR-ed back in, even on exceptions.
        try
        {
            _rebuild!.OriginalFunction(container);
            // A global change is raised when the byte is unreadable or nonzero, unless the mesh
            // epoch moved during the call, since tile hooks then already recorded it.
            if (!Memory.Read<byte>(container, 0x234, out var changed, "rebuild.changed") || changed != 0) lock (Sync) { if (!haveMesh || Meshes.GetValueOrDefault(mesh) == meshEpoch) CollisionChanged(); }
        }
        finally { if (haveFlags) *(byte*)(container + 0x234) |= pending; }
    }
    /// <summary>
    /// Each hook is disabled in its own try, so one failure is logged without stopping the rest.
    /// </summary>
    public void Dispose() { foreach (var hook in new[] { _on, _off }) try { if (hook?.IsHookEnabled == true) hook.Disable(); } catch (Exception ex) { Logger.Log("NavTopology", $"disable failed: {ex.Message}"); } try { if (_rebuild?.IsHookEnabled == true) _rebuild.Disable(); } catch (Exception ex) { Logger.Log("NavTopology", $"disable rebuild failed: {ex.Message}"); } try { if (_addTile?.IsHookEnabled == true) _addTile.Disable(); } catch (Exception ex) { Logger.Log("NavTopology", $"disable tile add failed: {ex.Message}"); } try { if (_removeTile?.IsHookEnabled == true) _removeTile.Disable(); } catch (Exception ex) { Logger.Log("NavTopology", $"disable tile remove failed: {ex.Message}"); } }
}
