using System.Numerics;

namespace EVROTEC.Accessibility.Core;

// Vertical band around the target, a planar radius, and an optional facing cone of ObjectAngle
// degrees centred on ObjectYaw.
internal readonly record struct ExaminationZone(
    float Above, float Below, float ObjectYaw, float ObjectAngle, float Radius)
{
    internal bool Contains(Vector3 player, Vector3 target)
    {
        // Above and Below are both positive; a player exactly on either bound counts as inside.
        float dy = player.Y - target.Y;
        if (dy > Above || dy < -Below) return false;

        Vector2 planar = new(player.X - target.X, player.Z - target.Z);
        if (planar.LengthSquared() > Radius * Radius) return false;
        // A full cone or a player directly over the target passes, since a zero vector has no
        // direction to normalise.
        if (ObjectAngle >= 360f || planar.LengthSquared() < 1e-6f) return true;

        // ObjectYaw is in radians and measured from +Z towards +X; ObjectAngle is the full cone in
        // degrees, so dividing by 360 gives half of it in radians, e.g. 90 gives cos(pi/4), about
        // 0.707.
        planar = Vector2.Normalize(planar);
        return planar.X * MathF.Sin(ObjectYaw) + planar.Y * MathF.Cos(ObjectYaw)
            >= MathF.Cos(ObjectAngle * MathF.PI / 360f);
    }
}
