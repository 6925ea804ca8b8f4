/*
 * Localized UI strings are looked up through TextCapture tables. Every lookup goes through Valid,
 * so a missing, blank or "No Text" result comes back as an empty string and never as null. Join
 * then drops those blanks.
 */
using System;
using System.Linq;
using EVROTEC.Accessibility.Data;

namespace EVROTEC.Accessibility.Core;

internal static class MenuText
{
    private static readonly string[] HelpKeys =
    {
        "help_reinforcement_01", "help_conversion_01", "help_conversion_02", "help_xartsset_01",
        "help_xartsset_02", "help_hazamagate_01", "help_hazamagate_02", "help_shop_buy",
        "help_shop_sell", "help_shop_development", "help_shop_disassembly", "help_digivice_digitter",
        "help_digimoncard_battle", "help_digimoncard_deck_01", "help_digimoncard_deck_02",
        "help_digimoncard_deck_03", "help_digimoncard_deck_04", "help_digimoncard_deck_05",
        "help_hazama_d_01", "help_systemmenu_01", "help_systemmenu_02", "help_systemmenu_03",
        "help_systemmenu_04", "help_bgm_01", "help_bgm_02", "help_bgm_03", "help_bgm_04",
        "help_bgm_05", "help_bgm_06", "help_clear_01", "help_option_02",
    };

    public static string Common(int id) => Table("common_message", id);
    public static string Common(string key) => Table("common_message", key);
    /// <summary>
    /// If TextCapture.Instance is null, the lookup yields null and Valid turns it into "".
    /// </summary>
    public static string Table(string table, string key) => Valid(TextCapture.Instance?.LookupText(table, key)!);
    public static string Table(string table, int id) =>
        Valid(TextCapture.Instance?.LookupTextById(table, id)!);

    private static string Valid(string text) => string.IsNullOrWhiteSpace(text) || text == "No Text" ? "" : text;
    /// <summary>
    /// Ids from 90000 up map onto HelpKeys by offset. For example, 90003 looks up
    /// "help_xartsset_01". An id at or past 90000 plus the 31 keys, or below 90000, is looked up by
    /// number.
    /// </summary>
    public static string Help(int id) => id < 90000 || id - 90000 >= HelpKeys.Length
        ? Table("help_message", id) : Table("help_message", HelpKeys[id - 90000]);

    public static string Species(int species)
    {
        var row = DigimonStatusData.Get(species);
        // A species with no status row gives "" rather than a lookup.
        return row is null ? "" : Table("char_name", row.CharNameKey);
    }

    /// <summary>
    /// Index is zero-based but shown one-based. Index 2 of 5 formats with 3 and 5, and an
    /// out-of-range index gives "".
    /// </summary>
    public static string Position(int index, int count)
        => count <= 0 || index < 0 || index >= count ? "" : ModText.Format("ListPosition", index + 1, count);

    /// <summary>
    /// A blank quantity returns the name alone, and any other quantity is trimmed and put in front
    /// with one space.
    /// </summary>
    public static string QuantityName(string quantity, string name)
        => string.IsNullOrWhiteSpace(quantity) ? name : quantity.Trim() + " " + name;

    /// <summary>Join without phantom commas from resolver/format blanks.</summary>
    public static string Join(params string[] values)
        => string.Join(", ", values.Where(s => !string.IsNullOrWhiteSpace(s)));
}
