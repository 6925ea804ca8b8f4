/*
 * Hooks three game functions, found by signature search, that handle field selection, map contact
 * and trigger contacts. While the FieldNavigator is navigating, each hook first runs the original
 * function and then reads game memory to report what the player selected or touched through
 * FieldNavigator.NativeArrival. That report is either a character address or a string identity.
 * Install resolves all three functions and the vtables of seven handle kinds before creating any
 * hook, and reports failure by returning false. All memory reads go through one NativeMenuMemory,
 * which records failed reads under short keys.
 */
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

internal sealed class NativeArrival : IDisposable
{
	private const string Tag = "NativeArrival";
	private readonly NativeMenuMemory _memory = new("NativeArrival");
	private readonly Dictionary<ushort, nuint> _types = new();
	private IHook<SelectDelegate>? _select;
	private IHook<MapContactDelegate>? _mapContact;
	private IHook<ContactsDelegate>? _contacts;

	internal static nuint SelectionFunction()
	{
		// Takes the function at vtable slot 8 of the field System class, or 0 if the class is not
		// found. It then keeps the one callee whose code contains all four dwords; 0xd28 and 0xf98
		// are also offsets this class reads.
		var selection = Resolver.Class(".?AVSystem@Field@@")?.Virtual(8) ?? 0;
		return Resolver.UniqueCallee("arrival.selection", selection,
			candidate => new uint[] { 0xd28, 0xd30, 0x1b8, 0xf98 }.All(value => GameImage.FunctionContainsDword(candidate, value)));
	}

	internal static (nuint MapContact, nuint Contacts) ContactFunctions()
	{
		// The updater is the function that uses both strings, and both contact functions must be
		// among its callees.
		var updater = Resolver.ByStrings("arrival.triggerUpdate", "OnTriggerEnter", "OnTriggerMapChange");
		var defineCallers = Resolver.FunctionsUsing("ui_define_string");
		if (updater == 0 || defineCallers == null)
			return (0, 0);
		// The map-contact function is the updater callee that directly calls a function using
		// ui_define_string.
		var mapContact = Resolver.UniqueCallee("arrival.mapContact", updater, candidate =>
			GameImage.DirectCallTargets(candidate).Any(defineCallers.Contains));
		var callback = Resolver.Class(".?AVCheckContactResultCallback@?A0x12039b3d@@");
		// If the callback class is missing, a partial result is returned, and InstallHooks rejects
		// it.
		if (callback == null || !GameImage.TryToRva(callback.Vftable, out var callbackRva))
			return (mapContact, 0);
		var callbackOwners = GameImage.FunctionsReferencing(callbackRva);
		// The contacts function is the other updater callee whose code references the callback
		// vftable; mapContact is excluded by comparing virtual addresses.
		var contacts = Resolver.UniqueCallee("arrival.triggerContacts", updater, candidate =>
			GameImage.ToVa(candidate) != mapContact && callbackOwners.Contains(candidate));
		return (mapContact, contacts);
	}

	public bool Install(IReloadedHooks hooks)
	{
		// Dispose tolerates hooks that were never created, so it can undo a partial install.
		try { return InstallHooks(hooks); }
		catch (Exception exception)
		{ Logger.Log(Tag, $"installation failed: {exception.Message}"); Dispose(); return false; }
	}

	private bool InstallHooks(IReloadedHooks hooks)
	{
		var selection = SelectionFunction();
		var contactFunctions = ContactFunctions();
		// If any function fails to resolve, no hook is created.
		if (selection == 0 || contactFunctions.MapContact == 0 || contactFunctions.Contacts == 0) return false;
		// Two of the class names come from Resolver.Global rather than literal strings.
		foreach (var (kind, name) in new[]
		{
			((ushort)Kinds.Npc, ".?AVSystem@FieldNpc@@"),
			((ushort)Kinds.Gimmick, ".?AVSystem@FieldNewGimmick@@"),
			((ushort)Kinds.EnemyCollision, ".?AVSystem@FieldSymbolEnemy@@"),
			((ushort)Kinds.TreasureInteraction, ".?AVSystem@FieldTreasure@@"),
			((ushort)Kinds.TreasureCollision, Resolver.Global("FieldLocatorGimmickSystem")),
			((ushort)Kinds.WallCollision, Resolver.Global("FieldLocatorWallAlongSystem")),
			((ushort)Kinds.Lift, ".?AVSystem@FieldLocatorLift@@")
		})
		{
			var klass = Resolver.Class(name);
			if (klass == null) return false;
			// ReadCharacter compares a subsystem's live vtable against this entry before trusting
			// its entries.
			_types.Add(kind, klass.Vftable);
		}
		// All three hooks are created first, then each is activated and enabled in turn.
		_select = hooks.CreateHook(new SelectDelegate(Select), (long)Resolver.HookTarget(selection));
		_mapContact = hooks.CreateHook(new MapContactDelegate(MapContact), (long)Resolver.HookTarget(contactFunctions.MapContact));
		_contacts = hooks.CreateHook(new ContactsDelegate(Contacts), (long)Resolver.HookTarget(contactFunctions.Contacts));
		_select.Activate(); _select.Enable();
		_mapContact.Activate(); _mapContact.Enable();
		_contacts.Activate(); _contacts.Enable();
		Logger.Log(Tag, "installed native interaction and collision arrival observers");
		return true;
	}

	private void Select(nint system)
	{
		// The original runs first, so the selection state read afterwards is the one this call
		// left behind.
		_select!.OriginalFunction(system);
		if (FieldNavigator.Instance?.IsNavigating != true) return;
		try
		{
			if (!Scene(out var scene, out var data)) return;
			CaptureSelection(scene, data);
		}
		catch (Exception exception) { _memory.Fail($"selection.exception: {exception.Message}"); }
	}

	internal void CaptureSelection(nint scene, nint data)
	{
		// The block at scene+0xf98 holds a selection flag at +0 with its handle at +8. It also
		// holds an attack flag at +32 with a list head at +40, whose first node has a handle
		// pointer at +16. Both can be reported in the same call.
		var selection = scene + 0xf98;
		if (_memory.Read<byte>(selection, 0, out var hasSelection, "selection.valid") && hasSelection != 0)
			ReportHandle(data, selection + 8);
		if (!_memory.Read<byte>(selection, 32, out var hasAttack, "attack.valid") || hasAttack == 0 ||
			!_memory.Pointer(selection, 40, out var first, "attack.head") ||
			!_memory.Pointer(first, 0, out var node, "attack.node") ||
			!_memory.Pointer(node, 16, out var handle, "attack.handle")) return;
		ReportHandle(data, handle);
	}

	private void ReportHandle(nint data, nint handle)
	{
		// Ladders are reported by an identity from FieldLadders with character 0. If no identity
		// is found, nothing is reported.
		if (_memory.Read<ushort>(handle, 0, out var kind, "handle.kind") && kind == (ushort)Kinds.Ladder)
		{
			if (_memory.Read<long>(handle, 8, out var index, "handle.index") &&
				FieldLadders.SelectionIdentity(data, index) is { } identity)
				FieldNavigator.Instance?.NativeArrival(0, identity);
			return;
		}
		var character = ReadCharacter(_memory, data, handle, _types);
		if (character != 0) FieldNavigator.Instance?.NativeArrival(character, null);
	}

	internal static nuint ReadCharacter(NativeMenuMemory memory, nint data, nint handle,
		IReadOnlyDictionary<ushort, nuint> types)
	{
		if (!memory.Read<ushort>(handle, 0, out var kind, "handle.kind") ||
			!memory.Read<long>(handle, 8, out var index, "handle.index") ||
			!types.TryGetValue(kind, out var expectedType)) return 0;
		// Handle indices are 1-based and must lie in 1..4096.
		if (index is < 1 or > 4096) { memory.Fail("handle.indexBounds"); return 0; }
		// For each kind, the tuple gives the subsystem's offset in data, the offset of its entry
		// vector, the entry size, and where the record holds the character pointer.
		var (offset, vector, size, characterOffset) = kind switch
		{
			(ushort)Kinds.Npc => (0x1330, 0x138, 8, 0x28),
			(ushort)Kinds.Gimmick => (0x18e0, 0x160, 8, 0x10),
			(ushort)Kinds.EnemyCollision => (0x2640, 0x110, 8, 0x20),
			(ushort)Kinds.TreasureInteraction => (0x2aa0, 0x138, 0xF8, 0x8),
			(ushort)Kinds.TreasureCollision => (0x1b70, 0x170, 0x8, 0x18),
			(ushort)Kinds.WallCollision => (0x1e00, 0x110, 0xF0, 0x8),
			(ushort)Kinds.Lift => (0x2040, 0x158, 0x8, 0x8),
			_ => (0, 0, 0, 0)
		};
		var system = data + offset;
		if (!memory.Read<nuint>(system, 0, out var systemType, "handle.systemVtable")) return 0;
		if (systemType != expectedType) { memory.Fail("handle.systemType"); return 0; }
		if (!memory.Vector(system, vector, size, 4096, out var entries, out var count,
			"handle.entries")) return 0;
		// Example: Npc index 3 with entry size 8 gives entries+16, then wrapper, then record, then
		// the character at record+0x28. TreasureInteraction index 2 gives entries+0xF8 and skips
		// the wrapper.
		if (index > count) { memory.Fail("handle.indexCount"); return 0; }
		nint current = entries + ((int)index - 1) * size;
		// Treasures and wall-along contacts store the actor object by value.
		if (kind is not ((ushort)Kinds.TreasureInteraction or (ushort)Kinds.WallCollision) &&
			!memory.Pointer(current, 0, out current, "handle.wrapper")) return 0;
		if (!memory.Pointer(current, 0, out var record, "handle.record")) return 0;
		// Enemy collisions yield the character at a fixed 0x20 offset inside the record rather
		// than through a pointer at characterOffset.
		if (kind == (ushort)Kinds.EnemyCollision) return (nuint)record + 0x20;
		if (!memory.Pointer(record, characterOffset, out var character, "handle.character")) return 0;
		return (nuint)character;
	}

	private bool Scene(out nint scene, out nint data)
	{
		// data is set first because the && may skip the second Pointer call, which would leave the
		// out parameter unassigned.
		data = 0;
		return _memory.Pointer((nint)MovementGate.FieldSceneGlobal, 0, out scene, "scene") &&
			_memory.Pointer(scene, 0xd28, out data, "fieldData");
	}

	private bool IsPlayerQuery(nint query)
	{
		// Only queries located at data+0x88 count as the player's. Contact queries for other
		// objects are ignored.
		return Scene(out _, out var data) && query == data + 0x88;
	}

	private nint MapContact(nint query, nint position)
	{
		// The result is always returned unchanged. A nonzero result is read as a C string with a
		// limit of 256 and reported as an identity.
		var result = _mapContact!.OriginalFunction(query, position);
		if (result == 0 || FieldNavigator.Instance?.IsNavigating != true) return result;
		try
		{
			if (IsPlayerQuery(query)) FieldNavigator.Instance?.NativeArrival(0, SafeMemory.ReadCString(result, 256));
		}
		catch (Exception exception) { _memory.Fail($"mapContact.exception: {exception.Message}"); }
		return result;
	}

	private void Contacts(nint query, nint results, nint position)
	{
		_contacts!.OriginalFunction(query, results, position);
		if (FieldNavigator.Instance?.IsNavigating != true) return;
		try
		{
			// The results are a vector of 0x20-byte elements, each read as a std::string. For
			// example, the third entry is read at entries+0x40.
			if (!IsPlayerQuery(query) || !_memory.Vector(results, 0, 0x20, 4096, out var entries,
				out var count, "contacts.results")) return;
			for (var index = 0; index < count; index++)
				FieldNavigator.Instance?.NativeArrival(0, SafeMemory.ReadStdString(entries + index * 0x20));
		}
		catch (Exception exception) { _memory.Fail($"contacts.exception: {exception.Message}"); }
	}

	public void Dispose()
	{
		// The hooks are only disabled. Each disable is null-conditional, so a partial install
		// disposes without error.
		_select?.Disable(); _mapContact?.Disable(); _contacts?.Disable();
	}

	/// <summary>
	/// Native handle kinds, read as a ushort at handle+0. Gimmick and TreasureCollision are the
	/// field subsystem's types for gimmick and locator-gimmick entries (4 and 9, as
	/// DestructibleTracker maps them). Nothing here fixes the other values, so they only differ:
	/// a handle of another kind fails the system vtable check in ReadCharacter.
	/// </summary>
	private enum Kinds : ushort
	{
		Npc = 1,
		EnemyCollision = 2,
		TreasureInteraction = 3,
		Gimmick = 4,
		WallCollision = 5,
		Lift = 6,
		Ladder = 7,
		TreasureCollision = 9,
	}

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void ContactsDelegate(nint query, nint results, nint position);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate nint MapContactDelegate(nint query, nint position);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate void SelectDelegate(nint system);
}
