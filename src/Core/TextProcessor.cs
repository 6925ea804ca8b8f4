/*
 * Turns game text that holds brace-delimited format codes into plain readable text. Process runs a
 * fixed chain of regex replacements, each working on the output of the one before, so the order of
 * the passes matters. The public button-label properties are settable strings with default names.
 */
using System.Text.RegularExpressions;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Processes game format codes ({fc999...}, {is05000}, etc.) into human-readable text.
/// </summary>
internal static class TextProcessor
{
    // Pre-compile regex patterns for performance
    private static readonly Regex FormatColor = new(@"\{fc\d+((?:[^{}]|\{[^}]*\})*)\}", RegexOptions.Compiled);
    private static readonly Regex FormatPlatform = new(@"\{pf\(([^)]*)\)\}", RegexOptions.Compiled);
    private static readonly Regex FormatImage = new(@"\{image\([^)]*\)\}", RegexOptions.Compiled);
    private static readonly Regex FormatIcon = new(@"\{is[^}]*\}(?:\})?", RegexOptions.Compiled);
    private static readonly Regex FormatNumber = new(@"\{n\d+\}", RegexOptions.Compiled);
    private static readonly Regex FormatData = new(@"\{d\d+\}", RegexOptions.Compiled);
    private static readonly Regex FormatMisc = new(@"\{(?:fa|sub)\d+\}", RegexOptions.Compiled);
    private static readonly Regex FormatRemaining = new(@"\{[^}]*\}", RegexOptions.Compiled);

    /// <summary>
    /// Strip or convert game format codes to readable text.
    /// </summary>
    public static string Process(string text)
    {
        // Text with no '{' can hold no code, so it comes back unchanged and untrimmed; null and
        // empty come back as they are.
        if (string.IsNullOrEmpty(text) || !text.Contains('{'))
            return text;

        // A color code keeps only its inner text, so "{fc12Hello}" becomes "Hello"; inner codes
        // survive for the later passes.
        var result = FormatColor.Replace(text, "$1");

        // Only the last slash-separated choice is kept: "{pf(Enter/A)}" becomes "A", and a choice
        // with no slash is kept whole.
        result = FormatPlatform.Replace(result, m =>
        {
            var parts = m.Groups[1].Value.Split('/');
            return parts[^1];
        });

        result = FormatImage.Replace(result, "");
        // The optional trailing brace also consumes a doubled closer, as in "{is05000}}".
        result = FormatIcon.Replace(result, "");
        result = FormatNumber.Replace(result, "");
        result = FormatData.Replace(result, "");
        result = FormatMisc.Replace(result, "");
        // Must run last: run first, it would delete a color code together with the text it wraps.
        result = FormatRemaining.Replace(result, "");

        // Removed codes can leave spaces at the edges.
        return result.Trim();
    }

    // Button labels
    public static string ConfirmButton { get; set; } = "A button";
    public static string CancelButton { get; set; } = "B button";
    public static string SquareButton { get; set; } = "X button";
    public static string TriangleButton { get; set; } = "Y button";
    public static string L1Button { get; set; } = "LB button";
    public static string R1Button { get; set; } = "RB button";
    public static string L2Button { get; set; } = "LT button";
    public static string R2Button { get; set; } = "RT button";
    public static string DpadUpButton { get; set; } = "D-pad Up";
    public static string DpadDownButton { get; set; } = "D-pad Down";
    public static string DpadLeftButton { get; set; } = "D-pad Left";
    public static string DpadRightButton { get; set; } = "D-pad Right";
    public static string MenuButton { get; set; } = "Menu button";
    public static string ViewButton { get; set; } = "View button";
}
