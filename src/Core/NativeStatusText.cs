namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Spoken rendering of the status view's parts structures, shared by the field
/// status page, the map-change comparison and the equipment and spell
/// comparisons.
/// </summary>
internal static class NativeStatusText
{
    // Name, level and type of the status header.
    public static string Header(NativeMenuMemory memory, nint parts, int layoutOffset = 0x18)
    {
        string name = NativeMenuText.Part(memory, parts, "textName", layoutOffset);
        if (string.IsNullOrWhiteSpace(name)) return "";
        // Level is spoken as current over maximum, for example "Level 12 / 99".
        return MenuText.Join(name, MenuText.Common(10_010) + " "
            + NativeMenuText.Part(memory, parts, "textLvNumTop", layoutOffset) + " / "
            + NativeMenuText.Part(memory, parts, "textLvNumBottom", layoutOffset),
            NativeMenuText.Part(memory, parts, "textType", layoutOffset));
    }

    // The seven combat statistics with their equipment additions, then
    // experience or the next-level text, then talent, friendship and attribute.
    public static string Stats(NativeMenuMemory memory, nint stats, bool enhancement = false)
    {
        var parts = new List<string>();
        string[] stat = ["Hp", "Sp", "Atk", "Def", "Int", "Mnd", "Spd"];
        // Caption ids line up by index with the stat names; HP and SP use 100 and 101.
        int[] captions = [100, 101, 10_019, 10_020, 10_021, 10_022, 10_023];
        for (int i = 0; i < stat.Length; i++) {
            // Only HP and SP have a Top/Bottom pair, read as current over maximum; the other stats
            // have a single number field.
            string value = NativeMenuText.Part(memory, stats,
                "text" + stat[i] + "Num" + (i < 2 ? "Top" : ""), 0x18);
            string max = i < 2 ? NativeMenuText.Part(memory, stats, "text" + stat[i] + "NumBottom", 0x18) : "";
            if (!string.IsNullOrWhiteSpace(max)) value += " / " + max;
            // A stat whose field is blank is left out completely, addition included.
            if (string.IsNullOrWhiteSpace(value)) continue;
            parts.Add(MenuText.Join(MenuText.Common(captions[i]) + " " + value,
                NativeMenuText.Part(memory, stats, "text" + stat[i] + "NumAdd", 0x18)));
        }
        // The enhancement view shows the next-level text in place of experience.
        if (enhancement) parts.Add(NativeMenuText.Part(memory, stats, "textNextLevel", 0x18));
        else {
            string exp = NativeMenuText.Part(memory, stats, "textExpNumTop", 0x18), next = NativeMenuText.Part(memory, stats, "textExpNumBottom", 0x18);
            // Experience is left out when its current value is blank.
            if (!string.IsNullOrWhiteSpace(exp)) parts.Add(MenuText.Common(10_011) + " " + exp + " / " + next);
        }
        // These last fields sit at layout offset 0x20, not the 0x18 used above.
        parts.Add(MenuText.Join(MenuText.Common(10_026), NativeMenuText.Part(memory, stats, "textTalentNum", 0x20)));
        parts.Add(MenuText.Join(MenuText.Common(10_024), NativeMenuText.Part(memory, stats, "textFriendNum", 0x20)));
        parts.Add(NativeMenuText.Part(memory, stats, "textAttrName", 0x20));
        parts.Add(NativeMenuText.Part(memory, stats, "textAttrSkillName", 0x20));
        return MenuText.Join(parts.ToArray());
    }

    // One equipment or spell cell: layout kind 0 also carries an SP cost.
    public static string Cell(NativeMenuMemory memory, nint cell)
    {
        if (!memory.Read<int>(cell, 0xb0, out int layout, "status.cellKind")) return "";
        // Only kind 0 has an SP cost field; a blank cost is not spoken.
        string cost = layout == 0 ? NativeMenuText.Part(memory, cell, "textSpNum", 0x28) : "";
        return MenuText.Join(NativeMenuText.Part(memory, cell, "textName", 0x28),
            string.IsNullOrWhiteSpace(cost) ? "" : MenuText.Common(101) + " " + cost);
    }

    // The description is read only while its control's strong depth is positive.
    public static string Description(NativeMenuMemory memory, nint parts, int weakOffset)
    {
        // A weak reference holds the record at weakOffset and its control block at weakOffset + 8;
        // the record is read only while the strong count at control + 8 is positive, because at
        // zero it may already be freed.
        if (!memory.Read<nint>(parts, weakOffset + 8, out var control, "description.control")
            || control == 0 || !memory.Read<int>(control, 8, out int depth, "description.strong") || depth <= 0
            || !memory.Pointer(parts, weakOffset, out var record, "description.parts")) return "";
        return DescriptionPart(memory, record);
    }

    // Only an enabled and populated description is read.
    public static string DescriptionPart(NativeMenuMemory memory, nint description)
        => memory.Read<byte>(description, 0x30, out var enabled, "description.enabled") && enabled != 0
            && memory.Read<byte>(description, 0x31, out var populated, "description.populated") && populated != 0
            ? NativeMenuText.Part(memory, description, "textCellDetail", 0x28) : "";
}
