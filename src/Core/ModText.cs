/*
 * Looks up localized menu speech strings for the current UI culture; a missing key yields an empty
 * string, which Format then returns unchanged.
 */
using System.Globalization;
using System.Resources;

namespace EVROTEC.Accessibility.Core;

internal static class ModText
{
    private static readonly ResourceManager Resources =
        new("EVROTEC.Accessibility.Localization.MenuSpeech", typeof(ModText).Assembly);

    public static string Get(string key)
    {
        return Resources.GetString(key, CultureInfo.CurrentUICulture) ?? "";
    }

    public static string Format(string key, params object?[] values)
    {
        return string.Format(CultureInfo.CurrentCulture, Get(key), values);
    }
}
