/*
 * Converts test scenarios between YAML and the model and checks them for structural errors. Parse
 * and Serialize share camel-case naming and the same converters, so JsonElement fields travel
 * through YAML as plain values. Validate parses first and then walks every step, collecting
 * messages instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.Converters;
using YamlDotNet.Serialization.NamingConventions;

namespace DRALALIN.Automation;

public static class ScenarioSerializer
{
    /// <summary>
    /// Unquoted scalars are typed by their content, so 100 reads as a number and true as a boolean
    /// when they land in untyped fields.
    /// </summary>
    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .WithTypeConverter(new DateTimeOffsetConverter())
        .WithTypeConverter(new ScenarioJsonValueConverter())
        .WithAttemptingUnquotedStringTypeDeserialization()
        .Build();

    /// <summary>
    /// Null properties are left out of the emitted YAML.
    /// </summary>
    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .WithTypeConverter(new DateTimeOffsetConverter())
        .WithTypeConverter(new ScenarioJsonValueConverter())
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .Build();

    /// <summary>
    /// Blank input and a document that deserializes to null both raise InvalidDataException.
    /// </summary>
    public static TestScenario Parse(string yaml) => string.IsNullOrWhiteSpace(yaml)
        ? throw new InvalidDataException("测试用例 YAML 不能为空")
        : Deserializer.Deserialize<TestScenario>(yaml) ?? throw new InvalidDataException("无法解析测试用例 YAML");

    public static string Serialize(TestScenario scenario) => Serializer.Serialize(scenario);

    public static ValidationResult Validate(string yaml)
    {
        var result = new ValidationResult();
        try
        {
            var scenario = Parse(yaml);
            result.Scenario = scenario;
            if (scenario.SchemaVersion is not (1 or 2)) result.Errors.Add($"不支持 schemaVersion {scenario.SchemaVersion}，当前仅支持 1 或 2");
            if (string.IsNullOrWhiteSpace(scenario.Name)) result.Errors.Add("测试用例名称不能为空");
            if (scenario.Steps.Count == 0) result.Errors.Add("测试用例至少需要一个步骤");
            // One id set is shared by main and finally steps at every nesting depth, so ids must
            // be unique across the whole scenario, ignoring case.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ValidateSteps(scenario.Steps, ids, result);
            ValidateSteps(scenario.Finally, ids, result);
        }
        catch (Exception exception)
        {
            // Any failure becomes a single message with the innermost cause appended, and Scenario
            // then stays unset.
            result.Errors.Add(exception.InnerException is null ? exception.Message : exception.Message + ": " + exception.GetBaseException().Message);
        }
        return result;
    }

    private static void ValidateSteps(IEnumerable<TestStep> steps, HashSet<string> ids, ValidationResult result)
    {
        foreach (var step in steps)
        {
            if (string.IsNullOrWhiteSpace(step.Id)) result.Errors.Add("步骤 ID 不能为空");
            else if (!ids.Add(step.Id)) result.Errors.Add("步骤 ID 重复：" + step.Id);
            // A step may omit action only when it groups child steps.
            if (string.IsNullOrWhiteSpace(step.Action) && step.Parallel.Count == 0 && step.Steps.Count == 0 && step.Else.Count == 0) result.Errors.Add("步骤 " + step.Id + " 缺少 action");
            // Limits are 100 ms to one hour and 0 to 10 retries, and any retries also require an
            // action the policy reports as idempotent.
            if (step.TimeoutMs is < 100 or > 3600000) result.Errors.Add("步骤 " + step.Id + " timeoutMs 必须在 100 到 3600000 之间");
            if (step.Retries is < 0 or > 10) result.Errors.Add("步骤 " + step.Id + " retries 必须在 0 到 10 之间");
            else if (step.Retries > 0 && !AutomationActionPolicy.IsIdempotent(step.Action)) result.Errors.Add($"步骤 {step.Id} 的非幂等动作 {step.Action} 不允许配置 retries");
            ValidateSteps(step.Steps, ids, result);
            ValidateSteps(step.Else, ids, result);
            ValidateSteps(step.Parallel, ids, result);
        }
    }
}

internal sealed class ScenarioJsonValueConverter : IYamlTypeConverter
{
    public bool Accepts(Type type) => type == typeof(JsonElement) || type == typeof(JsonElement?);
    /// <summary>
    /// Reads the YAML node as generic objects and converts them to a JsonElement, so these fields
    /// accept any YAML structure.
    /// </summary>
    public object ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer) => JsonSerializer.SerializeToElement(rootDeserializer(typeof(object)));
    public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer) => serializer(value is JsonElement element ? ToPlain(element) : null);
    /// <summary>
    /// Inverse mapping for writing: integers that fit in a long stay integers, other numbers become
    /// double, and null or undefined give null.
    /// </summary>
    private static object? ToPlain(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.EnumerateObject().ToDictionary(pair => pair.Name, pair => ToPlain(pair.Value)),
        JsonValueKind.Array => value.EnumerateArray().Select(ToPlain).ToArray(),
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt64(out var integer) ? integer : value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
}
