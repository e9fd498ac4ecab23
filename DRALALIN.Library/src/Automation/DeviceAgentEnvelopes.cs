/*
 * Builds JSON-Schema-shaped descriptions of device agent request inputs and defines the records
 * the agent keeps around each request, plus the rule for whether a crashed runtime may restart.
 * GetAll asks GetSchema for each operation name, and GetSchema composes schemas from StringSchema,
 * ObjectSchema, RunContextSchema and TypeSchema, which reflects over CLR types. The schemas are
 * anonymous objects, so their member names become the schema keywords when serialized. The
 * envelope, lease and checkpoint classes hold data only. DeviceAgentRecoveryPolicy.Evaluate turns
 * a prior crash count and an operation name into a restart decision.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

public static class DeviceAgentSchemaCatalog
{
    /// <summary>
    /// Keys are sorted ordinally, so the map has a stable order for the same operation set; a
    /// duplicate name in the source list would make ToDictionary throw.
    /// </summary>
    public static IReadOnlyDictionary<string, object> GetAll()
        => DeviceAgentOperations.All
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToDictionary(value => value, GetSchema, StringComparer.Ordinal);

    public static object GetSchema(string operation)
    {
        // prepare has its own shape with no agentId, so it returns before the common fields are
        // built.
        if (operation == "prepare")
        {
            var properties = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["requestId"] = StringSchema(),
                ["stageId"] = StringSchema(),
                ["runContext"] = RunContextSchema(),
                ["captureContractPath"] = StringSchema(),
                ["cloneSessionId"] = StringSchema(),
                ["sessionDefinition"] = TypeSchema(typeof(SessionDefinition)),
                ["passwordEnvironmentVariable"] = StringSchema(),
                ["evidenceRoot"] = StringSchema(),
                ["formalMode"] = new { type = "boolean" }
            };
            // The oneOf pair makes cloneSessionId and sessionDefinition mutually exclusive and
            // demands exactly one: a request with both, or with neither, fails validation.
            return new
            {
                type = "object",
                properties,
                required = new[] { "requestId", "stageId", "runContext", "captureContractPath" },
                oneOf = new object[]
                {
                    new { required = new[] { "cloneSessionId" }, not = new { required = new[] { "sessionDefinition" } } },
                    new { required = new[] { "sessionDefinition" }, not = new { required = new[] { "cloneSessionId" } } }
                },
                additionalProperties = false
            };
        }

        // Every non-prepare operation starts from these three required identifiers; names not
        // matched below, including unknown ones, end with only these fields.
        var common = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["agentId"] = StringSchema(),
            ["requestId"] = StringSchema(),
            ["stageId"] = StringSchema()
        };
        if (operation == "publish")
        {
            common["route"] = StringSchema();
            // Unlike StringSchema this sets no minLength, so an empty payload string is allowed.
            common["payload"] = new { type = "string" };
            common["format"] = new { type = "string", @enum = new[] { "Text", "Hex" } };
            // qos accepts only 0, 1 or 2, and intervalMs is bounded to 0 through 60000.
            common["qos"] = new { type = "integer", minimum = 0, maximum = 2 };
            common["retain"] = new { type = "boolean" };
            common["chunks"] = new { type = "array", minItems = 1, items = StringSchema() };
            common["intervalMs"] = new { type = "integer", minimum = 0, maximum = 60000 };
        }
        else if (operation == "waitDownlink")
        {
            common["route"] = StringSchema();
            // Each matcher needs all three keys; the literal true for expected accepts any JSON
            // value there.
            common["matchers"] = new
            {
                type = "array",
                minItems = 1,
                items = ObjectSchema(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["selector"] = StringSchema(),
                    ["operator"] = StringSchema(),
                    ["expected"] = true
                }, new[] { "selector", "operator", "expected" })
            };
        }

        // payload and chunks stay out of required here because the oneOf below decides which of
        // them must appear.
        var required = operation switch
        {
            "publish" => new[] { "agentId", "requestId", "stageId", "route" },
            "waitDownlink" => new[] { "agentId", "requestId", "stageId", "route", "matchers" },
            _ => new[] { "agentId", "requestId", "stageId" }
        };
        if (operation == "publish")
        {
            // Same exclusive pattern as prepare: a publish with payload "x" and no chunks passes,
            // while one carrying both fails.
            return new
            {
                type = "object",
                properties = common,
                required,
                oneOf = new object[]
                {
                    new
                    {
                        required = new[] { "payload" },
                        not = new { required = new[] { "chunks" } }
                    },
                    new
                    {
                        required = new[] { "chunks" },
                        not = new { required = new[] { "payload" } }
                    }
                },
                additionalProperties = false
            };
        }

        // Everything except publish ends here as a closed object with no oneOf.
        return ObjectSchema(common, required);
    }

    private static object RunContextSchema()
    {
        // Each public DeviceRunContext property becomes a camel-cased, non-empty string field.
        var properties = typeof(DeviceRunContext).GetProperties()
            .ToDictionary(property => JsonNamingPolicy.CamelCase.ConvertName(property.Name), _ => StringSchema(), StringComparer.Ordinal);
        // batchId is set after the reflected entries, so it replaces any schema they gave it with
        // a prefix pattern and no minLength; the required list is built afterwards, so batchId is
        // always required.
        properties["batchId"] = new { type = "string", pattern = "^Soldebex_" };
        return ObjectSchema(properties, properties.Keys.ToArray());
    }

    private static object TypeSchema(Type type)
    {
        // Nullable value types are unwrapped first, so int? maps the same as int.
        type = Nullable.GetUnderlyingType(type) ?? type;
        // Returning true accepts any JSON value for a JsonElement property.
        if (type == typeof(JsonElement)) return true;
        // Enums map to a non-empty string, with no list of allowed names.
        if (type == typeof(string) || type.IsEnum) return StringSchema();
        if (type == typeof(bool)) return new { type = "boolean" };
        if (type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long) ||
            type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong))
            return new { type = "integer" };
        if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && type != typeof(string))
        {
            // Arrays use their element type and other enumerables their first generic argument; a
            // non-generic enumerable falls back to object, which yields an empty closed object.
            var item = type.IsArray ? type.GetElementType() : type.GetGenericArguments().FirstOrDefault() ?? typeof(object);
            return new { type = "array", items = TypeSchema(item!) };
        }
        // Only read-write properties appear, and none are required, so a nested object may omit
        // any field but may not add unknown ones.
        return ObjectSchema(type.GetProperties()
            .Where(property => property.CanRead && property.CanWrite)
            .ToDictionary(property => JsonNamingPolicy.CamelCase.ConvertName(property.Name), property => TypeSchema(property.PropertyType), StringComparer.Ordinal), Array.Empty<string>());
    }

    private static object ObjectSchema(IReadOnlyDictionary<string, object> properties, IReadOnlyList<string> required)
        => new { type = "object", properties, required, additionalProperties = false };

    /// <summary>
    /// Shared schema for identifiers and paths: present strings must hold at least one character.
    /// </summary>
    private static object StringSchema() => new { type = "string", minLength = 1 };
}

/// <summary>
/// Identity fields are init-only while Status, FinishedAt, DurationMs, Output and the error fields
/// stay settable, so an envelope can be created at the start of a request and completed afterwards.
/// </summary>
public sealed class DeviceAgentEnvelope
{
    public required string AgentId { get; init; }
    public required string RequestId { get; init; }
    public required string RequestSha256 { get; init; }
    public required string Operation { get; init; }
    public required string Status { get; set; }
    public required DeviceRunContext RunContext { get; init; }
    public required string ContextSha256 { get; init; }
    public required CaptureStage Stage { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public required DateTimeOffset FinishedAt { get; set; }
    public required long DurationMs { get; set; }
    public object? Input { get; init; }
    public object? Output { get; set; }
    public required string CorrelationId { get; init; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string EvidenceContractVersion { get; init; } = "3.0";
    public List<string> DiagnosticRefs { get; init; } = new();
    public List<string> EvidenceFiles { get; init; } = new();
}

/// <summary>
/// Identity, process and pipe fields are fixed at creation; the resource counts and the release
/// fields can be updated later on the same snapshot.
/// </summary>
public sealed class AgentLeaseSnapshot
{
    public required string LeaseId { get; init; }
    public required string AgentId { get; init; }
    public required string BatchId { get; init; }
    public required string ScenarioId { get; init; }
    public required int RuntimePid { get; init; }
    public int? OwnerPid { get; init; }
    public required string RuntimePipe { get; init; }
    public required string SessionId { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ReleasedAt { get; set; }
    public DateTimeOffset? LastVerifiedAt { get; set; }
    public int ConnectionCount { get; set; }
    public int SubscriptionCount { get; set; }
    public int WaiterCount { get; set; }
    public int SchedulerCount { get; set; }
    public bool Released { get; set; }
}

/// <summary>
/// Every property is settable with non-null defaults, so an empty checkpoint is a complete object
/// whose fields are filled in step by step.
/// </summary>
public sealed class DeviceAgentCheckpoint
{
    public DeviceAgentState State { get; set; }
    public string EvidenceContractVersion { get; set; } = "3.0";
    public string AgentId { get; set; } = string.Empty;
    public DeviceRunContext RunContext { get; set; } = new();
    public string ContextSha256 { get; set; } = string.Empty;
    public string CaptureContractSha256 { get; set; } = string.Empty;
    public string CaptureContractPath { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string LeaseId { get; set; } = string.Empty;
    public string? CloneSessionId { get; set; }
    public SessionDefinition? SessionDefinition { get; set; }
    public string? PasswordEnvironmentVariable { get; set; }
    public long ConnectionGeneration { get; set; }
    public long DisconnectedGeneration { get; set; }
    public long LastReconnectGeneration { get; set; }
    public OriginalPublishCheckpoint? OriginalPublish { get; set; }
    public bool RuntimeOwnershipConfirmed { get; set; }
    public int RuntimeCrashCount { get; set; }
    public string? RecoveryBlockCode { get; set; }
    public string? RecoveryDiagnosticRef { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Describes a publish by its settings, a payload hash and byte length, and optionally its chunks
/// as Base64 text, with BytesAvailable recording whether those bytes are present.
/// </summary>
public sealed class OriginalPublishCheckpoint
{
    public string Route { get; set; } = string.Empty;
    public string Format { get; set; } = "Text";
    public int Qos { get; set; }
    public bool Retain { get; set; }
    public int IntervalMs { get; set; }
    public string PayloadSha256 { get; set; } = string.Empty;
    public int ByteLength { get; set; }
    public bool BytesAvailable { get; set; }
    public List<string> ChunkBase64 { get; set; } = new();
}

/// <summary>
/// Result of Evaluate: whether a restart may happen, the updated crash count, and the status and
/// code to report.
/// </summary>
public sealed record RuntimeRecoveryDecision(
    bool RestartAllowed,
    int CrashCount,
    string Status,
    string? Code);

public static class DeviceAgentRecoveryPolicy
{
    public static RuntimeRecoveryDecision Evaluate(int previousCrashCount, string operation)
    {
        // checked makes a count of int.MaxValue throw OverflowException rather than wrap to a
        // negative number.
        var current = checked(previousCrashCount + 1);
        // The crash limit is tested before idempotency: previous 1 gives current 2 and is blocked
        // with INFRA_CRASH whatever the operation.
        if (current >= 2)
            return new(false, current, "BLOCKED", "INFRA_CRASH");
        // At previous 0 (current 1) only an idempotent operation is restarted; any other is
        // blocked, since repeating it could apply its effect twice.
        if (!DeviceAgentOperations.IsIdempotent(operation))
            return new(false, current, "BLOCKED", "AMBIGUOUS_SIDE_EFFECT");
        // The returned count of 1 fed back after a second crash reaches the limit above, so a
        // runtime is restarted at most once.
        return new(true, current, "RECOVERING", "RUNTIME_RESTART_ONCE");
    }
}
