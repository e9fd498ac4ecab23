/*
 * Checks decoded protocol observations against declarative assertions. Evaluate runs each spec
 * through EvaluateOne, which resolves the selector to a value from the observation's fields, an
 * indexed element of a field, or a dotted path into the JSON text payload, and then applies the
 * named operator. The operators share helpers that normalize JSON elements and turn values into
 * invariant-culture text, numbers or bare hex digits. Each result carries a message, the resolved
 * value and a short hash of the raw payload.
 */
namespace DRALALIN.Automation;

using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json;

/// <summary>Evaluates deliberately small rule declarations against decoded protocol observations.</summary>
public sealed class AssertionEngine : IAssertionEngine
{
    /// <summary>Applies all assertions without aborting later assertions after an earlier failure.</summary>
    public AssertionBatchResult Evaluate(ProtocolObservation observation, IReadOnlyList<AssertionSpec> assertions)
    {
        // ToList evaluates each assertion exactly once before All is checked, and an empty list
        // yields a passing batch.
        var results = assertions.Select(x => EvaluateOne(observation, x)).ToList();
        return new AssertionBatchResult(results.All(x => x.Passed), results);
    }

    private static AssertionResult EvaluateOne(ProtocolObservation observation, AssertionSpec assertion)
    {
        var actual = Resolve(observation, assertion.Selector);
        // An unknown operator fails. receivedWithin passes unless the value equals false, so a
        // missing value also passes, while notReceivedWithin needs a value equal to false.
        bool passed = assertion.Operator switch
        {
            "equals" => Equal(actual, assertion.Expected),
            "notEquals" => !Equal(actual, assertion.Expected),
            "contains" => Text(actual).Contains(Text(assertion.Expected), StringComparison.Ordinal),
            "regex" => RegexMatches(Text(actual), Text(assertion.Expected)),
            "exists" => actual is not null,
            "range" => Number(actual) >= Number(assertion.Min) && Number(actual) <= Number(assertion.Max),
            "count" => Count(actual) == ToCount(assertion.Expected),
            "latency" => Number(actual) <= Number(assertion.Expected),
            "hexEquals" => Hex(actual) == Hex(assertion.Expected),
            "hexPrefix" => Hex(actual).StartsWith(Hex(assertion.Expected), StringComparison.Ordinal),
            "hexMask" => MaskMatches(Hex(actual), Text(assertion.Expected)),
            "receivedWithin" => !Equal(actual, false),
            "notReceivedWithin" => Equal(actual, false),
            _ => false
        };
        // Negate is applied after the operator, so an unknown operator with Negate set passes.
        if (assertion.Negate) passed = !passed;
        // For range the reported expectation is built from both bounds, for example Min 1 and Max
        // 5 give "1..5".
        var expected = assertion.Operator == "range" ? $"{assertion.Min}..{assertion.Max}" : assertion.Expected;
        // ArtifactId is the first 16 hex characters of the SHA-256 of the raw payload, or null
        // when the payload is empty.
        return new AssertionResult(assertion.Operator, passed, passed ? $"{assertion.Selector} assertion passed." : $"{assertion.Selector}: expected {expected}, actual {Format(actual)}.") { Selector = assertion.Selector, Expected = expected, Actual = actual, Timestamp = observation.Timestamp, ArtifactId = observation.RawPayload.Length == 0 ? null : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(observation.RawPayload))[..16], ParseError = observation.ParseError?.Message };
    }

    private static object? Resolve(ProtocolObservation observation, string selector)
    {
        // The prefix is matched case-insensitively, and a selector with it never reads Fields.
        if (selector.StartsWith("payload.json:", StringComparison.OrdinalIgnoreCase)) return JsonPath(observation.TextPayload, selector["payload.json:".Length..]);
        // An exact field name wins before any index syntax is tried, so a field literally named
        // "a[0]" is returned whole.
        if (observation.Fields.TryGetValue(selector, out var value)) return Normalize(value);
        var indexed = Regex.Match(selector, @"^(?<name>.+)\[(?<index>\d+)\]$");
        // For "name[index]" the element comes from an enumerable field, and an index past the end
        // gives null.
        if (indexed.Success && observation.Fields.TryGetValue(indexed.Groups["name"].Value, out var parent) && int.Parse(indexed.Groups["index"].Value, CultureInfo.InvariantCulture) is var i && parent is System.Collections.IEnumerable e) return e.Cast<object?>().ElementAtOrDefault(i);
        return null;
    }
    private static object? JsonPath(string text, string path)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using var d = JsonDocument.Parse(text);
            var n = d.RootElement;
            // "$.items[2].id" loses its leading $ and dot and splits into "items[2]" and "id".
            // Empty segments are dropped.
            foreach (var part in path.Trim().TrimStart('$').TrimStart('.').Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                var m = Regex.Match(part, @"^(?<name>[^\[]+)(\[(?<index>\d+)\])?$");
                // Each segment must name a property of an object, so a root array or a bare "[0]"
                // resolves to null.
                if (!m.Success || n.ValueKind != JsonValueKind.Object || !n.TryGetProperty(m.Groups["name"].Value, out n)) return null;
                if (m.Groups["index"].Success)
                {
                    var i = int.Parse(m.Groups["index"].Value, CultureInfo.InvariantCulture);
                    // An index past the end of the array, or a non-array value, resolves to null.
                    if (n.ValueKind != JsonValueKind.Array || i >= n.GetArrayLength()) return null;
                    n = n[i];
                }
            }
            return Normalize(n);
        }
        catch (JsonException) { return null; }
    }
    /// <summary>
    /// Integral numbers become long and other numbers double. Objects and arrays become their JSON
    /// text.
    /// </summary>
    private static object? Normalize(object? value) => value is JsonElement e ? e.ValueKind switch { JsonValueKind.String => e.GetString(), JsonValueKind.Number when e.TryGetInt64(out var x) => x, JsonValueKind.Number => e.GetDouble(), JsonValueKind.True => true, JsonValueKind.False => false, JsonValueKind.Null => null, _ => e.ToString() } : value;
    /// <summary>
    /// Two values that both parse as numbers are equal within 1e-7, so "1.0" equals 1. Otherwise
    /// the text is compared ordinally, and null equals only null.
    /// </summary>
    private static bool Equal(object? left, object? right) { left = Normalize(left); right = Normalize(right); if (left is null || right is null) return left is null && right is null; if (double.TryParse(Text(left), NumberStyles.Any, CultureInfo.InvariantCulture, out var x) && double.TryParse(Text(right), NumberStyles.Any, CultureInfo.InvariantCulture, out var y)) return Math.Abs(x - y) < 0.0000001; return string.Equals(Text(left), Text(right), StringComparison.Ordinal); }
    /// <summary>
    /// NaN makes every comparison false, so range and latency fail on non-numeric values or bounds.
    /// </summary>
    private static double Number(object? value) => double.TryParse(Text(value), NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : double.NaN;
    /// <summary>
    /// A string counts its characters, null counts 0 and any other non-collection counts 1.
    /// </summary>
    private static int Count(object? value) => value switch { null => 0, string s => s.Length, System.Collections.ICollection c => c.Count, System.Collections.IEnumerable e => e.Cast<object?>().Count(), _ => 1 };
    /// <summary>
    /// Non-hex characters are stripped, so "0a:ff" becomes "0AFF".
    /// </summary>
    private static string Hex(object? value) => Regex.Replace(Text(value), "[^0-9a-fA-F]", string.Empty).ToUpperInvariant();
    /// <summary>
    /// Expected holds "value/mask". For actual 1A and "10/F0", 1A AND F0 gives 10 and 10 AND F0
    /// gives 10, so the bytes match.
    /// </summary>
    private static bool MaskMatches(string actual, string expectedAndMask) { var parts = expectedAndMask.Split('/', 2); if (parts.Length != 2) return false; var expected = Hex(parts[0]); var mask = Hex(parts[1]); return actual.Length == expected.Length && expected.Length == mask.Length && Convert.FromHexString(actual).Zip(Convert.FromHexString(expected).Zip(Convert.FromHexString(mask))).All(x => ((x.First & x.Second.Second) == (x.Second.First & x.Second.Second))); }
    private static string Text(object? value) => Convert.ToString(Normalize(value), CultureInfo.InvariantCulture) ?? string.Empty;
    private static bool RegexMatches(string input, string pattern)
    {
        // An invalid pattern or a match taking over 250 ms counts as a failure.
        try { return Regex.IsMatch(input, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)); }
        catch (Exception ex) when (ex is ArgumentException or RegexMatchTimeoutException) { return false; }
    }
    private static int? ToCount(object? value)
    {
        // A null count never equals an integer, so the count assertion fails.
        try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return null; }
    }
    /// <summary>
    /// A missing value is shown as "&lt;missing&gt;", and other values are shown as their JSON
    /// serialization.
    /// </summary>
    private static string Format(object? value) => value is null ? "<missing>" : JsonSerializer.Serialize(value, DRALALIN.Engine.DRALALINJson.Options);
}
