/*
 * Changes how seven-item category lists report their cursor while they are built, so the cursor
 * counts from the first visible row rather than the first item. One cursor-getter hook is static
 * and shared by every instance with a user count; each instance also hooks its own list-build
 * methods. When a build validates, the list's transition and first visible index are placed in
 * thread-static fields around the original call. GetCursor subtracts that index once for that
 * transition and then clears the marker. Install and Disable are meant to be paired per instance.
 */
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

internal sealed class NativeCategoryFocus
{
	private readonly NativeMenuMemory _memory = new("NativeCategoryFocus");
	private readonly List<IHook<NativeCategoryList.Build>> _focusHooks = new();
	private static IHook<Cursor>? _cursorHook;
	private static nuint _cursorAddress;
	private static int _cursorUsers;
	private bool _usesCursor;
	[ThreadStatic] private static nint _drawingTransition;
	[ThreadStatic] private static int _firstVisible;

	internal void Install(IReloadedHooks hooks, nuint cursorGetter,
		IReadOnlyList<(nuint Address, nuint ComponentType)> methods)
	{
		if (_cursorHook == null)
		{
			_cursorHook = hooks.CreateHook((Cursor)GetCursor, (long)cursorGetter);
			_cursorAddress = cursorGetter;
			_cursorHook.Activate();
		}
		if (_cursorAddress != cursorGetter) throw new InvalidOperationException("Category cursor anchor disagrees");
		// The first user enables the hook. Disable decrements the count only for an instance that
		// counted itself, and the last user disables the hook.
		if (_cursorUsers++ == 0) _cursorHook.Enable();
		_usesCursor = true;
		foreach (var method in methods)
		{
			IHook<NativeCategoryList.Build>? hook = null;
			// The hook variable is declared before it is created so the lambda can reach its own
			// OriginalFunction. Each hook captures the component type it expects.
			hook = hooks.CreateHook<NativeCategoryList.Build>(parts => Focus(parts, method.ComponentType, hook!.OriginalFunction),
				(long)method.Address);
			_focusHooks.Add(hook);
			hook.Activate(); hook.Enable();
		}
	}

	internal void Disable()
	{
		foreach (var hook in _focusHooks) hook.Disable();
		if (_usesCursor && --_cursorUsers == 0) _cursorHook?.Disable();
		_usesCursor = false;
	}

	private static int GetCursor(nint transition)
	{
		// Example: actual 4 with first 1 returns 3. Only the first matching call is adjusted,
		// because the marker is cleared.
		var actual = _cursorHook!.OriginalFunction(transition);
		if (transition != _drawingTransition) return actual;
		_drawingTransition = 0;
		return actual - _firstVisible;
	}

	private void Focus(nint parts, nuint componentType, NativeCategoryList.Build original)
	{
		using var reads = _memory.BeginReadScope();
		if (!_memory.Pointer(parts, 0x50, out var component, "focus.component") ||
			!_memory.Read<int>(component, 0x6c, out var count, "focus.count")) { original(parts); return; }
		// Lists whose count is not 7, and lists that fail validation below, are drawn unchanged.
		if (count != 7) { original(parts); return; }
		// Each check must pass: the component type must match, the owner must point back at parts,
		// first must be 0 or 1, and selected must lie in first..first+5. The cell pointer is read
		// at parts+32+8*(selected-first); for example, selected 3 with first 1 reads parts+48.
		if (!_memory.Read<nuint>(component, 0, out var type, "focus.type") || type != componentType ||
			!_memory.Read<nint>(component, 0x98, out var owner, "focus.owner") || owner != parts ||
			!_memory.Pointer(component, 0x18, out var transition, "focus.transition") ||
			!_memory.Read<int>(transition, 0x28, out var first, "focus.first") || first is < 0 or > 1 ||
			!_memory.Read<int>(transition, 0x20, out var selected, "focus.selected") ||
			selected < first || selected >= first + 6 ||
			!_memory.Pointer(parts, 32 + (selected - first) * 8, out var cell, "focus.cell") ||
			!_memory.Pointer(cell, 24, out var layout, "focus.layout") ||
			!NativeLayoutValidation.Check(_memory, layout, "textName")) { original(parts); return; }
		// The previous values are saved and restored in finally, so a nested draw on the same
		// thread gives the outer draw its state back. Exceptions are recorded and swallowed.
		var priorTransition = _drawingTransition;
		var priorFirstVisible = _firstVisible;
		try
		{
			_drawingTransition = transition; _firstVisible = first; original(parts);
		}
		catch (Exception exception) { _memory.Fail($"focus.draw: {exception.Message}"); return; }
		finally { _drawingTransition = priorTransition; _firstVisible = priorFirstVisible; }
	}

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int Cursor(nint transition);
}
