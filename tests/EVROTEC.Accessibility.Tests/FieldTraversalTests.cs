/*
 * Builds ladder systems, whip gimmicks and locator records in unmanaged memory and checks the
 * traversal links that FieldLadders and FieldScriptTraversal read from them. The constructor fills
 * the readers' statics with fixed type values: 0x1000 for the ladder system, and 0x2000 and 0x3000
 * for the gimmick and locator lists. It also points them at the Yaw function, sets the current map
 * and registers two marker names. Each fixture writes the same type values at the head of its
 * records. Dispose zeroes every static it set before the memory is released.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Navigation;
using Xunit;
using static EVROTEC.Accessibility.Tests.Native;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// Traversal links as the navigation menu lists them, read from field records laid out in
/// unmanaged memory at the offsets the readers use.
/// </summary>
public sealed unsafe class FieldTraversalTests : IDisposable
{
    private readonly Native _native = new();

    public FieldTraversalTests()
    {
        // Resolution against the game image is stood in for by the values it would have found.
        Static(typeof(FieldLadders), "_vtable", (nuint)0x1000);
        // The yaw getter must be a real unmanaged function pointer; a down link's expected yaw is
        // this 0.25 turned by pi.
        Static(typeof(FieldLadders), "_yaw", (nuint)(delegate* unmanaged<nint, float>)&Yaw);
        Static(typeof(FieldDestructibles), "_gimmickVtable", (nuint)0x2000);
        Static(typeof(FieldDestructibles), "_locatorVtable", (nuint)0x3000);
        Static(typeof(FieldDestructibles), "_gameDataSlot", (nuint)1);
        Static(typeof(FieldDestructibles), "_tableSlot", (nuint)1);
        Static(typeof(CurrentMap), "_id", 20903);
        // These marker names become the spoken names: Vine for the whip jump and Rope bridge for
        // the locator object with icon 19.
        Text("minimap_marker_name_0200", "Vine");
        Text("minimap_marker_name_0210", "Rope bridge");
    }

    [Fact]
    public void LaddersGiveAnUpAndADownLinkInTheTraversalCategory()
    {
        nint field = Block(0x2600), system = field + FieldLadders.SystemOffset;
        Set(system, 0, (nuint)0x1000);
        Set<byte>(system, 0x1C1, 1);
        Set<byte>(system, 0x1C3, 1);
        // A placed ladder counts only while enabled; a map ladder has no such flag.
        _native.Vector(system, 0x130, Ladder(Block, new(1, 0, 2), 5, enabled: true), Ladder(Block, new(7, 0, 7), 5, enabled: false));
        // The map ladder at (4, 1, 4) has height 3, so its up link ends at (4, 4, 4), and it is
        // listed even though its enabled byte is clear.
        _native.Vector(system, 0x158, Ladder(Block, new(4, 1, 4), 3, enabled: false));
        List<TraversalLink> links = [];

        FieldLadders.ReadLinks((nuint)field, links);

        string up = ModText.Get("NavLadderUp"), down = ModText.Get("NavLadderDown");
        // The first number in each locator is the vector (0 placed, 1 map) and the last is 0 for
        // up and 1 for down; the disabled placed ladder at (7, 0, 7) gives no links.
        Assert.Equal(new[]
            {("ladder:0:0:0", up, 11, new Vector3(1, 0, 2), new Vector3(1, 5, 2)),
             ("ladder:0:0:1", down, 11, new Vector3(1, 5, 2), new Vector3(1, 0, 2)),
             ("ladder:1:0:0", up, 11, new Vector3(4, 1, 4), new Vector3(4, 4, 4)),
             ("ladder:1:0:1", down, 11, new Vector3(4, 4, 4), new Vector3(4, 1, 4))},
            links.Select(link => (link.Locator, link.Name, link.Category, link.Entry.Position, link.Exit)));
        Assert.NotEqual(up, down);
        // The down link faces the reverse way: Yaw's 0.25 plus pi.
        Assert.Equal(0.25f + MathF.PI, links[1].Entry.Examination!.Value.ObjectYaw);
    }

    [Fact]
    public void WhipJumpsLinkToTheirLandingAsVines()
    {
        // The gimmick list at 0x18E0 and the record at 0x1B70 carry the type values the
        // constructor resolved.
        nint field = Block(0x1D00), gimmicks = field + 0x18E0;
        Set(gimmicks, 0, (nuint)0x2000);
        Set(field + 0x1B70, 0, (nuint)0x3000);
        // Landings are found by name only; the second take-off has no vine icon.
        _native.Vector(gimmicks, 0x160, Gimmick("ride_whip_0001", new(1, 2, 3), 18, true),
            Gimmick("ride_whiplanding_0001", new(9, 2, 3), 18, false),
            Gimmick("ride_whip_0002", new(5, 2, 3), 1, true),
            Gimmick("ride_whiplanding_0002", new(5, 2, 9), 1, false));
        List<TraversalLink> links = [];

        FieldScriptTraversal.ReadLinks((nuint)field, links);

        // Only ride_whip_0001 qualifies, with static icon 18; ride_whip_0002 has icon 1, and each
        // landing only supplies its take-off's exit.
        var link = Assert.Single(links);
        Assert.Equal(("ride_whip_0001", "Vine", 11, new Vector3(1, 2, 3), new Vector3(9, 2, 3)),
            (link.Locator, link.Name, link.Category, link.Entry.Position, link.Exit));
    }

    [Fact]
    public void LocatorObjectsWithTheRopeBridgeIconAreNamedTraversals()
    {
        nint row = Block(0x30), record = Block(0x20);
        Set(record, 0x10, row);
        Set(row, 0x24, 19);
        // The record's row carries icon 19 at 0x24.
        var bridge = new FieldDestructibles.Destructible(0, 0, 0, Record: (nuint)record, Locator: true);

        Assert.True(FieldScriptTraversal.IsTraversal(bridge, "gim_0001"));
        Assert.Equal("Rope bridge", FieldScriptTraversal.Name("gim_0001"));
        Assert.False(FieldScriptTraversal.IsTraversal(bridge with { Locator = false }, "gim_0001"));
    }

    public void Dispose()
    {
        // The statics outlive this instance and would otherwise keep pointing into freed blocks.
        Static(typeof(FieldLadders), "_vtable", (nuint)0);
        Static(typeof(FieldLadders), "_yaw", (nuint)0);
        foreach (var name in (string[])["_gimmickVtable", "_locatorVtable", "_gameDataSlot", "_tableSlot"])
            Static(typeof(FieldDestructibles), name, (nuint)0);
        Static(typeof(CurrentMap), "_id", 0);
        _native.Dispose();
    }

    /// <summary>The game's ladder yaw getter.</summary>
    [UnmanagedCallersOnly]
    internal static float Yaw(nint record) => 0.25f;

    /// <summary>A ladder wrapper: its base, and a design 0.8 wide and <paramref name="height"/> high.</summary>
    internal static nint Ladder(Func<int, nint> block, Vector3 origin, int height, bool enabled)
    {
        // Takes the allocator as a delegate so callers with other memory owners can build ladders;
        // the design's width is a float at 0x10 and the height an int at 0x14.
        nint wrapper = block(0x70), reference = block(8), design = block(0x20), record = block(0x20);
        Set(wrapper, 0, reference);
        Set(reference, 0, design);
        Set(wrapper, 8, record);
        Set(wrapper, 0x40, origin);
        Set<byte>(wrapper, 0x68, (byte)(enabled ? 1 : 0));
        Set(design, 0x10, 0.8f);
        Set(design, 0x14, height);
        return wrapper;
    }

    private nint Gimmick(string name, Vector3 position, int staticIcon, bool enabled)
    {
        // The record leads to the name row (name at 0x18, static icon at 0xC0), to the character
        // (byte 0x5C1 set, position at 0x650) and through a control chain to a state holding 1 at
        // 0x30.
        nint wrapper = Block(0x30), record = Block(0x30), row = Block(0x120), character = Block(0x800);
        nint reference = Block(8), control = Block(0x290), controlled = Block(0x5A0), state = Block(0x40);
        Set(wrapper, 0, record);
        Set<byte>(wrapper, 0x10, (byte)(enabled ? 1 : 0));
        Set(wrapper, 0x18, 1.5f);
        Set(wrapper, 0x1C, 1f);
        Set(wrapper, 0x20, 1f);
        Set(record, 8, row);
        Set(record, 0x10, character);
        Set(record, 0x20, reference);
        Set(row, 0x18, _native.String(name));
        Set(row, 0xB4, 90f);
        Set(row, 0xC0, staticIcon);
        Set<byte>(character, 0x5C1, 1);
        Set(character, 0x650, position);
        Set(reference, 0, control);
        Set(control, 0x284, 3);
        Set(control, 0x48, controlled);
        Set(controlled, 0x598, state);
        Set(state, 0x30, 1);
        return wrapper;
    }

    private nint Block(int size) => _native.Block(size);

    /// <summary>
    /// Marker names live in the minimap_marker_help_text table under their key.
    /// </summary>
    private static void Text(string key, string text) => Native.Text("minimap_marker_help_text", key, text);
}
