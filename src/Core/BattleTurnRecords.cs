/*
 * Pairs the active action slots in the battle context with the turn records in a list, in order,
 * and returns the names of the acting units. Each pair must agree on species and side group. A
 * blank record name falls back to the unit that MatchTurn finds, named through the caller's
 * unitName delegate.
 */
using System;
using System.Collections.Generic;

namespace EVROTEC.Accessibility.Core;

internal static class BattleTurnRecords {
	internal static bool TryRead(NativeMenuMemory memory, nint list, nint context,
		Func<nint, string> unitName, out string[] names) {
		names = Array.Empty<string>();
		// Records are 72 bytes at list+1352, and actions are 1320 bytes at context+123800. Both
		// use 64 as the limit argument.
		if (!memory.Vector(list, 1352, 72, 64, out nint records, out int recordCount,
				"turn.records")
			|| !memory.Vector(context, 123800, 1320, 64, out nint actions,
				out int actionCount, "turn.actions")) return false;
		List<string> found = new(recordCount);
		int active = 0;
		for (int slot = 0; slot < actionCount; ++slot) {
			nint action = actions + slot * 1320;
			if (!memory.Read(action, 0, out byte present, "turn.active")) return false;
			// Inactive action slots use up no record, so the nth active action pairs with the nth
			// record.
			if (present == 0) continue;
			if (active >= recordCount) return memory.Fail("turn.recordCount");
			nint row = records + active * 72;
			++active;
			if (!memory.Read(action, 8, out int species, "turn.actionSpecies")
				|| !memory.Read(action, 20, out int side, "turn.actionSide")
				|| !memory.Read(action, 24, out int category, "turn.actionCategory")
				|| !memory.Read(action, 28, out int identity, "turn.actionIdentity")
				|| !memory.Read(row, 0, out int recordSpecies, "turn.rowSpecies")
				|| !memory.Read(row, 44, out int recordGroup, "turn.group")
				|| !memory.Read(row, 48, out int recordSlot, "turn.rowSlot"))
				return false;
			// The record group must be 0 for sides 1 and 3 and 1 for any other side.
			if (species != recordSpecies || recordGroup != (side is 1 or 3 ? 0 : 1))
				return memory.Fail("turn.recordMismatch");
			string name = memory.StdString(row + 8);
			if (name == null) return memory.Fail("turn.nameUnreadable");
			// If the fallback lookup fails, the name stays blank and is dropped rather than
			// failing the read.
			if (string.IsNullOrWhiteSpace(name) && BattleReviewRoster.MatchTurn(memory, context,
					species, side, category, identity, recordSlot, out nint unit) && unit != 0)
				name = unitName(unit);
			if (!string.IsNullOrWhiteSpace(name)) found.Add(name);
		}
		// The number of active actions must equal the number of records exactly.
		if (active != recordCount) return memory.Fail("turn.recordCount");
		names = [.. found];
		return true;
	}
}
