using System.Numerics;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Feet position, comparison radius and optional entity identity of one
/// navigable objective, with the optional examination or transition zone
/// from which it can be approached.
/// </summary>
internal readonly record struct NavigationTarget(Vector3 Position, float Range = 1.5f, nuint Character = 0,
    ExaminationZone? Examination = null, TransitionZone? Transition = null)
{
    internal bool HasApproach => Examination != null || Transition != null;
    /// <summary>
    /// An examination zone takes priority; a transition zone is tested against the feet alone, with
    /// zero margins.
    /// </summary>
    internal bool CanApproach(Vector3 feet) => Examination is { } zone
        ? zone.Contains(feet, Position)
        : Transition != null && Transition.Value.Contains(feet, 0f, 0f);
    internal bool CanApproachFromSurface(Vector3 surface, float surfaceAboveFeet) => CanApproach(surface)
        || Examination != null && surfaceAboveFeet is > 0f and <= 0.5f
        && Examination.Value.Contains(surface - Vector3.UnitY * surfaceAboveFeet, Position);
    internal float DistanceToApproach(Vector3 point)
    {
        if (Examination is { } zone) {
            // Radial in x/z, vertical in y (cylinder model).
            float radial = MathF.Max(0f, new Vector2(point.X - Position.X, point.Z - Position.Z).Length() - zone.Radius);
            // Zero while inside the height band from Position.Y - Below to Position.Y + Above.
            float vertical = MathF.Max(0f, MathF.Max(point.Y - Position.Y - zone.Above, Position.Y - zone.Below - point.Y));
            return new Vector2(radial, vertical).Length();
        }
        // Subtracts the half-diagonal, so a point near an edge may be reported as 0 while still
        // just outside the box.
        if (Transition is { } map_zone) return MathF.Max(0f, Vector3.Distance(point, map_zone.Centre) - map_zone.HalfExtents.Length());
        return Vector3.Distance(point, Position);
    }
    internal List<Vector3> ApproachPath(Vector3 start, IEnumerable<Vector3> points)
    {
        var path = new List<Vector3>();
        // Already inside: the path is just the start point.
        if (CanApproach(start)) return [start];
        var outside = start;
        foreach (var point in points) {
            if (CanApproach(point)) {
                // Bisect the outside-inside segment to find the zone boundary.
                var lo = outside; var hi = point;
                // Twenty halvings shrink the segment to about a millionth of its length.
                for (int i = 0; i < 20; i++) {
                    var mid = (lo + hi) * 0.5f;
                    if (CanApproach(mid)) hi = mid; else lo = mid;
                }
                // Step slightly past the boundary toward the inside point.
                path.Add(Vector3.Lerp(hi, point, 0.05f));
                break;
            } else {
                path.Add(point);
                outside = point;
            }
        }
        // When no point is inside, the full outside path is returned without a final entry.
        return path;
    }
};
