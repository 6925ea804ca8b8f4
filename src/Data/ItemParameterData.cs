using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Data;
// Library of item parameter data from the embedded `item_parameter.csv`.
//
// Item parameter = the stat block for every item: explanation key
// (used for descriptions), buy price, sell price. Loaded lazily from the embedded CSV.
//
// Format of source CSV (ItemId as primary key):
//   ItemId [0],ItemNum [1],TypeId [2],TexNo [3],RankId [4],ItemNm [5],ItemCaption [6],
//   Caption [7],CategoryId [8],BuyPrice [9],SellPrice [10],SuperCategory [11],EquipTypeId [12],IsNewMark [13]
internal static class ItemParameterData
{
    public sealed class Row
    {
        public int Id;
        public int ExplanationKey;
        public int BuyPrice;
        public int SellPrice;
    }

    /// <summary>
    /// Returns null for an unknown id and also before EnsureLoaded has run.
    /// </summary>
    public static Row Get(int id)
    {
        if (_byId is null) return null;
        return _byId.TryGetValue(id, out var r) ? r : null;
    }

    public static int Count => _byId?.Count ?? 0;

    private static Dictionary<int, Row> _byId;

    private static readonly object _lock = new();

    public static void EnsureLoaded()
    {
        // Unlocked fast path. _byId is only assigned once the map is complete, and the second
        // check under the lock stops two threads from loading at once.
        if (_byId is not null) return;
        lock (_lock)
        {
            if (_byId is not null) return;
            var map = new Dictionary<int, Row>();
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream("EVROTEC.Accessibility.Data.item_parameter.csv");
                if (stream is null)
                {
                    Logger.Log("ItemData", "FAILED: embedded item_parameter.csv not found");
                    // An empty map marks the table as loaded, so a missing resource is never
                    // retried.
                    _byId = map;
                    return;
                }
                using var reader = new StreamReader(stream);
                reader.ReadLine();  // skip header
                string line;
                int read = 0;
                while ((line = reader.ReadLine()) is not null)
                {
                    var fields = ParseCsvLine(line);
                    // Index 10 (SellPrice) is the highest column read, so a row needs at least 11
                    // fields.
                    if (fields.Count < 11) continue;
                    // The id is parsed without StripQuotes, so a quoted id fails and the row is
                    // skipped.
                    if (!int.TryParse(fields[0], out int id)) continue;
                    if (id <= 0) continue;  // skip non-positive item ids
                    var row = new Row { Id = id };
                    // A failed TryParse leaves the field at 0. A blank or non-numeric price
                    // therefore reads as 0 instead of skipping the row.
                    int.TryParse(fields[7], out row.ExplanationKey);    // Caption = explanation_key
                    int.TryParse(fields[9], out row.BuyPrice);
                    int.TryParse(fields[10], out row.SellPrice);
                    // A repeated id replaces the earlier row, while read still counts both lines.
                    map[id] = row;
                    read++;
                }
                _byId = map;
                Logger.Log("ItemData", $"item_parameter loaded ({read} rows)");
            }
            catch (Exception ex)
            {
                Logger.Log("ItemData", "FAILED to load item_parameter: " + ex.Message);
                // Rows read before the failure are kept, giving a partial table.
                _byId = map;
            }
        }
    }

    // Tiny CSV field splitter: handles quoted strings with embedded commas.
    private static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        int i = 0;
        var cur = new StringBuilder();
        while (i < line.Length)
        {
            char c = line[i];
            if (c == '"')
            {
                cur.Append(c); i++;
                while (i < line.Length)
                {
                    char d = line[i]; cur.Append(d); i++;
                    if (d == '"') break;
                }
            }
            else if (c == ',')
            {
                fields.Add(cur.ToString()); cur.Clear(); i++;
            }
            else
            {
                cur.Append(c); i++;
            }
        }
        fields.Add(cur.ToString());
        return fields;
    }
}
