using System.Numerics;

namespace EVROTEC.Accessibility.Core;

// Player-relative environment volumes.  The entity's world position is the player's feet, not the OBBs
// centre.  Do not adjust by half the body height: a player standing on top of an OBB is at the boundary.
internal readonly record struct TransitionZone(Vector3 Centre, Vector3 HalfExtents, Vector3 AxisX, Vector3 AxisY, Vector3 AxisZ)
{
    // Bounding-sphere broad phase: half-diagonal of the box plus a one-unit margin.
    internal float Range => HalfExtents.Length() + 1f;

    /// <summary>
    /// Coordinates relative to the centre along each axis; the axes must be unit length and
    /// orthogonal, or local values stop being distances.
    /// </summary>
    private Vector3 Local(Vector3 p) => new(
        Vector3.Dot(p - Centre, AxisX), Vector3.Dot(p - Centre, AxisY), Vector3.Dot(p - Centre, AxisZ));

    /// <summary>
    /// True when a sphere of the given radius swept between the two capsule end centres touches the
    /// box.
    /// </summary>
    internal bool Contains(Vector3 feet, float radius, float centreHeight)
    {
        // Body capsule: from one radius above the feet to one radius below twice the centre height.
        Vector3 bodyMin = feet + Vector3.UnitY * radius;
        Vector3 bodyMax = feet + Vector3.UnitY * (centreHeight * 2f - radius);
        Vector3 start = Local(bodyMin);
        Vector3 d = Local(bodyMax) - start;

        // Split the segment where it crosses the box's slabs and test the closest point of each piece.
        Span<float> t = stackalloc float[2 + 6];
        // Slots 0 and 1 hold the segment ends; each axis adds at most two crossings, so eight
        // slots always suffice.
        int n = 2;
        t[0] = 0f;
        t[1] = 1f;
        for (int i = 0; i < 3; i++)
        {
            // A segment parallel to this slab never crosses its planes, and dividing by a
            // near-zero component would overflow.
            if (MathF.Abs(d[i]) < 1e-6f) continue;
            for (int sign = -1; sign <= 1; sign += 2)
            {
                float s = (sign * HalfExtents[i] - start[i]) / d[i];
                // Only strictly interior crossings are kept; crossings at 0 or 1 would duplicate
                // the end entries.
                if (s > 0f && s < 1f) t[n++] = s;
            }
        }
        var times = t[..n];
        times.Sort();

        for (int i = 1; i < n; i++)
        {
            // Between consecutive crossings the set of axes lying outside the box is fixed, so the
            // midpoint picks which axes count.
            float s = (times[i - 1] + times[i]) * 0.5f;
            float num = 0f, den = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float u = start[axis] + d[axis] * s;
                if (MathF.Abs(u) <= HalfExtents[axis]) continue;
                // The face plane on the midpoint's side, relative to the start; the distance along
                // this axis grows linearly with s.
                float nearest = start[axis] - MathF.CopySign(HalfExtents[axis], u);
                num += nearest * d[axis];
                den += d[axis] * d[axis];
            }
            // Least-squares minimum of the summed squared outside distances, clamped to the piece;
            // with no outside axis the midpoint is already inside.
            float byNormal = den > 0f ? Math.Clamp(-num / den, times[i - 1], times[i]) : s;
            Vector3 q = Vector3.Max(Vector3.Abs(start + d * byNormal) - HalfExtents, Vector3.Zero);
            // Squared distance to the box against squared radius, so touching exactly at the
            // radius counts as inside.
            if (q.LengthSquared() <= radius * radius) return true;
        }

        return false;
    }
}
