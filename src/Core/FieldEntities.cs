using System.Collections.Generic;

namespace EVROTEC.Accessibility.Core
{
    /// <summary>
    /// FieldDataManager entity-system readers — the objects the "Objects"
    /// window and the "Near me" NPC list are built from.
    ///
    /// Each system holds a begin/end vector of pointers to wrappers whose first
    /// field is the record; the FieldCharacter* sits at a fixed record offset:
    ///
    ///   0x1330  NPC       vector +312/+320, record +0x00 type (2 = NPC), +0x28 FieldCharacter*
    ///   0x18E0  gimmicks  vector +0x160/+0x168, record +0x10 FieldCharacter*
    ///   0x1B70  locators  vector +0x170/+0x178, record +0x18 FieldCharacter*
    ///
    /// Gimmicks and locators whose character has a zero placed flag (+0x5c1) are skipped.
    /// </summary>
    internal static class FieldEntities
    {
        // FieldDataManager offsets of the entity systems.
        internal const int GimmickSystem  = 0x18e0;   // vector +0x160/0x168, FieldCharacter* at record +0x10
        internal const int LocatorSystem  = 0x1b70;   // vector +0x170/0x178, FieldCharacter* at record +0x18
        private const int GimmickVecBegin = 0x160;
        private const int GimmickVecEnd   = 0x168;
        private const int GimmickRecordChar = 0x10;
        private const int LocatorVecBegin = 0x170;
        private const int LocatorVecEnd   = 0x178;
        private const int LocatorRecordChar = 0x18;
        internal const int CharPos        = 0x650;    // Vector3 position
        internal const int CharVisible    = 0x5c1;    // byte; the render/placed flag
        private const int SaneCountCap    = 4096;     // a system vector larger than this is misread
        // NPC system.
        private const int NpcSystem       = 0x1330;
        private const int NpcVecBegin     = 312;
        private const int NpcVecEnd       = 320;
        private const int NpcRecordChar   = 0x28;
        private const int NpcRecordAlive  = 2;        // record type for real NPCs

        /// <summary>
        /// Read-only pointer chase over a record: the CString (at most 64 chars)
        /// behind *(*(record+0x08)+0x18).
        /// </summary>
        internal static unsafe string Name(nuint record)
        {
            if (record == 0) return null;
            if (!SafeMemory.IsReadable((nint)record + 0x08, 8)) return null;
            nuint link = *(nuint*)(record + 0x08);
            if (link == 0) return null;
            // The 0x18 hop reuses the locator record's character offset as its value; changing
            // LocatorRecordChar also moves this read.
            if (!SafeMemory.IsReadable((nint)link + LocatorRecordChar, 8)) return null;
            nuint enclosing = *(nuint*)(link + LocatorRecordChar);
            if (enclosing == 0) return null;
            // Names longer than 64 characters come back cut at 64.
            return SafeMemory.ReadCString((nint)enclosing, 64);
        }

        /// <summary>
        /// NPC entities: records whose +0x00 type is 2; +0x28 is the
        /// FieldCharacter*.
        /// </summary>
        internal static unsafe void Npcs(nuint fieldData, List<Entity> into)
        {
            nint sys = (nint)fieldData + NpcSystem;
            // These vector reads are not guarded by IsReadable, so fieldData must point at a live
            // FieldDataManager.
            nuint begin = *(nuint*)(sys + NpcVecBegin);
            nuint end   = *(nuint*)(sys + NpcVecEnd);
            if (begin == 0 || end <= begin) return;
            // The vector holds 8-byte pointers, so a 0x40-byte span gives 8 wrappers; a span that
            // is not a multiple of 8 drops the trailing bytes.
            long count = (long)((ulong)(end - begin) / 8UL);
            // A count above the cap is taken as a misread vector, and the whole system is skipped
            // rather than walked.
            if (count <= 0 || count > SaneCountCap) return;
            for (long i = 0; i < count; i++)
            {
                nuint wrapper = *(nuint*)(begin + (nuint)(i * 8L));
                if (wrapper == 0) continue;
                nuint rec = *(nuint*)wrapper;
                if (rec == 0) continue;
                // Only type 2 records are kept; other record types in the NPC vector carry no
                // usable character at +0x28.
                if (*(int*)rec != NpcRecordAlive) continue;
                nuint ch = *(nuint*)(rec + NpcRecordChar);
                if (ch == 0) continue;
                // NPCs skip the placed-flag check that Walk applies; callers filter visibility
                // themselves, for example through IncludeNpc.
                into.Add(new Entity(rec, ch));
            }
        }

        /// <summary>Gimmicks: the character pointer sits at record +0x10.</summary>
        internal static void Gimmicks(nuint fieldData, List<Entity> into)
            => Walk(fieldData + GimmickSystem, GimmickVecBegin, GimmickVecEnd, GimmickRecordChar, into);

        /// <summary>Locators: the character pointer sits at record +0x18.</summary>
        internal static void Locators(nuint fieldData, List<Entity> into)
            => Walk(fieldData + LocatorSystem, LocatorVecBegin, LocatorVecEnd, LocatorRecordChar, into);

        /// <summary>
        /// Shared walker for gimmicks and locators; begin and end are byte offsets into the system,
        /// and charOff is the record offset of the FieldCharacter*.
        /// </summary>
        private static unsafe void Walk(nuint system, int beginOff, int endOff, int charOff, List<Entity> into)
        {
            nuint begin = *(nuint*)((nint)system + beginOff);
            nuint end   = *(nuint*)((nint)system + endOff);
            if (begin == 0 || end <= begin) return;                  // empty field
            long count = (long)((ulong)(end - begin) / 8UL);
            if (count <= 0 || count > SaneCountCap) return;          // misread vector
            for (long i = 0; i < count; i++)
            {
                nuint wrapper = *(nuint*)(begin + (nuint)(i * 8L));
                if (wrapper == 0) continue;
                nuint rec = *(nuint*)wrapper;
                if (rec == 0) continue;
                nuint ch = *(nuint*)((nint)rec + charOff);
                // An unplaced character (flag 0) stays out of the list, so it is neither announced
                // nor given an icon.
                if (ch == 0 || *(byte*)(ch + CharVisible) == 0) continue;   // missing or unplaced character
                into.Add(new Entity(rec, ch));
            }
        }

        /// <summary>
        /// Raw addresses only, with no copy of the entity data, so they are valid only while the
        /// field stays loaded.
        /// </summary>
        internal readonly record struct Entity(nuint Record, nuint Character);
    }
}
