/*
 * Binds native battle functions as delegates and uses them with direct memory reads to report the
 * current actor, the battle context, unit names, vitals and cursor widget slots. The functions are
 * located through Lua binding strings, call chains and class metadata. Initialize must run first,
 * and it fails only when the current-actor getter is missing. The context, stat and HP-maximum
 * delegates are optional, and the methods that need them return false or empty when they are
 * absent. Name checks the unit's vtable before Vitals and Actor trust the other fields.
 */
using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Core;

internal static class BattleRuntime {
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate nint CurrentActorDelegate();
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate ulong StatDelegate(nint status, int stat);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate uint MaximumDelegate(nint status);
	private static CurrentActorDelegate _currentActor;
	private static CurrentActorDelegate _context;
	private static StatDelegate _stat;
	private static MaximumDelegate _hpMaximum;
	/// <summary>
	/// Name accepts a unit only when its first pointer equals this vtable.
	/// </summary>
	private static nuint _unitVtable;

	internal static nuint ContextFunction() =>
		Resolver.CallTarget("battle.context", Resolver.CallTarget("battle.actor",
			Resolver.ByStrings("battle.actor.lua", ["battleGetTurnCharacterDigimonID"]), 0), 0);
	internal static nuint StatFunction() =>
		Resolver.CallTarget("battle.stat",
			Resolver.ByStrings("battle.stat.lua", ["battleGetStatus"]), 3);
	internal static nuint ApplyFunction() =>
		Resolver.CallTarget("battle.applyEffect",
			Resolver.CallTarget("battle.damageUnit",
				Resolver.Class(Resolver.Global("BattleTimetableSlotDamageUi"))?.Virtual(7) ?? 0, 6), 0);
	internal static nuint HpMaximumFunction() =>
		Resolver.CallTarget("battle.hpMaximum",
			Resolver.CallTarget("battle.setHp", ApplyFunction(), 0), 0);

	public static bool Initialize() {
		BattleArtworkText.Initialize();
		nuint function = Resolver.ByStrings("battle.currentActor.lua",
			["battleGetTurnCharacterDigimonID"]);
		nuint currentActor = Resolver.CallTarget("battle.currentActor", function, 0);
		if (currentActor == 0) return false;
		_currentActor = Marshal.GetDelegateForFunctionPointer<CurrentActorDelegate>((nint)currentActor);
		nuint context = ContextFunction();
		nuint statAddress = StatFunction();
		_unitVtable = Resolver.Class(Resolver.Global("BattleUnit"))?.Vftable ?? 0;
		if (context != 0) _context = Marshal.GetDelegateForFunctionPointer<CurrentActorDelegate>((nint)context);
		if (statAddress != 0) _stat = Marshal.GetDelegateForFunctionPointer<StatDelegate>((nint)statAddress);
		nuint maximumAddress = HpMaximumFunction();
		if (maximumAddress != 0) _hpMaximum = Marshal.GetDelegateForFunctionPointer<MaximumDelegate>((nint)maximumAddress);
		return true;
	}
	public static bool Actor(NativeMenuMemory memory, out nint unit, out string name,
		out int level) {
		unit = 0;
		name = "";
		level = 0;
		if (_currentActor == null) return memory.Fail("battle.actorGetterMissing");
		unit = _currentActor();
		if (unit == 0) return memory.Fail("battle.actorMissing");
		if (!memory.Read(unit, 232, out int species, "battle.actorSpecies")
			|| !memory.Read(unit, 596, out level, "battle.actorLevel")) return false;
		// A valid actor needs a positive species and a level from 1 to 999.
		if (species <= 0 || level < 1 || level > 999) return memory.Fail("battle.actorIdentity");
		name = Name(memory, unit);
		return name.Length != 0 || memory.Fail("battle.actorName");
	}
	public static bool Context(NativeMenuMemory memory, out nint context) {
		context = _context != null ? _context() : 0;
		return context != 0 || memory.Fail("battle.contextMissing");
	}
	public static string Name(NativeMenuMemory memory, nint unit) {
		if (!memory.Read(unit, 0, out nuint vtable, "battle.unitVtable") || vtable != _unitVtable) {
			memory.Fail("battle.unitType");
			return "";
		}
		// The name is read from unit+482, up to 112 bytes. A blank name is treated as a failure.
		string name = SafeMemory.ReadCString(unit + 482, 112);
		if (string.IsNullOrWhiteSpace(name)) {
			memory.Fail("battle.unitName");
			return "";
		}
		return name;
	}
	public static bool Vitals(NativeMenuMemory memory, nint unit, out long hp,
		out long maxHp, out long sp, out long maxSp) {
		hp = maxHp = sp = maxSp = 0;
		if (_stat == null || _hpMaximum == null || Name(memory, unit).Length == 0) return false;
		// The status payload starts at unit+232. The same pointer is passed to the native stat and
		// maximum functions, so all 1288 bytes must be readable first.
		nint payload = unit + 232;
		if (!SafeMemory.IsReadable(payload, 1288)) return memory.Fail("battle.statusSpan");
		if (!memory.Vector(payload, 56, 32, 1024, out _, out _, "battle.buffs")
			|| !memory.Read(payload, 24, out int baseHp, "battle.hp")
			|| !memory.Read(payload, 28, out int extraHp, "battle.hpExtra")
			|| !memory.Read(payload, 32, out int baseSp, "battle.sp")
			|| !memory.Read(payload, 36, out int extraSp, "battle.spExtra")) return false;
		// The sums use long so that two large ints cannot overflow. For example, 900 base HP plus
		// 100 extra HP gives 1000.
		hp = (long)baseHp + extraHp;
		sp = (long)baseSp + extraSp;
		maxHp = _hpMaximum(payload);
		// Stat index 4 is the value this code reports as maximum SP.
		maxSp = (long)_stat(payload, 4);
		// Maximum HP must be 1 to int.MaxValue, maximum SP 0 to int.MaxValue, and current values
		// must not be negative.
		return hp >= 0 && sp >= 0 && maxHp is > 0 and <= int.MaxValue
			&& maxSp is >= 0 and <= int.MaxValue || memory.Fail("battle.vitalBounds");
	}
	public static int CursorWidgetIndex(NativeMenuMemory memory, nint context, nint unit) {
		if (!memory.Read(unit, 244, out int side, "battle.widgetSide")
			|| !memory.Read(unit, 248, out int category, "battle.widgetCategory")
			|| !memory.Read(unit, 252, out int index, "battle.widgetIdentity")
			|| !memory.Pointer(context, side is 1 or 3 ? 272 : 280, out nint roster,
				"battle.widgetRoster")) return -1;
		int Find(int offset, int count) {
			for (int member = 0; member < count; ++member) {
				if (!memory.Read(roster, offset + member * 8, out nint widget, "battle.widgetMember"))
					return -1;
				if (widget == 0) continue;
				if (!memory.Read(widget, 248, out int memberCategory,
						"battle.widgetMemberKind")
					|| !memory.Read(widget, 252, out int memberIdentity,
						"battle.widgetMemberIdentity")) return -1;
				if (memberCategory != 0 && memberIdentity == index) return member;
			}
			return -1;
		}
		int Special(int offset, int stride, int count, int first, bool checkSpecies) {
			for (int member = 0; member < count; ++member) {
				if (!memory.Read(context, offset + member * stride, out nint widget,
						"battle.widgetSpecialMember")) return -1;
				if (widget == 0) continue;
				if (checkSpecies) {
					if (!memory.Read(widget, 232, out int species, "battle.widgetSpecialSpecies"))
						return -1;
					if (species == -1) continue;
				}
				if (!memory.Read(widget, 252, out int memberIdentity,
						"battle.widgetSpecialIdentity"))
					return -1;
				if (memberIdentity == index) return first + member;
			}
			return -1;
		}
		// Category 2 searches four members at +360. Category 1 searches seven at +280, then three
		// at +336, then the formation tables. Any other category finds nothing.
		int slot = category == 2 ? Find(360, 4)
			: category == 1 ? Find(280, 7) : -1;
		if (slot < 0 && category == 1) slot = Find(336, 3);
		if (slot < 0 && category == 1) {
			if (!memory.Read(roster, 236, out int enemyFormation,
					"battle.widgetEnemyFormation")) return -1;
			if (enemyFormation != 0) {
				if (!memory.Read(context, 181688, out int formationMode,
						"battle.widgetFormationMode")) return -1;
				// Formation modes 2 to 4 first try five context entries with a 40-byte stride,
				// numbered from 7. After that, thirteen entries with a 48-byte stride, numbered
				// from 12, are searched, and entries with species -1 are skipped.
				if (formationMode is >= 2 and <= 4)
					slot = Special(181696, 40, 5, 7, false);
				if (slot < 0) slot = Special(181968, 48, 13, 12, true);
			}
		}
		if (slot < 0) {
			memory.Fail("battle.widgetUnitMissing");
			return -1;
		}
		// Sides 1 and 3 are offset by 24. For example, side 1 in slot 3 gives 27, and side 2 in
		// slot 3 gives 3.
		return slot + (side is 1 or 3 ? 24 : 0);
	}
	public static string Command(int key) => BattleArtworkText.Get(key);
}
