/*
 * Builds a walkable overlay from the upward-facing triangles of a set of surfaces and answers
 * point, ray and path queries on it. The constructor keeps gently sloped triangles and their
 * unsupported perimeter edges and indexes both in 4-unit spatial buckets. It then starts a
 * background task that rasterises the triangles into a 0.4 grid of points that have full standing
 * clearance. Contains and HasClearance are the primitives that most other queries build on.
 * Raycast finds where a ray leaves the overlay, and Route runs A* over the background grid,
 * waiting for it if needed, and caches the result. Refine swaps overlay sections of a supplied
 * path for routes from Plan, which builds its own flat grid on each call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation;

// Walkable overlay for bridges, doorways and landings that have no ordinary map surface.

internal sealed class BridgeWalkway
{
    /// <summary>
    /// Vertical slack used wherever a point is matched to a surface or edge: a point counts as on a
    /// triangle within 0.5 of its interpolated height, and the buckets are padded by the same
    /// amount so such points still find their triangle.
    /// </summary>
    private const float HeightTolerance = 0.5f;
    private const float Grid = 0.4f;   // planned-route sample spacing
    private const float Clearance = 1.2f;   // conservative standing and turning width
    /// <summary>
    /// Side length of the cubic cells of the triangle and edge indexes; Cell maps a point to one
    /// cell by flooring each coordinate divided by this.
    /// </summary>
    private const float Bucket = 4f;
    /// <summary>
    /// Grid points that lie on a triangle and have full Clearance, built in the background; null
    /// until PrepareRouteGrid finishes.
    /// </summary>
    private List<Vector3>? _routePoints;
    /// <summary>
    /// Maps a (lattice x, rounded height level, lattice z) key to that point's position in
    /// _routePoints; the A* in Route finds neighbours through it.
    /// </summary>
    private Dictionary<(int, int, int), int>? _routeCells;
    /// <summary>
    /// Last route returned by Route, together with the target it served; a later call for the same
    /// character may reuse its tail instead of searching again.
    /// </summary>
    private (Vector3 Start, NavigationTarget Target, List<Vector3> Points)? _lastRoute;
    /// <summary>
    /// Started by the constructor; Route blocks on it before reading _routePoints, and a failure
    /// inside it surfaces there as a logged null result.
    /// </summary>
    private readonly Task _routeGridTask;

    /// <summary>
    /// Floors each coordinate divided by Bucket, so (-0.5, 3.9, 8) falls in cell (-1, 0, 2);
    /// negative values round down rather than toward zero.
    /// </summary>
    private static (int, int, int) Cell(Vector3 point) =>
        ((int)MathF.Floor(point.X / Bucket), (int)MathF.Floor(point.Y / Bucket), (int)MathF.Floor(point.Z / Bucket));

    /// <summary>
    /// Adds index to every bucket whose cell overlaps the box from min to max, inclusive at both
    /// ends. A box that straddles a cell boundary lands in each neighbouring cell, so a lookup by a
    /// single point's cell still finds it.
    /// </summary>
    private static void Index(Dictionary<(int, int, int), List<int>> buckets, int index, Vector3 min, Vector3 max)
    {
        var (minX, minY, minZ) = Cell(min);
        var (maxX, maxY, maxZ) = Cell(max);
        for (var x = minX; x <= maxX; x++)
        for (var y = minY; y <= maxY; y++)
        for (var z = minZ; z <= maxZ; z++)
        {
            if (!buckets.TryGetValue((x, y, z), out var list)) buckets[(x, y, z)] = list = new List<int>();
            list.Add(index);
        }
    }

    /// <summary>
    /// Walkable triangles with their axis-aligned bounds cached for the cheap reject in Contains;
    /// the bucket lists hold indexes into this list.
    /// </summary>
    private readonly List<(Vector3 A, Vector3 B, Vector3 C, Vector3 Min, Vector3 Max)> _triangles = new();
    /// <summary>
    /// Perimeter edges where walkable surface ends; after seam removal, no entry has overlay on
    /// both sides of its midpoint.
    /// </summary>
    private readonly List<(Vector3 A, Vector3 B)> _edges = new();
    /// <summary>
    /// Triangle indexes by cell, with bounds padded vertically by HeightTolerance.
    /// </summary>
    private readonly Dictionary<(int, int, int), List<int>> _triangleBuckets = new();
    /// <summary>
    /// Edge indexes by cell, padded by Clearance horizontally and HeightTolerance vertically, so
    /// the single-cell lookup in HasClearance sees every edge that could lie within Clearance.
    /// </summary>
    private readonly Dictionary<(int, int, int), List<int>> _edgeBuckets = new();

    /// <summary>
    /// Order matters here. Triangles must be bucketed before seam removal because the removal calls
    /// Contains. Edges are bucketed only after removal because RemoveAll shifts their indexes. The
    /// route grid task starts last because it reads both indexes.
    /// </summary>
    internal BridgeWalkway(IEnumerable<FieldLiftPlatform> surfaces)
    {
        foreach (var surface in surfaces)
        {
            // Vertex indices are local to one surface, so the edge counting below finds seams only
            // inside a surface; seams between surfaces are caught by the midpoint test further
            // down.
            var (vertices, indices) = surface.CopyGeometry();
            var edgeCounts = new Dictionary<(int, int), int>();
            for (var i = 0; i < indices.Length; i += 3)
            {
                var a = vertices[indices[i]];
                var b = vertices[indices[i + 1]];
                var c = vertices[indices[i + 2]];
                var normal = Vector3.Cross(b - a, c - a);
                // Keeps only triangles whose upward normal is within 45 degrees of vertical:
                // normal.Y must be positive and normal.Y² at least half of |normal|², i.e.
                // cos(tilt) of at least about 0.707. Winding matters, because a triangle wound the
                // other way has a downward cross product and is dropped.
                if (normal.Y <= 0 || normal.Y * normal.Y < normal.LengthSquared() * 0.5f) continue;
                _triangles.Add((a, b, c, Vector3.Min(a, Vector3.Min(b, c)), Vector3.Max(a, Vector3.Max(b, c))));
                // Counts each undirected edge once per kept triangle; the key orders the two
                // indices so (3,7) and (7,3) collide. Rejected triangles add no edges, so an edge
                // next to a steep face ends up on the perimeter.
                void Edge(int p, int q)
                {
                    var key = p < q ? (p, q) : (q, p);
                    edgeCounts[key] = edgeCounts.GetValueOrDefault(key) + 1;
                }
                Edge(indices[i], indices[i + 1]);
                Edge(indices[i + 1], indices[i + 2]);
                Edge(indices[i + 2], indices[i]);
            }
            // An edge used by exactly one kept triangle of this surface bounds it; edges shared by
            // two or more are interior.
            foreach (var (edge, count) in edgeCounts)
                if (count == 1) _edges.Add((vertices[edge.Item1], vertices[edge.Item2]));
        }
        for (var i = 0; i < _triangles.Count; i++)
        {
            var t = _triangles[i];
            Index(_triangleBuckets, i, t.Min - new Vector3(0f, HeightTolerance, 0f), t.Max + new Vector3(0f, HeightTolerance, 0f));
        }
        // A shared triangle edge is not a surface drop.  Remove those interior seams so only
        // the actual unsupported perimeter contributes to edge distance and railing sampling.
        _edges.RemoveAll(edge =>
        {
            // Probes 0.05 to each side of the edge's midpoint, perpendicular in the horizontal
            // plane, and treats the edge as a seam when both probes are on the overlay. An edge
            // with no horizontal length is dropped outright, since it has no sides to probe.
            var midpoint = (edge.A + edge.B) / 2f;
            var tangent = new Vector2(edge.B.X - edge.A.X, edge.B.Z - edge.A.Z);
            if (tangent.LengthSquared() < 0.000001f) return true;
            tangent = Vector2.Normalize(tangent);
            var side = new Vector2(-tangent.Y, tangent.X);
            return Contains(midpoint + new Vector3(side.X * 0.05f, 0f, side.Y * 0.05f))
                && Contains(midpoint - new Vector3(side.X * 0.05f, 0f, side.Y * 0.05f));
        });
        for (var i = 0; i < _edges.Count; i++)
        {
            var e = _edges[i];
            Index(_edgeBuckets, i, Vector3.Min(e.A, e.B) - new Vector3(Clearance, HeightTolerance, Clearance),
                  Vector3.Max(e.A, e.B) + new Vector3(Clearance, HeightTolerance, Clearance));
        }
        // Runs on a thread-pool thread, so construction returns without waiting for the grid.
        _routeGridTask = Task.Run(PrepareRouteGrid);
    }

    /// <summary>
    /// True when no triangle passed the slope filter; Route and Refine then return early.
    /// </summary>
    internal bool IsEmpty => _triangles.Count == 0;

    /// <summary>
    /// Looks for candidates only in the point's own cell; because triangles are bucketed with
    /// vertical padding, a point up to HeightTolerance above or below a triangle still finds it.
    /// After a bounding-box reject, the three edge functions decide the horizontal inside test and
    /// double as barycentric weights for the surface height.
    /// </summary>
    internal bool Contains(Vector3 point)
    {
        // Twice the signed area of u, v and the point in the XZ plane. For a kept triangle all
        // three values are non-negative, up to the epsilon below, when the point is inside or on
        // an edge, because the slope filter fixed the winding.
        float Cross(Vector3 u, Vector3 v) => (v.Z - u.Z) * (point.X - u.X) - (v.X - u.X) * (point.Z - u.Z);

        if (!_triangleBuckets.TryGetValue(Cell(point), out var candidates)) return false;
        foreach (var i in candidates)
        {
            var t = _triangles[i];
            if (point.X < t.Min.X - 0.0001f || point.X > t.Max.X + 0.0001f
                || point.Z < t.Min.Z - 0.0001f || point.Z > t.Max.Z + 0.0001f
                || point.Y < t.Min.Y - HeightTolerance || point.Y > t.Max.Y + HeightTolerance) continue;
            var c1 = Cross(t.A, t.B);
            var c2 = Cross(t.B, t.C);
            var c3 = Cross(t.C, t.A);
            if (c1 < -0.0001f || c2 < -0.0001f || c3 < -0.0001f) continue;
            var sum = MathF.Max(0.000001f, c1 + c2 + c3);
            // c2, c3 and c1 weight A, B and C. At vertex A both c1 and c3 are zero, so surface
            // equals A.Y. The floor on sum avoids dividing by zero for a sliver triangle.
            var surface = (t.A.Y * c2 + t.B.Y * c3 + t.C.Y * c1) / sum;
            // Stacked surfaces can share a cell; the first triangle within tolerance of the point
            // decides.
            if (MathF.Abs(point.Y - surface) <= HeightTolerance) return true;
        }
        return false;
    }

    private float EdgeDistance(Vector3 point)
    {
        var best = float.PositiveInfinity;
        foreach (var (a, b) in _edges)
        {
            if (MathF.Abs(a.Y - point.Y) > HeightTolerance && MathF.Abs(b.Y - point.Y) > HeightTolerance) continue;
            var p = new Vector2(point.X, point.Z);
            var a2 = new Vector2(a.X, a.Z);
            var ab = new Vector2(b.X - a.X, b.Z - a.Z);
            var t = Math.Clamp(Vector2.Dot(p - a2, ab) / MathF.Max(ab.LengthSquared(), 0.000001f), 0f, 1f);
            best = MathF.Min(best, Vector2.Distance(p, a2 + t * ab));
        }
        return best;
    }

    // True when a standing body can occupy this point without an opening or railing within the
    // configured clearance.  Candidates are indexed by occupancy rather than tested one by one,
    // keeping the fine planning grid interactive on bridges with extensive railings.
    private bool HasClearance(Vector3 point, float clearance)
    {
        // Compares squared distances to avoid a square root. With clearance 0 the final test can
        // never succeed, so only the surface test in Safe matters; a point whose cell holds no
        // edge is clear.
        var clearanceSquared = clearance * clearance;
        if (!_edgeBuckets.TryGetValue(Cell(point), out var edges)) return true;
        foreach (var index in edges)
        {
            var (a, b) = _edges[index];
            // Here an edge is skipped only when both endpoints are outside the height band,
            // as in EdgeDistance.
            if (MathF.Abs(a.Y - point.Y) > HeightTolerance && MathF.Abs(b.Y - point.Y) > HeightTolerance) continue;
            // Cheap box reject before the exact point-to-segment distance.
            if (point.X < MathF.Min(a.X, b.X) - clearance || point.X > MathF.Max(a.X, b.X) + clearance
                || point.Z < MathF.Min(a.Z, b.Z) - clearance || point.Z > MathF.Max(a.Z, b.Z) + clearance) continue;
            var p = new Vector2(a.X, a.Z);
            var ab = new Vector2(b.X - a.X, b.Z - a.Z);
            var target = new Vector2(point.X, point.Z);
            // Projects onto the edge, clamped to its ends. For example, with an edge from (0,0) to
            // (4,0) and a point at (5,0.5), t is 1, the nearest point is (4,0) and the distance²
            // is 1.25, which is under 1.44 for Clearance 1.2, so the point is blocked.
            var t = Math.Clamp(Vector2.Dot(target - p, ab) / MathF.Max(ab.LengthSquared(), 0.000001f), 0f, 1f);
            if (Vector2.DistanceSquared(target, p + t * ab) < clearanceSquared) return false;
        }
        return true;
    }

    // Physical opening handling.  The origin must already be on the overlay; thereafter a step
    // off the safe area is a real drop/opening and remains a wall.
    internal (float Distance, float X, float Z)? Raycast(Vector3 start, Vector2 direction, float range)
    {
        // A ray that starts off the overlay gets no result at all, not even a hit at distance
        // zero.
        if (!Contains(start)) return null;
        float best = range;
        // Intersects the ray with edge a–b in the XZ plane using 2D cross products: dist is the
        // position along the ray in multiples of direction, and u is the position along the edge.
        // A crossing counts only if the overlay is present 0.02 before it and absent 0.02 after,
        // so entering the overlay or crossing a seam does not stop the ray. Each accepted hit
        // shrinks best, so the nearest one wins.
        bool Crosses(Vector3 a, Vector3 b)
        {
            var p = new Vector2(start.X, start.Z);
            var rd = new Vector2(b.X - a.X, b.Z - a.Z);
            const float eps = 0.00001f;
            var denom = direction.X * rd.Y - direction.Y * rd.X;
            // A ray parallel to the edge never crosses it.
            if (MathF.Abs(denom) < eps) return false;
            // p.Y holds the start's Z, since p was built from X and Z.
            var d = new Vector2(a.X - p.X, a.Z - p.Y);
            var dist = (d.X * rd.Y - d.Y * rd.X) / denom;
            var u = (d.X * direction.Y - d.Y * direction.X) / denom;
            if (dist <= 0.02f || dist >= best || u < 0f || u > 1f) return false;
            var before = start + new Vector3(direction.X * (dist - 0.02f), 0f, direction.Y * (dist - 0.02f));
            var past = start + new Vector3(direction.X * (dist + 0.02f), 0f, direction.Y * (dist + 0.02f));
            if (!Contains(before) || Contains(past)) return false;
            best = dist;
            return true;
        }
        foreach (var (a, b) in _edges)
        {
            // Edges entirely outside the start's height band belong to other levels.
            if (MathF.Abs(a.Y - start.Y) > HeightTolerance && MathF.Abs(b.Y - start.Y) > HeightTolerance) continue;
            Crosses(a, b);
        }
        // Converts the hit parameter back to world X and Z along the ray.
        return best < range ? (best, start.X + direction.X * best, start.Z + direction.Y * best) : null;
    }

    /// <summary>
    /// With clearance 0 this is only the surface test.
    /// </summary>
    private bool Safe(Vector3 point, float clearance) => Contains(point) && HasClearance(point, clearance);

    /// <summary>
    /// Samples every 0.2 horizontally with both ends included: a 1.0 segment is checked at six
    /// points, and a zero-length one at its start twice.
    /// </summary>
    private bool SafeSegment(Vector3 start, Vector3 end, float clearance)
    {
        var distance = Vector2.Distance(new Vector2(start.X, start.Z), new Vector2(end.X, end.Z));
        var samples = Math.Max(1, (int)MathF.Ceiling(distance / 0.2f));
        for (var i = 0; i <= samples; i++)
            if (!Safe(Vector3.Lerp(start, end, (float)i / samples), clearance)) return false;
        return true;
    }

    // Within the first clearance distance of the start only the surface itself is required;
    // beyond it the full clearance applies.
    private bool SafeDeparture(Vector3 start, Vector3 end)
    {
        var distance = Vector2.Distance(new Vector2(start.X, start.Z), new Vector2(end.X, end.Z));
        var samples = Math.Max(1, (int)MathF.Ceiling(distance / 0.2f));
        for (var i = 0; i <= samples; i++)
        {
            var p = Vector3.Lerp(start, end, (float)i / samples);
            // For a 2.0 departure there are ten steps of 0.2; samples from 0 through 1.2 need only
            // surface and the rest need full Clearance. A start that itself lies within Clearance
            // of an edge is therefore not rejected outright.
            var clearance = distance * i / samples <= Clearance ? 0f : Clearance;
            if (!Safe(p, clearance)) return false;
        }
        return true;
    }

    /// <summary>
    /// Edits corners in place and returns the same list; corners[0] is the start.
    /// </summary>
    private List<Vector3> PrepareDeparture(List<Vector3> corners)
    {
        // Drop a second corner close to the start when the third corner can be reached directly;
        // on a long first leg, insert an intermediate turn point when it is safe.
        if (corners.Count > 2 && Vector2.Distance(new Vector2(corners[0].X, corners[0].Z), new Vector2(corners[1].X, corners[1].Z)) < 1.5f
            && SafeDeparture(corners[0], corners[2])) corners.RemoveAt(1);

        // A first leg of 10 gives a Lerp fraction of 0.4, so the turn sits 4 along the leg; legs
        // of 5 or less are left alone.
        if (corners.Count > 1)
        {
            var leg = Vector2.Distance(new Vector2(corners[0].X, corners[0].Z), new Vector2(corners[1].X, corners[1].Z));
            if (leg > 5f)
            {
                var turn = Vector3.Lerp(corners[0], corners[1], 4f / leg);
                // The turn is inserted only if both halves pass; otherwise the leg stays as one
                // segment.
                if (SafeDeparture(corners[0], turn) && SafeSegment(turn, corners[1], Clearance)) corners.Insert(1, turn);
            }
        }
        return corners;
    }

    /// <summary>
    /// Rasterises each triangle on the world-aligned Grid lattice. For every lattice column inside
    /// the triangle's XZ bounds it computes barycentric weights, keeps points inside the triangle
    /// up to a small epsilon, and interpolates their height.
    /// </summary>
    private void PrepareRouteGrid()
    {
        // Guards against a second run once the grid has been published.
        if (_routePoints is not null) return;
        var points = new List<Vector3>();
        var lookup = new Dictionary<(int, int, int), int>();
        foreach (var triangle in _triangles)
        {
            var (a, b, c, min, max) = triangle;
            var denominator = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
            // A triangle whose XZ projection has near-zero area would make the weights divide by
            // zero.
            if (MathF.Abs(denominator) < 0.00001f) continue;
            for (var gx = (int)MathF.Ceiling(min.X / Grid); gx <= (int)MathF.Floor(max.X / Grid); gx++)
            {
                for (var gz = (int)MathF.Ceiling(min.Z / Grid); gz <= (int)MathF.Floor(max.Z / Grid); gz++)
                {
                    var x = gx * Grid; var z = gz * Grid;
                    var wa = ((b.Z - c.Z) * (x - c.X) + (c.X - b.X) * (z - c.Z)) / denominator;
                    var wb = ((c.Z - a.Z) * (x - c.X) + (a.X - c.X) * (z - c.Z)) / denominator;
                    var wc = 1f - wa - wb;
                    if (MathF.Min(wa, MathF.Min(wb, wc)) < -0.0001f) continue;
                    var point = new Vector3(x, wa * a.Y + wb * b.Y + wc * c.Y, z);
                    // Height is rounded to a Grid level, so points in the same column get separate
                    // keys when their heights round to different levels. Where triangles share an
                    // edge, the first one to claim a key keeps it.
                    var key = (gx, (int)MathF.Round(point.Y / Grid), gz);
                    // Only points with full Clearance enter the grid, so every node of a route
                    // over it keeps that distance.
                    if (lookup.ContainsKey(key) || !Safe(point, Clearance)) continue;
                    lookup.Add(key, points.Count);
                    points.Add(point);
                }
            }
        }
        // Both fields are assigned only after the whole grid is built.
        _routePoints = points;
        _routeCells = lookup;
        Logger.Debug("NavFloors", $"physical route grid: {points.Count} interior cells");
    }

    // Plan the physical balcony/bridge path directly across the walkway grid, reusing the
    // previous route while the start still lies on it, then shortcut-simplify with full clearance.
    internal List<Vector3>? Route(Vector3 start, NavigationTarget target)
    {
        if (IsEmpty || !Contains(start)) return null;
        // A cached route is reused only for the same character and only while its end is still
        // approachable. For each cached segment the start is projected onto it in 3D. If the
        // projection is within HeightTolerance vertically and 0.6 horizontally (0.36 is 0.6²), and
        // the walker can depart straight to the segment's end, the rest of the cached route is
        // returned with start prepended.
        if (_lastRoute is { } last && last.Target.Character == target.Character && target.CanApproach(last.Points[^1]))
        for (var segment = 0; segment < last.Points.Count - 1; segment++)
        {
            var a = last.Points[segment];
            var b = last.Points[segment + 1];
            var edge = b - a;
            var fraction = Math.Clamp(Vector3.Dot(start - a, edge) / MathF.Max(edge.LengthSquared(), 0.0001f), 0f, 1f);
            var nearest = Vector3.Lerp(a, b, fraction);
            if (MathF.Abs(start.Y - nearest.Y) <= HeightTolerance
                && Vector2.DistanceSquared(new Vector2(start.X, start.Z), new Vector2(nearest.X, nearest.Z))
                    <= 0.36f && SafeDeparture(start, b))
            {
                var route = new List<Vector3> { start };
                route.AddRange(last.Points.Skip(segment + 1));
                PrepareDeparture(route);
                _lastRoute = (start, target, route);
                return route;
            }
        }
        // Blocks until the background grid exists; an exception from a faulted task surfaces here.
        try { _routeGridTask.GetAwaiter().GetResult(); }
        catch (Exception exception) { Logger.Log("NavFloors", "physical route grid unavailable: " + exception.Message); return null; }
        var points = _routePoints!;
        var cells = _routeCells!;
        var startIndex = -1;
        // Squared limit: the entry grid point must lie within 2 horizontally, inside the height
        // band, and be reachable along the surface without clearance.
        var bestStart = 4f;
        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            if (MathF.Abs(p.Y - start.Y) > HeightTolerance) continue;
            var distance = Vector2.DistanceSquared(new Vector2(p.X, p.Z), new Vector2(start.X, start.Z));
            if (distance < bestStart && SafeSegment(start, p, 0f)) { bestStart = distance; startIndex = i; }
        }
        if (startIndex < 0) return null;
        var goalIndex = -1;
        var bestGoal = float.PositiveInfinity;
        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            if (!target.CanApproach(p)) continue;
            // Height mismatch weighs five times as much as horizontal distance: a point 0.4 below
            // the target and 1 away scores 3.0, which beats a level point 4 away.
            var score = 5f * MathF.Abs(p.Y - target.Position.Y) + Vector2.Distance(new Vector2(p.X, p.Z), new Vector2(target.Position.X, target.Position.Z));
            if (score < bestGoal) { bestGoal = score; goalIndex = i; }
        }
        if (goalIndex < 0) return null;

        var dist = new float[points.Count];
        Array.Fill(dist, float.PositiveInfinity);
        var previous = new int[points.Count];
        Array.Fill(previous, -1);
        var queue = new PriorityQueue<int, float>();
        dist[startIndex] = 0f;
        queue.Enqueue(startIndex, Vector3.Distance(points[startIndex], points[goalIndex]));
        while (queue.TryDequeue(out var current, out var estimate))
        {
            // Skips stale queue entries whose priority is worse than the current best distance
            // allows; the 0.001 absorbs float error.
            if (estimate > dist[current] + Vector3.Distance(points[current], points[goalIndex]) + 0.001f) continue;
            if (current == goalIndex) break;
            var point = points[current];
            // Recovers the lattice key; rounding X/Grid returns the gx used when the point was
            // built.
            var key = ((int)MathF.Round(point.X / Grid), (int)MathF.Round(point.Y / Grid), (int)MathF.Round(point.Z / Grid));
            for (var dx = -1; dx <= 1; dx++)
            for (var dz = -1; dz <= 1; dz++)
            {
                if (dx == 0 && dz == 0) continue;
                for (var dy = -1; dy <= 1; dy++) // allow one step through an imperfect shared edge
                {
                    if (!cells.TryGetValue((key.Item1 + dx, key.Item2 + dy, key.Item3 + dz), out var next)) continue;
                    var candidate = points[next];
                    // A neighbour must share the height band and keep full Clearance along the
                    // connecting line.
                    if (MathF.Abs(candidate.Y - point.Y) > HeightTolerance || !SafeSegment(point, candidate, Clearance)) continue;
                    var alternative = dist[current] + Vector3.Distance(point, candidate);
                    if (alternative >= dist[next]) continue;
                    dist[next] = alternative; previous[next] = current;
                    queue.Enqueue(next, alternative + Vector3.Distance(candidate, points[goalIndex]));
                }
            }
        }
        // A goal with no predecessor was never reached by the search.
        if (startIndex != goalIndex && previous[goalIndex] < 0) return null;
        var raw = new List<Vector3>();
        // Walks predecessors back from the goal; the start has none, and the break stops there.
        for (var i = goalIndex; i >= 0; i = previous[i])
        {
            raw.Add(points[i]);
            if (i == startIndex) break;
        }
        raw.Reverse();
        var corners = new List<Vector3> { start };
        // The route begins at the caller's actual start, then the entry grid point unless the two
        // coincide.
        if (Vector3.DistanceSquared(start, raw[0]) > 0.0001f) corners.Add(raw[0]);
        // Greedy shortcutting: from raw[i], extend to the farthest raw point still reachable in a
        // straight line with full Clearance, trying consecutive candidates and stopping at the
        // first failure.
        for (int i = 0; i < raw.Count - 1; )
        {
            var next = i + 1;
            while (next + 1 < raw.Count && SafeSegment(raw[i], raw[next + 1], Clearance)) next++;
            if (Vector3.DistanceSquared(corners[^1], raw[next]) > 0.0001f) corners.Add(raw[next]);
            i = next;
        }
        // A route that is only the start, or that ends where the target cannot be approached, is
        // rejected.
        if (corners.Count == 1 || !target.CanApproach(corners[^1])) return null;
        PrepareDeparture(corners);
        _lastRoute = (start, target, corners);
        return corners;
    }

    /// <summary>
    /// Returns the native path unchanged when there is nothing to refine, and null when an input is
    /// non-finite or the path is too long to sample. Otherwise it returns a copy in which overlay
    /// sections are replaced by Plan output.
    /// </summary>
    internal List<Vector3>? Refine(Vector3 origin, IReadOnlyList<Vector3> native)
    {
        if (IsEmpty || native.Count == 0) return native.ToList();
        if (!float.IsFinite(origin.LengthSquared()) || native.Any(p => !float.IsFinite(p.LengthSquared()))) return null;
        var samples = new List<(Vector3 Point, float Distance)> { (origin, 0f) };
        var native_distances = new List<float>();
        var total = 0f; var previous = origin;
        foreach (var point in native)
        {
            var length = Vector3.Distance(previous, point);
            // Each native leg is cut into steps of at most Grid, so a leg of 1.0 gives three steps
            // of about 0.33. Samples carry cumulative distance from origin, and native_distances
            // holds the same distance at each native point, so the two can be merged by distance
            // later.
            var steps = Math.Max(1, (int)MathF.Ceiling(length / Grid));
            // Caps the work: more than 5000 steps on one leg or 20000 samples overall aborts with
            // null.
            if (steps > 5000 || samples.Count + steps > 20000) return null;
            for (var step = 1; step <= steps; step++)
                samples.Add((Vector3.Lerp(previous, point, (float)step / steps), total + length * step / steps));
            total += length;
            native_distances.Add(total);
            previous = point;
        }

        // Keep native waypoints at their native distances, but replace only the interior
        // overlay-only runs with exact walkway geometry.
        var runs = new List<(int First, int Last)>();
        for (int i = 0; i < samples.Count; )
        {
            // A run is a maximal stretch of consecutive overlay samples that stay within
            // HeightTolerance of the height of its first sample; runs of 1 or less along the path
            // are ignored.
            if (!Contains(samples[i].Point)) { i++; continue; }
            var first = i;
            while (i + 1 < samples.Count && MathF.Abs(samples[i + 1].Point.Y - samples[first].Point.Y) <= HeightTolerance
                && Contains(samples[i + 1].Point)) i++;
            if (i > first && samples[i].Distance - samples[first].Distance > 1f)
                runs.Add((first, i));
            i++;
        }
        if (runs.Count == 0) return native.ToList();

        var plans = new Dictionary<(int, int), List<Vector3>?>();
        // Join neighbouring runs separated by a short gap at the same height when a single plan
        // covers both; larger uncovered spans remain cut.
        for (var i = 0; i + 1 < runs.Count; )
        {
            var a = runs[i];
            var b = runs[i + 1];
            List<Vector3>? joined = null;
            // A successful join replaces both runs with one and tests the merged run against the
            // next run, so a chain of runs can collapse into one.
            if (samples[b.First].Distance - samples[a.Last].Distance <= 12f
                && MathF.Abs(samples[b.First].Point.Y - samples[a.Last].Point.Y) < HeightTolerance)
                joined = Plan(samples[a.First].Point, samples[b.Last].Point, samples, a.First, b.Last);
            if (joined is not null)
            {
                runs[i] = (a.First, b.Last);
                plans[(a.First, b.Last)] = joined;
                runs.RemoveAt(i + 1);
                continue;
            }
            i++;
        }

        var output = new List<Vector3>();
        var nativeIndex = 0;
        foreach (var (first, last) in runs)
        {
            // Copies the native points that come before the run.
            while (nativeIndex < native.Count && native_distances[nativeIndex] < samples[first].Distance - 0.001f)
                output.Add(native[nativeIndex++]);
            // Merged runs reuse the plan made while joining; the others are planned now.
            var plan = plans.TryGetValue((first, last), out var preplanned) ? preplanned : Plan(samples[first].Point, samples[last].Point, samples, first, last);
            if (plan is null)
            {
                Logger.Debug("NavFloors", $"guidance blocked: no interior path {samples[first].Point} -> {samples[last].Point}");
                return null;
            }
            output.AddRange(plan);
            // When the run reaches the end of the path, the plan's end cell is generally not the
            // native end point, so the final native point is appended only if it can be reached
            // from the plan's end along the surface.
            if (last == samples.Count - 1 && !output[^1].Equals(native[^1]))
            {
                if (!SafeSegment(output[^1], native[^1], 0f))
                {
                    // The plan's end cannot reach the final native point directly; rejoin the
                    // native route at the latest nearby waypoint the plan can reach safely.
                    for (var prefix = native.Count - 2; prefix >= 0; prefix--)
                    {
                        if (Vector3.Distance(output[^1], native[prefix]) > 5f) continue;
                        var alternative = Plan(samples[first].Point, native[prefix], samples, first, last);
                        if (alternative is null || Vector3.Distance(alternative[^1], native[prefix]) > 4f
                            || !SafeSegment(alternative[^1], native[prefix], 0f)) continue;
                        output.RemoveRange(output.Count - plan.Count, plan.Count);
                        output.AddRange(alternative);
                        output.AddRange(native.Skip(prefix));
                        Logger.Debug("NavFloors", $"guidance rejoins native lift approach at {native[prefix]}");
                        return output;
                    }
                    Logger.Debug("NavFloors", $"guidance blocked: terminal bridge approach unsupported {output[^1]} -> {native[^1]}");
                    return null;
                }
                output.Add(native[^1]);
                while (nativeIndex < native.Count && native_distances[nativeIndex] <= samples[last].Distance + 0.001f) nativeIndex++;
                continue;
            }
            // Native points inside the run are dropped because the plan stands in for them.
            while (nativeIndex < native.Count && native_distances[nativeIndex] <= samples[last].Distance + 0.001f)
                nativeIndex++;
        }
        while (nativeIndex < native.Count) output.Add(native[nativeIndex++]);
        return output;
    }

    /// <summary>
    /// Plans on a flat grid at the height of start, covering the run's samples padded by 5 on each
    /// side. A run spanning 10 by 6 becomes 20 by 16, which gives 51 by 41 = 2091 cells; more than
    /// 50000 cells returns null.
    /// </summary>
    private List<Vector3>? Plan(Vector3 start, Vector3 end, List<(Vector3 Point, float Distance)> samples, int first, int last)
    {
        var minX = float.PositiveInfinity; var maxX = float.NegativeInfinity;
        var minZ = float.PositiveInfinity; var maxZ = float.NegativeInfinity;
        for (var i = first; i <= last; i++)
        {
            minX = MathF.Min(minX, samples[i].Point.X); maxX = MathF.Max(maxX, samples[i].Point.X);
            minZ = MathF.Min(minZ, samples[i].Point.Z); maxZ = MathF.Max(maxZ, samples[i].Point.Z);
        }
        minX -= 5f; maxX += 5f; minZ -= 5f; maxZ += 5f;
        var width = (int)MathF.Ceiling((maxX - minX) / Grid) + 1;
        var depth = (int)MathF.Ceiling((maxZ - minZ) / Grid) + 1;
        if ((long)width * depth > 50000) return null;
        var length = width * depth;
        var usable = new bool[length];
        // Maps a cell index to a world point, row-major with width cells per row. Every cell uses
        // start.Y, so only surface within HeightTolerance of that height is usable.
        Vector3 Point(int index) => new(minX + index % width * Grid, start.Y, minZ + index / width * Grid);
        // Linear scan for the nearest usable cell within 4 horizontally (16 is 4²); returns -1 if
        // there is none.
        int Nearest(Vector3 point)
        {
            var best = -1; var bestDistance = 16f;
            for (var i = 0; i < length; i++)
            {
                if (!usable[i]) continue;
                var distance = Vector2.DistanceSquared(new Vector2(point.X, point.Z), new Vector2(Point(i).X, Point(i).Z));
                if (distance >= bestDistance) continue;
                bestDistance = distance; best = i;
            }
            return best;
        }
        for (var i = 0; i < length; i++) usable[i] = Safe(Point(i), Clearance);
        var startCell = Nearest(start);
        var goalCell = Nearest(end);
        if (startCell < 0 || goalCell < 0) return null;
        var dist = new float[length];
        Array.Fill(dist, float.PositiveInfinity);
        var previous = new int[length];
        Array.Fill(previous, -1);
        var queue = new PriorityQueue<int, float>();
        dist[startCell] = 0f;
        queue.Enqueue(startCell, 0f);
        while (queue.TryDequeue(out var current, out var cost))
        {
            if (current == goalCell) break;
            // Stale-entry check as in Route, with a horizontal heuristic that matches the
            // horizontal step costs.
            if (cost > dist[current] + Vector2.Distance(new Vector2(Point(current).X, Point(current).Z), new Vector2(Point(goalCell).X, Point(goalCell).Z)) + 0.001f) continue;
            var ix = current % width; var iz = current / width;
            for (var dz = -1; dz <= 1; dz++)
            for (var dx = -1; dx <= 1; dx++)
            {
                if (dx == 0 && dz == 0) continue;
                // Checking column and row bounds keeps a dx step from wrapping into the next row.
                if (ix + dx < 0 || ix + dx >= width || iz + dz < 0 || iz + dz >= depth) continue;
                var next = current + dz * width + dx;
                if (!usable[next]) continue;
                var a = Point(current); var b = Point(next);
                // Also sample the midpoint and quarter points: two safe endpoints and midpoint do
                // not prove that a diagonal cell-to-cell chord remains within clearance.
                if (!Safe((a + b) / 2f, Clearance)) continue;
                if (dx != 0 && dz != 0 && !(Safe(Vector3.Lerp(a, b, 0.25f), Clearance) && Safe(Vector3.Lerp(a, b, 0.75f), Clearance))) continue;
                // Straight steps cost Grid and diagonal steps cost Grid·√2.
                var alternative = dist[current] + Grid * (dx != 0 && dz != 0 ? 1.41421356f : 1f);
                if (alternative >= dist[next]) continue;
                dist[next] = alternative; previous[next] = current;
                queue.Enqueue(next, alternative + Vector2.Distance(new Vector2(Point(next).X, Point(next).Z), new Vector2(Point(goalCell).X, Point(goalCell).Z)));
            }
        }
        if (startCell != goalCell && previous[goalCell] < 0) return null;
        var raw = new List<Vector3>();
        for (var i = goalCell; i >= 0; i = previous[i])
        {
            raw.Add(Point(i));
            if (i == startCell) break;
        }
        raw.Reverse();
        // Grid segments are shortcut simplified to the farthest safely reachable cell.
        var corners = new List<Vector3> { raw[0] };
        for (int i = 0; i < raw.Count - 1; )
        {
            var next = raw.Count - 1;
            while (next > i + 1 && !SafeSegment(raw[i], raw[next], Clearance)) next--;
            corners.Add(raw[next]);
            i = next;
        }
        return corners;
    }
}
