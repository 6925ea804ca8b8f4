/*
 * PathFinder and its reachability helpers are exercised against a navmesh laid out in zeroed
 * blocks. PathFinder's private static function addresses are pointed at unmanaged functions in
 * this class that script Detour's answers. Navmesh, called by each test's constructor, resets that
 * static script and lays out the container, mesh and query. Tests fill in _searches, _polygons,
 * _updateStatus and _rayT, then read back Inits and Updates. InitSliced records which pool the
 * query holds, and FinalizeSliced answers from the script for the latest recorded start, writing
 * its nodes into whatever pool the query holds at that moment.
 */
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Navigation;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// The path finder over a navmesh laid out in unmanaged memory: field scene global -> scene
/// (+0xD28) -> field data (+0xA8) -> nav container (+0xA8) -> navmesh, a 112-byte query with its
/// node pool at +0x60, and the game's Detour functions played by the functions below, which read
/// and write the same structures the game's would.
/// </summary>
public sealed unsafe class PathFinderTests : IDisposable
{
    /// <summary>
    /// Detour status bits; Partial is a detail bit that is combined with Success.
    /// </summary>
    internal const uint Success = 0x40000000u, Failure = 0x80000000u, InProgress = 0x20000000u, Partial = 0x40u;

    // Polygons the nearest-polygon search can find, and the one the game's own filter refuses.
    static (ulong Reference, Vector3 Position)[] _polygons = [];
    /// <summary>
    /// The reference PassFilter refuses; at 0 it refuses none of the scripted polygons.
    /// </summary>
    static ulong _refused;
    // Per start polygon: the finalize status, the corridor and the nodes (reference, 1-based parent).
    internal static Dictionary<ulong, (uint Status, ulong[] Path, (ulong, uint)[] Nodes)> _searches = new();
    /// <summary>
    /// The status every UpdateSliced call returns.
    /// </summary>
    static uint _updateStatus;
    /// <summary>
    /// The capacity is read from the pool the query holds at init, which shows which pool was
    /// searched.
    /// </summary>
    static readonly List<(ulong Start, ulong End, int PoolCapacity)> Inits = new();
    /// <summary>
    /// maxIterations of each update slice, in order.
    /// </summary>
    static readonly List<int> Updates = new();
    static nint _query;
    static bool _queryExists;
    /// <summary>
    /// Whether QueryCreator makes the next QueryGetter call find a query.
    /// </summary>
    static bool _creatorWorks;
    static int _creatorCalls;
    /// <summary>
    /// Hit fraction Raycast writes for every ray.
    /// </summary>
    static float _rayT;

    readonly List<nint> _blocks = new();
    /// <summary>
    /// The pool Navmesh put in the query, with capacity 2048; tests check that it is back after a
    /// search.
    /// </summary>
    readonly nint _stockPool;
    readonly PathFinder _finder;

    public PathFinderTests()
    {
        Logger.Settings.SpeakOnlyWhenFocused = false;
        // The block sizes just cover the pointers stored at +0xD28 in the scene and +0xA8 in the
        // field.
        nint global = Block(8), scene = Block(0xD30), field = Block(0xB0);
        *(nint*)global = scene;
        *(nint*)(scene + 0xD28) = field;
        // Navmesh returns the query, whose pool pointer is at +0x60.
        _stockPool = *(nint*)(Navmesh(field, Block) + 0x60);
        _finder = Finder((nuint)global);
    }

    /// <summary>
    /// The nav container under <paramref name="field"/> (+0xA8), its navmesh and this thread's
    /// query, with the path finder pointed at the functions below and their script reset.
    /// </summary>
    internal static nint Navmesh(nint field, Func<int, nint> block)
    {
        // Polygons at 0, 1, 3 and 10 m along X.
        _polygons = [(0x101, Vector3.Zero), (0x150, new(1, 0, 0)), (0x404, new(3, 0, 0)), (0x202, new(10, 0, 0))];
        _refused = 0;
        _searches = new();
        // Success without InProgress ends the search after one slice.
        _updateStatus = Success;
        Inits.Clear();
        Updates.Clear();
        _queryExists = true;
        _creatorWorks = false;
        _creatorCalls = 0;

        // A pool is 40 bytes: node buffer at +0, capacity at +24 (0x18), node count at +32.
        nint container = block(0x300), mesh = block(0x50), tiles = block(8), pool = block(40);
        // Query layout: +0 the navmesh, +0x60 the node pool, +0x68 a 16-byte block.
        _query = block(112);
        *(nint*)(field + 0xA8) = container;
        *(nint*)(container + 0xA8) = mesh;
        // Tile-table mask 0: a one-slot table.
        *(nint*)(mesh + 0x48) = tiles;
        *(nint*)_query = mesh;
        *(nint*)(_query + 0x60) = pool;
        *(nint*)(_query + 0x68) = block(16);
        *(int*)(pool + 0x18) = 2048;

        // The filter's table: type descriptor, destructor, passFilter.
        nint table = block(17 * 8) + 8;
        ((nint*)table)[1] = (nint)(delegate* unmanaged<nint, ulong, nint, nint, byte>)&PassFilter;
        // The stored table points one slot past the type descriptor, so index 1 from it is
        // passFilter, the slot FindNearestPoly calls.
        Set("_overrideFilterVtable", (nuint)table);
        // Every game function PathFinder calls is redirected to this class's unmanaged functions.
        Set("_queryGetterAddr", (nuint)(delegate* unmanaged<nint, nint>)&QueryGetter);
        Set("_queryCreatorAddr", (nuint)(delegate* unmanaged<nint, nint>)&QueryCreator);
        Set("_findNearestPolyAddr", (nuint)(delegate* unmanaged<nint, float*, float*, byte*, ulong*, float*, byte*, uint>)&FindNearestPoly);
        Set("_initSlicedAddr", (nuint)(delegate* unmanaged<nint, ulong, ulong, float*, float*, byte*, uint, uint>)&InitSliced);
        Set("_updateSlicedAddr", (nuint)(delegate* unmanaged<nint, int, int*, uint>)&UpdateSliced);
        Set("_finalizeSlicedAddr", (nuint)(delegate* unmanaged<nint, ulong*, int*, int, uint>)&FinalizeSliced);
        Set("_findStraightPathAddr", (nuint)(delegate* unmanaged<nint, float*, float*, ulong*, int, float*, byte*, ulong*, int*, int, int, uint>)&FindStraightPath);
        Set("_raycastAddr", (nuint)(delegate* unmanaged<nint, ulong, float*, float*, byte*, uint, byte*, ulong, uint>)&Raycast);
        return _query;
    }

    /// <summary>A path finder over the field scene global, as its Initialize would give it.</summary>
    internal static PathFinder Finder(nuint global)
    {
        // PathFinder's constructor is non-public and takes the field scene global.
        var finder = (PathFinder)Activator.CreateInstance(typeof(PathFinder),
            BindingFlags.NonPublic | BindingFlags.Instance, null, [global], null)!;
        // ResetCache is also what lets the creator test ask again without waiting out the retry
        // interval.
        finder.ResetCache();
        return finder;
    }

    public void Dispose()
    {
        foreach (var block in _blocks) Marshal.FreeHGlobal(block);
    }

    [Fact]
    public void FindPathSearchesTheGameQueryInTheLargerPoolAndStampsTheCorridorGoalFirst()
    {
        // The scripted corridor runs from the polygon at the origin, through 0x150, to the one at
        // 10 m.
        _searches[0x101] = (Success, [0x101, 0x150, 0x202], []);

        // The ends (0,0,0) and (10,0,0) fall on 0x101 and 0x202 exactly.
        var route = _finder.FindPath(0, 0, 0, 10, 0, 0);

        Assert.NotNull(route);
        Assert.False(route.IsPartial);
        // Capacity 32768 rather than the stock 2048 shows the search ran in a larger pool swapped
        // into the query.
        Assert.Equal(new[] { (0x101ul, 0x202ul, 32768) }, Inits);
        // FindStraightPath gives two corners, so the second waypoint is 10 m from the first.
        Assert.Equal(new[] { 0f, 10f }, route.Waypoints.Select(w => w.DistanceFromPrevious));
        Assert.Equal(10f, route.Waypoints[^1].X);
        // The stamp lists the corridor in reverse, goal first.
        Assert.Equal(new ulong[] { 0x202, 0x150, 0x101 }, route.RouteStamp!.Polygons);
        Assert.Null(route.RouteStamp.Landing);
        // The game's own pool is back in its query.
        Assert.Equal(_stockPool, *(nint*)(_query + 0x60));
    }

    [Theory]
    [InlineData(Success, Success | Partial, true)]
    [InlineData(Success, Failure, null)]
    [InlineData(Failure, Success, null)]
    public void DetourStatusBitsDecideBetweenPartialRouteAndNone(uint update, uint final, bool? partial)
    {
        // Rows: a final Partial bit gives a partial route; a failed finalize or a failed update
        // gives no route.
        _updateStatus = update;
        _searches[0x101] = (final, [0x101, 0x150], []);

        var route = _finder.FindPath(0, 0, 0, 10, 0, 0);

        Assert.Equal(partial, route?.IsPartial);
    }

    [Fact]
    public void AnUnfinishedSearchStopsAfterTwentySlicesOfTenThousandIterations()
    {
        // Every slice reports InProgress, so the search never finishes by itself.
        _updateStatus = Success | InProgress;
        _searches[0x101] = (Success | Partial, [0x101, 0x150], []);

        var route = _finder.FindPath(0, 0, 0, 10, 0, 0);

        // Twenty slices of 10000 iterations each; the search is then finalized and comes out
        // partial.
        Assert.Equal(Enumerable.Repeat(10000, 20), Updates);
        Assert.True(route!.IsPartial);
    }

    [Fact]
    public void ALiftStartThatFallsShortRetriesFromTheNearestPolygonItDidNotReach()
    {
        // From 0x101 the search reaches 0x150 only; 0x150 is nearer than 0x404 but joined to the
        // failed start, so the retry starts from 0x404.
        _searches[0x101] = (Success | Partial, [0x101, 0x150], [(0x101, 0), (0x150, 1)]);
        _searches[0x404] = (Success, [0x404, 0x202], [(0x404, 0), (0x202, 1)]);

        var route = _finder.FindPath(0, 0, 0, 10, 0, 0, elevatorStart: true);

        // Two searches: the first from the lift start, the retry from 0x404.
        Assert.Equal(new ulong[] { 0x101, 0x404 }, Inits.Select(i => i.Start));
        Assert.False(route!.IsPartial);
        // The landing is 0x404's position, and the lift origin is the requested start.
        Assert.Equal(new Vector3(3, 0, 0), route.RouteStamp!.Landing);
        Assert.Equal(Vector3.Zero, route.RouteStamp.LiftOrigin);
        // The first waypoint counts the 3 m from the origin to the landing.
        Assert.Equal(3f, route.Waypoints[0].DistanceFromPrevious);
    }

    [Fact]
    public void NearestKeepsToOrAwayFromTheSetAndStillAsksTheGameFilter()
    {
        _polygons = [(0x101, new(1, 0, 0)), (0x303, new(2, 0, 0)), (0x202, new(3, 0, 0))];
        // 0x303 at 2 m is refused by the game filter even when the set would allow it.
        _refused = 0x303;
        // A filter whose vtable is the override table Navmesh installed, so PassFilter decides.
        byte* filter = stackalloc byte[320];
        nint table = (nint)(nuint)typeof(PathFinder)
            .GetField("_overrideFilterVtable", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        *(nint*)filter = table;
        var find = (nuint)(delegate* unmanaged<nint, float*, float*, byte*, ulong*, float*, byte*, uint>)&FindNearestPoly;
        var box = new Vector3(5, 1, 5);

        // Away from {0x101}: 0x303 is refused, leaving 0x202 at 3 m.
        Assert.True(NativeReachableGoal.Nearest([0x101], true, find, _query, filter, Vector3.Zero, box, out var away, out var point));
        // Within the set, 0x101 at 1 m is the nearest.
        Assert.True(NativeReachableGoal.Nearest([0x101, 0x202], false, find, _query, filter, Vector3.Zero, box, out var within, out _));
        // The only polygon in the set is refused, so nothing is found.
        Assert.False(NativeReachableGoal.Nearest([0x303], false, find, _query, filter, Vector3.Zero, box, out _, out _));

        Assert.Equal((0x202ul, new Vector3(3, 0, 0)), (away, point));
        Assert.Equal(0x101ul, within);
        // Nearest leaves the filter's vtable as it was.
        Assert.Equal(table, *(nint*)filter);
    }

    [Fact]
    public void ExtentsCoverTheExaminationCylinderTheTransitionBoxOrTheRange()
    {
        var at = new Vector3(1, 2, 3);
        var examined = new NavigationTarget(at, 1.5f, 0, new ExaminationZone(1, 3, 0, 360, 2));
        // A 4 x 2 x 1 half-size box turned a quarter about Y, its centre 1 m east of the target.
        var doorway = new NavigationTarget(at, 1.5f, 0, null, new TransitionZone(
            at + Vector3.UnitX, new(4, 2, 1), Vector3.UnitZ, Vector3.UnitY, -Vector3.UnitX));

        Assert.Equal(new Vector3(2, 3, 2), NativeReachableGoal.Extents(examined));
        // Axes Z, Y and -X scaled by 4, 2 and 1 give world extents Z 4, Y 2 and X 1; the centre 1
        // m east adds 1 to X, giving (2, 2, 4).
        Assert.Equal(new Vector3(2, 2, 4), NativeReachableGoal.Extents(doorway));
        // A target with neither zone gets 1.5 on every axis.
        Assert.Equal(new Vector3(1.5f), NativeReachableGoal.Extents(new NavigationTarget(at)));
    }

    [Fact]
    public void TheSurveyKeepsSortedPolygonsWithParentLinksBackToTheStart()
    {
        var area = new NativeReachability(0x500);
        // The closed-node flag above the 24-bit parent index must not disturb it.
        area.Extend(Pool([(0x500, 0), (0x300, 1), (0x900, 2), (0x100, 1)]), exhausted: false);

        Assert.Equal(new ulong[] { 0x100, 0x300, 0x500, 0x900 }, area.References);
        // Follows parents back from 0x900 to the start 0x500.
        Assert.Equal(new ulong[] { 0x900, 0x300, 0x500 }, area.PathTo(0x900));
        Assert.Empty(area.PathTo(0x777));
        Assert.False(area.Complete);

        // A later search keeps the parents already handed out and completes the survey.
        area.Extend(Pool([(0x500, 0), (0x100, 1), (0x900, 2), (0x700, 3)]), exhausted: true);

        Assert.Equal(new ulong[] { 0x900, 0x300, 0x500 }, area.PathTo(0x900));
        Assert.Equal(new ulong[] { 0x700, 0x900, 0x300, 0x500 }, area.PathTo(0x700));
        // 0x100, 0x300, 0x500, 0x700 and 0x900.
        Assert.Equal(5, area.Count);
        Assert.True(area.Complete);
    }

    [Fact]
    public void RaycastReportsTheFirstWallInRangeAndNothingPastIt()
    {
        // A fraction of 0.25 lies inside the ray, so a hit is reported.
        _rayT = 0.25f;
        Assert.Equal<(float, float, float)?>((2f, 2f, 0f), _finder.Raycast(0, 0, 0, 1, 0, 8));

        // A fraction past the ray's end reads as no wall.
        _rayT = float.MaxValue;
        Assert.Null(_finder.Raycast(0, 0, 0, 1, 0, 8));
    }

    [Fact]
    public void WallSonarBinsEachHitByTheSideOfThePlayerItLiesOn()
    {
        // Every ray of the fan, from west through north to east, meets a wall a quarter of its
        // range away.
        _rayT = 0.25f;
        // The sonar keeps the finder; the finally block clears it so it does not carry into other
        // tests.
        WallSonar.Initialize(_finder);
        try
        {
            WallSonar.Scan(0, 0, 0, 0);
            // Bins 0, 1 and 3 lie north (+Z), east (+X) and west (-X); bin 2 gets no ray of this
            // fan.
            Assert.True(WallSonar.Get(0).Z > 1 && WallSonar.Get(1).X > 1 && WallSonar.Get(3).X < -1);
            Assert.False(WallSonar.Get(2).Active);
        }
        finally { WallSonar.Initialize(null!); }
    }

    [Fact]
    public void AThreadWithoutAQueryAsksTheCreatorOncePerRetryInterval()
    {
        _queryExists = false;

        // QueryGetter returns 0, so the creator is asked.
        Assert.False(_finder.IsNavMeshAvailable());
        Assert.False(_finder.IsNavMeshAvailable());
        // The second call falls within the retry interval and does not ask the creator again.
        Assert.Equal(1, _creatorCalls);

        _creatorWorks = true;
        // ResetCache lets the next call ask at once, and the creator now makes the query exist.
        _finder.ResetCache();
        Assert.True(_finder.IsNavMeshAvailable());
        Assert.Equal(2, _creatorCalls);
    }

    nint Block(int size)
    {
        nint block = Marshal.AllocHGlobal(size);
        new Span<byte>((void*)block, size).Clear();
        _blocks.Add(block);
        return block;
    }

    /// <summary>
    /// A pool whose capacity and count both equal the number of nodes, with 40-byte nodes in a
    /// buffer of its own.
    /// </summary>
    nint Pool((ulong Reference, uint Parent)[] nodes)
    {
        nint pool = Block(40), buffer = Block(nodes.Length * 40);
        *(nint*)pool = buffer;
        *(int*)(pool + 24) = nodes.Length;
        *(int*)(pool + 32) = nodes.Length;
        WriteNodes(buffer, nodes);
        return pool;
    }

    /// <summary>
    /// Each node holds its parent index at +20, with bit 27 (2 &lt;&lt; 26) set above the 24-bit
    /// index, and its reference at +24.
    /// </summary>
    static void WriteNodes(nint buffer, (ulong Reference, uint Parent)[] nodes)
    {
        for (int i = 0; i < nodes.Length; i++) {
            byte* node = (byte*)buffer + i * 40;
            *(uint*)(node + 20) = nodes[i].Parent | 2u << 26;
            *(ulong*)(node + 24) = nodes[i].Reference;
        }
    }

    /// <summary>
    /// Points a private static PathFinder field at a function or table.
    /// </summary>
    static void Set(string field, nuint value)
        => typeof(PathFinder).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);

    // ---- The game's functions, as the path finder calls them --------------------------------

    [UnmanagedCallersOnly]
    static byte PassFilter(nint filter, ulong reference, nint tile, nint poly) => reference == _refused ? (byte)0 : (byte)1;

    [UnmanagedCallersOnly]
    static nint QueryGetter(nint container) => _queryExists ? _query : 0;

    /// <summary>
    /// Always returns 0; any effect shows only through QueryGetter's next answer.
    /// </summary>
    [UnmanagedCallersOnly]
    static nint QueryCreator(nint container)
    {
        _creatorCalls++;
        _queryExists = _creatorWorks;
        return 0;
    }

    /// <summary>Nearest polygon in the box that the filter's passFilter admits.</summary>
    [UnmanagedCallersOnly]
    static uint FindNearestPoly(nint query, float* centre, float* half, byte* filter, ulong* nearest, float* point, byte* over)
    {
        // Takes polygons nearest first and keeps the first one that lies within the half-extents
        // on every axis and is admitted by slot 1 of the filter's table; nearest stays 0 when none
        // qualifies.
        var c = new Vector3(centre[0], centre[1], centre[2]);
        var pass = (delegate* unmanaged<nint, ulong, nint, nint, byte>)(*(nint**)filter)[1];
        *nearest = 0;
        foreach (var (reference, position) in _polygons.OrderBy(p => Vector3.Distance(p.Position, c))) {
            var d = Vector3.Abs(position - c);
            if (d.X > half[0] || d.Y > half[1] || d.Z > half[2] || pass((nint)filter, reference, 0, 0) == 0) continue;
            *nearest = reference;
            point[0] = position.X; point[1] = position.Y; point[2] = position.Z;
            break;
        }
        return Success;
    }

    [UnmanagedCallersOnly]
    static uint InitSliced(nint query, ulong start, ulong end, float* from, float* to, byte* filter, uint options)
    {
        // Records the pool's capacity and empties its node count, as a new search would.
        nint pool = *(nint*)(query + 0x60);
        Inits.Add((start, end, *(int*)(pool + 24)));
        *(int*)(pool + 32) = 0;
        return Success | InProgress;
    }

    [UnmanagedCallersOnly]
    static uint UpdateSliced(nint query, int maxIterations, int* done)
    {
        Updates.Add(maxIterations);
        *done = 7;
        return _updateStatus;
    }

    /// <summary>The corridor scripted for the last start, with its nodes left in the query's pool.</summary>
    [UnmanagedCallersOnly]
    static uint FinalizeSliced(nint query, ulong* path, int* count, int max)
    {
        // Answers for the start of the latest init, so a retry gets its own script.
        var (status, corridor, nodes) = _searches[Inits[^1].Start];
        for (int i = 0; i < corridor.Length; i++) path[i] = corridor[i];
        *count = (status & Failure) != 0 ? 0 : corridor.Length;
        nint pool = *(nint*)(query + 0x60);
        // The nodes go into whichever pool the query holds now, where PathFinder reads them.
        WriteNodes(*(nint*)pool, nodes);
        *(int*)(pool + 32) = nodes.Length;
        return status;
    }

    /// <summary>A corridor without turns: the start and the end.</summary>
    [UnmanagedCallersOnly]
    static uint FindStraightPath(nint query, float* from, float* to, ulong* path, int size, float* corners, byte* flags, ulong* refs, int* count, int max, int options)
    {
        // Corner 0 is the start and corner 1 the end; there are no turns between them.
        for (int i = 0; i < 3; i++) { corners[i] = from[i]; corners[3 + i] = to[i]; }
        *count = 2;
        return Success;
    }

    [UnmanagedCallersOnly]
    static uint Raycast(nint query, ulong start, float* from, float* to, byte* filter, uint options, byte* hit, ulong previous)
    {
        *(float*)hit = _rayT;
        // Writes _rayT as the first float of the hit record and always reports success.
        return Success;
    }
}
