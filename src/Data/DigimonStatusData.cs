using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Data;
// Library of creature status rows from the embedded `digimon_status.csv`.
//
// Status row = what the battle and menu readers say about a species besides its live stats: the
// name key (looked up in the game's char_name text), type, generation, traits and special skill.
//
// Format of source CSV (Id as primary key):
//   Id [0],CharNameKey [1],ModelId [2],TypeIndex [3],GenerationIndex [4],TraitIndices [5],SpecialSkillId [6]
// TraitIndices holds the trait indices separated by '|', e.g. `3|12`; it may be blank.
// ModelId is the field model code, e.g. `chr021`; it may be blank.
internal static class DigimonStatusData
{
    public sealed class Row
    {
        public int Id;
        public string CharNameKey = "";          // `char_...`
        public int TypeIndex;
        public int GenerationIndex;
        public List<int> TraitIndices = new();
        public int SpecialSkillId;               // <= 0: no special skill
    }

    /// <summary>
    /// Returns null for an unknown id and also before EnsureLoaded has run; callers then fall back
    /// to "id N" as the name and leave type, generation, traits and special skill out.
    /// </summary>
    public static Row Get(int id)
    {
        if (_byId is null) return null;
        return _byId.TryGetValue(id, out var r) ? r : null;
    }

    /// <summary>
    /// The name key of the first row with this model code, or null when no row has it (or before
    /// EnsureLoaded has run).
    /// </summary>
    public static string NameKeyForModel(string model)
    {
        if (_keyByModel is null || model is null) return null;
        return _keyByModel.TryGetValue(model, out var key) ? key : null;
    }

    public static int Count => _byId?.Count ?? 0;

    private static Dictionary<int, Row> _byId;
    private static Dictionary<string, string> _keyByModel;

    private static readonly object _lock = new();

    public static void EnsureLoaded()
    {
        // Unlocked fast path. _byId is assigned last, once both maps are complete.
        if (_byId is not null) return;
        lock (_lock)
        {
            if (_byId is not null) return;
            var map = new Dictionary<int, Row>();
            var models = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream("EVROTEC.Accessibility.Data.digimon_status.csv");
                if (stream is null)
                {
                    Logger.Log("StatusData", "FAILED: embedded digimon_status.csv not found");
                    // An empty map marks the table as loaded, so a missing resource is logged once.
                    _keyByModel = models;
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
                    // Index 6 (SpecialSkillId) is the highest column read.
                    if (fields.Count < 7) continue;
                    if (!int.TryParse(fields[0], out int id)) continue;
                    var row = new Row { Id = id, CharNameKey = FieldTextData.StripQuotes(fields[1]) };
                    // A blank or non-numeric index reads as 0, like the item loader's prices.
                    int.TryParse(fields[3], out row.TypeIndex);
                    int.TryParse(fields[4], out row.GenerationIndex);
                    foreach (var part in FieldTextData.StripQuotes(fields[5]).Split('|', StringSplitOptions.RemoveEmptyEntries))
                        if (int.TryParse(part, out int trait)) row.TraitIndices.Add(trait);
                    int.TryParse(fields[6], out row.SpecialSkillId);
                    map[id] = row;
                    var model = FieldTextData.StripQuotes(fields[2]);
                    // Several species can share a model; the first row names it.
                    if (model.Length > 0 && row.CharNameKey.Length > 0) models.TryAdd(model, row.CharNameKey);
                    read++;
                }
                _keyByModel = models;
                _byId = map;
                Logger.Log("StatusData", $"digimon_status loaded ({read} rows)");
            }
            catch (Exception ex)
            {
                Logger.Log("StatusData", "FAILED to load digimon_status: " + ex.Message);
                // Rows read before the failure are kept, giving a partial table.
                _keyByModel = models;
                _byId = map;
            }
        }
    }
}
