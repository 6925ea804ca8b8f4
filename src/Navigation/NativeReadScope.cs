/*
 * Checks native navigation memory before it is read. NativeReadScope answers whether an address
 * span lies inside a committed, readable page region, and remembers each region it confirms. It
 * also carries per-snapshot player filter, passable wrapper and main quest data. NativeRouteProof
 * re-checks a saved polygon corridor against the live mesh. It resolves each polygon reference to
 * tile and polygon storage, then walks the polygon's link chain to confirm the next corridor step
 * is still linked. Polygons, tiles and link sets are cached, so each is read from memory once per
 * proof instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation;

// Snapshot-scoped proof accelerator.
internal sealed class NativeReadScope
{
	/// <summary>
	/// Regions already confirmed by VirtualQuery, as half-open [start, end) ranges, so later spans
	/// inside them need no system call.
	/// </summary>
	private readonly List<(nuint start, nuint end)> _regions = new();
	[DllImport("kernel32.dll", EntryPoint = "VirtualQuery")]
	private static extern nuint VirtualQuery(nuint address, out Region information, nuint length);
	/// <summary>
	/// Counts only the VirtualQuery calls, not the cache hits.
	/// </summary>
	internal int Queries { get; private set; }
	internal bool Contains(nuint address, int size)
	{
		// Rejects null addresses and empty or negative sizes, and any span whose end would wrap.
		// With size 8, the address must be at most nuint.MaxValue - 8.
		if (address == 0 || size <= 0 || address > (nuint)((nint)nuint.MaxValue - size)) return false;
		nuint end = address + (nuint)size;
		foreach (var (start, regionEnd) in _regions)
			if (address >= start && end <= regionEnd) return true;
		Queries++;
		// A span is accepted only if the region is committed (state 0x1000), has no guard bit
		// (0x100) and has at least one readable protection bit from mask 0x66. The last test stops
		// Start + Size from overflowing.
		if (VirtualQuery(address, out var info,
			(nuint)Marshal.SizeOf<Region>()) == 0 || info.State != 0x1000 ||
			(info.Protect & 0x100) != 0 || (info.Protect & 0x66) == 0 ||
			info.Size > nuint.MaxValue - info.Start) return false;
		nuint regionEnd2 = info.Start + info.Size;
		// A span that runs past the end of the queried region is refused, so a read crossing two
		// regions always returns false.
		if (address < info.Start || end > regionEnd2) return false;
		_regions.Add((info.Start, regionEnd2));
		return true;
	}
	/// <summary>
	/// Laid out to receive the VirtualQuery result, with Start as the region's base and Size as its
	/// length.
	/// </summary>
	private struct Region { public nuint Start, Allocation; public uint AllocationProtect; public nuint Size; public uint State, Protect, Type; }
	internal Dictionary<(nuint mesh, nuint filter, bool movement),
		NativePlayerFilter.Snapshot> PlayerFilters = new();
	internal HashSet<nuint> PassableWrappers;
	internal (nint scene, FieldMapMarkers.Objective[] objectives)? MainQuest;
}

// Exact dependency closure for one route. No general tile/link promotion.
internal sealed partial class NativeRouteProof
{
	/// <summary>
	/// Shared by all proofs, and used to record memory failures under the listed names.
	/// </summary>
	private static readonly NativeMenuMemory Memory = new("NavRouteProof", false);
	private readonly nint _mesh; private readonly unsafe byte* _filter;
	private readonly Dictionary<ulong, (nint tile, nint poly)> _polygons = new();
	private readonly Dictionary<ulong, HashSet<ulong>> _links = new();
	private readonly HashSet<ulong> _rejected = new(); private readonly HashSet<nint> _tiles = new();
	private readonly Dictionary<ulong, bool> _passes = new();
	internal string Failure { get; private set; } = "none";
	internal unsafe NativeRouteProof(nint mesh, byte* filter) { _mesh = mesh; _filter = filter; }
	/// <summary>
	/// Walks the corridor from the index of start down to index 0, so path[i] must link to path[i -
	/// 1]. On success, current is the prefix path[0..resume]. The first occurrence of start is
	/// used, and a zero start or a path longer than 32768 fails.
	/// </summary>
	internal unsafe bool Validate(ulong[] path, ulong start, out ulong[] current)
	{
		current = Array.Empty<ulong>(); Failure = "none"; int resume = Array.IndexOf(path, start);
		if (start == 0 || resume < 0 || path.Length > 32768) return Reject("start outside saved corridor", start);
		for (int i = resume; i >= 0; i--)
		{
			if (!Polygon(path[i], out var polygon)) return Reject("polygon identity/storage changed", path[i]);
			// The polygon at start is exempt from the filter, so the walk can begin from a
			// filtered spot.
			if (i != resume && !Passes(path[i], polygon)) return Reject("entered polygon filtered", path[i]);
			if (i == 0) break;
			if (!_links.TryGetValue(path[i], out var targets))
			{
				// The polygon's first word is the head of its link chain. The chain's 16-byte
				// records hold a target reference at offset 0 and the next index at offset 8, and
				// uint.MaxValue ends the chain.
				targets = new(); uint link = *(uint*)polygon.poly;
				nint header = *(nint*)(polygon.tile + 8), table = *(nint*)(polygon.tile + 40);
				int count = *(int*)(header + 32), steps = 0;
				while (link != uint.MaxValue)
				{
					// An index past the tile's link count, or more steps than there are links,
					// means the chain is corrupt or cyclic.
					if (link >= (uint)count || steps++ >= count) return Memory.Fail("links.boundsOrCycle");
					var record = (byte*)(table + (nint)((nuint)link * 16));
					targets.Add(*(ulong*)record); link = *(uint*)(record + 8); }
				_links.Add(path[i], targets);
			}
			if (!targets.Contains(path[i - 1])) return Reject("forward link removed", path[i]);
		}
		current = path[..(resume + 1)]; return true;
	}
	private unsafe bool Polygon(ulong reference, out (nint tile, nint poly) result)
	{
		if (_polygons.TryGetValue(reference, out result)) return true;
		// Each reference is resolved only once: a failed attempt stays in _rejected, and later
		// calls return false without touching memory.
		if (!_rejected.Add(reference)) return false;
		if (_filter == null || !Memory.Read<int>(_mesh, 56, out int count, "mesh.tileCount") ||
			!Memory.Pointer(_mesh, 88, out nint base_, "mesh.tiles")) return false;
		// The low 20 bits give the polygon and the next 28 give the tile, while bits 48 and up
		// must match the tile's first word. Example: 0x0003000000500007 gives tile 5, polygon 7
		// and check value 3.
		uint tile = (uint)((reference >> 20) & ((1u << 28) - 1)), poly = (uint)(reference & ((1u << 20) - 1));
		if (count <= 0 || count > 1 << 20 || tile >= count) return Memory.Fail("mesh.tileBounds");
		nint tileValue = base_ + checked((int)tile * 112);
		if (!SafeMemory.IsReadable(tileValue, 112)) return Memory.Fail("tile.storage");
		if (*(uint*)tileValue != reference >> 48) return false;
		nint header = *(nint*)(tileValue + 8);
		if (!SafeMemory.IsReadable(header, 100)) return Memory.Fail("tile.header");
		if (*(uint*)header != 0x444E4156u || *(int*)(header + 4) != 7) return Memory.Fail("tile.format");
		int polygons = *(int*)(header + 24), links = *(int*)(header + 32);
		if (polygons <= 0 || polygons > 1 << 20 || poly >= polygons ||
			links < 0 || links > 1 << 24) return Memory.Fail("tile.bounds");
		nint polygonBase = *(nint*)(tileValue + 16);
		// The polygon, registration and link arrays are range-checked once per tile and then
		// remembered in _tiles.
		if (!_tiles.Contains(tileValue))
		{
			if (!SafeMemory.IsReadable(polygonBase, checked(polygons * 32))) return Memory.Fail("tile.polygons");
			nint registration = *(nint*)(tileValue + 24);
			if (registration != 0 && !SafeMemory.IsReadable(registration, checked(polygons * 32))) return Memory.Fail("tile.registrations");
			if (links != 0 && !SafeMemory.IsReadable(*(nint*)(tileValue + 40), checked(links * 16))) return Memory.Fail("tile.links");
			_tiles.Add(tileValue);
		}
		var p = polygonBase + checked((int)poly * 32); result = (tileValue, p); _polygons.Add(reference, result); return true;
	}
	private bool Reject(string reason, ulong reference) { Failure = $"{reason}, ref=0x{reference:X}"; return false; }
	/// <summary>
	/// True only when start resolves and fails the filter; a start that cannot be resolved reports
	/// false.
	/// </summary>
	internal bool StartIsFiltered(ulong start) => Polygon(start, out var polygon) && !Passes(start, polygon);
}
