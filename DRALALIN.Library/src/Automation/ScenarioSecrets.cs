/*
 * Finds secret values in test scenarios and masks them. Fields count as sensitive by property
 * name, their literal values are gathered, and ${name} or env.name references are followed through
 * scenario variables, the run environment and variable.set steps. The gathered values are then
 * masked in cloned objects, embedded JSON strings and plain text. EnsureExecutable and
 * RegisterParameters refuse to run when a mask stands in place of a real value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

internal static class ScenarioSecrets
{
    /// <summary>
    /// Mask written over secret values; IsPlaceholder also treats any run of three or more
    /// asterisks, or text containing [REDACTED, as not a real value.
    /// </summary>
    internal const string Redacted = "******";
    private static readonly Regex Reference = new(@"\$\{([A-Za-z0-9_.-]+)\}", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
    private static readonly Regex SensitiveName = new("password|passwd|authcode|secret|token|credential|operatorcode|privatekey|apikey|aeskey|^key$|keyref$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// Sensitive names contain a listed word, equal key or end in keyref, unless they end in
    /// configured, bytes, storage or redacted, so apiKey is sensitive but apiKeyConfigured is not.
    /// </summary>
    private static bool IsSensitive(string name) => SensitiveName.IsMatch(name) && !Regex.IsMatch(name, "(?:configured|bytes|storage|redacted)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// Failures of any kind, parse errors included, surface as one SCENARIO_YAML_INVALID error
    /// without the parser's own message.
    /// </summary>
    public static string RedactYaml(string yaml)
    {
        try
        {
            var scenario = ScenarioSerializer.Parse(yaml);
            var secrets = Collect(scenario);
            return ScenarioSerializer.Serialize(Clone(scenario, secrets));
        }
        catch (Exception)
        {
            throw new EngineException("SCENARIO_YAML_INVALID", "场景 YAML 无法安全解析；请检查结构，敏感参数请通过运行参数或遮罩授权表单输入。");
        }
    }

    public static HashSet<string> Collect(TestScenario scenario, IReadOnlyDictionary<string, string>? environment = null)
    {
        var variables = new Dictionary<string, string>(scenario.Variables, StringComparer.OrdinalIgnoreCase);
        if (environment is not null)
        {
            foreach (var pair in environment) variables[pair.Key] = pair.Value;
        }
        var node = JsonSerializer.SerializeToNode(scenario, DRALALINJson.Options)!;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Fields yields only sensitive-named properties, and CollectValue keeps their literal
        // values and records each referenced name it follows.
        foreach (var pair in Fields(node)) CollectValue(pair.Value, variables, names, values);
        var assignments = Steps(scenario.Steps.Concat(scenario.Finally)).Where(step => step.Action == "variable.set").ToArray();
        int names_Before;
        // Repeats while names keeps growing, since a collected value can reference a variable
        // assigned by another step. Example: password is ${a}, and steps set b to x and then a to
        // ${b}; the first pass adds name b and the second collects x.
        do
        {
            names_Before = names.Count;
            foreach (var step in assignments)
            {
                if (!names.Contains(Convert.ToString(step.Parameters.GetValueOrDefault("name")) ?? "") && !IsSensitive(Convert.ToString(step.Parameters.GetValueOrDefault("name")) ?? "")) continue;
                CollectValue(JsonSerializer.SerializeToNode(step.Parameters.GetValueOrDefault("value")), variables, names, values);
            }
        } while (names.Count > names_Before);
        return values;
    }

    /// <summary>
    /// Unlike RegisterParameters, unresolved references are tolerated here, and only masks are
    /// rejected.
    /// </summary>
    public static void EnsureExecutable(TestScenario scenario, IReadOnlyDictionary<string, string> environment)
    {
        var variables = new Dictionary<string, string>(scenario.Variables, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in environment) variables[pair.Key] = pair.Value;
        var node = JsonSerializer.SerializeToNode(scenario, DRALALINJson.Options)!;
        foreach (var pair in Fields(node)) CheckValue(pair.Value, variables, true);
    }

    /// <summary>
    /// Each sensitive parameter must resolve fully and hold no mask; its values, including those
    /// reached through variables, are then added to secrets so later output can be masked.
    /// </summary>
    public static void RegisterParameters(Dictionary<string, object?> parameters, IReadOnlyDictionary<string, string> variables, ISet<string> secrets)
    {
        foreach (var pair in Fields(JsonSerializer.SerializeToNode(parameters, DRALALINJson.Options)!))
        {
            CheckValue(pair.Value, variables, false);
            var ignoredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var located = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectValue(pair.Value, variables, ignoredNames, located);
            foreach (var value in located) secrets.Add(value);
        }
    }

    /// <summary>
    /// Copies through JSON, so the input object stays unchanged while sensitive fields and known
    /// secret strings are masked in the copy.
    /// </summary>
    public static T Clone<T>(T value, IEnumerable<string>? secrets = null)
    {
        var node = JsonSerializer.SerializeToNode(value, DRALALINJson.Options)!;
        RedactNode(node, secrets?.ToArray() ?? Array.Empty<string>());
        return JsonSerializer.Deserialize<T>(node, DRALALINJson.Options)!;
    }

    public static JsonElement Describe(object? value, IEnumerable<string> secrets) => Clone(JsonSerializer.SerializeToElement(value, DRALALINJson.Options), secrets);

    public static string RedactText(string text, IEnumerable<string> secrets)
    {
        // Longest values go first so a secret containing a shorter one is masked whole: with
        // secrets ab and abc, abcd becomes ******d, not ******cd. Matching ignores case.
        foreach (var value in secrets.Where(value => !string.IsNullOrEmpty(value) && !IsPlaceholder(value)).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(value => value.Length))
        {
            text = text.Replace(value, Redacted, StringComparison.OrdinalIgnoreCase);
        }
        return text;
    }

    /// <summary>
    /// sensitive is inherited, so everything under a sensitive name is masked too; ToArray lets
    /// properties be reassigned while looping.
    /// </summary>
    private static void RedactNode(JsonNode node, string[] secrets, bool sensitive = false)
    {
        if (node is JsonObject obj)
        {
            foreach (var pair in obj.ToArray())
            {
                var propertySensitive = sensitive || IsSensitive(pair.Key);
                if (propertySensitive)
                {
                    var text = Text(pair.Value);
                    // References are kept so the masked YAML can still run with supplied values. A
                    // number under a sensitive name also becomes the string mask. Empty text holds no
                    // secret and stays empty, so a saved definition's blank authCode can still run.
                    if (!string.IsNullOrEmpty(text) && !IsReference(text)) { obj[pair.Key] = Redacted; continue; }
                }
                if (pair.Value is JsonValue value && value.TryGetValue<string>(out var stringValue)) obj[pair.Key] = RedactString(stringValue, secrets);
                else RedactNode(pair.Value!, secrets, propertySensitive);
            }
        }
        else if (node is JsonArray array)
        {
            for (var index = 0; index < array.Count; index++)
            {
                if (sensitive)
                {
                    var text = Text(array[index]);
                    if (!string.IsNullOrEmpty(text) && !IsReference(text)) { array[index] = Redacted; continue; }
                }
                if (array[index] is JsonValue value && value.TryGetValue<string>(out var stringValue)) array[index] = RedactString(stringValue, secrets);
                else RedactNode(array[index]!, secrets, sensitive);
            }
        }
    }

    private static string RedactString(string text, string[] secrets)
    {
        text = RedactText(text, secrets);
        // Text that parses as JSON, such as an embedded body, also gets its sensitive-named fields
        // masked; otherwise the text-replaced string is kept.
        if (text.TrimStart().StartsWith('{') || text.TrimStart().StartsWith('['))
        {
            try { var json = JsonNode.Parse(text)!; RedactNode(json, secrets); return json.ToJsonString(); } catch (JsonException) { }
        }
        return text;
    }

    /// <summary>
    /// Yields a sensitive property and still descends into it, so sensitive names nested inside it
    /// are yielded again.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, JsonNode?>> Fields(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            foreach (var pair in obj)
            {
                if (IsSensitive(pair.Key)) yield return pair;
                foreach (var nested in Fields(pair.Value)) yield return nested;
            }
        }
        else if (node is JsonArray array) foreach (var item in array) foreach (var nested in Fields(item)) yield return nested;
    }

    /// <summary>
    /// names works as a visited set: a variable is expanded only when first added, which ends
    /// cycles such as a = ${b} and b = ${a}. Numbers count as text, while empty strings and masks
    /// are skipped.
    /// </summary>
    private static void CollectValue(JsonNode? node, IReadOnlyDictionary<string, string> variables, ISet<string> names, ISet<string> values)
    {
        var text = Text(node);
        if (text is not null)
        {
            if (text.StartsWith("env.", StringComparison.Ordinal))
            {
                var name = text[4..];
                if (names.Add(name) && variables.TryGetValue(name, out var value)) CollectValue(JsonValue.Create(value), variables, names, values);
            }
            else if (IsReference(text))
            {
                foreach (Match match in Reference.Matches(text))
                {
                    var name = match.Groups[1].Value;
                    if (names.Add(name) && variables.TryGetValue(name, out var value)) CollectValue(JsonValue.Create(value), variables, names, values);
                }
            }
            else if (text.Length > 0 && !IsPlaceholder(text)) values.Add(text);
        }
        else if (node is JsonObject obj)
        {
            foreach (var pair in obj) CollectValue(pair.Value, variables, names, values);
        }
        else if (node is JsonArray array) foreach (var item in array) CollectValue(item, variables, names, values);
    }

    private static void CheckValue(JsonNode? node, IReadOnlyDictionary<string, string> variables, bool allowUnresolved)
    {
        var text = Text(node);
        if (text is not null)
        {
            // Up to 16 substitution rounds resolve chains, stopping when nothing changes, and
            // unknown names stay as written. Example: ${a} with a = ${b} and b = x becomes x after
            // two rounds.
            for (var depth = 0; depth < 16 && Reference.IsMatch(text); depth++)
            {
                var replacement = Reference.Replace(text, match => variables.GetValueOrDefault(match.Groups[1].Value) ?? match.Value);
                if (replacement == text) break;
                text = replacement;
            }
            // A mask is always rejected, even one produced by substitution, but leftover
            // references are rejected only when allowUnresolved is false.
            if (IsPlaceholder(text) || (!allowUnresolved && Reference.IsMatch(text))) throw new EngineException("SCENARIO_SECRET_REQUIRED", "场景含已脱敏或未提供的敏感参数；请使用遮罩授权表单，或通过本次运行参数提供原始值。占位值不会执行。");
        }
        else if (node is JsonObject obj) foreach (var pair in obj) CheckValue(pair.Value, variables, allowUnresolved);
        else if (node is JsonArray array) foreach (var item in array) CheckValue(item, variables, allowUnresolved);
    }

    private static bool IsPlaceholder(string text) => text.Contains("[REDACTED", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(text.Trim(), "^\\*{3,}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// True for text made only of ${...} references, like ${a}${b}, or starting with env.; Bearer
    /// ${t} is neither, so under a sensitive name it is masked whole.
    /// </summary>
    private static bool IsReference(string text) => Reference.IsMatch(text) && Reference.Replace(text, "").Length == 0 || text.StartsWith("env.", StringComparison.Ordinal);
    /// <summary>
    /// Strings are returned as-is and numbers as their JSON text, while booleans, null and
    /// containers give null.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue value ? (value.TryGetValue<string>(out var text) ? text : value.GetValueKind() is JsonValueKind.Number ? value.ToJsonString() : null) : null;
    private static IEnumerable<TestStep> Steps(IEnumerable<TestStep> steps) { foreach (var step in steps) { yield return step; foreach (var nested in Steps(step.Steps.Concat(step.Else).Concat(step.Parallel))) yield return nested; } }
}
