/*
 * Masks secrets and personal data in values before they are written out, and tests raw bytes for
 * such data. JSON is handled structurally. Any property whose name, with underscores removed,
 * contains a listed secret or personal word has its whole value replaced by ***, and every other
 * string goes through RedactString. Text that is not JSON, or fails to parse, passes through a
 * fixed chain of regex replacements. ContainsSensitive applies the same name lists and regexes as
 * a yes-or-no test.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DRALALIN.Automation;

/// <summary>
/// Sanitizes protocol artifacts and diagnostics before they leave agent-only
/// storage.
/// </summary>
public static partial class EvidenceRedactor
{
    /// <summary>
    /// Matched as case-insensitive substrings of the key after underscores are removed, so
    /// access_token becomes accesstoken and matches token.
    /// </summary>
    private static readonly string[] SecretNames = ["password", "passwd", "token", "cookie", "authorization", "secret", "credential", "authcode", "connectionstring", "operatorcode"];
    private static readonly string[] PersonalInformationNames =
    [
        "fullname", "realname", "personname", "contactname", "phone", "phonenumber", "mobile",
        "telephone", "idcard", "identitycard", "nationalid", "passportnumber", "socialsecurity",
        "ssn", "platenumber", "licenseplate", "streetaddress", "postaladdress"
    ];

    [GeneratedRegex(@"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"(?i)\b(Bearer|Basic)\s+[A-Za-z0-9+/=_\-.]+", RegexOptions.CultureInvariant)]
    private static partial Regex AuthorizationRegex();

    /// <summary>
    /// Covers key=value, key: value and quoted JSON-style pairs such as password":"abc"; the value
    /// stops at a comma, semicolon, quote, whitespace or brace.
    /// </summary>
    [GeneratedRegex(@"(?i)(password(?:hex)?|passwd|token|cookie|authorization|secret|credential|authcode|operatorcode(?:hex)?)\s*([=:]\s*|""\s*:\s*"")[^,;""\s}]+", RegexOptions.CultureInvariant)]
    private static partial Regex SecretValueRegex();

    /// <summary>
    /// Runs after SecretValueRegex and also covers connectionstring. It takes quoted values with
    /// spaces whole, while unquoted values run until a comma, semicolon, line break or brace.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(password(?:hex)?|passwd|token|cookie|authorization|secret|credential|authcode|connectionstring|operatorcode(?:hex)?)\b\s*([=:])\s*(?:""[^""]*""|'[^']*'|[^,;\r\n}]+)", RegexOptions.CultureInvariant)]
    private static partial Regex AssignmentSecretRegex();

    [GeneratedRegex(@"(?im)\b(cookie|set-cookie|authorization)\s*:\s*[^\r\n]+", RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveHeaderRegex();

    [GeneratedRegex(@"(?i)\bcookie\s*=\s*[^\r\n,}]+", RegexOptions.CultureInvariant)]
    private static partial Regex CookieAssignmentRegex();

    [GeneratedRegex(@"(?i)\bconnectionstring\s*[:=]\s*[^\r\n,}]+", RegexOptions.CultureInvariant)]
    private static partial Regex NamedConnectionStringRegex();

    /// <summary>
    /// Requires a server, data source, host or endpoint assignment followed by at least one more
    /// semicolon-separated key=value pair, so a lone host=x is not matched.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(server|data\s+source|host|endpoint)\s*=\s*[^;\r\n]+(?:;\s*[^;=\r\n]+\s*=\s*[^;\r\n]+)+", RegexOptions.CultureInvariant)]
    private static partial Regex ConnectionStringRegex();

    [GeneratedRegex(@"(?<![A-Za-z0-9])1[3-9]\d{9}(?![A-Za-z0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex ChinaMobileRegex();

    [GeneratedRegex(@"(?<![A-Za-z0-9])\d{17}[\dXx](?![A-Za-z0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex ChinaIdentityCardRegex();

    [GeneratedRegex(@"(?<!\d)\d{3}-\d{2}-\d{4}(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex SocialSecurityRegex();

    [GeneratedRegex(@"(?i)\b(phone|mobile|telephone|passport|id\s*card|national\s*id|ssn)\s*[:=]\s*[^\s,;}\r\n]+", RegexOptions.CultureInvariant)]
    private static partial Regex LabeledPersonalInformationRegex();

    [GeneratedRegex(@"(?i)(姓名|联系人|真实姓名|手机号|手机号码|电话|身份证号|护照号)\s*[:=：]\s*[^\s,;，。}\r\n]+", RegexOptions.CultureInvariant)]
    private static partial Regex ChineseLabeledPersonalInformationRegex();

    public static object? RedactObject(object? value)
    {
        // Serializing first lets any object be redacted through the same JSON path; the result is
        // a JsonElement returned as object.
        JsonElement element = JsonSerializer.SerializeToElement(value, DeviceAgentJson.StrictOptions);
        return RedactElement(element);
    }

    public static JsonElement RedactElement(JsonElement value)
    {
        // Re-parsing the raw text gives a node tree that RedactNode can edit in place.
        JsonNode root = JsonNode.Parse(value.GetRawText())!;
        // A top-level string is redacted here and becomes the new root.
        if (root is JsonValue rootValue && rootValue.TryGetValue<string>(out var rootText))
        {
            root = JsonValue.Create(RedactString(rootText))!;
        }
        RedactNode(root, null);
        return JsonSerializer.SerializeToElement(root, DeviceAgentJson.StrictOptions);
    }

    public static string RedactString(string? value)
    {
        string text = value ?? string.Empty;
        string trimmed = text.TrimStart();
        // Text that looks like JSON is redacted structurally and returned without the regex chain;
        // only a parse failure falls through to it.
        if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
        {
            try
            {
                JsonNode? root = JsonNode.Parse(text);
                RedactNode(root, null);
                return root?.ToJsonString() ?? string.Empty;
            }
            catch (JsonException)
            {
                // 损坏的载荷回退到下面的强正则脱敏。
            }
        }

        // Order matters: the named connection-string pattern runs before the generic one, and bare
        // numbers are masked before labels. For example, phone: 13812345678 first becomes phone:
        // *** through ChinaMobileRegex; the labeled pass then keeps the text up to the separator
        // and yields phone:***.
        text = EmailRegex().Replace(text, "***@redacted.invalid");
        text = AuthorizationRegex().Replace(text, "$1 ***");
        text = SensitiveHeaderRegex().Replace(text, "$1: ***");
        text = CookieAssignmentRegex().Replace(text, "cookie=***");
        text = NamedConnectionStringRegex().Replace(text, "connectionString=***");
        text = ConnectionStringRegex().Replace(text, "***");
        text = ChinaMobileRegex().Replace(text, "***");
        text = ChinaIdentityCardRegex().Replace(text, "***");
        text = SocialSecurityRegex().Replace(text, "***");
        // Keeps the label and its first separator and drops everything after them, spaces
        // included, so mobile = 555 becomes mobile =***.
        text = LabeledPersonalInformationRegex().Replace(text, match =>
        {
            var separator = match.Value.IndexOfAny([':', '=']);
            return separator >= 0 ? match.Value[..(separator + 1)] + "***" : "***";
        });
        text = ChineseLabeledPersonalInformationRegex().Replace(text, match =>
        {
            // Also accepts the full-width colon as a separator.
            var separator = match.Value.IndexOfAny([':', '=', '：']);
            return separator >= 0 ? match.Value[..(separator + 1)] + "***" : "***";
        });
        // $1 and $2 keep the key and separator, so token=abc123 becomes token=***; the assignment
        // pass that follows leaves that result unchanged.
        text = SecretValueRegex().Replace(text, "$1$2***");
        return AssignmentSecretRegex().Replace(text, "$1$2***");
    }

    public static bool ContainsSensitive(byte[] value)
    {
        // Empty input holds nothing and reports false.
        if (value.Length == 0)
        {
            return false;
        }

        // Bytes with 0x7E at both ends are decoded as a Jt808 frame. The three listed message ids
        // count as sensitive, as does a decode that throws EngineException or ArgumentException.
        // Any other frame falls through to the text checks.
        if (value.Length >= 2 && value[0] == 0x7E && value[^1] == 0x7E)
        {
            try
            {
                var frame = DRALALIN.Protocols.Jt808.Jt808Codec.Decode(value);
                if (frame.MessageId is 0x0100 or 0x0102 or 0x8100)
                {
                    return true;
                }
            }
            catch (Exception exception) when (exception is DRALALIN.Engine.EngineException or ArgumentException)
            {
                return true;
            }
        }

        var text = System.Text.Encoding.UTF8.GetString(value);
        var trimmed = text.TrimStart();
        // A JSON hit returns true at once, but a clean JSON result still runs the full regex set
        // on the raw text below.
        if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
        {
            try
            {
                if (ContainsSensitiveNode(JsonNode.Parse(text))) return true;
            }
            catch (JsonException)
            {
                // 已损坏诊断内容按纯文本走正则测试。
            }
        }

        return EmailRegex().IsMatch(text) || AuthorizationRegex().IsMatch(text) || SensitiveHeaderRegex().IsMatch(text)
            || CookieAssignmentRegex().IsMatch(text) || NamedConnectionStringRegex().IsMatch(text)
            || ConnectionStringRegex().IsMatch(text) || ChinaMobileRegex().IsMatch(text)
            || ChinaIdentityCardRegex().IsMatch(text) || SocialSecurityRegex().IsMatch(text)
            || LabeledPersonalInformationRegex().IsMatch(text)
            || ChineseLabeledPersonalInformationRegex().IsMatch(text)
            || SecretValueRegex().IsMatch(text) || AssignmentSecretRegex().IsMatch(text);
    }

    private static bool ContainsSensitiveNode(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            foreach (var pair in obj)
            {
                // Same name rule as RedactNode: underscores removed, then a case-insensitive
                // substring match.
                var normalizedName = pair.Key.Replace("_", string.Empty);
                if (SecretNames.Any(name => normalizedName.Contains(name, StringComparison.OrdinalIgnoreCase)))
                    return true;
                if (PersonalInformationNames.Any(name => normalizedName.Contains(name, StringComparison.OrdinalIgnoreCase)))
                    return true;
                if (ContainsSensitiveNode(pair.Value)) return true;
            }
            return false;
        }
        if (node is JsonArray array)
        {
            return array.Any(ContainsSensitiveNode);
        }
        if (node is JsonValue value && value.TryGetValue<string>(out var text))
        {
            // String values are checked against a smaller regex set than the plain-text path; the
            // text pass that the caller runs afterwards covers the rest.
            return EmailRegex().IsMatch(text) || AuthorizationRegex().IsMatch(text)
                || ChinaMobileRegex().IsMatch(text) || ChinaIdentityCardRegex().IsMatch(text)
                || SocialSecurityRegex().IsMatch(text) || LabeledPersonalInformationRegex().IsMatch(text)
                || ChineseLabeledPersonalInformationRegex().IsMatch(text);
        }
        return false;
    }

    private static void RedactNode(JsonNode? node, string? propertyName)
    {
        if (node is null)
        {
            return;
        }
        if (node is JsonObject obj)
        {
            // ToList snapshots the pairs because masked values are written back into obj during
            // the loop.
            foreach (var pair in obj.ToList())
            {
                // This key contains password but is not masked by name; its value is still
                // recursed into, so string content goes through RedactString.
                if (string.Equals(pair.Key, "passwordEnvironmentVariable", StringComparison.OrdinalIgnoreCase))
                {
                    RedactNode(pair.Value, pair.Key);
                    continue;
                }
                // Secret names and personal names are both matched after removing underscores.
                if (SecretNames.Any(name => pair.Key.Replace("_", string.Empty).Contains(name, StringComparison.OrdinalIgnoreCase)))
                {
                    // The whole value is replaced whatever its type, so even a nested object under
                    // user_phone becomes the string ***.
                    obj[pair.Key] = "***";
                    continue;
                }
                if (PersonalInformationNames.Any(name => pair.Key.Replace("_", string.Empty).Contains(name, StringComparison.OrdinalIgnoreCase)))
                {
                    obj[pair.Key] = "***";
                    continue;
                }
                RedactNode(pair.Value, pair.Key);
            }
            return;
        }
        if (node is JsonArray array)
        {
            for (var index = 0; index < array.Count; index++)
            {
                // String elements are replaced by index; other elements, including nested arrays
                // and objects, are recursed into.
                if (array[index] is JsonValue value && value.TryGetValue<string>(out var text))
                {
                    array[index] = RedactString(text);
                    continue;
                }
                RedactNode(array[index], propertyName);
            }
            return;
        }
        if (node is JsonValue directValue && directValue.TryGetValue<string>(out var directText))
        {
            // A string property value is swapped for its redacted text within its parent.
            directValue.ReplaceWith(RedactString(directText));
        }
    }
}
