using System;
using System.Numerics;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation;

/// <summary>
/// Goal polygons for the reachability searches: the game's findNearestPoly limited to, or kept
/// away from, a sorted set of polygon references, and the box a target's polygon must lie in.
/// </summary>
internal static unsafe class NativeReachableGoal
{
    // Detour's DT_FAILURE status bit.
    const uint Failure = 0x80000000u;

    // A virtual Detour query filter's table holds the destructor, passFilter and getCost, then
    // whatever the game's filter adds; slot -1 is the compiler's type descriptor. The copy keeps
    // sixteen slots so the game's own passFilter still finds any other virtual it calls.
    const int PassFilterSlot = 1;
    const int CopiedSlots = 16;

    [ThreadStatic] static ulong[]? _references;
    [ThreadStatic] static bool _exclude;
    [ThreadStatic] static nint _passFilter;

    /// <summary>
    /// The nearest polygon to <paramref name="centre"/> within <paramref name="halfExtents"/> that
    /// the filter admits and that is not in <paramref name="refs"/> (<paramref name="exclude"/>
    /// true) or is in it (false).
    /// </summary>
    internal static bool Nearest(ulong[] refs, bool exclude, nuint findNearestPolyAddr,
                                 nint query, byte* filter, Vector3 centre,
                                 Vector3 halfExtents, out ulong reference, out Vector3 point)
    {
        reference = 0;
        point = centre;
        // No polygon lies in an empty set.
        if (!exclude && refs.Length == 0) return false;

        // An empty exclusion leaves the filter alone; otherwise the filter's table is swapped for
        // a copy whose passFilter applies the set before the game's own test.
        nint original = *(nint*)filter;
        nint* table = stackalloc nint[CopiedSlots + 1];
        bool wrapped = refs.Length != 0;
        if (wrapped) {
            new ReadOnlySpan<nint>((void*)(original - IntPtr.Size), CopiedSlots + 1)
                .CopyTo(new Span<nint>(table, CopiedSlots + 1));
            _passFilter = table[1 + PassFilterSlot];
            table[1 + PassFilterSlot] =
                (nint)(delegate* unmanaged<nint, ulong, nint, nint, byte>)&PassFilter;
            _references = refs;
            _exclude = exclude;
            *(nint*)filter = (nint)(table + 1);
        }
        try {
            float* c = stackalloc float[3] { centre.X, centre.Y, centre.Z };
            float* h = stackalloc float[3] { halfExtents.X, halfExtents.Y, halfExtents.Z };
            float* nearest = stackalloc float[3] { centre.X, centre.Y, centre.Z };
            ulong found = 0;
            byte overPoly = 0;
            // dtNavMeshQuery::findNearestPoly(center, halfExtents, filter, nearestRef,
            // nearestPt, isOverPoly), the query in rcx.
            var find = (delegate* unmanaged<nint, float*, float*, byte*, ulong*, float*, byte*, uint>)
                findNearestPolyAddr;
            uint status = find(query, c, h, filter, &found, nearest, &overPoly);
            // Detour reports success with a zero reference when no polygon is in the box.
            if ((status & Failure) != 0 || found == 0) return false;
            reference = found;
            point = new Vector3(nearest[0], nearest[1], nearest[2]);
            return true;
        } finally {
            if (wrapped) {
                *(nint*)filter = original;
                _references = null;
            }
        }
    }

    [UnmanagedCallersOnly]
    static byte PassFilter(nint filter, ulong reference, nint tile, nint poly)
    {
        // The set is sorted by every caller, so membership is a binary search.
        if (Array.BinarySearch(_references!, reference) >= 0 == _exclude) return 0;
        return ((delegate* unmanaged<nint, ulong, nint, nint, byte>)_passFilter)(
            filter, reference, tile, poly);
    }

    /// <summary>
    /// Half extents of the box around the target's position holding every point from which it
    /// counts as reached: its examination cylinder, its transition box, or its range.
    /// </summary>
    internal static Vector3 Extents(NavigationTarget target)
    {
        if (target.Examination is { } zone)
            return new Vector3(zone.Radius, MathF.Max(zone.Above, zone.Below), zone.Radius);
        // An oriented box's world extent along each axis is the sum of its three half-axes'
        // reach, widened by how far its centre sits from the target's position.
        if (target.Transition is { } box)
            return Vector3.Abs(box.Centre - target.Position)
                   + Vector3.Abs(box.AxisX) * box.HalfExtents.X
                   + Vector3.Abs(box.AxisY) * box.HalfExtents.Y
                   + Vector3.Abs(box.AxisZ) * box.HalfExtents.Z;
        return new Vector3(target.Range);
    }
}
