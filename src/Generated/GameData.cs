/*
 * Holds two fixed lookup tables of game data: one gives a north offset in degrees for each listed
 * integer map ID, and the other maps entity model names to display-name keys. MapNorthOffsets
 * hides its dictionary behind a lookup that falls back to zero, while ModelNameTable exposes its
 * dictionary for callers to query directly. Both tables are built once, when their class is first
 * used, and nothing here changes them afterwards.
 */
using System.Collections.Generic;

namespace EVROTEC.Accessibility.Generated
{
    /// <summary>North offset in degrees per map ID (0 when the map is not listed).</summary>
    internal static class MapNorthOffsets
    {
        /// <summary>
        /// An unlisted ID returns 0f: For(10105) gives 180f, but For(10106) gives 0f. Values are
        /// not normalized, since both -90f and 90f appear.
        /// </summary>
        internal static float For(int mapId) => Entries.TryGetValue(mapId, out var v) ? v : 0f;

        /// <summary>
        /// The collection initializer calls Add, so a duplicate map ID would throw during type
        /// initialization.
        /// </summary>
        private static readonly Dictionary<int, float> Entries = new()
        {
            { 10104, -90f },
            { 10105, 180f },
            { 10108, 115f },
            { 10110, 90f },
            { 10408, 155f },
            { 20216, 180f },
            { 20405, 180f },
            { 20502, -90f },
            { 21103, 180f },
            { 21104, 180f },
            { 21301, 90f },
            { 21302, 180f },
            { 21303, 90f },
            { 21406, 180f },
        };
    }

    /// <summary>Wide VBF entity name -> CHARAID display name (player as "*Heroine").</summary>
    internal static class ModelNameTable
    {
        /// <summary>
        /// Keys use the default case-sensitive string comparer, and several keys can share one
        /// value, as both npc003 entries resolve to char_HIROKO. Indexing with a missing key throws
        /// KeyNotFoundException, while TryGetValue does not.
        /// </summary>
        internal static readonly Dictionary<string, string> Entries = new()
        {
            { "*Aegiomon", "char_AEGIOMON_PLAIN_CLOTHES" },
            { "*Heroine", "char_YUI" },
            { "chr002", "char_LUNAMON" },
            { "chr009", "char_HAGURUMON" },
            { "chr070", "char_NUMEMON" },
            { "chr136", "char_CORONAMON" },
            { "chr307", "char_PIYOMON" },
            { "chr389", "char_BETAMON" },
            { "chr563", "char_ELECMON_AEGIOMON" },
            { "chr705", "char_FALCOMON" },
            { "chr747", "char_MINERVAMON" },
            { "chr805", "char_BLACKSHADOW" },
            { "npc002aa010101", "char_TAKEMIYA" },
            { "npc003aa010101", "char_HIROKO" },
            { "npc003ca010101", "char_HIROKO" },
            { "npc005aa010101", "char_CAPTAIN" },
            { "npc006aa010101", "char_MAN_OF_PUBLIC_SECURITY" },
            { "npc007aa010101", "char_WOMAN_OF_PUBLIC_SECURITY" },
            { "npc014aa010101", "char_PUBLICSAFETY_MOB_B" },
            { "npc015aa010101", "char_WOMAN_OF_PUBLIC_SECURITY" },
        };
    }
}
