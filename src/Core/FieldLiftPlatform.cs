/*
 * Follows a chain of pointers in native memory to one triangle mesh, checks every link, count and
 * stride on the way, and turns the mesh's vertices into world space with the owning body's
 * rotation and position. ReadCharacter picks the collision wrapper from an actor and hands it to
 * ReadCollision. Read adds a check on the actor; ReadScenery adds checks on the wrapper's body.
 * The resulting instance answers geometric queries: Openings finds gaps between triangles across a
 * short platform, Supports and Obstructs test a segment against upward and steep faces, and At
 * poses a copy elsewhere. Both caches are emptied in full when they fill.
 */
namespace EVROTEC.Accessibility.Core;

using System.Buffers;
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Collections.Concurrent;

/// <summary>Reads a copy of a lift's platform collision.</summary>
internal sealed class FieldLiftPlatform
{
    private static readonly NativeMenuMemory Memory =
        new("LiftPlatform");
    private static readonly Dictionary<(int epoch, nint Shape, nint Vertexes, nint Indices,
        int VertexCount, int TriangleCount, Matrix4x4 Transform), FieldLiftPlatform> Cache = new();
    /// <summary>
    /// Aggregate throws on an empty array, so vertices must not be empty; ReadCollision always
    /// passes at least three.
    /// </summary>
    public FieldLiftPlatform(Vector3[] vertices, int[] indices)
    {
        Minimum = vertices.Aggregate(Vector3.Min);
        Maximum = vertices.Aggregate(Vector3.Max);
        this.vertices = vertices;
        this.indices = indices;
    }
    internal Vector3 Minimum { get; }
    internal Vector3 Maximum { get; }
    private readonly Vector3[] vertices;
    private readonly int[] indices;
    /// <summary>
    /// These start as the world X and Z axes and are replaced only by ReadCollision. At builds its
    /// copy without them, so a posed copy searches openings along world axes.
    /// </summary>
    private Vector3 _axisX = Vector3.UnitX;
    private Vector3 _axisZ = Vector3.UnitZ;
    /// <summary>
    /// Keyed by the exact float radius and emptied in full at 8 entries.
    /// </summary>
    private readonly Dictionary<float, (Vector3 Across, Vector3 Forward, float Length)[]> _openings = new();
    /// <summary>
    /// The largest forward span, with the radius added at both ends, for which FindOpenings reports
    /// openings.
    /// </summary>
    internal const float NativePassageLength = 8f;

    /// <summary>
    /// Returns fresh arrays, so callers can change them without altering a cached instance.
    /// </summary>
    internal (Vector3[] Vertices, int[] Triangles) CopyGeometry() =>
        (vertices.ToArray(), indices.ToArray());
    internal static bool Valid(bool condition, string reason) =>
        condition || Memory.Fail(reason);

    /// <summary>
    /// The Z part of the 2D cross product; for example Cross((1,0),(0,1)) is 1, and a negative
    /// value means b lies clockwise of a.
    /// </summary>
    internal static float Cross(Vector2 a, Vector2 b) =>
        a.X * b.Y - a.Y * b.X;

    internal static FieldLiftPlatform? Read(nuint actor)
    {
        return ReadCharacter(actor, true);
    }

    internal static FieldLiftPlatform? ReadScenery(nuint actor)
    {
        return ReadCharacter(actor, false);
    }

    /// <summary>
    /// State 1 takes one wrapper pointer. State 2 takes only the first entry of a collection whose
    /// count must be 1 to 4096. Any other state fails.
    /// </summary>
    private static FieldLiftPlatform? ReadCharacter(nuint actor, bool requireNavigationSource)
    {
        // Disposed when the method returns; ReadCollision opens its own scope inside this one.
        using var scope = Memory.BeginReadScope();
        var owner = (nint)actor;
        if (requireNavigationSource)
        {
            if (!Memory.Read<int>(owner, 0x528, out var navMode, "character.navMode") ||
                !Valid(navMode == 2, "character.navModeUnsupported"))
            {
                return null;
            }
        }
        if (!Memory.Read<int>(owner, 0x334, out var mode, "character.collisionState"))
        {
            return null;
        }
        nint collisionWrapper;
        if (mode == 1)
        {
            if (!Memory.Pointer(owner, 0x340, out collisionWrapper, "character.single"))
            {
                return null;
            }
        }
        else if (mode == 2)
        {
            if (!Memory.Pointer(owner, 0x308, out var collectionOwner, "character.collection") ||
                !Memory.Read<int>(collectionOwner, 0x70, out var parts, "collection.count") ||
                !Valid(parts is >= 1 and <= 4096, "collection.countBounds") ||
                !Memory.Pointer(collectionOwner, 0x68, out var vector, "collection.entries") ||
                !Memory.Pointer(vector, 0x0, out collisionWrapper, "collection.first"))
            {
                return null;
            }
        }
        else
        {
            Memory.Fail("character.unsupportedCollisionState");
            return null;
        }
        // Scenery is rejected when its metadata is non-null and the byte at 0x15 is not zero, when
        // bit 4 of the response flags is set, or when the proxy does not point back to the body.
        // Null metadata passes.
        if (!requireNavigationSource)
        {
            if (!Memory.Read<nint>(collisionWrapper, 0x10, out var metadata, "scenery.metadata") ||
                (metadata != 0 &&
                 (!Memory.Read<byte>(metadata, 0x15, out var ignored, "scenery.ignored") ||
                  ignored != 0)) ||
                !Memory.Pointer(collisionWrapper, 0x8, out var body, "scenery.body") ||
                !Memory.Read<uint>(body, 0xe8, out var flags, "scenery.response") ||
                (flags & 4u) != 0 ||
                !Memory.Pointer(body, 0xc8, out var proxy, "scenery.proxy") ||
                !Memory.Read<nint>(proxy, 0x0, out var proxyBody, "scenery.proxyBody") ||
                proxyBody != body)
            {
                return null;
            }
        }
        return ReadCollision(collisionWrapper);
    }

    internal static FieldLiftPlatform? ReadCollision(nint wrapper)
    {
        using var scope = Memory.BeginReadScope();
        // The walk goes wrapper, body, shape, mesh, part. The back pointers body to wrapper and
        // shape to shape wrapper must match. Each triangle's indices and each vertex are 12 bytes,
        // which is three 4-byte values. The count bounds keep triangleCount * 12 and vertexCount *
        // 12 small before the storage checks.
        if (!Memory.Pointer(wrapper, 0x8, out var body, "wrapper.body") ||
            !Memory.Read<nint>(body, 0x108, out var ownerWrapper, "body.wrapper") ||
            !Valid(ownerWrapper == wrapper, "body.ownerMismatch") ||
            !Memory.Pointer(body, 0xe0, out var shapeWrapper, "body.collision") ||
            !Memory.Pointer(shapeWrapper, 0x10, out var shape, "collision.owner") ||
            !Memory.Read<int>(shape, 0x8, out var kind, "shape.kind") ||
            kind != 5 ||
            !Memory.Read<nint>(shape, 0x10, out var shapeWrapperBack, "shape.collision") ||
            !Valid(shapeWrapperBack == shapeWrapper, "shape.ownerMismatch") ||
            !Memory.Pointer(shape, 0x38, out var mesh, "shape.mesh") ||
            !Memory.Read<int>(mesh, 0x24, out var parts, "mesh.parts") ||
            !Valid(parts == 1, "mesh.partCountUnsupported") ||
            !Memory.Pointer(mesh, 0x30, out var part, "mesh.part") ||
            !Memory.Read<int>(part, 0x0, out var triangleCount, "part.triangles") ||
            !Valid(triangleCount is >= 1 and <= 16384, "part.triangleBounds") ||
            !Memory.Pointer(part, 0x8, out var indexBase, "part.indices") ||
            !Memory.Read<int>(part, 0x10, out var indexStride, "part.indexStride") ||
            !Valid(indexStride == 12, "part.indexStrideUnsupported") ||
            !Memory.Read<int>(part, 0x14, out var vertexCount, "part.vertexCount") ||
            !Valid(vertexCount is >= 3 and <= 65535, "part.vertexBounds") ||
            !Memory.Pointer(part, 0x18, out var vertexes, "part.vertices") ||
            !Memory.Read<int>(part, 0x20, out var vertexStride, "part.vertexStride") ||
            !Valid(vertexStride == 12, "part.vertexStrideUnsupported") ||
            !Valid(SafeMemory.IsReadable(indexBase, triangleCount * 12), "part.indexStorage") ||
            !Valid(SafeMemory.IsReadable(vertexes, vertexCount * 12), "part.vertexStorage") ||
            !Memory.Read<Vector3>(body, 0x10, out var basisX, "body.basisX") ||
            !Memory.Read<Vector3>(body, 0x20, out var basisY, "body.basisY") ||
            !Memory.Read<Vector3>(body, 0x30, out var basisZ, "body.basisZ") ||
            !Memory.Read<Vector3>(body, 0x40, out var position, "body.position"))
        {
            return null;
        }
        // NaN slips past the comparisons with .001, because they are then false, so the IsFinite
        // sum is what rejects NaN or infinite axes. The rest requires unit, mutually perpendicular
        // and right-handed axes, so the transform is only a rotation plus a translation.
        if (!float.IsFinite(position.LengthSquared()) ||
            MathF.Abs(basisX.LengthSquared() - 1) > .001f ||
            MathF.Abs(basisY.LengthSquared() - 1) > .001f ||
            MathF.Abs(basisZ.LengthSquared() - 1) > .001f ||
            !float.IsFinite(basisX.LengthSquared() + basisY.LengthSquared() +
                basisZ.LengthSquared()) ||
            MathF.Abs(Vector3.Dot(basisX, basisY)) > .001f ||
            MathF.Abs(Vector3.Dot(basisX, basisZ)) > .001f ||
            MathF.Abs(Vector3.Dot(basisY, basisZ)) > .001f ||
            Vector3.Dot(Vector3.Cross(basisX, basisY), basisZ) < .999f)
        {
            Memory.Fail("body.invalidBasis");
            return null;
        }
        // The three vectors read above are the rows of the body's rotation, as FieldTransitions
        // reads the same layout, so they stand in the columns here: with row-vector transforms a
        // local vertex maps to (basisX·v, basisY·v, basisZ·v) + position.
        var local = new Matrix4x4(
            basisX.X, basisY.X, basisZ.X, 0,
            basisX.Y, basisY.Y, basisZ.Y, 0,
            basisX.Z, basisY.Z, basisZ.Z, 0,
            position.X, position.Y, position.Z, 1);
        var key = (FieldReady.ReadyEpoch, shape, vertexes, indexBase, vertexCount, triangleCount, local);
        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        // One non-finite vertex fails the whole read, and nothing is cached.
        var world = new Vector3[vertexCount];
        for (var i = 0; i < world.Length; i++)
        {
            if (!Memory.Read<Vector3>(vertexes, i * 12, out var vertex, "vertex.position") || !float.IsFinite(vertex.LengthSquared()))
            {
                Memory.Fail("vertex.invalid");
                return null;
            }
            world[i] = Vector3.Transform(vertex, local);
        }
        var copied = new int[triangleCount * 3];
        for (var i = 0; i < copied.Length; i++)
        {
            // The uint cast rejects negative and too-large indices in one comparison; -1 becomes
            // 4294967295, which is never below world.Length.
            if (!Memory.Read<int>(indexBase, i * 4, out copied[i], "triangle.index") ||
                (uint)copied[i] >= world.Length)
            {
                Memory.Fail("triangle.indexBounds");
                return null;
            }
        }
        // Emptying before the insert keeps the cache at no more than 64 entries.
        if (Cache.Count >= 64) Cache.Clear();
        // TransformNormal drops the translation, so these axes are the body's local X and Z
        // rotated into the world.
        var platform = new FieldLiftPlatform(world, copied)
        {
            _axisX = Vector3.TransformNormal(Vector3.UnitX, local),
            _axisZ = Vector3.TransformNormal(Vector3.UnitZ, local)
        };
        Cache[key] = platform;
        return platform;
    }

    /// <summary>
    /// The first call for a radius builds the array; later calls with the same radius return that
    /// same array.
    /// </summary>
    internal IEnumerable<(Vector3 Start, Vector3 End, float Radius)> Openings(float radius)
    {
        if (!_openings.TryGetValue(radius, out var cached))
        {
            if (_openings.Count >= 8) _openings.Clear();
            _openings[radius] = cached = FindOpenings(radius).ToArray();
        }
        return cached;
    }

    private IEnumerable<(Vector3 Start, Vector3 End, float Radius)> FindOpenings(float radius)
    {
        // Only a level platform is searched, meaning both axes have a Y part within .001.
        if (MathF.Abs(_axisX.Y) > .001f || MathF.Abs(_axisZ.Y) > .001f)
        {
            yield break;
        }
        // Looks for gaps across each axis in turn, with the other axis as the running direction.
        foreach (var (across, forward) in new[] { (_axisX, _axisZ), (_axisZ, _axisX) })
        {
            var intervals = new List<(float Start, float End)>();
            // Projecting each triangle onto the across axis gives the interval it covers in that
            // direction.
            for (var i = 0; i < indices.Length; i += 3)
            {
                var a = Vector3.Dot(vertices[indices[i]], across);
                var b = Vector3.Dot(vertices[indices[i + 1]], across);
                var c = Vector3.Dot(vertices[indices[i + 2]], across);
                intervals.Add((MathF.Min(a, MathF.Min(b, c)), MathF.Max(a, MathF.Max(b, c))));
            }
            // For example, vertices spanning 0 to 6 along forward with radius .5 give first -0.5
            // and last 6.5, a span of 7 that is kept; radius 1.5 gives a span of 9, which is
            // skipped.
            var first = vertices.Min(v => Vector3.Dot(v, forward)) - radius;
            var last = vertices.Max(v => Vector3.Dot(v, forward)) + radius;
            if (last - first > NativePassageLength) continue;
            var end = float.NegativeInfinity;
            // A sweep over the intervals sorted by start, where end is the furthest covered point
            // so far. For example, with end 1, the next start at 2 and radius .3, the gap is 0.5 -
            // 0.3 = 0.2, so an opening centered at 1.5 is reported with radius 0.2. The first
            // interval only sets end.
            foreach (var interval in intervals.OrderBy(p => p.Start))
            {
                var gap = (interval.Start - end) / 2 - radius;
                if (float.IsFinite(end) && gap > .05f)
                {
                    // The across axis is level here, so the height comes only from Minimum.Y.
                    var center = across * ((end + interval.Start) / 2) + Vector3.UnitY * Minimum.Y;
                    yield return (center + forward * first, center + forward * last, MathF.Min(gap, .25f));
                }
                end = MathF.Max(end, interval.End);
            }
        }
    }
    /// <summary>Poses the platform collision at another body transform.</summary>
    internal FieldLiftPlatform At(Vector3 current, Vector3 destination, Quaternion rotation)
    {
        // current becomes the pivot; the indices array is passed as the same reference, not
        // copied.
        return new FieldLiftPlatform(
            vertices.Select(point => Vector3.Transform(point - current, rotation) + destination).ToArray(),
            indices);
    }

    /// <summary>
    /// True only when the upward faces that stay within .5 of the segment together cover its whole
    /// parameter range from 0 to 1.
    /// </summary>
    internal bool Supports(Vector3 start, Vector3 end)
    {
        // The sign tells which side of the edge u to v the point lies on, in the XZ plane.
        static float Side(Vector3 u, Vector3 v, Vector3 point) =>
            (v.Z - u.Z) * (point.X - u.X) - (v.X - u.X) * (point.Z - u.Z);
        var support = new List<(float First, float Last)>();
        for (var i = 0; i < indices.Length; i += 3)
        {
            var a = vertices[indices[i]]; var b = vertices[indices[i + 1]];
            var c = vertices[indices[i + 2]];
            var normal = Vector3.Cross(b - a, c - a);
            // normal.Y equals Side(a, b, c), so a positive value puts the interior on the positive
            // side of each edge. The second test keeps only faces that tilt at most 45 degrees
            // from level.
            if (normal.Y <= 0 || normal.Y * normal.Y < normal.LengthSquared() * .5f)
            {
                continue;
            }
            var first = 0f;
            var last = 1f;
            // Narrows first..last to the part where a value that changes linearly along the
            // segment is not negative. For example, atStart -1 and atEnd 3 cross zero at 1/4,
            // which raises first to .25.
            bool Clip(float atStart, float atEnd)
            {
                if (atStart < 0 && atEnd < 0) return false;
                if (atStart < 0) first = Math.Max(first, atStart / (atStart - atEnd));
                if (atEnd < 0) last = Math.Min(last, atStart / (atStart - atEnd));
                return first <= last;
            }
            if (!(Clip(Side(a, b, start), Side(a, b, end)) &&
                  Clip(Side(b, c, start), Side(b, c, end)) &&
                  Clip(Side(c, a, start), Side(c, a, end))))
            {
                continue;
            }
            // Dividing by normal.Y turns the plane distance into the height above the face,
            // measured straight up.
            var height = normal.Y;
            var atStart = Vector3.Dot(start - a, normal) / height;
            var atEnd = Vector3.Dot(end - a, normal) / height;
            if (Clip(.5f - atStart, .5f - atEnd) && Clip(.5f + atStart, .5f + atEnd)) support.Add((first, last));
        }
        // Merges the sorted intervals. It fails at the first gap larger than .0001 and succeeds
        // once .9999 is covered; no support at all gives false.
        var covered = 0f;
        foreach (var (first, last) in support.OrderBy(p => p.First))
        {
            if (first > covered + .0001f) return false;
            covered = Math.Max(covered, last);
            if (covered >= .9999f) return true;
        }
        return false;
    }

    /// <summary>
    /// True when a face steeper than 45 degrees, whose top is more than .5 above the higher end of
    /// the segment, has an edge crossing the segment in the XZ plane.
    /// </summary>
    internal bool Obstructs(Vector3 start, Vector3 end)
    {
        var from = new Vector2(start.X, start.Z);
        var to = new Vector2(end.X, end.Z);
        bool Intersects(Vector3 a, Vector3 r)
        {
            var s = new Vector2(a.X, a.Z);
            var q = new Vector2(r.X, r.Z);
            var ray = to - from;
            var side = q - s;
            var cross = Cross(ray, side);
            // Parallel edges count only when they lie on the segment's line and their parameter
            // ranges overlap 0 to 1. A zero-length segment counts only when it touches s.
            if (MathF.Abs(cross) < 1e-5f)
            {
                if (MathF.Abs(Cross(s - from, ray)) > 1e-5f) return false;
                var squared = ray.LengthSquared();
                if (squared < 1e-7f) return Vector2.DistanceSquared(from, s) < 1e-7f;
                var u = Vector2.Dot(s - from, ray) / squared;
                var v = Vector2.Dot(q - from, ray) / squared;
                return Math.Min(u, v) <= 1 && Math.Max(u, v) >= 0;
            }
            // Both parameters must lie in 0 to 1, ends included, so touching at an endpoint counts
            // as a crossing.
            var sideParameter = Cross(s - from, side) / cross;
            var rayParameter = Cross(s - from, ray) / cross;
            return sideParameter is >= 0 and <= 1 && rayParameter is >= 0 and <= 1;
        }
        for (var i = 0; i < indices.Length; i += 3)
        {
            var a = vertices[indices[i]]; var b = vertices[indices[i + 1]];
            var c = vertices[indices[i + 2]];
            var normal = Vector3.Cross(b - a, c - a);
            if (normal.Y * normal.Y >= normal.LengthSquared() * .5f ||
                Math.Max(a.Y, Math.Max(b.Y, c.Y)) <= Math.Max(start.Y, end.Y) + .5f)
            {
                continue;
            }
            if (Intersects(a, b) || Intersects(b, c) || Intersects(c, a)) return true;
        }
        return false;
    }
}
