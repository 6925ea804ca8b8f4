using System.Numerics;

namespace EVROTEC.Accessibility.Core;

internal static partial class FieldLadders
{
    /// <summary>
    /// One ladder's base position, height and radius, and the yaw the game's own getter gives for
    /// it. The node is the ladder record, which placed and map ladders both have.
    /// </summary>
    private static unsafe bool Geometry(nint entries, int source, int index, out nuint node,
        out Vector3 origin, out int height, out float radius, out float yaw)
    {
        node = 0;
        origin = default;
        height = 0;
        radius = yaw = 0;
        // The base sits in the wrapper; height and radius come from the ladder's design row.
        if (_yaw == 0 && !Memory.Fail("ladder.yawGetter") || !Wrapper(entries, source, index, out nint wrapper, out nint record, out nint definition)
            || !Memory.Read(wrapper, 0x40, out origin, "ladder.origin")
            || !Memory.Read(definition, 0x10, out radius, "ladder.radius")
            || !Memory.Read(definition, 0x14, out height, "ladder.height")) return false;
        yaw = ((delegate* unmanaged<nint, float>)_yaw)(record);
        // A ladder with no height or reach, or with non-finite values, cannot be climbed to.
        if (!float.IsFinite(origin.LengthSquared()) || !float.IsFinite(radius) || radius <= 0
            || height <= 0 || !float.IsFinite(yaw)) return Memory.Fail("ladder.geometry");
        node = (nuint)record;
        return true;
    }
}
