/*
 * Holds source-generated, culture-invariant regexes that match connection strings and personal
 * identifiers in text.
 */
using System.Text.RegularExpressions;

namespace ComplianceScanner.Core;

public static partial class RegexHelper
{
    /// <summary>
    /// Needs at least one further key=value pair after the first, so "server=x" alone does not
    /// match.
    /// </summary>
    [GeneratedRegex(
        @"(?i)\b(server|data\s+source|host|endpoint)\s*=\s*[^;\r\n]+(?:;\s*[^;=\r\n]+\s*=\s*[^;\r\n]+)+",
        RegexOptions.CultureInvariant)]
    private static partial Regex ConnectionStringRegex();

    /// <summary>
    /// Eleven digits beginning 1 then 3–9; the lookarounds reject digits embedded in longer
    /// alphanumeric runs.
    /// </summary>
    [GeneratedRegex(
        @"(?<![A-Za-z0-9])1[3-9]\d{9}(?![A-Za-z0-9])",
        RegexOptions.CultureInvariant)]
    private static partial Regex ChinaMobileNumberRegex();

    /// <summary>
    /// Seventeen digits followed by a digit or X check character.
    /// </summary>
    [GeneratedRegex(
        @"(?<![A-Za-z0-9])\d{17}[\dXx](?![A-Za-z0-9])",
        RegexOptions.CultureInvariant)]
    private static partial Regex ChineseNationalIdRegex();

    /// <summary>
    /// Matches only the dashed 3-2-4 digit form.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)\d{3}-\d{2}-\d{4}(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex UsSocialSecurityRegex();

    /// <summary>
    /// The value stops at whitespace, comma, semicolon, closing brace or line break.
    /// </summary>
    [GeneratedRegex(
        @"(?i)\b(phone|mobile|telephone|passport|id\s*card|national\s*id|ssn)\s*[:=]\s*[^\s,;}\r\n]+",
        RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveIdentifierRegex();
}
