/*
 * Copies a native navigation mesh out of process memory into managed arrays, so the capture no
 * longer depends on native memory. Read checks the mesh header and tile table, then walks each
 * tile slot and skips empty ones. For each tile it checks the header and size limits, then copies
 * the tile data and any registrations. Any failed check logs a reason through Reject and discards
 * the whole capture by returning null.
 */
using System.Numerics;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation;

internal static class NativeNavigationSnapshot
{
    private const uint RecastMagic = 1145979222u;
    private const int RecastVersion = 7;
    private const int Version = 2;

    internal static unsafe Capture? Read(nint mesh, Vector3 origin, NavigationTarget target, int[] blockingIds)
    {
        if (!SafeMemory.IsReadable(mesh, 96))
            return Reject("mesh header");
        var maxTiles = *(int*)(mesh + 56);
        var pool = *(nint*)(mesh + 88);
        // Capping maxTiles at 1,048,576 keeps the table size, at most 117,440,512 bytes, within
        // int range.
        if (maxTiles <= 0 || maxTiles > 1_048_576 || !SafeMemory.IsReadable(pool, checked(maxTiles * 112)))
            return Reject("tile table");

        var parameters = new ReadOnlySpan<byte>((void*)(mesh + 36), 20).ToArray();
        var tiles = new List<Tile>();
        var bytes = 0L;
        for (var index = 0; index < maxTiles; index++)
        {
            var slot = pool + index * 112;
            var cache = *(nint*)(slot + 8);
            if (cache == nint.Zero)
                continue;
            if (!SafeMemory.IsReadable(cache, 100) || *(uint*)cache != RecastMagic || *(int*)(cache + 4) != RecastVersion)
                return Reject($"tile {index} format");
            var dataPointer = *(nint*)(slot + 88);
            var dataSize = *(int*)(slot + 96);
            var heightfieldSize = *(int*)(cache + 24);
            // The slot's data pointer must equal the tile header pointer. The slot's first value
            // must be nonzero and fit in 16 bits. The running total adds data plus 32 bytes per
            // heightfield entry and is capped at 64 MiB; a 2,000-byte tile with 100 entries adds
            // 5,200.
            if (dataPointer != cache || dataSize is < 100 or > 1_048_576 || heightfieldSize is <= 0 or > 32_768 || ((uint*)slot)[0] is > ushort.MaxValue or 0 || tiles.Count >= 32_768 || (bytes += dataSize + heightfieldSize * 32L) > 67_108_864L)
                return Reject($"tile {index} bounds");
            var data = Read(dataPointer, dataSize, $"tile {index} allocation");
            if (data is null)
                return null;
            var registrationPointer = *(nint*)(slot + 24);
            // A null registration pointer yields an empty array instead of a rejection.
            var registrations = registrationPointer == nint.Zero ? [] : Read(registrationPointer, heightfieldSize * 32, $"tile {index} registrations");
            if (registrations is null)
                return null;
            // For a slot value of 3 at index 5, the reference is (3 << 48) | (5 << 20).
            tiles.Add(new Tile((((ulong)((uint*)slot)[0]) << 48) | ((ulong)index << 20), data, registrations));
        }
        // Cloning blockingIds means later changes by the caller do not alter the capture.
        return new Capture(Version, CurrentMap.Id, FieldNavigationTopology.Epoch, origin, target.Position, target.ToString(), parameters, maxTiles, (int[])blockingIds.Clone(), tiles.ToArray());
    }

    private static Capture? Reject(string reason)
    {
        Logger.Log("NavSnapshot", $"capture rejected: {reason}");
        return null;
    }

    /// <summary>
    /// A negative length, or memory that is not readable, logs the reason and returns null.
    /// </summary>
    private static unsafe byte[]? Read(nint pointer, int length, string reason)
    {
        if (length < 0 || !SafeMemory.IsReadable(pointer, length))
        {
            Reject(reason);
            return null;
        }
        return new ReadOnlySpan<byte>((void*)pointer, length).ToArray();
    }

    internal sealed record Tile(ulong Reference, byte[] Data, byte[] Registrations);

    internal sealed record Capture(int Version, int Map, int Topology, Vector3 Origin, Vector3 Destination, string Target, byte[] Parameters, int MaxTiles, int[] BlockingIds, Tile[] Tiles)
    {
        public Capsule? Player { get; init; }
        public Platform[] Platforms { get; init; } = [];
    }

    internal sealed record Capsule(float Radius, float Centre, float StepHeight, float SlopeCosine, float Penetration);

    internal sealed record Platform(string Locator, Vector3 Position, Vector3? Destination, Quaternion? RideRotation, ExaminationZone? Examination, Vector3[] Vertices, int[] Indices);
}
