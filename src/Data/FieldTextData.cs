/*
 * Loads an embedded CSV resource of text lines into a string-keyed dictionary (ordinal comparison)
 * once, then serves lookups by key. EnsureLoaded must run before Get or Count return anything;
 * until then Get gives null and Count gives 0. Loading uses double-checked locking on a private
 * lock object. If the resource is missing or an exception is thrown, it still publishes the rows
 * parsed so far, so later calls never retry. ParseCsvLine splits each line, and StripQuotes
 * removes one surrounding pair of quotes from each field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Data;
// Library of field text entries from the embedded `field_text.csv`.
//
// Format of source CSV (text key as primary key):
//   text [0],speaker_text [1],text_value [2]
// Keys are like `_text_151015_a1`. speaker_key is a lowercase string.
// `text_value` is the full line including any substitution placeholders.
//
// Thread-safe lazily-loaded singleton.
internal static class FieldTextData
{
    public sealed class Row
    {
        public string Key = "";          // `_text_151015_a1`
        public string SpeakerKey = "";
        public string Text = "";         // raw text_value
    }

    // Lookup by exact text key. Returns null when the key isn't in the table.
    public static Row Get(string key)
    {
        // Before EnsureLoaded has run, every key reads as missing instead of throwing.
        if (_byKey is null) return null;
        return _byKey.TryGetValue(key, out var r) ? r : null;
    }

    public static int Count => _byKey?.Count ?? 0;

    private static Dictionary<string, Row> _byKey;
    private static readonly object _lock = new();

    public static void EnsureLoaded()
    {
        if (_byKey is not null) return;
        lock (_lock)
        {
            // Second check inside the lock, because another thread may have finished loading while
            // this one waited.
            if (_byKey is not null) return;
            var map = new Dictionary<string, Row>(StringComparer.Ordinal);
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream("EVROTEC.Accessibility.Data.field_text.csv");
                if (stream is null)
                {
                    Logger.Log("FieldText", "FAILED: embedded field_text.csv not found");
                    // Publishing the empty map marks loading as done, so later calls neither retry
                    // nor log again.
                    _byKey = map;
                    return;
                }
                using var reader = new StreamReader(stream);
                reader.ReadLine();  // skip header
                string line;
                int read = 0;
                while ((line = reader.ReadLine()) is not null)
                {
                    var fields = ParseCsvLine(line);
                    // Lines with fewer than three fields are dropped, and any fields after the
                    // third are ignored.
                    if (fields.Count < 3) continue;
                    var key = StripQuotes(fields[0]);
                    if (string.IsNullOrEmpty(key)) continue;
                    // A duplicate key overwrites the earlier row, so read counts accepted lines
                    // and can exceed Count.
                    map[key] = new Row
                    {
                        Key = key,
                        SpeakerKey = StripQuotes(fields[1]),
                        Text = StripQuotes(fields[2]),
                    };
                    read++;
                }
                _byKey = map;
                Logger.Log("FieldText", $"field_text loaded ({read} rows)");
            }
            catch (Exception ex)
            {
                Logger.Log("FieldText", "FAILED to load field_text: " + ex.Message);
                _byKey = map;
            }
        }
    }

    internal static string StripQuotes(string s)
    {
        // Only one outer pair is removed, and a lone quote character is returned unchanged.
        if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
            return s.Substring(1, s.Length - 2);
        return s;
    }

    internal static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        int i = 0;
        var cur = new StringBuilder();
        while (i < line.Length)
        {
            char c = line[i];
            // A quoted run is copied with its quotes up to the next quote, so its commas don't
            // split the field: `a,"b,c",d` gives `a`, `"b,c"`, `d`. An unclosed quote runs to the
            // end of the line.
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
        // The last field is added after the loop, so an empty line yields one empty field and a
        // trailing comma yields an empty last field.
        fields.Add(cur.ToString());
        return fields;
    }
}
