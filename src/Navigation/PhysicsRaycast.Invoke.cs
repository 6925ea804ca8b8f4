using System.Numerics;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation;

internal sealed partial class PhysicsRaycast
{
    /// <summary>
    /// Calls the game's ray cast with the default collision group and mask. The result buffer
    /// holds the hit point at +0x00 and the surface normal at +0x10; the distance is measured
    /// from the start to the hit point.
    /// </summary>
    private static unsafe bool InvokeRaycast(IntPtr worldWrapper, float sx, float sy, float sz,
        float ex, float ey, float ez, out PhysicsHit hit)
    {
        hit = default;
        // Points go in as 16-byte vectors, the layout the game keeps its positions in.
        Vector4 start = new(sx, sy, sz, 1f), end = new(ex, ey, ez, 1f);
        byte* output = stackalloc byte[OutputBufferSize];
        new Span<byte>(output, OutputBufferSize).Clear();
        bool hitSomething;
        try
        {
            hitSomething = ((delegate* unmanaged<IntPtr, Vector4*, Vector4*, ushort, ushort, byte*, byte>)_raycastAddr)(
                worldWrapper, &start, &end, DefaultGroup, DefaultMask, output) != 0;
        }
        catch (Exception exception)
        {
            Logger.Log(Tag, $"raycast call failed: {exception.Message}");
            return false;
        }
        // Only the first calls are logged, so a per-frame sonar does not flood the log.
        if (_debugCallCount < MaxDebugCalls)
        {
            _debugCallCount++;
            Logger.Debug(Tag, $"cast ({sx:F2},{sy:F2},{sz:F2}) -> ({ex:F2},{ey:F2},{ez:F2}): hit={hitSomething}");
        }
        if (!hitSomething) return false;
        var point = *(Vector3*)output;
        var normal = *(Vector3*)(output + 16);
        hit = new PhysicsHit
        {
            HitX = point.X, HitY = point.Y, HitZ = point.Z,
            NormalX = normal.X, NormalY = normal.Y, NormalZ = normal.Z,
            Distance = Vector3.Distance(new Vector3(sx, sy, sz), point)
        };
        return true;
    }
}
