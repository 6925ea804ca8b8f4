using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Data;
// Library of battle skill parameters from the embedded `battle_skill.csv`.
//
// Skill parameter = the numbers spoken beside a skill's name: power, element (an index into the
// game's element text), SP cost and target type (an index into skill_auto_explanation).
//
// Format of source CSV (SkillId as primary key):
//   SkillId [0],Power [1],Element [2],SpCost [3],TargetType [4]
internal static class BattleSkillData
{
    public sealed class Row
    {
        public int Id;
        public int Power;
        public int Element;
        public int SpCost;
        public int TargetType;
    }

    /// <summary>
    /// Returns null for an unknown skill id and also before EnsureLoaded has run.
    /// </summary>
    public static Row Get(int skillId)
    {
        if (_byId is null) return null;
        return _byId.TryGetValue(skillId, out var r) ? r : null;
    }

    public static int Count => _byId?.Count ?? 0;

    private static Dictionary<int, Row> _byId;

    private static readonly object _lock = new();

    public static void EnsureLoaded()
    {
        // Unlocked fast path. _byId is only assigned once the map is complete.
        if (_byId is not null) return;
        lock (_lock)
        {
            if (_byId is not null) return;
            var map = new Dictionary<int, Row>();
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream("EVROTEC.Accessibility.Data.battle_skill.csv");
                if (stream is null)
                {
                    Logger.Log("SkillData", "FAILED: embedded battle_skill.csv not found");
                    // An empty map marks the table as loaded, so a missing resource is logged once.
                    _byId = map;
                    return;
                }
                using var reader = new StreamReader(stream);
                reader.ReadLine();  // skip header
                string line;
                int read = 0;
                while ((line = reader.ReadLine()) is not null)
                {
                    var fields = FieldTextData.ParseCsvLine(line);
                    // Index 4 (TargetType) is the highest column read.
                    if (fields.Count < 5) continue;
                    if (!int.TryParse(fields[0], out int id)) continue;
                    if (id <= 0) continue;  // skill id 0 is the empty slot
                    var row = new Row { Id = id };
                    // A blank or non-numeric value reads as 0.
                    int.TryParse(fields[1], out row.Power);
                    int.TryParse(fields[2], out row.Element);
                    int.TryParse(fields[3], out row.SpCost);
                    int.TryParse(fields[4], out row.TargetType);
                    map[id] = row;
                    read++;
                }
                _byId = map;
                Logger.Log("SkillData", $"battle_skill loaded ({read} rows)");
            }
            catch (Exception ex)
            {
                Logger.Log("SkillData", "FAILED to load battle_skill: " + ex.Message);
                // Rows read before the failure are kept, giving a partial table.
                _byId = map;
            }
        }
    }
}
