using System.Collections.Generic;
using System.Numerics;

namespace EVROTEC.Accessibility.Core;

internal static class NativeFieldReference
{
    private static readonly NativeMenuMemory Memory = new("FieldReference");
    private static readonly Dictionary<nuint, (Kind Kind, GameClass Class)> Types = [];
    private static readonly HashSet<nuint> NonTheaterTypes = [];
    private enum Kind { Npc, Gimmick, NewGimmick, Ladder, Lift, Wall, Enemy, Locator, Map }

    internal static bool Resolve()
    {
        Types.Clear();
        string[] names = [".?AVRefInfo@FieldNpc@@", ".?AVFieldLocatorGimmickRefInfo@@", ".?AVRefInfo@FieldNewGimmick@@", ".?AVRefInfo@FieldLocatorLadder@@",
            ".?AVRefInfo@FieldLocatorLift@@", ".?AVFieldLocatorWallAlongRefInfo@@", ".?AVRefInfo@FieldSymbolEnemy@@", ".?AVLocatorRefInfo@?A0x893a6da7@@",
            ".?AVMapRefInfo@?A0x893a6da7@@"];
        // A type counts only when virtual slots 1, 6 and 28 are present; its index in names gives
        // its Kind, so the names and the enum must keep the same order.
        for (int i = 0; i < names.Length; ++i)
            if (Resolver.Class(names[i]) is { } item && item.Virtual(1) is not 0 && item.Virtual(6) is not 0 && item.Virtual(28) is not 0)
                Types.Add(item.Vftable, ((Kind)i, item));
        NonTheaterTypes.Clear();
        foreach (string name in (string[])[".?AVFieldTreasureRefInfo@@", ".?AVFieldPopPointRefInfo@@", ".?AVFieldFollowerRefInfo@@", ".?AVFieldPlayerRefInfo@@"])
            if (Resolver.Class(name) is { } spatial) NonTheaterTypes.Add(spatial.Vftable);
        // Resolution succeeds only when every listed type was found; the other set may stay
        // partial.
        return Types.Count == names.Length;
    }

    internal static bool KnownNonTheater(nint reference) =>
        Memory.Read(reference, 0, out nuint type, "reference.type") && NonTheaterTypes.Contains(type);

    internal static bool StaticVisible(nint reference)
    {
        if (!Memory.Read(reference, 0, out nuint type, "static.referenceType") || !Types.TryGetValue(type, out var info) ||
            !Memory.Pointer(reference, 8, out nint data, "static.referenceRecord")) return false;
        if (info.Kind is Kind.Locator) return true;
        // Only locator and map references are expected here; any other known kind is a failure.
        if (info.Kind is not Kind.Map) return Memory.Fail("static.referenceFamily");
        return Memory.Read(data, 48, out byte active, "static.mapActive") && active is not 0;
    }

    /// <summary>
    /// Reads a reference through its own class's getters: slot 1 the position, slot 6 the
    /// character (0 for a static landmark) and, when asked, slot 28 the map icon, which makes it a
    /// theater when it is the theater icon. Theater stays null when the kind or its icon cannot be
    /// decided, and is not decided without theaterCheck.
    /// </summary>
    internal static unsafe bool Read(nint reference, bool theaterCheck, out Vector3 position, out nuint character, out bool? theater)
    {
        position = default;
        character = 0;
        theater = null;
        if (!Memory.Read(reference, 0, out nuint type, "read.referenceType")) return false;
        // Only the resolved kinds are called into; any other vftable is not known to have these
        // slots.
        if (!Types.ContainsKey(type)) return Memory.Fail("read.referenceFamily");
        if (theaterCheck)
        {
            // The icon getter searches the icon system's tree by the reference's handle, so the
            // tree is checked before the game walks it.
            if (!IconOwner(reference, 16, 24) || !Memory.Read((nint)type, 28 * 8, out nuint icon, "read.iconSlot")) return false;
            theater = ((delegate* unmanaged<nint, int>)icon)(reference) == FieldIcons.Theater;
        }
        if (!Memory.Read((nint)type, 1 * 8, out nuint locate, "read.positionSlot") ||
            !Memory.Read((nint)type, 6 * 8, out nuint owner, "read.characterSlot")) return false;
        Vector3 point;
        // The position comes back through the hidden result pointer of a returned vector.
        if (((delegate* unmanaged<nint, Vector3*, Vector3*>)locate)(reference, &point) == null) return Memory.Fail("read.position");
        if (!float.IsFinite(point.LengthSquared())) return Memory.Fail("read.positionFinite");
        position = point;
        character = ((delegate* unmanaged<nint, nuint>)owner)(reference);
        return true;
    }

    private static unsafe bool IconOwner(nint source, int ownerOffset, int handleOffset)
    {
        if (!Memory.Read(source, ownerOffset, out nint owner, "icons.owner")) return false;
        // A missing owner or icon system is treated as success.
        if (owner is 0) return true;
        if (!Memory.Read(owner, 0, out nint icons, "icons.system")) return false;
        if (icons is 0) return true;
        if (!Memory.Read(source, handleOffset, out ulong handle, "icons.handle") || !Memory.Read(icons, 0x15c, out int bitmapWidth, "icons.bitmapWidth") ||
            bitmapWidth is <= 0 or > 32 || !Storage(icons + 0x160, 4, "icons.bitmapMask") || !Memory.Vector(icons, 0x140, 4, 65536, out _, out _, "icons.bitmap") ||
            !Memory.Pointer(icons, 0xe0, out nint root, "icons.tree") || !Memory.Read(root, 25, out byte leaf, "icons.sentinel") || leaf is not 1 ||
            !Memory.Pointer(root, 8, out nint node, "icons.root")) return false;
        // The tree search is capped at 64 levels so a corrupt or cyclic tree ends as a failure.
        for (int depth = 0; depth < 64; ++depth)
        {
            if (node == root) return true;
            if (!Storage(node, 0x84, "icons.node") || *(byte*)(node + 25) is not 0) return Memory.Fail("icons.nodeType");
            // Go right when the node key is below the handle, else left, as in an ordered binary
            // tree.
            node = *(nint*)(node + ((ulong)*(long*)(node + 32) < handle ? 16 : 0));
        }
        return Memory.Fail("icons.treeDepth");
    }

    private static bool Storage(nint pointer, int length, string reason) => SafeMemory.IsReadable(pointer, length) || Memory.Fail(reason);
}
