/*
 * Turns a field record into a FieldMapIcon value and a caption. A reader for each record kind
 * follows the record's row pointer and reads the static icon number there, and MapStaticIcon
 * translates that number, with -2 meaning no icon. Caption maps an icon to a cell of the minimap
 * marker table. IncludeNpc combines the icon with the objective markers to decide which visible
 * NPCs are listed. Unreadable rows are logged a few times per record kind and then silenced.
 */
using System.Collections.Generic;
using System.Linq;

namespace EVROTEC.Accessibility.Core
{
    // Field map icons: reads a record's static icon, maps it to a FieldMapIcon
    // value and names it through the minimap marker table.
    internal static class FieldIcons
    {
        // A record's +0x08 row holds the static icon at +0x9c (-2 = none).
        internal const int RecordRow = 0x08, RowStaticIcon = 0x9c;
        /// <summary>
        /// An NPC qualifies only while CharacterVisible holds, and then either because its record
        /// yields any icon or because an objective marker points at the same character, so an
        /// iconless quest target is still listed.
        /// </summary>
        internal static bool IncludeNpc(nuint record, nuint character, IReadOnlyList<FieldMapMarkers.Objective> objectives)
            => FieldEntityAvailability.CharacterVisible(character) &&
                (IsInteractableNpc(ForNpcRecord(record)) || objectives.Any(marker => marker.Character == character));
        /// <summary>
        /// Returned for a zero record or row, an unreadable icon cell, or any static number
        /// MapStaticIcon does not list; a row's own -2 also reaches it through the default case.
        /// </summary>
        internal const int None = -2;

        // FieldMapIcon values.
        internal const int
            ScenarioTargetPoint = 0, QuestTargetPoint = 1,
            ImportantQuest = 2, ImportantQuestReportable = 4,
            SubQuest = 5, SubQuestReportable = 7,
            DigimonChat = 8, Shop = 9, Talk = 10, PcCheck = 11, Train = 12, Blimp = 13,
            AreaChange = 14, DigiCoOp = 15, Theater = 16, Treasure = 17, ElevatorUp = 20, ElevatorDown = 21,
            // Nothing in the code fixes Vine and RopeBridge, nor their captions below: they take the
            // unused values beside the elevators and the unused marker names 0200 and 0210.
            Vine = 22, RopeBridge = 23,
            FlyingDigimon = 27, Taxi = 28, CardShop = 29, CostumeShop = 30, OuterDungeon = 31,
            OuterDungeonCleared = 32, FarmItemShop = 34, SkillDiscShop = 35, ItemShop = 36,
            ChangeLocations = 40, EquipmentShop = 43, CraftingShop = 44, DownloadShop = 47,
            Arena = 48, Door = 50;

        /// <summary>
        /// All shop variants count, not only the plain Shop value.
        /// </summary>
        internal static bool IsShop(int icon) => icon == Shop || icon == CardShop || icon == CostumeShop ||
            icon == FarmItemShop || icon == SkillDiscShop || icon == ItemShop ||
            icon == EquipmentShop || icon == CraftingShop || icon == DownloadShop;
        /// <summary>
        /// Locator-backed objects use the locator row layout; all others use the gimmick layout.
        /// </summary>
        internal static int ForObject(FieldDestructibles.Destructible obj)
            => obj.Locator ? ForLocatorRecord(obj.Record) : ForGimmickRecord(obj.Record);

        // A FieldMapIcon value -> its minimap_marker_name_<suffix> cell in the
        // minimap marker table; icons without a marker entry get an empty caption.
        internal static string Caption(int icon)
        {
            string suffix = icon switch
            {
                Shop => "0040", ItemShop => "0043", SkillDiscShop => "0042", FarmItemShop => "0041",
                EquipmentShop => "0044", CardShop => "0045", CostumeShop => "0046", CraftingShop => "0047",
                DownloadShop => "0048", DigiCoOp => "0120", Theater => "0160", OuterDungeon => "0170",
                Train => "0080", Blimp => "0090", Taxi => "0070", FlyingDigimon => "0110", Door => "0150",
                Arena => "0230", OuterDungeonCleared => "0175", ChangeLocations => "0190",
                Vine => "0200", RopeBridge => "0210",
                _ => null
            };
            // Example: ItemShop (36) gives the suffix 0043 and the cell minimap_marker_name_0043;
            // Talk has no suffix and yields an empty string, not null.
            return suffix != null ? MenuText.Table("minimap_marker_help_text", "minimap_marker_name_" + suffix) : "";
        }

        // A record's static icon number -> its FieldMapIcon value.
        internal static int MapStaticIcon(int staticIcon) => staticIcon switch
        {
            1 => Talk, 2 => PcCheck, 3 => Shop, 4 => AreaChange, 5 => Train, 6 => Blimp, 7 => DigiCoOp, 8 => Theater,
            9 => ScenarioTargetPoint, 10 => QuestTargetPoint, 11 => ImportantQuest, 12 => SubQuest, 13 => Treasure,
            14 => 18, 15 => 19,
            16 => ElevatorUp, 17 => ElevatorDown, 18 => 22, 19 => 23, 20 => 24, 21 => 25, 22 => 26,
            23 => FlyingDigimon, 24 => Taxi, 25 => CardShop, 26 => CostumeShop, 27 => OuterDungeon,
            28 => 33, 29 => ItemShop, 30 => FarmItemShop, 31 => SkillDiscShop,
            32 => EquipmentShop, 33 => 42, 34 => Door, 35 => 37, 36 => 38, 37 => 39, 38 => ChangeLocations, 39 => 41,
            40 => OuterDungeonCleared, 41 => CraftingShop, 42 => 45, 43 => 46, 44 => DownloadShop, 45 => Arena,
            46 => 49, _ => None
        };

        // One record-kind -> FieldMapIcon read, logging a record whose icon-carrying
        // row is unreadable instead of failing silently.
        internal static unsafe int ForNpcRecord(nuint record)
        {
            if (record == 0) return None;
            nuint header = *(nuint*)(record + RecordRow);
            // A zero row means no icon and is not logged; only a nonzero row whose icon cell is
            // unreadable is reported.
            if (header == 0) return None;
            if (!SafeMemory.IsReadable((nint)header + RowStaticIcon, sizeof(int)))
            {
                ReportUnreadableRow("NPC", record, header, RecordRow, RowStaticIcon);
                return None;
            }
            // Example: static icon 3 becomes Shop (9), 13 becomes Treasure (17), and an unlisted
            // number such as 99 becomes None.
            return MapStaticIcon(*(int*)(header + RowStaticIcon));
        }

        /// <summary>
        /// Gimmick rows hang off record+0x08 with the icon at +0xc0; locator rows hang off
        /// record+0x10 with the icon at +0x24.
        /// </summary>
        internal static int ForGimmickRecord(nuint record) => FromRow(record, 0x8, 0xc0, "gimmick");
        internal static int ForLocatorRecord(nuint record) => FromRow(record, 0x10, 0x24, "locator");
        private static unsafe int FromRow(nuint record, int rowOffset, int iconOffset, string system)
        {
            if (record == 0) return None;
            nuint row = *(nuint*)((nint)record + rowOffset);
            if (row == 0) return None;
            if (!SafeMemory.IsReadable((nint)row + iconOffset, sizeof(int)))
            {
                ReportUnreadableRow(system, record, row, rowOffset, iconOffset);
                return None;
            }
            return MapStaticIcon(*(int*)((nint)row + iconOffset));
        }

        /// <summary>
        /// Counts of unreadable rows for each record kind; nothing here clears them.
        /// </summary>
        private static readonly Dictionary<string, int> _unreadableRows = new();
        private static void ReportUnreadableRow(string system, nuint record, nuint row, int rowOffset, int iconOffset)
        {
            _unreadableRows.TryGetValue(system, out int count);
            _unreadableRows[system] = ++count;
            // The first three occurrences of a kind are logged in full, the fourth logs one
            // suppression notice, and later ones only raise the count.
            if (count <= 3)
                Logger.Log(nameof(FieldIcons), $"{system} icon row unreadable: record=0x{record:X} " +
                    $"row=*(record+0x{rowOffset:X})=0x{row:X} " +
                    $"(+0x{iconOffset:X} not mapped) — entity treated as iconless");
            else if (count == 4)
                Logger.Log(nameof(FieldIcons), $"{system} icon row unreadable: further occurrences suppressed");
        }

        /// <summary>
        /// Any mapped icon makes an NPC interactable, including the objective values 0 and 1.
        /// </summary>
        internal static bool IsInteractableNpc(int fldIcon) => fldIcon != None;
        internal static bool IsObjective(int fldIcon) => fldIcon == ScenarioTargetPoint || fldIcon == QuestTargetPoint;
    }
}
