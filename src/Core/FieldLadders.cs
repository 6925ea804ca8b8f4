/*
 * Reads the game's native ladder system out of field memory and turns each ladder into navigation
 * data. Read adds one endpoint per ladder at whichever end is nearer the player, and ReadLinks
 * adds an up link and a down link per ladder. Initialize must succeed first, because IsSystem
 * rejects everything while the stored vftable is zero. Each reader opens a read scope, checks the
 * system's type and flags, then walks placed ladders (source 0) before map ladders (source 1), so
 * indexes and identity strings line up across readers.
 */
using System.Collections.Generic;
using System.Numerics;
using Reloaded.Hooks.Definitions.X86;
using EVROTEC.Accessibility.Navigation;

namespace EVROTEC.Accessibility.Core;

internal static partial class FieldLadders
{
    private static readonly NativeMenuMemory Memory = new("FieldLadders");
    private static nuint _vtable;
    private static nuint _yaw;
    /// <summary>
    /// Last map id and ladder count written to the debug log; the line is logged only when either
    /// of them changes.
    /// </summary>
    private static (int Map, int Count) _logged = (-1, -1);

    internal const int SystemOffset = 0x22C0;

    internal static bool Initialize()
    {
        var klass = Resolver.Class(".?AVSystem@FieldLocatorLadder@@");
        _vtable = klass?.Vftable ?? 0;
        // Takes the callee of virtual slot 55 whose body contains the dword 0x788; if the class
        // was not found, 0 is passed as the function to search.
        _yaw = Resolver.UniqueCallee(
            "ladder.currentYaw", klass?.Virtual(55) ?? 0,
            (uint f) => GameImage.FunctionContainsDword(f, 0x788));
        return _vtable != 0 && _yaw > 0;
    }

    /// <summary>
    /// The first pointer-sized value must equal the resolved vftable; on a mismatch the result of
    /// Memory.Fail becomes the answer.
    /// </summary>
    internal static bool IsSystem(nint system)
        => _vtable != 0 && Memory.Read(system, 0, out nuint vtable, "system.vtable")
           && (vtable == _vtable || Memory.Fail("system.type"));

    /// <summary>
    /// Besides the type check, the bytes at 0x1C1 and 0x1C3 must both be nonzero.
    /// </summary>
    private static bool Available(nint system)
        => IsSystem(system)
           && Memory.Read(system, 0x1C1, out byte loaded, "system.loaded") && loaded != 0
           && Memory.Read(system, 0x1C3, out byte enabled, "system.enabled") && enabled != 0;

    /// <summary>
    /// For example, source 1, index 3 and down give "ladder:1:3:1".
    /// </summary>
    internal static string Identity(int source, int index, bool down)
        => $"ladder:{source}:{index}:{(down ? 1 : 0)}";

    internal static void Read(nuint fieldData, float playerY, List<Endpoint> into)
    {
        using var _ = Memory.BeginReadScope();
        var system = (nint)fieldData + SystemOffset;
        if (!float.IsFinite(playerY) || !Available(system)) return;
        int start = into.Count;
        for (int source = 0; source < 2; source++)
        {
            if (!Entries(system, source, out var entries, out int count)) continue;
            for (int index = 0; index < count; index++)
            {
                if (!Geometry(entries, source, index, out var node, out var origin, out int height,
                              out float radius, out float yaw))
                    continue;
                // The ladder is taken from the end nearer the player. With origin.Y 0, height 4
                // and playerY 3.5, the distance to the top is 0.5 and to the bottom is 3.5, so
                // down is true. The position is then lifted to the top and the facing turned by π.
                bool down = MathF.Abs(playerY - (origin.Y + height)) < MathF.Abs(playerY - origin.Y);
                var position = origin + (down ? new Vector3(0, height, 0) : Vector3.Zero);
                var examination = new ExaminationZone(1f, 1f, yaw + (down ? MathF.PI : 0), 180f, radius);
                into.Add(new Endpoint(node, down, position, examination,
                                      Identity(source, index, down)));
            }
        }
        // The count covers only the entries added in this call, since into may already hold items.
        var value = (CurrentMap.Id, into.Count - start);
        if (_logged != value)
        {
            _logged = value;
            Logger.Debug("FieldLadders", $"map {value.Id}: {value.Item2} native ladders");
        }
    }

    /// <summary>
    /// The up link goes from the bottom to the top and the down link from the top to the bottom,
    /// with the facing reversed. Their down flags in Identity match the endpoints from Read.
    /// </summary>
    internal static void ReadLinks(nuint fieldData, List<TraversalLink> into)
    {
        using var _ = Memory.BeginReadScope();
        var system = (nint)fieldData + SystemOffset;
        if (!Available(system)) return;
        for (int source = 0; source < 2; source++)
        {
            if (!Entries(system, source, out var entries, out int count)) continue;
            for (int index = 0; index < count; index++)
            {
                if (!Geometry(entries, source, index, out var node, out var origin, out int height,
                              out float radius, out float yaw))
                    continue;
                var top = origin + new Vector3(0, height, 0);
                into.Add(new TraversalLink(
                    new NavigationTarget(origin, radius, 0, new ExaminationZone(1f, 1f, yaw, 180f, radius)),
                    top, Identity(source, index, false), 11,
                    "NavLadderUp", false, -2));
                into.Add(new TraversalLink(
                    new NavigationTarget(top, radius, 0,
                        new ExaminationZone(1f, 1f, yaw + MathF.PI, 180f, radius)),
                    origin, Identity(source, index, true), 11,
                    "NavLadderDown", false, -2));
            }
        }
    }

    /// <summary>
    /// Placed ladders sit in the vector at 0x130 and map ladders in the one at 0x158, with 8-byte
    /// elements and at most 4096 entries.
    /// </summary>
    private static bool Entries(nint system, int source, out nint entries, out int count)
        => Memory.Vector(system, source == 0 ? 0x130 : 0x158, 0x8, 4096,
                         out entries, out count, source == 0 ? "placed.entries" : "map.entries");

    private static bool Wrapper(nint entries, int source, int index,
                                out nint wrapper, out nint record, out nint definition)
    {
        record = definition = 0;
        if (!Memory.Pointer(entries, index * 8, out wrapper, "ladder.wrapper")
            || !Memory.Pointer(wrapper, 0x0, out nint reference, "ladder.designReference")
            || !Memory.Pointer(reference, 0x0, out definition, "ladder.design")
            || !Memory.Pointer(wrapper, 0x8, out record, "ladder.record")) return false;
        // The && binds tighter here, so map ladders pass without the check and placed ladders also
        // need a nonzero byte at 0x68.
        return source != 0 || Memory.Read(wrapper, 0x68, out byte placedEnabled, "placed.enabled")
               && placedEnabled != 0;
    }

    internal static string? SelectionIdentity(nint fieldData, long handle)
    {
        using var read = Memory.BeginReadScope();
        var system = fieldData + SystemOffset;
        if (!Available(system)) return null;
        if (handle is < 1 or > 16384) return Memory.Fail("selection.indexBounds") ? null : null;
        // Handles are 1-based with two per ladder: 7 gives index 3 going up, and 8 gives index 3
        // going down. Indexes past the placed count continue into the map vector, so 16384 covers
        // two full 4096-entry vectors.
        int index = (int)((handle - 1) / 2);
        bool down = (handle & 1) == 0;
        int source = 0;
        if (!Entries(system, 0, out var entries, out int count)) return null;
        if (index >= count)
        {
            index -= count;
            source = 1;
            if (!Entries(system, 1, out entries, out count)) return null;
        }
        if (index >= count) return Memory.Fail("selection.indexCount") ? null : null;
        nint record = 0;
        if (!Wrapper(entries, source, index, out _, out record, out _)) return null;
        // A placed ladder also needs the object at record+0x18 to have a nonzero byte at 0x5C1.
        if (source == 0)
        {
            if (!Memory.Pointer(record, 0x18, out nint character, "selection.character")
                || !Memory.Read(character, 0x5C1, out byte visible, "selection.visible") || visible == 0)
                return null;
        }
        return Identity(source, index, down);
    }

    internal readonly record struct Endpoint(
        nuint Source, bool Down, Vector3 Position, ExaminationZone Examination, string Identity);
}
