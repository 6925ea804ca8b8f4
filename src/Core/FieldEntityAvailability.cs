/*
 * Builds position lists of field treasures and enemies, reading the field data through a shared
 * checked reader rather than raw pointers. Initialize resolves both systems' vtables. Each reader
 * confirms the vtable at the system's start, walks its entry vector, filters entries by their
 * state and visibility bytes, and hands the rest to Add, which reads and checks the position. The
 * reader's diagnostics are cleared whenever the current map id changes. CharacterVisible is a
 * separate visibility test that combines the placed flag with the fade state.
 */
using System;
using System.Collections.Generic;

namespace EVROTEC.Accessibility.Core
{
    internal static class FieldEntityAvailability
    {
        /// <summary>
        /// Character is the address whose +0x650 holds the position, which for enemies is
        /// record+0x20; Examination holds an approach zone only when one was requested, and Locator
        /// holds the enemy name only when identity was requested.
        /// </summary>
        internal readonly record struct Entity(nuint Character, float X, float Y, float Z,
            ExaminationZone? Examination = null, string Locator = null);

        private static readonly NativeMenuMemory Memory = new NativeMenuMemory(nameof(FieldEntityAvailability), false);
        /// <summary>
        /// Map id seen by the last System call; diagnostics are reset each time it differs from
        /// CurrentMap.Id.
        /// </summary>
        private static int _map = -1;
        private static nuint _treasureVtable, _enemyVtable;

        public static bool Initialize()
        {
            FieldApproach.Initialize();
            _treasureVtable = Resolver.Class(".?AVSystem@FieldTreasure@@")?.Vftable ?? 0;
            _enemyVtable = Resolver.Class(".?AVSystem@FieldSymbolEnemy@@")?.Vftable ?? 0;
            // Succeeds only when both vtables resolved; the outcome of FieldApproach.Initialize is
            // not part of the result, and a zero vtable later makes System reject that system.
            return _treasureVtable != 0 && _enemyVtable > 0;
        }

        // Placed flag plus the fade state: fade states 2 and 4 hide the
        // character, state 0 defers to the opacity.
        internal static bool CharacterVisible(nuint character)
        {
            using (Memory.BeginReadScope())
            {
                if (!Memory.Read((nint)character, 0x5c1, out byte flag, "character.visible") ||
                    flag == 0 || !Memory.Pointer((nint)character, 0x598, out nint fade, "character.fade") ||
                    !Memory.Read(fade, 0x30, out int state, "character.fadeState"))
                    return false;
                // Example: state 2 hides the character whatever its opacity, state 1 shows it, and
                // state 0 shows it only with a finite opacity above zero, so opacity 0 hides it
                // and 0.5 shows it.
                if (state == 2 || state == 4) return false;
                if (state != 0) return true;
                return Memory.Read(fade, 0x20, out float opacity, "character.opacity") &&
                    float.IsFinite(opacity) && opacity > 0f;
            }
        }

        /// <summary>Read the unopened, visible treasures of the treasure system.</summary>
        public static void ReadTreasures(nuint fieldData, List<Entity> into, bool withApproach = false)
        {
            using (Memory.BeginReadScope())
            {
                nint sys = (nint)fieldData + 10912;
                if (!System(sys, _treasureVtable, "treasure") ||
                    !Memory.Vector(sys, 312, 248, 4096, out nint begin, out int count, "treasure.entries")) return;
                for (int i = 0; i < count; i++)
                {
                    nint entry = begin + i * 248;
                    if (!Memory.Pointer(entry, 0x00, out nint record, "treasure.record") ||
                        !Memory.Read(record, 0x00, out int type, "treasure.live") || type != 2 ||
                        !Memory.Read(entry, 0x24, out int opening, "treasure.opening")) continue;
                    // Opening states outside 0..3 are logged as a misread and skipped; only state
                    // 0 goes on to the character and visibility checks.
                    if (opening < 0 || opening > 3) { Memory.Fail("treasure.openingBounds"); continue; }
                    if (opening != 0 || !Memory.Pointer(record, 0x08, out nint ch, "treasure.character") ||
                        !Memory.Read(ch, FieldEntities.CharVisible, out byte vis, "treasure.visible") || vis == 0) continue;
                    Add(ch, into, "treasure", withApproach ? FieldApproach.Treasure(entry, record, ch) : null);
                }
            }
        }

        public static void ReadEnemies(nuint fieldData, List<Entity> into, bool withIdentity = false,
            bool withApproach = false)
        {
            using (Memory.BeginReadScope())
            {
                nint sys = (nint)fieldData + 9792;
                if (!System(sys, _enemyVtable, "enemy") ||
                    !Memory.Vector(sys, 272, 8, 4096, out nint entries, out int count, "enemy.entries")) return;
                // Read once per call and shared by every enemy added.
                ExaminationZone? examination = withApproach ? EnemyApproach(sys) : null;
                for (int i = 0; i < count; i++)
                {
                    // An enemy is kept only if its active byte is nonzero, its visible byte is
                    // nonzero and its disabled byte is zero; any unreadable link skips it.
                    if (!Memory.Pointer(entries, i * 8, out nint wrapper, "enemy.wrapper") ||
                        !Memory.Pointer(wrapper, 0x0, out nint rec, "enemy.record") ||
                        !Memory.Read(rec, 0x355a, out byte live, "enemy.active") || live == 0 ||
                        !Memory.Read(rec, 0x5e1, out byte vis, "enemy.visible") || vis == 0 ||
                        !Memory.Read(rec, 0xda1, out byte disabled, "enemy.disabled") || disabled != 0) continue;
                    // The character data starts at record+0x20, so the position comes from
                    // record+0x670; the name travels in the Locator slot.
                    Add(rec + 0x20, into, "enemy", examination, withIdentity ? EnemyName(rec) : null);
                }
            }
        }

        // The enemy system's attack range plus the game-data bonus added to its radius.
        private static ExaminationZone? EnemyApproach(nint system)
        {
            if (!Memory.Read(system, 0x200, out float radius, "enemy.attackRadius") ||
                !Memory.Read(system, 0x204, out float below, "enemy.attackBelow") ||
                !Memory.Read(system, 0x208, out float above, "enemy.attackAbove") ||
                !GameFlagReader.GameData(out nint game) ||
                !Memory.Pointer(game, 0x40, out nint data, "enemy.attackData") ||
                !Memory.Read(data, 0x7694, out float bonus, "enemy.attackBonus")) return null;
            // Example: a radius of 3.0 plus a bonus of 0.5 gives 3.5; a sum that is not finite or
            // not positive, or a negative or non-finite height, is logged and yields no zone.
            radius += bonus;
            if (!float.IsFinite(radius) || radius <= 0f || !float.IsFinite(above) || above < 0f ||
                !float.IsFinite(below) || below < 0f)
            {
                Memory.Fail("enemy.attackBounds");
                return null;
            }
            return new ExaminationZone(above, below, 0f, 360f, radius);
        }

        // An enemy's display name, read from its identity row.
        private static string EnemyName(nint record)
        {
            if (!Memory.Pointer(record, 0x15a0, out nint row, "enemy.identityRow") ||
                !Memory.Pointer(row, 0x20, out nint name, "enemy.uniqueName")) return null;
            string s = Memory.CString(name, 256);
            if (s == null) Memory.Fail("enemy.uniqueNameString");
            // An unreadable string is logged and an empty one is not, but both give null.
            return string.IsNullOrEmpty(s) ? null : s;
        }

        private static bool System(nint system, nuint expected, string field)
        {
            if (_map != CurrentMap.Id) { _map = CurrentMap.Id; Memory.ResetDiagnostics(); }
            // A zero expected vtable returns false without any read; a mismatch is reported
            // through Memory.Fail, whose return value then decides the result.
            return expected != 0 && Memory.Read(system, 0x00, out nuint vt, field + ".vtable") &&
                (vt == expected || Memory.Fail(field + ".type"));
        }

        private static void Add(nint character, List<Entity> into, string field, ExaminationZone? examination = null, string locator = null)
        {
            if (!Memory.Read(character, FieldEntities.CharPos, out float x, field + ".x") ||
                !Memory.Read(character, FieldEntities.CharPos + 4, out float y, field + ".y") ||
                !Memory.Read(character, FieldEntities.CharPos + 8, out float z, field + ".z")) return;
            // NaN or infinite coordinates are logged and the entity is dropped, so callers only
            // see finite positions.
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
            { Memory.Fail(field + ".positionFinite"); return; }
            into.Add(new Entity((nuint)character, x, y, z, examination, locator));
        }
    }
}
