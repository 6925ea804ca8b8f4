/*
 * Finds battle unit pointers in the context's rosters. ActiveAllies collects the distinct allied
 * units, and MatchTurn finds the single unit in one roster slot that matches a turn action's
 * species, side, category and identity.
 */
using System;
using System.Collections.Generic;

namespace EVROTEC.Accessibility.Core;

internal static class BattleReviewRoster {
	internal static bool ActiveAllies(NativeMenuMemory memory, nint context,
		out nint[] units) {
		units = Array.Empty<nint>();
		// The roster pointer at context+272 holds sides 1 and 3, and MatchTurn reads side 2 from
		// +280.
		if (!memory.Pointer(context, 272, out nint roster, "ally.roster")) return false;
		List<nint> active = new(7);
		HashSet<nint> seen = [];
		bool Collect() {
			for (int slot = 0; slot < 7; ++slot) {
				// Seven 8-byte unit pointers start at roster+280. Empty slots and repeated
				// pointers are skipped.
				if (!memory.Read(roster, 280 + slot * 8, out nint unit, "ally.slot")) return false;
				if (unit == 0 || !seen.Add(unit)) continue;
				if (!memory.Read(unit, 244, out int side, "ally.side")
					|| !memory.Read(unit, 248, out int kind, "ally.kind")) return false;
				// Counts a unit as active only if its side is 1 or 3 and its kind is nonzero.
				if ((side == 1 || side == 3) && kind != 0) active.Add(unit);
			}
			return true;
		}
		if (!Collect()) return false;
		units = [.. active];
		return true;
	}
	internal static bool MatchTurn(NativeMenuMemory memory, nint context, int species,
		int side, int category, int identity, int slot, out nint match) {
		match = 0;
		// Only sides 1 to 3 are valid. Side 2 uses four slots at +360, and the other sides use
		// seven slots at +280.
		if (side is not (1 or 2 or 3) || slot < 0
			|| !memory.Pointer(context, side == 2 ? 280 : 272, out nint roster, "turn.roster"))
			return false;
		nint found = 0;
		bool Search(int offset, int count) {
			for (int member = 0; member < count; ++member) {
				// Only the requested slot is examined. A slot past the count finds nothing and
				// ends in "turn.unitMissing".
				if (member != slot) continue;
				if (!memory.Read(roster, offset + member * 8, out nint unit, "turn.slot")) return false;
				if (unit == 0) continue;
				if (!memory.Read(unit, 232, out int actualSpecies, "turn.species")
					|| !memory.Read(unit, 244, out int actualSide, "turn.side")
					|| !memory.Read(unit, 248, out int actualCategory, "turn.category")
					|| !memory.Read(unit, 252, out int actualIdentity, "turn.identity")) return false;
				if (actualSpecies == species && actualSide == side && actualCategory == category
					&& actualIdentity == identity) {
					if (found != 0 && found != unit) return memory.Fail("turn.ambiguousUnit");
					found = unit;
				}
			}
			return true;
		}
		bool ok = side == 2 ? Search(360, 4) : Search(280, 7);
		match = found;
		// Returns true only when every read succeeded and a unit matched. Otherwise it returns
		// Fail's result.
		return ok && (found != 0 || memory.Fail("turn.unitMissing"));
	}
}
