/*
 * Steps the player's collision capsule through the game's own sweep routine, to check whether a
 * straight move is walkable. Resolve locates the sweep function once per loaded image. Open then
 * builds an instance and runs BeginFrame, which walks and cross-checks the player, controller,
 * body, shape and world pointers before caching them with the capsule dimensions. CanCross and
 * CanCrossPassage split a move into short sub-steps. Step performs each sub-step as four sweeps:
 * lift, forward at the lifted height, forward at ground height, then a downward floor probe. Every
 * query refuses to run unless BeginFrame succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Numerics;
using EVROTEC.Accessibility.Core;
namespace EVROTEC.Accessibility.Navigation;

internal sealed partial class NativeStep : IDisposable
{
	const string MarginAnchor =
		".?AVDigiCharaControllerConvexResultCallback@?1??marginRayTest@DigiWorld@@QEAA_NPEAMPEAVVector3@Aos@Simd@Vectormath@sce@@MAEBV34567@2F@Z@";
	private static readonly NativeMenuMemory Memory = new("NativeStep", false);
	private nuint _worldVtable, _controllerVtable, _callbackVtable, _characterUpdate;
	private unsafe byte* _scratch;
	private nuint _world, _body, _shape;
	private float _centre, _slope, _penetration;
	private bool _inFrame;
	public float Radius { get; private set; }
	public float StepHeight { get; private set; }
	private static nuint _resolvedImage;
	internal static nuint SweepAddress { get; private set; }
	internal NativeNavigationSnapshot.Capsule Describe() =>
		new(Radius, _centre, StepHeight, _slope, _penetration);

	internal static bool Resolve()
	{
		// The cached outcome is reused while the image base is unchanged and nonzero; a new base
		// resets SweepAddress and searches again.
		if (_resolvedImage == GameImage.Base && _resolvedImage != 0) return SweepAddress > 0;
		_resolvedImage = GameImage.Base;
		SweepAddress = 0;
		nuint owner = Resolver.LocalClassOwner(
			"collision sweep owner", MarginAnchor);
		// Slot 7 of the character class's virtual table, which BeginFrame also compares at offset
		// 56 (7 × 8).
		nuint updateVa =
			Resolver.Class(Resolver.Global("CFieldCharacter"))?.Virtual(7) ?? 0;
		if (!GameImage.TryToRva(owner, out var ownerRva) ||
			!GameImage.TryToRva(updateVa, out var updateRva)) return false;
		var updateCalls = GameImage.DirectCallTargets(updateRva);
		// Keeps only functions called directly by both the anchor's owner and the character
		// update.
		var common = GameImage.DirectCallTargets(ownerRva).Where(updateCalls.Contains)
			.Distinct().ToArray();
		// The sweep is taken to be the shared callee that itself calls another shared callee.
		// Anything other than exactly one match fails.
		uint[] sweeps = common.Where(candidate => GameImage.DirectCallTargets(candidate)
			.Any(callee => callee != candidate && common.Contains(callee))).ToArray();
		if (sweeps.Length != 1)
		{
			Logger.Log("NativeStep", "sweep callee is not unique");
			return false;
		}
		SweepAddress = GameImage.ToVa(sweeps[0]);
		return true;
	}

	internal static NativeStep Open()
	{
		var step = Initialize();
		if (step == null) return null;
		// A failed BeginFrame disposes the instance, so callers get either a ready instance or
		// null.
		if (step.BeginFrame()) return step;
		step.Dispose();
		return null;
	}

	internal bool CanCross(Vector3 from, Vector3 to) => CanTraverse(from, to, 1f);
	internal bool CanCrossPassage(Vector3 from, Vector3 to) => CanTraverse(from, to, 8f);
	/// <summary>
	/// Sub-step length is min(0.25, Radius / 2). With distance 1 and Radius 0.3 this gives ceil(1 /
	/// 0.15) = 7 steps, each starting from the previous supported position.
	/// </summary>
	private bool CanTraverse(Vector3 from, Vector3 to, float maximum)
	{
		float distance = Vector2.Distance(new(from.X, from.Z), new(to.X, to.Z));
		if (!_inFrame || !Finite(from) || !Finite(to) || distance > maximum ||
			MathF.Abs(from.Y - to.Y) > StepHeight) return false;
		int steps = Math.Max(1, (int)MathF.Ceiling(distance / Math.Min(0.25f, Radius / 2)));
		var position = from;
		for (int step = 1; step <= steps; step++)
		{
			var target = Vector3.Lerp(from, to, step / (float)steps);
			if (!Step(position, target, out var supported) ||
				MathF.Abs(supported.Y - position.Y) > StepHeight + 0.01f) return false;
			position = supported;
		}
		// The walked height must end within 0.25 of the destination's height.
		return MathF.Abs(position.Y - to.Y) <= 0.25f;
	}

	private unsafe bool BeginFrame()
	{
		// Cleared first, so any failed check leaves all queries disabled.
		_inFrame = false;
		if (_scratch == null || Environment.CurrentManagedThreadId != MovementGate.GameThreadId)
			return Memory.Fail("query.threadOrStorage");
		if (!FieldReady.IsReady) return false;
		nuint player = MovementGate.PlayerCharacter;
		if (!Block(player, 0x700, "player.storage")) return false;
		nuint vtable = *(nuint*)player;
		// The player's update slot must match _characterUpdate, which confirms the object type
		// before any field offsets are used.
		if (!Block(vtable, 0x40, "player.vtable") ||
			*(nuint*)(vtable + 56) != _characterUpdate) return Memory.Fail("player.type");
		if (!(*(int*)(player + 0x334) is 3 or 4)) return Memory.Fail("player.controllerMode");
		if (!Pointer(player + 0x358, 24, out nuint wrapper, "controller.wrapper") ||
			!Pointer(wrapper + 16, 16, out nuint holder, "controller.holder") ||
			!Pointer(holder + 8, 0xE0, out nuint controller, "controller.instance"))
			return false;
		if (*(nuint*)controller != _controllerVtable) return Memory.Fail("controller.type");
		if (!Pointer(player + 0x348, 40, out nuint collision, "player.collision") ||
			!Pointer(collision + 8, 0x110, out nuint body, "player.body")) return false;
		// Controller, collision and body must point at each other; a mismatch means the chain does
		// not describe one consistent player.
		if (*(nuint*)(controller + 8) != collision ||
			*(nuint*)(controller + 16) != body || *(nuint*)(body + 0x108) != collision)
			return Memory.Fail("player.bodyOwnership");
		if (!Pointer(body + 0xC8, 16, out nuint proxy, "player.proxy") || *(nuint*)proxy != body)
			return Memory.Fail("player.proxyOwnership");
		// Bit 4 set in the body's flags refuses the frame.
		if ((*(uint*)(body + 0xE8) & 4) != 0) return Memory.Fail("player.responseDisabled");
		if (!Pointer(body + 0xE0, 24, out var root, "shape.root") ||
			!Pointer(root + 0x10, 24, out var holderWrapper, "shape.wrapper") ||
			!Pointer(holderWrapper + 0x10, 432, out var shape, "shape.raw")) return false;
		if (*(nuint*)(controller + 24) != shape || *(nuint*)(body + 0xD0) != shape)
			return Memory.Fail("shape.ownership");
		// The shape must report kind 10 and 1 at 0x1A0, and its slots 1 and 3 must land in
		// executable image code.
		if (*(int*)(shape + 8) != 10 || *(int*)(shape + 0x1A0) != 1 ||
			!Virtual(shape, 1) || !Virtual(shape, 3)) return Memory.Fail("shape.verticalCapsule");
		Vector3 extent = *(Vector3*)(shape + 0x30);
		float margin = *(float*)(shape + 0x40);
		if (!Finite(extent) || extent.X <= 0 || extent.Y < 0 || extent.Z <= 0 ||
			!float.IsFinite(margin) || margin < 0 || margin > 10)
			return Memory.Fail("shape.dimensions");
		nuint metadata = *(nuint*)(collision + 16);
		// An empty metadata pointer is allowed; otherwise its tree must pass ValidateTree.
		if (metadata != 0 && (!Block(metadata, 24, "player.metadata") ||
			!ValidateTree(metadata))) return false;
		if (!Pointer(MovementGate.FieldSceneGlobal, 0xD30, out nuint scene, "world.scene") ||
			!Pointer(scene + 0xCD8, 0x90, out nuint field, "world.field") ||
			!Pointer(field + 0x88, 0x48, out nuint worldWrapper, "world.wrapper")) return false;
		if (*(nuint*)worldWrapper != _worldVtable) return Memory.Fail("world.type");
		// The wrapper's copy at offset 64 must equal the raw world pointer read at offset 8.
		if (!Pointer(worldWrapper + 8, 0x80, out var world, "world.raw") ||
			*(nuint*)(worldWrapper + 64) != world || !Virtual(world, 6)) return Memory.Fail("world.ownership");
		if (!Pointer(world + 0x78, 8, out var broadphase, "world.broadphase") || !Virtual(broadphase, 5)) return false;
		Radius = *(float*)(player + 0x360);
		_centre = *(float*)(player + 0x368);
		StepHeight = *(float*)(controller + 0xCC);
		_slope = *(float*)(controller + 0xD4);
		_penetration = *(float*)(world + 0x54);
		if (!float.IsFinite(Radius) || !float.IsFinite(_centre) || !float.IsFinite(StepHeight) ||
			!float.IsFinite(_slope) || !float.IsFinite(_penetration) ||
			Radius <= 0 || Radius > 10 || _centre < Radius || _centre > 20 ||
			StepHeight < 0 || StepHeight > 5 || _slope < 0 || _slope > 1 ||
			_penetration < 0 || _penetration > 1) return Memory.Fail("player.dimensions");
		Vector3 sourceUp = *(Vector3*)(player + 0x370);
		// The up vector must equal +Y within a squared distance of 1e-6, which is a distance of
		// 0.001.
		if (!Finite(sourceUp) || Vector3.DistanceSquared(sourceUp, Vector3.UnitY) > 0.000001f)
			return Memory.Fail("player.nonVerticalUp");
		// The 12 floats from body offset 0x10 must all be finite.
		for (int component = 0; component < 12; component++)
			if (!float.IsFinite(*(float*)(body + 0x10 + (nuint)(component * 4))))
				return Memory.Fail("body.basis");
		// Pointers are cached only after every check has passed.
		_world = world; _body = body; _shape = shape; _inFrame = true;
		return true;
	}

	private bool Step(Vector3 from, Vector3 destination, out Vector3 supported)
	{
		supported = from;
		if (!_inFrame || !Finite(from) || !Finite(destination)) return false;
		var horizontal = new Vector3(destination.X - from.X, 0, destination.Z - from.Z);
		float distance = horizontal.Length();
		// With no horizontal movement, only the height change is tested, allowing StepHeight +
		// 0.25.
		if (distance < 0.001f)
			return MathF.Abs(destination.Y - from.Y) <= StepHeight + 0.25f;
		if (distance > 2f) return false;
		// Sweeps start 0.01 above the capsule centre, which sits _centre above the foot position.
		var vertical = from + Vector3.UnitY * (_centre + 0.01f);
		float climb = StepHeight;
		if (climb > 0.001f)
		{
			// The upward sweep shrinks the climb to the free fraction of StepHeight under any
			// ceiling.
			float fraction = Cast(vertical, vertical + Vector3.UnitY * climb,
				-Vector3.UnitY, 0, 2, _penetration);
			if (!Fraction(fraction)) return false;
			climb *= fraction;
		}
		var raised = vertical + Vector3.UnitY * climb;
		var direction = -horizontal / distance;
		// The forward sweep at the lifted height must be fully clear, and so must the one at
		// ground height.
		float blocked = Cast(raised, raised + horizontal, direction, 0, 2, _penetration);
		if (!Fraction(blocked)) return false;
		if (blocked < 1) return false;
		float obstacle = Cast(vertical, vertical + horizontal, direction, 0, 1, _penetration);
		if (!Fraction(obstacle)) return false;
		if (obstacle < 1) return false;
		var advanced = raised + horizontal;
		// The floor probe reaches back down past the climb by StepHeight plus 0.02, so a drop of
		// up to one step can still find ground.
		float probeHeight = climb + MathF.Max(StepHeight, 0.01f) + 0.02f;
		float floor = Cast(advanced, advanced - Vector3.UnitY * probeHeight,
			Vector3.UnitY, _slope, 2, 0);
		if (!Fraction(floor)) return false;
		if (floor >= 1) return false;
		// With from.Y 0, centre 1, a full climb of 0.3 and StepHeight 0.3, the probe length is
		// 0.62 from Y 1.31. A hit at 0.5 gives 1.31 - 0.31 - 1 = 0.
		supported = new(advanced.X, advanced.Y - floor * probeHeight - _centre, advanced.Z);
		return Finite(supported);
	}

	/// <summary>
	/// Checks an ordered node tree: the head has flag 1 at offset 25, and its offset 8 holds the
	/// root. Each node holds left at 0, parent at 8, right at 16, flag 0 at 25 and key at 32. Links
	/// back to the head end a branch.
	/// </summary>
	private unsafe bool ValidateTree(nuint metadata)
	{
		ulong count = *(ulong*)(metadata + 8);
		if (count == 0) return true;
		if (count > 4096 || !Pointer(metadata, 40, out var root, "metadata.head"))
			return Memory.Fail("metadata.count");
		if (*(byte*)(root + 25) != 1) return Memory.Fail("metadata.sentinel");
		var stack = new Stack<(nuint node, nuint parent, ulong min, ulong max)>();
		stack.Push((*(nuint*)(root + 8), root, 0, ulong.MaxValue));
		var visited = new HashSet<nuint>();
		while (stack.TryPop(out var item))
		{
			if (item.node == root) continue;
			// A node seen twice, or more nodes than the stored count, means a cycle or a bad
			// count.
			if (!visited.Add(item.node) || (ulong)visited.Count > count ||
				!Block(item.node, 40, "metadata.node")) return Memory.Fail("metadata.cycleOrCount");
			ulong key = *(ulong*)(item.node + 32);
			// Each key must lie strictly inside its ancestors' bounds, so equal keys are rejected.
			if (*(byte*)(item.node + 25) != 0 || *(nuint*)(item.node + 8) != item.parent ||
				key <= item.min || key >= item.max) return Memory.Fail("metadata.orderOrParent");
			stack.Push((*(nuint*)item.node, item.node, item.min, key));
			stack.Push((*(nuint*)(item.node + 16), item.node, key, item.max));
		}
		// The nodes reached must match the stored count exactly.
		return visited.Count == (int)count || Memory.Fail("metadata.sizeMismatch");
	}

	/// <summary>
	/// Checks the 8-byte slot, reads the pointer, then checks that the target has size readable
	/// bytes.
	/// </summary>
	private unsafe bool Pointer(nuint address, int size, out nuint value, string name)
	{
		value = 0;
		if (!Block(address, 8, name + ".slot")) return false;
		value = *(nuint*)address;
		return Block(value, size, name);
	}
	private bool Block(nuint address, int size, string name) =>
		address != 0 && SafeMemory.IsReadable((nint)address, size) || Memory.Fail(name);
	/// <summary>
	/// The table must be readable up to the slot, and the entry must map into the image's
	/// executable code.
	/// </summary>
	private unsafe bool Virtual(nuint obj, int slot)
	{
		nuint table = *(nuint*)obj;
		return Block(table, (slot + 1) * 8, "virtual.table") &&
			GameImage.TryToRva(*(nuint*)(table + (nuint)(slot * 8)), out uint value) &&
			GameImage.IsExecutable(value) || Memory.Fail("virtual.function");
	}
	private static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
	private static bool Fraction(float value) => float.IsFinite(value) && value is >= 0 and <= 1;

	public unsafe void Dispose()
	{
		EndFrame();
		// Nulling after the free makes a second Dispose skip the free.
		if (_scratch != null) NativeMemory.AlignedFree(_scratch);
		_scratch = null;
	}
}
