/*
 * Reads the effect icons shown on a battle target and turns them into a joined list of buff names,
 * with turn counters where they apply. Initialize locates a slot that holds the native buff
 * database, and LoadDefinitions walks a string-keyed tree in it once to cache each buff id's icon
 * and flags. Read then pairs each buff in a status block with the next icon entry of the target
 * and checks that the entry matches the expected values. Any failed read or disagreement produces
 * an empty string rather than a partial list. BattleArtworkText finds a native language getter and
 * maps its result to captions in an embedded JSON resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace EVROTEC.Accessibility.Core;

internal sealed class BattleAnalysisEffects {
	private readonly NativeMenuMemory _memory = new("BattleAnalysisEffects");
	/// <summary>
	/// Zero until Initialize resolves it, and LoadDefinitions fails while it stays zero.
	/// </summary>
	private nuint _databaseSlot;
	/// <summary>
	/// Maps a buff id to its icon and flags. It stays null until one load succeeds and is never
	/// rebuilt after that. Flag bit 1 shows the turn counter and bit 0 is the counter style.
	/// </summary>
	private Dictionary<int, (int Icon, uint Flags)> _definitions;
	public bool Initialize() {
		// Takes the first call target inside the table function, then the global that target
		// loads.
		_databaseSlot = Resolver.GlobalLoadedBy("battle.buffDatabase",
			Resolver.CallTarget("battle.buffTableGetter", TableFunction(), 0));
		return _databaseSlot > 0;
	}
	internal static nuint TableFunction() => Resolver.ByStrings("battle.buffTable", ["battle_buff"]);
	public string Read(nint target, nint status) {
		// Icon entries sit at target+232 with a 20-byte stride, and buffs sit at status+104 with a
		// 32-byte stride. A target with no icons yields an empty string.
		if (!_memory.Vector(target, 232, 20, 1024, out var owned, out var ownedCount, "icons.entries")
			|| ownedCount == 0 || !LoadDefinitions()
			|| !_memory.Vector(status, 104, 32, 1024, out var buffs, out int buffCount, "icons.buffs")) return "";
		List<string> names = [];
		int shown = 0;
		for (int i = 0; i < buffCount; ++i) {
			nint buff = buffs + i * 32;
			if (!_memory.Read(buff, 0, out int id, "icons.buffId")) return "";
			// Unknown ids and icon -1 mark hidden buffs. They are skipped without using up an icon
			// entry.
			if (!_definitions.TryGetValue(id, out var definition) || definition.Icon == -1) continue;
			// More visible buffs than icon entries counts as a failure and gives an empty result.
			if (shown >= ownedCount || !_memory.Read(buff, 4, out int strength, "icons.strength")
				|| !_memory.Read(buff, 8, out int turns, "icons.turns")
				|| !_memory.Read(buff, 30, out byte highlighted, "icons.highlighted")) return "";
			int texture = definition.Icon;
			// Icons 16 to 35 gain a strength tier. For example, icon 20 with strength 45 gives 20
			// + 2*10000 = 20020, and strength 100 is capped at tier 3, giving 30020.
			if (texture is >= 16 and <= 35)
				texture += Math.Min(strength / 20, 3) * 10000;
			nint entry = owned + shown++ * 20;
			if (!_memory.Read(entry, 0, out int kind, "icons.kind")
				|| !_memory.Read(entry, 4, out int nativeTexture, "icons.texture")
				|| !_memory.Read(entry, 8, out int counter, "icons.counter")
				|| !_memory.Read(entry, 12, out int style, "icons.counterStyle")
				|| !_memory.Read(entry, 16, out byte shownHighlight, "icons.highlight")) return "";
			// The counter must equal turns when flag bit 1 is set and -1 otherwise, and the style
			// must equal flag bit 0. Both branches return an empty string, whatever Fail reports.
			if (kind != definition.Icon || nativeTexture != texture
				|| counter != ((definition.Flags & 2u) != 0 ? turns : -1)
				|| style != (int)(definition.Flags & 1u)
				|| shownHighlight != highlighted) return _memory.Fail("icons.snapshotMismatch") ? "" : "";
			string name = MenuText.Table("buff_name", id);
			// A buff with no name is logged and skipped, but its icon entry has already been
			// counted in shown.
			if (name.Length == 0) {
				_memory.Fail("icons.missingName." + id);
				continue;
			}
			// A counter of -1 means the buff has no counter, so only its name is spoken.
			names.Add(counter < 0 ? name : ModText.Format("BattleEffectCounter", name, counter));
		}
		// The target's icon entries must all be consumed. Leftover entries mean the snapshot
		// disagrees, and the result is empty.
		return shown != ownedCount ? _memory.Fail("icons.countMismatch") ? ""
			: "" : MenuText.Join(names.ToArray());
	}
	private bool LoadDefinitions() {
		// A failed load leaves the cache null, so the next Read tries again.
		if (_definitions != null) return true;
		if (_databaseSlot == 0
			|| !_memory.Pointer((nint)_databaseSlot, 0, out nint database, "buffTable.database")
			|| !_memory.Pointer(database, 296, out nint map, "buffTable.head")
			|| !_memory.Pointer(map, 8, out nint node, "buffTable.root")) return false;
		// The depth limit of 64 stops the walk on a looping or damaged tree.
		for (int depth = 0; depth < 64; ++depth) {
			// A nonzero byte at +25 marks the sentinel node, which is reached when the key is
			// absent.
			if (!_memory.Read(node, 25, out byte nil, "buffTable.nil")) return false;
			if (nil != 0) return _memory.Fail("buffTable.missing");
			string key = SafeMemory.ReadStdString(node + 32);
			if (key == null) return _memory.Fail("buffTable.key");
			// A negative order means "battle_buff" sorts before the node key, so the walk follows
			// the pointer at +0. Otherwise it follows the pointer at +16.
			int order = string.CompareOrdinal("battle_buff", key);
			if (order == 0) {
				// The matched node holds a vector of 8-byte row pointers at +64. Each row has the
				// id at +0, the icon at +16 and the flags at +52.
				if (!_memory.Vector(node + 64, 24, 8, 4096, out nint rows, out int rowCount, "buffTable.rows")) return false;
				Dictionary<int, (int, uint)> buffs = [];
				for (int row = 0; row < rowCount; ++row) {
					if (!_memory.Pointer(rows, row * 8, out nint item, "buffTable.row")
						|| !_memory.Read(item, 0, out int id, "buffTable.id")
						|| !_memory.Read(item, 16, out int icon, "buffTable.icon")
						|| !_memory.Read(item, 52, out uint flags, "buffTable.flags")) return false;
					// A repeated id fails the whole load and leaves _definitions null.
					if (!buffs.TryAdd(id, (icon, flags))) return _memory.Fail("buffTable.duplicateId");
				}
				_definitions = buffs;
				return true;
			}
			if (!_memory.Pointer(node, order < 0 ? 0 : 16, out node, "buffTable.branch")) return false;
		}
		return _memory.Fail("buffTable.depth");
	}
}
internal static class BattleArtworkText {
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate ulong LanguageDelegate();
	private static LanguageDelegate _language;
	/// <summary>
	/// Runs once on first use of the class. A missing resource leaves an empty table, so every
	/// lookup returns "".
	/// </summary>
	private static readonly Dictionary<string, Dictionary<string, string>> Captions = Load();

	internal static nuint LanguageFunction() {
		// The chain finds the function that uses both strings, then the nearest function that
		// references "_dlc%02d", then its callee that uses "%d".
		nuint keyFormat = Resolver.ByStrings("artwork.textLookup", ["No Text", "_dlc%02d"]);
		nuint lookup = Resolver.NearestReferencer("artwork.numberLookup", "_dlc%02d", keyFormat);
		if (!GameImage.TryToRva(Resolver.CalleeUsing("artwork.coreLookup", lookup, "%d"), out uint coreRva))
			return 0;
		// Keeps direct-call targets of the core lookup for which FunctionStartRva returns 0 and
		// that are called exactly twice. Exactly one such target is accepted as the getter.
		var leaves = GameImage.DirectCallSites(coreRva).Where(c => GameImage.FunctionStartRva(c.Target) == 0)
			.GroupBy(c => c.Target).Where(g => g.Count() == 2).ToArray();
		if (leaves.Length != 1) {
			Logger.Log("BattleArtworkText", $"language getter unavailable: {leaves.Length} repeated leaf callees");
			return 0;
		}
		return GameImage.ToVa(leaves[0].Key);
	}
	public static void Initialize() {
		nuint function = LanguageFunction();
		if (function != 0) _language = Marshal.GetDelegateForFunctionPointer<LanguageDelegate>((nint)function);
	}
	/// <summary>
	/// Without a resolved getter every caption is empty.
	/// </summary>
	public static string Get(int caption) => _language != null
		? Get(_language(), caption) : "";
	/// <summary>
	/// For example, language 1 and caption 42 look up Captions["1"]["42"]. A missing language or
	/// caption gives "".
	/// </summary>
	internal static string Get(ulong language, int caption) =>
		Captions.TryGetValue(language.ToString(), out Dictionary<string, string> captions)
		? captions.GetValueOrDefault(caption.ToString()) ?? "" : "";
	private static Dictionary<string, Dictionary<string, string>> Load() {
		using var stream = typeof(BattleArtworkText).Assembly.GetManifestResourceStream(
			"EVROTEC.Accessibility.Localization.BattleArtwork.json");
		return stream != null ? JsonSerializer.Deserialize<Dictionary<string,
			Dictionary<string, string>>>(stream) ?? [] : [];
	}
}
