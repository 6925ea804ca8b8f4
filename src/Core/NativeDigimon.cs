/*
 * Turns the memory behind a digimon list menu into spoken text and indices, returning empty text
 * or false when a read fails. WideSelection maps the cursor's entry to its record by looking the
 * entry id up in a bucketed hash map. Selection describes the record that WideSelection returns.
 * SelectedCount walks the same node list, whose head is at list+1000, and reads the same flag
 * byte. Personality, Party, Character and Sort each read one panel or value on their own.
 */
using System.Collections.Generic;

namespace EVROTEC.Accessibility.Core;

// Native digimon menu helpers
internal static class NativeDigimon
{
    /// <summary>
    /// Follows the next pointer at offset 0 from the head's first node back around to the head, and
    /// counts nodes whose byte at 56 is nonzero. That byte is the record at node+24 plus
    /// Selection's flag offset 32.
    /// </summary>
    public static bool SelectedCount(NativeMenuMemory memory, nint list, out int count)
    {
        count = 0;
        if (!memory.Pointer(list, 1000, out nint head, "wide.selected.head") || !memory.Read(head, 0, out nint first, "wide.selected.first")) return false;
        var seen = new HashSet<nint>();
        while (first != head)
        {
            // A null link, a repeated node or more than 8192 nodes stops the walk, so a broken
            // list cannot loop forever.
            if (first == 0 || seen.Count >= 8192 || !seen.Add(first)) return memory.Fail("wide.selected.cycle");
            // The flag is read before first is overwritten with the next link, because both reads
            // use the same node address.
            if (!memory.Read(first, 56, out byte selected, "wide.selected.flag") || !memory.Read(first, 0, out first, "wide.selected.next")) return false;
            if (selected is not 0) ++count;
        }
        return true;
    }

    /// <summary>
    /// Reads the character pointer at data+24 and the selected byte at data+32. The protection text
    /// is added only when the character's byte at 292 is nonzero, and the last part picks text 119
    /// or 120 from the selected byte.
    /// </summary>
    public static string Selection(NativeMenuMemory memory, nint data)
    {
        if (!memory.Pointer(data, 24, out var character, "wide.character") || !memory.Read<byte>(data, 32, out var selected, "wide.selected") || !memory.Read<byte>(character, 292, out var protect, "wide.protected")) return "";
        return MenuText.Join(Character(memory, character), protect is not 0 ? MenuText.Common(1451) : "", MenuText.Join(MenuText.Common(152), MenuText.Common(selected is not 0 ? 119 : 120)));
    }

    public static bool Personality(NativeMenuMemory memory, nint matrix, out string text, out string key)
    {
        text = key = "";
        // When the int at 276 is zero, the ids come from 268 and 272; otherwise they come from 276
        // and 280. For example, a value of 5 at 276 makes the personality 5, and the skill is read
        // from 280. The first visible row must lie inside the row vector.
        if (!memory.Read(matrix, 192, out int firstRow, "personality.scroll") || !memory.Vector(matrix, 200, 8, 1024, out nint rows, out int rowCount, "personality.rows") || firstRow < 0 || firstRow >= rowCount || !memory.Read(matrix, 276, out int temporary, "personality.compare") || !memory.Read(matrix, temporary is 0 ? 268 : 276, out int personality, "personality.id") || !memory.Read(matrix, temporary is 0 ? 272 : 280, out int skill, "personality.skill")) return false;
        var parts = new List<string> { MenuText.Table("personality_name", personality), MenuText.Table("personality_skill_name", skill), MenuText.Table("personality_skill_explanation", skill) };
        // Reads at most 16 rows starting at the scrolled row, clamped to the row count. For
        // example, firstRow 10 with 20 rows reads rows 10 to 19.
        for (int i = firstRow; i < System.Math.Min(firstRow + 16, rowCount); ++i)
        {
            if (!memory.Pointer(rows, i * 8, out nint row, "personality.row")) return false;
            if (SafeMemory.ReadStdString(row + 24) is not { } description) return memory.Fail("personality.description");
            if (!memory.Read(row, 12, out int stat, "personality.rowId") || !memory.Read(row, 16, out int value, "personality.points") || !memory.Read(row, 20, out byte hasIcon, "personality.hasIcon")) return false;
            parts.Add(MenuText.Join(description, hasIcon is 0 ? "" : $"{MenuText.Table("personality_name", stat)} {value}"));
        }
        // The key changes when the scroll row, personality or skill changes, but not when only a
        // row's text changes.
        key = $"{firstRow}:{personality}:{skill}";
        text = MenuText.Join([.. parts]);
        return true;
    }

    /// <summary>
    /// Normal slots 0 to 5 are 8-byte entry pointers starting at 368, so slot 3 is read at 392. The
    /// special entry is read at 416 and skips the slot bound check.
    /// </summary>
    public static bool Party(NativeMenuMemory memory, nint model, int slot, bool special, out nint character)
    {
        character = 0;
        if (!special && slot is < 0 or > 5) return memory.Fail("party.slotBounds");
        if (!memory.Read(model, special ? 416 : 368 + slot * 8, out nint entry, "party.entry")) return false;
        // An empty slot is a success that leaves character at 0, and so is an entry whose occupied
        // byte is zero.
        if (entry is 0) return true;
        if (!memory.Read(entry, 0, out byte occupied, "party.occupied")) return false;
        return occupied is 0 || memory.Read(entry, special ? 56 : 8, out character, "party.character");
    }

    public static string Character(NativeMenuMemory memory, nint character)
    {
        if (character is 0) return MenuText.Common(1213);
        // A species of zero or less counts as no valid character. The level is a 16-bit value at
        // 104, and the name is a C string of up to 96 bytes at +8.
        if (!memory.Read(character, 4, out int species, "character.species") || species <= 0 || !memory.Read(character, 104, out short level, "character.level")) return "";
        if (SafeMemory.ReadCString(character + 8, 96) is not { } name) return memory.Fail("character.name") ? "" : "";
        return MenuText.Join(name, $"{MenuText.Common(10010)} {level}");
    }

    public static string Sort(NativeMenuMemory memory, nint sorter, out int index)
    {
        string[] nodes = ["0005", "0020", "0130", "0180", "0020", "0030", "0040", "0050", "0060", "0070", "0080", "0090", "0100", "0110", "0120", "0170", "0140", "0150", "0160"];
        // When the index read at sorter+8 falls outside the table, empty text is returned while
        // index keeps the value read.
        if (!memory.Read(sorter, 8, out index, "sort.index") || index < 0 || index >= nodes.Length) return "";
        return MenuText.Join(MenuText.Common(1400), MenuText.Common("ui_sort_" + nodes[index]));
    }

    public static bool WideSelection(NativeMenuMemory memory, nint list, out int index, out int count, out nint data)
    {
        data = 0;
        index = -1;
        count = 0;
        // The cursor component at list+904 gives the index, the count and the highlighted entry.
        if (!memory.Pointer(list, 904, out nint component, "wide.component") || !memory.Cursor(component, out index, out count, out nint entry, "wide.cursor")) return false;
        // An empty list is a success with data 0.
        if (count is 0) return true;
        if (!memory.Read(entry, 8, out uint selected, "wide.id") || !memory.Pointer(list, 1000, out nint head, "wide.map.head") || !memory.Pointer(list, 1016, out nint buckets, "wide.map.buckets") || !memory.Read(list, 1040, out ulong mask, "wide.map.mask")) return false;
        // The mask must have the form 2^n−1 and be at most 16383. For example, a mask of 63 means
        // 64 buckets of 16 bytes each, so 1024 bytes must be readable.
        if (mask > 16383 || ((mask + 1) & mask) is not 0 || !SafeMemory.IsReadable(buckets, (int)(mask + 1) * 16)) return memory.Fail("wide.map.shape");
        // This is the 64-bit FNV-1a hash over the id's four bytes, low byte first.
        ulong hash = 14695981039346656037;
        for (int shift = 0; shift < 32; shift += 8) hash = (hash ^ (byte)(selected >> shift)) * 1099511628211;
        // Each bucket holds a first and a last node pointer. For example, hash&63 = 5 gives offset
        // 80, with first at 80 and last at 88.
        int offset = (int)(hash & mask) * 16;
        if (!memory.Read(buckets, offset, out nint first, "wide.map.first") || !memory.Read(buckets, offset + 8, out nint last, "wide.map.last")) return false;
        var seen = new HashSet<nint>();
        // Walks backward from the bucket's last node through the previous pointer at +8 and stops
        // at first. Each node's key is at +16 and its record starts at +24.
        while (last != head && last != 0 && seen.Count < 8192 && seen.Add(last))
        {
            if (!memory.Read(last, 16, out uint id, "wide.map.key")) return false;
            if (id == selected)
            {
                data = last + 24;
                return true;
            }
            if (last == first) break;
            if (!memory.Read(last, 8, out last, "wide.map.previous")) return false;
        }
        return memory.Fail("wide.map.selectionMissing");
    }
}
