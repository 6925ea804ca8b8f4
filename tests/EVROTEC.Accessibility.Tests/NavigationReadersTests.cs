/*
 * Navigation's native readers are driven against structures built in zeroed unmanaged blocks.
 * Private static globals and function pointers are redirected, through reflection, to those blocks
 * or to this class's unmanaged-callers-only functions. The callbacks record what the readers ask
 * for in static lists, because unmanaged callbacks cannot reach the test instance. The constructor
 * clears those lists before each test. Dispose zeroes every static the tests redirected and frees
 * each block handed out by Block.
 */
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Navigation;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// Navigation's native readers over navmesh, build-queue and physics-world structures laid out in
/// unmanaged memory at the offsets the readers use.
/// </summary>
public sealed unsafe class NavigationReadersTests : IDisposable
{
    /// <summary>
    /// Every block handed out by Block; all are freed together in Dispose, so pointers into them
    /// stay valid for the whole test.
    /// </summary>
    private readonly List<nint> _blocks = [];
    /// <summary>
    /// References passed to PassFilter, in call order.
    /// </summary>
    private static readonly List<ulong> Asked = [];
    /// <summary>
    /// Keys passed to QueueCell; the coverage test reads the low 32 bits as the x cell and the high
    /// 32 bits as the z cell.
    /// </summary>
    private static readonly List<long> Submitted = [];
    /// <summary>
    /// The one reference PassFilter refuses; at 0 it refuses no polygon of Path, since each of them
    /// carries Salt.
    /// </summary>
    private static ulong _rejected;

    public NavigationReadersTests()
    {
        // xUnit builds a new instance per test, so the shared statics are reset here before every
        // test.
        Asked.Clear();
        Submitted.Clear();
        _rejected = 0;
    }

    // Three polygons of one tile, linked 2 -> 1 -> 0; the path runs from polygon 0 to the start.
    private const ulong Salt = 1UL << 48;
    /// <summary>
    /// Polygon indices 0, 1 and 2 sit in the low bits under the same Salt; Path[2] is the start
    /// handed to Validate.
    /// </summary>
    private static readonly ulong[] Path = [Salt | 0, Salt | 1, Salt | 2];

    [Fact]
    public void RouteProofAsksTheFilterOncePerEnteredPolygonAndNeverForTheStart()
    {
        var proof = new NativeRouteProof(Mesh(), Filter());

        Assert.True(proof.Validate(Path, Path[2], out var first));
        // The second validation adds nothing to Asked, so the filter's answers from the first run
        // are reused.
        Assert.True(proof.Validate(Path, Path[2], out var second));

        Assert.Equal(Path, first);
        Assert.Equal(Path, second);
        Assert.Equal(new[] { Path[1], Path[0] }, Asked);
    }

    [Fact]
    public void RouteProofRejectsARouteEnteringAFilteredPolygon()
    {
        // Refuses polygon 0, the last polygon the route enters.
        _rejected = Path[0];
        var proof = new NativeRouteProof(Mesh(), Filter());

        Assert.False(proof.Validate(Path, Path[2], out var current));

        Assert.Empty(current);
        Assert.StartsWith("entered polygon filtered", proof.Failure);
        // The start check asks the filter about the polygon directly, so the refused polygon
        // reports true.
        Assert.True(proof.StartIsFiltered(Path[0]));
    }

    [Fact]
    public void PlayerFilterReportsWhatBlocksThePlayerAndLetsPassableCollisionsThroughUntilDisposed()
    {
        // Chain of pointers: global +0 -> scene, scene +0xCD8 -> field, field +0x88 -> wrapper,
        // wrapper +8 -> world.
        nint global = Block(8), scene = Block(0xCE0), field = Block(0x90), wrapper = Block(0x48), world = Block(0x80);
        Set(global, 0, scene);
        Set(scene, 0xCD8, field);
        Set(field, 0x88, wrapper);
        // The same value is given to _worldVtable below, so the wrapper's first word matches it.
        Set(wrapper, 0, (nuint)0x5000);
        Set(wrapper, 8, world);
        // Group 1 with mask -1 (every bit) for all bodies but the ghost; the player's id is 10.
        var (player, _) = Body(Block, 1, -1, 10, 0);
        var (wall, _) = Body(Block, 1, -1, 30, 0);
        var (crate, crateBody) = Body(Block, 1, -1, 20, 0);
        var (trigger, _) = Body(Block, 1, -1, 40, 4);
        var (ghost, _) = Body(Block, 1, 8, 50, 0);
        nint objects = Block(40);
        int count = 0;
        // A trigger answers no contacts and the ghost's mask leaves out the player's group.
        foreach (var collision in new[] { player, crate, trigger, ghost, wall })
            Set(objects, 8 * count++, *(nint*)(collision + 8));
        Set(world, 12, count);
        Set(world, 24, objects);
        Static(typeof(MovementGate), "_fieldSceneGlobal", (nuint)global);
        Static(typeof(NativePlayerFilter), "_worldVtable", (nuint)0x5000);
        nint container = Block(0xB0), buffer = Block(320);
        Set(container, 168, Block(8));
        Set(buffer, 272, player);
        Set(buffer, 288, container);

        using (SafeMemory.BeginReadScope())
        {
            SafeMemory.CurrentReadScope.PassableWrappers = [(nuint)crate];
            using (var passing = NativePlayerFilter.Open((byte*)buffer, false, true))
            {
                // Only the wall, id 30, is reported: the player itself, the passable crate, the
                // trigger and the ghost are left out.
                Assert.True(passing!.Valid);
                Assert.Equal(new[] { 30 }, passing.BlockingIds);
                Assert.Equal(new[] { (nuint)wall }, passing.BlockingWrappers);
                // While the filter is open the passable crate's body flags read 4, the same flag
                // value the trigger was built with.
                Assert.Equal(4u, *(uint*)(crateBody + 0xE8));
            }
            // Disposing the filter puts the crate's flags back to 0.
            Assert.Equal(0u, *(uint*)(crateBody + 0xE8));
            // The scope's snapshot is reused: the wall, taken out of the world since, still counts.
            Set(world, 12, count - 1);
            // With the third argument false, the crate is reported as blocking alongside the wall,
            // giving ids 20 and 30.
            using var blocked = NativePlayerFilter.Open((byte*)buffer, false, false);
            Assert.Equal(new[] { 20, 30 }, blocked!.BlockingIds);
        }
    }

    [Fact]
    public void CoverageBuildsTheGoalCorridorNearestTheGoalFirstThenTheRestNearestThePlayer()
    {
        // TileAt answers 0 for every cell, so no cell has a tile and each of them has to be
        // queued.
        Static(typeof(NativeNavigationCoverage), "_tileAt", (nuint)(delegate* unmanaged<nint, int, int, int, nint>)&TileAt);
        Static(typeof(NativeNavigationCoverage), "_queueCell", (nuint)(delegate* unmanaged<nint, long, void>)&QueueCell);
        Static(typeof(NativeNavigationCoverage), "_rebuild", (nuint)(delegate* unmanaged<nint, void>)&Rebuild);
        // Geometry from (0,0,0) to (40,0,40) over 10 m tiles: cells 0..4 on both axes.
        nint container = Block(0x300), mesh = Block(0x60), tree = Block(32);
        // Two Vector3 values: the first stays at the origin and the second is set to (40, 0, 40),
        // spanning the bounds.
        nint vertices = Block(24);
        Set(vertices, 12, new Vector3(40, 0, 40));
        Set(container, 352, 2);
        Set(container, 356, 1);
        Set(container, 360, vertices);
        Set(container, 368, Block(12));
        Set(container, 376, tree);
        Set(container, 384, Block(8));
        Set(tree, 0, Block(24));
        Set(tree, 8, 1);
        Set(tree, 16, Block(12));
        Set(tree, 24, 1);
        Set(tree, 28, 1);
        foreach (int offset in new[] { 392, 704 })
        {
            nint head = Block(32);
            Set<byte>(head, 25, 1);
            Set(container, offset, head);
        }
        // Tile width and depth of 10 m, which cut the 40 m bounds into cells 0 to 4.
        Set(mesh, 48, 10f);
        Set(mesh, 52, 10f);
        var coverage = new NativeNavigationCoverage();
        // The goal lies past the geometry, two cells east and beyond a diagonal step of the line.
        Vector3 player = new(5, 0, 5), goal = new(65, 0, 25);

        // With the callback false nothing is queued, and RequireComplete for the goal fails.
        coverage.Update(container, mesh, player, () => false);
        Assert.False(coverage.RequireComplete(goal));
        coverage.Update(container, mesh, player, () => true);
        coverage.Advance(() => true, 1000);
        coverage.Update(container, mesh, player, () => true);

        // Splits each key into the x cell (low 32 bits) and the z cell (high 32 bits).
        var cells = Submitted.Select(key => ((int)key, (int)(key >> 32))).ToArray();
        // All 5 x 5 cells in the bounds are queued.
        Assert.Equal(25, cells.Length);
        // The goal's cell, column 6, lies outside the bounds; the nearest cell inside is (4, 2),
        // centre (45, 25), 20 m from the goal.
        Assert.Equal((4, 2), cells[0]);
        // The corridor is one cell wide either side of the line, within the bounds: columns 0 to 4
        // hold 2, 3, 3, 3 and 4 cells from row 0.
        int[] rows = [2, 3, 3, 3, 4];
        Assert.Equal(Enumerable.Range(0, 5).SelectMany(x => Enumerable.Range(0, rows[x]).Select(z => (x, z))).Order(),
            cells[..15].Order());
        // Cell (0, 2), centre (5, 25), is 20 m from the player, nearer than any other cell outside
        // the corridor.
        Assert.Equal((0, 2), cells[15]);
        Assert.True(coverage.RequireComplete(goal));
    }

    /// <summary>
    /// Records the reference and admits it unless it is _rejected.
    /// </summary>
    [UnmanagedCallersOnly]
    private static byte PassFilter(byte* filter, ulong reference, nint tile, nint poly)
    {
        Asked.Add(reference);
        return (byte)(reference == _rejected ? 0 : 1);
    }

    /// <summary>
    /// No tile exists at any cell.
    /// </summary>
    [UnmanagedCallersOnly]
    private static nint TileAt(nint mesh, int x, int z, int layer) => 0;

    /// <summary>
    /// Records each queued cell key in order.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void QueueCell(nint container, long key) => Submitted.Add(key);

    [UnmanagedCallersOnly]
    private static void Rebuild(nint container) { }

    /// <summary>
    /// One tile with three 32-byte polygons and two 16-byte links; the values 3 and 2 at header +24
    /// and +32 match these counts.
    /// </summary>
    private nint Mesh()
    {
        nint mesh = Block(96), tile = Block(112), header = Block(100), polygons = Block(96), links = Block(32);
        Set(mesh, 56, 1);
        Set(mesh, 88, tile);
        Set(tile, 0, 1u);
        Set(tile, 8, header);
        Set(tile, 16, polygons);
        Set(tile, 40, links);
        Set(header, 0, 0x444E4156u);
        Set(header, 4, 7);
        Set(header, 24, 3);
        Set(header, 32, 2);
        // Link records: target reference, then the next link index.
        Set(polygons, 0, uint.MaxValue);
        Set(polygons, 32, 1u);
        Set(polygons, 64, 0u);
        Set(links, 0, Path[1]);
        Set(links, 8, uint.MaxValue);
        Set(links, 16, Path[0]);
        Set(links, 24, uint.MaxValue);
        return mesh;
    }

    /// <summary>
    /// The filter's first word points at a table whose slot 1 (offset 8) is PassFilter.
    /// </summary>
    private byte* Filter()
    {
        nint filter = Block(320), table = Block(24);
        Set(table, 8, (nint)(delegate* unmanaged<byte*, ulong, nint, nint, byte>)&PassFilter);
        Set(filter, 0, table);
        return (byte*)filter;
    }

    /// <summary>A collision wrapper and its body, with broadphase group, mask and id.</summary>
    internal static (nint Wrapper, nint Body) Body(Func<int, nint> block, short group, short mask, int id, uint flags)
    {
        // wrapper +8 -> body; body +0xC8 -> proxy, +0xE8 flags, +0x108 back to the wrapper; proxy
        // +0 back to the body, +8 group, +10 mask, +24 id.
        nint wrapper = block(0x24), body = block(0x110), proxy = block(32);
        Set(wrapper, 8, body);
        Set(body, 0xC8, proxy);
        Set(body, 0xE8, flags);
        Set(body, 0x108, wrapper);
        Set(proxy, 0, body);
        Set(proxy, 8, group);
        Set(proxy, 10, mask);
        Set(proxy, 24, id);
        return (wrapper, body);
    }

    /// <summary>
    /// Zeroes the redirected statics before the blocks and functions they point at are released, so
    /// other tests never reach them.
    /// </summary>
    public void Dispose()
    {
        Static(typeof(MovementGate), "_fieldSceneGlobal", (nuint)0);
        Static(typeof(NativePlayerFilter), "_worldVtable", (nuint)0);
        foreach (var name in (string[])["_tileAt", "_queueCell", "_rebuild"])
            Static(typeof(NativeNavigationCoverage), name, (nuint)0);
        foreach (var block in _blocks) Marshal.FreeHGlobal(block);
    }

    /// <summary>
    /// Cleared so every field a test does not set reads as zero or null.
    /// </summary>
    private nint Block(int size)
    {
        nint block = Marshal.AllocHGlobal(size);
        new Span<byte>((void*)block, size).Clear();
        _blocks.Add(block);
        return block;
    }

    private static void Set<T>(nint pointer, int offset, T value) where T : unmanaged => *(T*)(pointer + offset) = value;

    /// <summary>
    /// Sets a private static field by name; a wrong name makes GetField return null and SetValue
    /// throw.
    /// </summary>
    private static void Static(Type type, string name, object value) =>
        type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
}
