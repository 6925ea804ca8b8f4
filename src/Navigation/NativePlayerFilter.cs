using System;
using System.Collections.Generic;
using System.Linq;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation;

/// <summary>
/// The player's collision view on a collision query filter buffer: the collisions of the field's
/// physics world that meet the filter's player context are reported as blocking. With
/// destructibles allowed, the read scope's passable collisions stop answering contacts until
/// Dispose, so the native filter and capsule sweeps made meanwhile pass through them.
/// </summary>
internal sealed unsafe class NativePlayerFilter : IDisposable
{
	private const string Tag = "NavPlayerFilter";
	private static readonly NativeMenuMemory Memory = new(Tag, false);
	private static nuint _worldVtable;
	// Bodies whose contact response is switched off, with their original flags, shared by nested
	// filters on the game thread so an inner one neither saves nor restores a changed value.
	[ThreadStatic] private static Dictionary<nuint, uint>? _suspended;
	private readonly Snapshot _snapshot;
	private readonly HashSet<nuint>? _passable;
	private readonly List<nuint> _restore = new();

	private NativePlayerFilter(Snapshot snapshot, HashSet<nuint>? passable)
	{
		_snapshot = snapshot;
		_passable = passable;
	}

	internal bool Valid => _snapshot.Valid;
	internal int[] BlockingIds => Blocking().Select(entry => entry.Id).ToArray();
	internal IEnumerable<nuint> BlockingWrappers => Blocking().Select(entry => entry.Wrapper);

	/// <summary>The world wrapper's class is the only native anchor the view needs.</summary>
	internal static bool Resolve()
	{
		_worldVtable = Resolver.Class(Resolver.Global("DigiWorld"))?.Vftable ?? 0;
		return _worldVtable != 0;
	}

	/// <summary>
	/// Null for a filter without a player context, which searches without registered collisions.
	/// The snapshot is read once per read scope and shared by every filter opened in it.
	/// </summary>
	internal static NativePlayerFilter? Open(byte* filter, bool movement, bool allowDestructibles)
	{
		nint context = *(nint*)(filter + 272), container = *(nint*)(filter + 288);
		if (context == 0) return null;
		var scope = SafeMemory.CurrentReadScope;
		// An unreadable mesh only keys the snapshot under zero; the container's own check follows
		// in the search that uses the filter.
		Memory.Read(container, 168, out nint mesh, "container.mesh");
		var key = ((nuint)mesh, (nuint)container, movement);
		if (scope == null || !scope.PlayerFilters.TryGetValue(key, out var snapshot))
		{
			snapshot = Snapshot.Read(context, movement);
			if (scope != null) scope.PlayerFilters[key] = snapshot;
		}
		var view = new NativePlayerFilter(snapshot, allowDestructibles ? scope?.PassableWrappers : null);
		if (view._passable != null && snapshot.Valid)
			foreach (var wrapper in view._passable)
				view.Suspend(wrapper);
		return view;
	}

	private IEnumerable<Snapshot.Entry> Blocking() =>
		_snapshot.Blocking.Where(entry => _passable?.Contains(entry.Wrapper) != true);

	private void Suspend(nuint wrapper)
	{
		// Flag 4 is the body's no-contact-response flag; the wrapper must own its body.
		if (!Memory.Pointer((nint)wrapper, 8, out nint body, "passable.body") ||
			!Memory.Read(body, 0x108, out nint owner, "passable.owner") ||
			(owner != (nint)wrapper && !Memory.Fail("passable.ownerMismatch")) ||
			!Memory.Read(body, 0xE8, out uint flags, "passable.flags")) return;
		_suspended ??= new();
		if (!_suspended.TryAdd((nuint)body, flags)) return;
		*(uint*)(body + 0xE8) = flags | 4;
		_restore.Add((nuint)body);
	}

	public void Dispose()
	{
		foreach (var body in _restore)
			if (_suspended!.Remove(body, out uint flags))
				*(uint*)(body + 0xE8) = flags;
		_restore.Clear();
	}

	/// <summary>
	/// The blocking collisions the player context meets, sorted by broadphase id, read from the
	/// physics world's collision object array.
	/// </summary>
	internal sealed class Snapshot
	{
		internal readonly record struct Entry(int Id, nuint Wrapper);
		internal bool Valid { get; private init; }
		internal Entry[] Blocking { get; private init; } = [];

		internal static Snapshot Read(nint context, bool movement)
		{
			var invalid = new Snapshot();
			// The player context is a collision wrapper whose body names it back. A body's
			// broadphase proxy holds the 16-bit filter group and mask at +8 and +10 and its id at
			// +24.
			if (!Memory.Pointer(context, 8, out nint player, "context.body") ||
				!Memory.Read(player, 0x108, out nint owner, "context.owner") || owner != context ||
				!Memory.Pointer(player, 0xC8, out nint playerProxy, "context.proxy") ||
				!Memory.Read(playerProxy, 8, out short playerGroup, "context.group") ||
				!Memory.Read(playerProxy, 10, out short playerMask, "context.mask")) return invalid;
			// The same chain NativeStep walks to the world it sweeps through.
			if (!Memory.Pointer((nint)MovementGate.FieldSceneGlobal, 0, out nint scene, "world.scene") ||
				!Memory.Pointer(scene, 0xCD8, out nint field, "world.field") ||
				!Memory.Pointer(field, 0x88, out nint wrapper, "world.wrapper") ||
				!Memory.Read(wrapper, 0, out nuint type, "world.type") ||
				(type != _worldVtable && !Memory.Fail("world.type")) ||
				!Memory.Pointer(wrapper, 8, out nint world, "world.raw") ||
				!Memory.Read(world, 12, out int count, "world.objectCount") ||
				!Memory.Read(world, 24, out nint objects, "world.objects")) return invalid;
			// The world's object array is a count at +12 and the storage at +24.
			if (count < 0 || count > 65536 || count > 0 && !SafeMemory.IsReadable(objects, count * 8))
			{
				Memory.Fail("world.objectBounds");
				return invalid;
			}
			var blocking = new List<Entry>();
			for (int i = 0; i < count; i++)
			{
				nint body = *(nint*)(objects + i * 8);
				if (body == player || !SafeMemory.IsReadable(body, 0x110)) continue;
				nint collision = *(nint*)(body + 0x108), proxy = *(nint*)(body + 0xC8);
				uint flags = _suspended != null && _suspended.TryGetValue((nuint)body, out uint saved)
					? saved : *(uint*)(body + 0xE8);
				// Only wrapped bodies that answer contacts and pass each other's group and mask
				// block; in the navigation view (not movement) a collision whose metadata marks it
				// ignored does not.
				if ((flags & 4) != 0 || !SafeMemory.IsReadable(collision, 24) ||
					*(nint*)(collision + 8) != body || !SafeMemory.IsReadable(proxy, 28) ||
					(*(short*)(proxy + 8) & playerMask) == 0 || (playerGroup & *(short*)(proxy + 10)) == 0) continue;
				nint metadata = *(nint*)(collision + 16);
				if (!movement && metadata != 0 &&
					(!SafeMemory.IsReadable(metadata, 0x18) || *(byte*)(metadata + 0x15) != 0)) continue;
				blocking.Add(new(*(int*)(proxy + 24), (nuint)collision));
			}
			return new Snapshot { Valid = true, Blocking = [.. blocking.OrderBy(entry => entry.Id)] };
		}
	}
}

internal sealed partial class NativeRouteProof
{
	/// <summary>
	/// The filter's own pass test decides (Detour's virtual slot 1, after the destructor), so the
	/// proof judges an entered polygon exactly as the native search does; each reference is asked
	/// once per proof.
	/// </summary>
	private unsafe bool Passes(ulong reference, (nint tile, nint poly) polygon)
	{
		if (_passes.TryGetValue(reference, out bool passes)) return passes;
		var pass = (delegate* unmanaged<byte*, ulong, nint, nint, byte>)(*(nint**)_filter)[1];
		passes = pass(_filter, reference, polygon.tile, polygon.poly) != 0;
		_passes.Add(reference, passes);
		return passes;
	}
}
