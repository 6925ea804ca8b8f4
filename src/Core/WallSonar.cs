using System;
using EVROTEC.Accessibility.Navigation;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Four directional wall sounds for the spatial layer. A fan of rays is cast
/// around the player's forward direction; each hit is sorted into one of four
/// bins by which side of the player it lies on, and the nearest hit in a bin
/// becomes that bin's wall, louder the closer it is. Cheap to compute — it is
/// a nudge about the room, not a map of it.
/// </summary>
internal static class WallSonar
{
    /// <summary>Length of each ray cast, in metres.</summary>
    private const float Range = 10.0f;

    /// <summary>
    /// Thirteen rays 15° apart, from 90° left to 90° right of the player's
    /// forward yaw. The fan turns with the camera, so each ray always means
    /// the same direction of travel.
    /// </summary>
    private const int RayCount = 13;

    private static PathFinder _pathFinder;

    /// <summary>Ticks seen, for running the scan every tenth one.</summary>
    private static int _frames;

    /// <summary>North, East, South, West's active walls.</summary>
    private static readonly Wall[] Walls = new Wall[4];

    /// <summary>North, East, South, West's nearest-wall distances this tick.</summary>
    private static readonly float[] Distances = new float[4];

    public static void Initialize(PathFinder pathFinder)
    {
        _pathFinder = pathFinder;
        Clear();
    }

    /// <summary>Whether a ray scan can possibly succeed.</summary>
    public static bool IsAvailable => _pathFinder is not null;

    /// <summary>
    /// Casts the fan of rays and stores, for each of the four bins, the
    /// nearest wall found. <paramref name="perceivedForwardYaw"/> is the
    /// player's perception-correct forward yaw, so casts line up with what
    /// they are picturing rather than with the raw camera euler.
    ///
    /// On the physical walkway the rays are cast against the walkway's edge;
    /// everywhere else they use the general navmesh cast.
    /// </summary>
    public static void Scan(float px, float py, float pz, float perceivedForwardYaw)
    {
        if (_pathFinder is null || !_pathFinder.IsNavMeshAvailable())
        {
            // Clearing when no navmesh is available also resets the cadence, so the first tick
            // after it returns scans at once.
            Clear();
            return;
        }

        // The geometry is static, so the scan runs every tenth tick and
        // leaves the last result in place in between.
        if (_frames++ % 10 != 0)
        {
            return;
        }

        Array.Clear(Walls);
        Array.Fill(Distances, float.MaxValue);

        // Standing on the walkway, the rays walk the walkway mesh to its
        // edge; anywhere else they use the general navmesh cast.
        bool onWalkway = _pathFinder.IsOnPhysicalWalkway(
            new System.Numerics.Vector3(px, py, pz));

        for (var d = 0; d < RayCount; d++)
        {
            // Headings run from 90° left to 90° right of forward.
            var heading = perceivedForwardYaw + (-90 + d * 15) * MathF.PI / 180f;
            // Sine on X and cosine on Z put yaw 0 along +Z.
            var dx = MathF.Sin(heading);
            var dz = MathF.Cos(heading);

            var hit = onWalkway
                ? _pathFinder.RaycastPhysicalWalkwayEdge(
                    new System.Numerics.Vector3(px, py, pz),
                    new System.Numerics.Vector2(dx, dz), Range)
                : _pathFinder.Raycast(px, py, pz, dx, dz, Range);

            if (hit is not { } r)
            {
                continue;
            }

            var (t, hx, hz) = r;
            // A hit at exactly Range is dropped; its volume would be 0 anyway.
            if (!float.IsFinite(t) || !float.IsFinite(hx) || !float.IsFinite(hz)
                || t < 0f || t >= Range)
            {
                continue;
            }

            // The bin is chosen by the larger of the hit's offsets from the
            // player on each axis.
            var relX = hx - px;
            var relZ = hz - pz;
            var bin = MathF.Abs(relX) > MathF.Abs(relZ)
                ? (relX > 0 ? 1 : 3)
                : (relZ > 0 ? 0 : 2);

            // The nearest wall in a direction is the hearable one: when two
            // rays land in the same bin, the closer stands in front of the
            // farther.
            if (t >= Distances[bin])
            {
                continue;
            }

            Distances[bin] = t;
            // Volume falls off quadratically: t = 5 gives v = 0.5 and a volume of 0.25; t = 0
            // gives 1.
            var v = 1f - t / Range;
            Walls[bin] = new Wall { Active = true, X = hx, Z = hz, Volume = v * v };
        }
    }

    /// <summary>
    /// A cardinal wall's current spec. <paramref name="cardinal"/>: 0 = North,
    /// 1 = East, 2 = South, 3 = West.
    /// </summary>
    public static Wall Get(int cardinal) => Walls[cardinal];

    /// <summary>Drops every direction and restarts the scan cadence.</summary>
    public static void Clear()
    {
        Array.Clear(Walls);
        _frames = 0;
    }

    internal struct Wall
    {
        public bool Active;
        public float X, Z;    // world position of the wall's nearest point
        public float Volume;  // 0..1, falls off with distance
    }
}
