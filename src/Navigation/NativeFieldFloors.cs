/*
 * Registers the scenery floors of map 20905 with a native navigation container and builds a
 * BridgeWalkway over them for routing, edge raycasts and containment tests. Update resolves the
 * native add and remove functions once and reads named gimmicks whose characters have navigation
 * mode 0. It then withdraws and frees sources whose surface vanished or changed, allocates and
 * adds new ones, and checks that the container's registry tree holds each key. _captured records
 * the epochs of the last finished attempt, and IsPreparing compares it with the current ones. Off
 * that map, the queries return the input points unchanged, null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation
{
	internal sealed class NativeFieldFloors
	{
		private static readonly NativeMenuMemory Memory = new NativeMenuMemory("NavFloors", true);
		/// <summary>
		/// Native add and withdraw functions, called as (container, key). Resolve sets them once
		/// for all instances.
		/// </summary>
		private static nuint _add, _remove;
		/// <summary>
		/// Set on the first Resolve call whether or not the search succeeded, so a failed search is
		/// not repeated.
		/// </summary>
		private static bool _resolved;
		/// <summary>
		/// Sources currently added to _container, keyed by gimmick name.
		/// </summary>
		private readonly Dictionary<string, Source> _sources = new Dictionary<string, Source>();
		private nint _container;
		/// <summary>
		/// Ready epoch, control epoch and registration result of the last finished attempt, or null
		/// before one finishes.
		/// </summary>
		private (int Epoch, int Control, bool Captured)? _captured;
		/// <summary>
		/// Tick count before which Update does not try again.
		/// </summary>
		private long _retry;
		private BridgeWalkway _walkway;

		/// <summary>
		/// Hands the points to the walkway when one exists on map 20905; otherwise returns a copy
		/// of the input.
		/// </summary>
		internal List<Vector3> RefineGuidance(Vector3 origin, System.Collections.Generic.IReadOnlyList<Vector3> points)
		{
			// Map 20905: guide along the walkway polygon's edges whenever walkway geometry has been placed.
			if (CurrentMap.Id == 20905 && _walkway is { } walkway) { return walkway.Refine(origin, points); }
			return points.ToList();
		}

		internal (float Distance, float X, float Z)? RaycastEdge(Vector3 origin, Vector2 direction, float range)
		{
			return CurrentMap.Id == 20905 ? _walkway?.Raycast(origin, direction, range) : null;
		}

		/// <summary>Native walkway containment; false while walkway geometry is not yet placed.</summary>
		internal bool IsOnWalkway(Vector3 point)
		{
			return CurrentMap.Id == 20905 && (_walkway?.Contains(point) ?? false);
		}

		/// <summary>
		/// Returns null unless the flag check yields false, preparation is over and the origin lies
		/// inside the walkway.
		/// </summary>
		internal List<Vector3> Route(Vector3 origin, NavigationTarget target)
		{
			if (CurrentMap.Id != 20905 || !FieldReady.IsReady || IsPreparing) { return null; }
			if (GameFlagReader.Check("FLAG_MAIN_22_460") != false) { return null; }
			var walkway = _walkway;
			return walkway != null && target.HasApproach && walkway.Contains(origin) ? walkway.Route(origin, target) : null;
		}

		/// <summary>
		/// True on map 20905 until an attempt has finished for the current ready and control
		/// epochs, even one that registered nothing; false on other maps.
		/// </summary>
		internal bool IsPreparing => CurrentMap.Id == 20905 && (_captured is not { } captured || captured.Epoch != FieldReady.ReadyEpoch ||
			captured.Control != MovementGate.ControlEpoch);

		/// <summary>
		/// Registers the map's scenery floors with the navigation container as native floor
		/// sources and builds the walkway over them, once per field load and control epoch;
		/// attempts that cannot read the field yet are retried at most once a second.
		/// </summary>
		internal unsafe void Update(nint navContainer)
		{
			if (CurrentMap.Id != 20905 || !FieldReady.IsReady || navContainer == 0) { return; }
			// Skips only when the last attempt registered everything for the same epochs and
			// container; an unregistered capture is retried after the delay.
			if (_captured is { Captured: true } done && done.Epoch == FieldReady.ReadyEpoch &&
				done.Control == MovementGate.ControlEpoch && _container == navContainer) { return; }
			long now = Environment.TickCount64;
			if (now < _retry) { return; }
			// The delay is armed before any read. An attempt that stops at the scene or field read
			// below therefore also waits a second and leaves _captured unchanged.
			_retry = now + 1000;
			var epoch = (FieldReady.ReadyEpoch, MovementGate.ControlEpoch);
			// Without the native registration there is nothing to wait for: preparation ends
			// with nothing captured.
			if (!Resolve()) { _captured = (epoch.ReadyEpoch, epoch.ControlEpoch, false); return; }
			// Sources of an earlier container went with its field; freeing them could still race
			// a native reader, so those few blocks are left.
			if (_container != navContainer) { _sources.Clear(); _container = navContainer; }
			if (!Memory.Pointer((nint)MovementGate.FieldSceneGlobal, 0, out var scene, "floors.scene") ||
				!Memory.Pointer(scene, 0xD28, out var field, "floors.field") ||
				FieldDestructibles.ReadNamedGimmicks((nuint)field) is not { } named) { return; }
			// Scenery floors are the named gimmicks' collision meshes that no character has
			// registered with navigation itself (navigation mode 0).
			var surfaces = new Dictionary<string, FieldLiftPlatform>();
			foreach (var (name, gimmick) in named)
			{
				if (gimmick is not { } item || !Memory.Pointer((nint)item.Record, 0x10, out var character, "floors.character") ||
					!Memory.Read(character, 1320, out int navMode, "floors.navMode") || navMode != 0) { continue; }
				if (FieldLiftPlatform.ReadScenery((nuint)character) is { } surface) { surfaces[name] = surface; }
			}
			// The resolved addresses are called as unmanaged functions taking the container and a
			// source key.
			var add = (delegate* unmanaged<nint, nint, void>)_add;
			var remove = (delegate* unmanaged<nint, nint, void>)_remove;
			// A surface that is gone or changed is withdrawn before its block is freed.
			foreach (var (name, source) in _sources.ToArray())
			{
				// FieldLiftPlatform equality decides whether a surface changed; an equal surface
				// keeps its existing block and key.
				if (surfaces.TryGetValue(name, out var surface) && surface == source.Surface) { continue; }
				remove(navContainer, source.Key);
				source.Dispose();
				_sources.Remove(name);
			}
			foreach (var (name, surface) in surfaces)
			{
				if (_sources.ContainsKey(name)) { continue; }
				var source = new Source(surface);
				// The new block's address becomes the key handed to the container.
				source.Allocate();
				add(navContainer, source.Key);
				_sources.Add(name, source);
			}
			// The registry must now hold every source under its key.
			bool registered = Registry(navContainer, out var registry);
			// Registered takes the geometry reader the registry holds for the key, or zero when it
			// is absent. Any zero, or a registry that fails validation, marks the capture
			// unregistered.
			foreach (var source in _sources.Values)
			{
				source.Registered = registry.GetValueOrDefault(source.Key);
				registered &= source.Registered != 0;
			}
			if (!registered) { Memory.Fail("sources.unregistered"); }
			// The walkway is rebuilt from all current surfaces even when registration failed.
			_walkway = new BridgeWalkway(_sources.Values.Select(source => source.Surface));
			_captured = (epoch.ReadyEpoch, epoch.ControlEpoch, registered);
			Logger.Debug("NavFloors", $"{_sources.Count} scenery floors registered={registered}, walkway empty={_walkway.IsEmpty}");
		}

		private static bool Resolve()
		{
			// Later calls only report the cached result.
			if (_resolved) { return _add != 0 && _remove != 0; }
			_resolved = true;
			var characterClass = Resolver.Class(Resolver.Global("CFieldCharacter"));
			// Registration and withdrawal are found as unique callees of Virtual(6) of the
			// CFieldCharacter class, matched by constants in their code. Among them are 1304 and
			// 1320, the container and navigation-mode offsets Capture reads.
			nuint characterVft = characterClass != null ? characterClass.Virtual(6) : 0;
			nuint register = Resolver.UniqueCallee("character navigation registration", characterVft, delegate(uint function) { return GameImage.FunctionContainsDword(function, 1320) && GameImage.FunctionContainsDword(function, 1316) && GameImage.FunctionContainsDword(function, 1304); });
			// Excluding the registration function keeps both searches from settling on the same
			// address.
			nuint remove = Resolver.UniqueCallee("character navigation withdrawal", characterVft, delegate(uint function) { return GameImage.ToVa(function) != register && GameImage.FunctionContainsDword(function, 1324) && GameImage.FunctionContainsDword(function, 1316) && GameImage.FunctionContainsDword(function, 1304); });
			// Both source functions must contain 728, the registry head offset Registry reads, and
			// 464.
			_add = Resolver.UniqueCallee("scenery floor source registration", register, delegate(uint function) { return GameImage.FunctionContainsDword(function, 728) && GameImage.FunctionContainsDword(function, 464); });
			_remove = Resolver.UniqueCallee("scenery floor source withdrawal", remove, delegate(uint function) { return GameImage.FunctionContainsDword(function, 728) && GameImage.FunctionContainsDword(function, 464); });
			return _add != 0 && _remove != 0;
		}

		/// <summary>
		/// Validates the container's source registry, a tree whose head sits at +728 with its node
		/// count at +736. Maps each key to its geometry reader.
		/// </summary>
		private static bool Registry(nint container, out Dictionary<nint, nint> result)
		{
			result = new Dictionary<nint, nint>();
			if (!Memory.Pointer(container, 728, out var head, "sources.head") || !Memory.Read(container, 736, out ulong count, "sources.count") || count > 4096UL ||
				!Memory.Read(head, 25, out byte headColor, "sources.sentinel") || headColor != 1 || !Memory.Pointer(head, 8, out var rootNode, "sources.root")) { return false; }
			var nodes = new HashSet<nint>();
			var values = result;
			System.Func<nint, nint, ulong?, ulong?, int, bool> walk = null;
			// Each node must name its parent at +8, keep byte 0 at +25 and hold a key strictly
			// between the bounds inherited from its ancestors. For example, a right child of 10
			// inside the left subtree of 20 must lie in (10, 20).
			walk = delegate(nint node, nint parent, ulong? lower, ulong? upper, int depth)
			{
				byte nil; nint left, right, reader;
				if (node == head) { return true; }
				// Also requires a readable geometry reader whose vector at +64 passes
				// Memory.Vector.
				if (depth > 64 || !nodes.Add(node) || nodes.Count > (int)count || !Memory.Read(node, 25, out nil, "source.sentinel") || nil != 0 || !Memory.Read(node, 8, out nint itemParent, "source.parent") || itemParent != parent || !Memory.Pointer(node, 0, out left, "source.left") || !Memory.Pointer(node, 16, out right, "source.right") || !Memory.Read(node, 32, out nint itemKey, "source.key") || !Memory.Pointer(node, 40, out reader, "source.geometry") || !SafeMemory.IsReadable(reader, 96) || !Memory.Vector(reader, 64, 8, 65536, out nint cells, out int cellCount, "source.cells")) { return false; }
				else
				{
					ulong key = (ulong)itemKey; if (lower.HasValue && key <= lower.GetValueOrDefault() || upper.HasValue && key >= upper.GetValueOrDefault()) { return false; } else if (!values.TryAdd(itemKey, reader)) { return false; }
					return walk(left, node, lower, key, depth + 1) && walk(right, node, key, upper, depth + 1);
				}
			};
		// The walk must reach exactly the stored count; head +0 and +16 are the first and last
		// links.
		if (!walk(rootNode, head, null, null, 0) || nodes.Count != (int)count || !Memory.Read(head, 0, out nint first, "sources.first") || !Memory.Read(head, 16, out nint last, "sources.last")) { return Memory.Fail("sources.invalidTree"); }
			// An empty registry must have both links point back at the head.
			if (count == 0) { return first == head && last == head || Memory.Fail("sources.emptyLinks"); }
			// Otherwise both links must be nodes the walk reached.
			return nodes.Contains(first) && nodes.Contains(last) || Memory.Fail("sources.endLinks");
		}

		/// <summary>
		/// Owns one native floor block; its address is the key given to the container, and Dispose
		/// frees it and zeroes the key.
		/// </summary>
		private sealed class Source : System.IDisposable
		{
			internal readonly FieldLiftPlatform Surface;
			internal nint Key, Registered;
			public Source(FieldLiftPlatform surface) { Surface = surface; }
			internal unsafe void Allocate()
			{
				var geometry = Surface.CopyGeometry(); var positions = geometry.Item1; var triangles = geometry.Item2;
				// A zeroed 208-byte header, then 12 bytes per vertex and 4 per index; e.g. 4
				// vertices and 6 indices take 208 + 48 + 24 = 280 bytes.
				byte* memory = (byte*)NativeMemory.AllocZeroed((nuint)(208 + positions.Length * 12 + triangles.Length * 4));
				// The shape header starts at +96 and the triangle collection at +160, both inside
				// the header area.
				Key = (nint)memory; byte* shape = memory + 96, collection = memory + 160, vertexBlock = memory + 208, indexBlock = vertexBlock + positions.Length * 12;
				// Build the native header: row count, row array, and the shape's vertex/triangle block.
				*(int*)(memory + 8) = 5; *(nint*)(memory + 56) = (nint)shape;
				*(int*)(shape + 36) = 1; *(nint*)(shape + 48) = (nint)collection;
				*(int*)collection = triangles.Length / 3; *(nint*)(collection + 8) = (nint)indexBlock;
				*(int*)(collection + 16) = 12; *(int*)(collection + 20) = positions.Length; *(nint*)(collection + 24) = (nint)vertexBlock; *(int*)(collection + 32) = 12;
				// Vertices go at +208 and triangle indices directly after them.
				positions.CopyTo(new Span<Vector3>(vertexBlock, positions.Length)); triangles.CopyTo(new Span<int>(indexBlock, triangles.Length));
			}
			/// <summary>
			/// Update calls this only after withdrawing the source from the container.
			/// </summary>
			public unsafe void Dispose() { NativeMemory.Free((void*)Key); Key = 0; }
		}
	}
}
