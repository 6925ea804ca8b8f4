using System.Numerics;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
namespace EVROTEC.Accessibility.Navigation;

internal sealed partial class NativeStep
{
	// The result callback (128 bytes) followed by the start and end transforms (64 bytes each);
	// the physics vectors are 16-byte aligned, hence the aligned allocation.
	private const int CallbackSize = 128, ScratchSize = CallbackSize + 128;

	/// <summary>Null unless the sweep and every class the frame checks resolve.</summary>
	internal static unsafe NativeStep? Initialize()
	{
		if (!Resolve()) return null;
		var step = new NativeStep
		{
			_worldVtable = Resolver.Class(Resolver.Global("DigiWorld"))?.Vftable ?? 0,
			_controllerVtable = Resolver.Class(Resolver.Global("DigiCharaController"))?.Vftable ?? 0,
			_callbackVtable = Resolver.Class(MarginAnchor)?.Vftable ?? 0,
			_characterUpdate = Resolver.Class(Resolver.Global("CFieldCharacter"))?.Virtual(7) ?? 0
		};
		if (step._worldVtable == 0 || step._controllerVtable == 0 || step._callbackVtable == 0 ||
			step._characterUpdate == 0)
		{
			Memory.Fail("anchors.classes");
			return null;
		}
		step._scratch = (byte*)NativeMemory.AlignedAlloc(ScratchSize, 16);
		return step;
	}

	/// <summary>
	/// Sweeps the player's capsule from one centre to another through the world with the game's
	/// own character callback, which skips the player's body, bodies that answer no contact, and
	/// hits whose normal lies below minSlopeDot against up. Returns the free fraction (1 = clear),
	/// or NaN outside a frame.
	/// </summary>
	private unsafe float Cast(Vector3 from, Vector3 to, Vector3 up, float minSlopeDot, int selector, float penetration)
	{
		if (!_inFrame) return float.NaN;
		new Span<byte>(_scratch, ScratchSize).Clear();
		byte* callback = _scratch, start = _scratch + CallbackSize, end = start + 64;
		// Callback: vtable, hit fraction, 16-bit filter group and mask, the closest-hit vectors
		// and hit object, then the excluded body, the up vector and the slope limit. The
		// selector is the filter mask the game's margin ray test takes; the group stays default.
		*(nuint*)callback = _callbackVtable;
		*(float*)(callback + 8) = 1;
		*(short*)(callback + 12) = 1;
		*(short*)(callback + 14) = (short)selector;
		*(nuint*)(callback + 88) = _body;
		*(Vector3*)(callback + 96) = up;
		*(float*)(callback + 112) = minSlopeDot;
		// Both transforms keep the body's basis rows and move only the origin.
		Buffer.MemoryCopy((void*)(_body + 0x10), start, 48, 48);
		Buffer.MemoryCopy((void*)(_body + 0x10), end, 48, 48);
		*(Vector3*)(start + 48) = from;
		*(Vector3*)(end + 48) = to;
		((delegate* unmanaged<nuint, nuint, byte*, byte*, byte*, float, void>)SweepAddress)(
			_world, _shape, start, end, callback, penetration);
		return *(float*)(callback + 8);
	}

	/// <summary>Ends the frame's queries; the next Step fails until BeginFrame succeeds again.</summary>
	internal void EndFrame()
	{
		_inFrame = false;
		_world = _body = _shape = 0;
	}
}
