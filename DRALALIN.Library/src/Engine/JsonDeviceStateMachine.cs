/*
 * Keeps a fixed set of typed JSON scalar fields and applies write commands parsed from raw UTF-8
 * payloads. Every state change, receipt and report happens under one lock. Each executed command
 * is stored as a receipt keyed by its JSON-RPC id, or by the payload's SHA-256 when there is no
 * id, so a resent identical payload returns DUPLICATE and a changed one is refused. A checkpoint
 * carries state plus retired ids and hashes into a fresh runtime, and RestoreCheckpoint must run
 * before any Execute. CaptureReport needs the id of the latest executed command, and the request
 * class validates the parameters for that report call.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DRALALIN.Automation;

namespace DRALALIN.Engine;

/// <summary>Deterministic typed JSON device runtime; all state transitions and single-writer idempotency are serialized.</summary>
public sealed class JsonDeviceStateMachine
{
    /// <summary>
    /// Bounds live receipts plus retired ids plus retired hashes together; Execute and
    /// RestoreCheckpoint both check this sum.
    /// </summary>
    public const int ReceiptCapacity = 256;
    public const int MaxPayloadBytes = 65536;

    /// <summary>
    /// Guards every mutable field below; Execute parses outside it and takes it only for lookups
    /// and mutation.
    /// </summary>
    readonly object _gate = new();
    private readonly TimeProvider _clock;
    /// <summary>
    /// The key set is fixed at construction; Execute and RestoreCheckpoint only replace values for
    /// existing keys.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _state;
    /// <summary>
    /// Keys are "id:" plus the JSON-RPC id text, or "sha:" plus the lowercase payload hash when the
    /// id is absent or blank.
    /// </summary>
    private readonly Dictionary<string, JsonDeviceCommandResult> _receipts = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled only by RestoreCheckpoint; ids block commands that had ids, hashes block id-less
    /// commands by exact payload bytes.
    /// </summary>
    private readonly HashSet<string> _retiredRequestIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _retiredRequestHashes = new(StringComparer.Ordinal);
    private readonly string? _clientId;
    /// <summary>
    /// Falls back to _clientId, so checkpoints carry the device client id unless a separate one is
    /// given.
    /// </summary>
    private readonly string _checkpointClientId;
    public string Format { get; }
    private long _executionCount;
    private string _stateOrigin = "INITIAL_CONFIGURATION";
    private DateTimeOffset? _restoredAt;
    /// <summary>
    /// Baseline for executionsSinceRestore; for example, restoring at 10 and then executing twice
    /// reports 12 - 10 = 2.
    /// </summary>
    private long _restoredExecutionCount;

    public JsonDeviceStateMachine(JsonDeviceDefinition definition, string? clientId = null, string? checkpointClientId = null)
        : this(definition, clientId, checkpointClientId, RuntimeClock.System)
    {
    }

    internal JsonDeviceStateMachine(JsonDeviceDefinition definition, string? clientId, string? checkpointClientId, TimeProvider clock)
    {
        _clock = clock;
        JsonDeviceDefinition.Validate(definition);
        Format = definition.Format;
        _clientId = clientId is null ? null : JsonDeviceReportEncoding.RequireClientId(clientId);
        _checkpointClientId = checkpointClientId ?? _clientId!;
        // Clone detaches each element from the definition's documents so the state stays readable
        // after those are disposed.
        _state = definition.InitialState.ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal);
    }

    public object Snapshot
    {
        get
        {
            lock (_gate)
            {
                // values is a new dictionary, so callers cannot change _state through it; before
                // any restore executionsSinceRestore equals executionCount.
                return new
                {
                    values = new Dictionary<string, JsonElement>(_state),
                    executionCount = _executionCount,
                    stateOrigin = _stateOrigin,
                    restoredAt = _restoredAt,
                    executionsSinceRestore = _executionCount - _restoredExecutionCount
                };
            }
        }
    }

    /// <summary>Captures current state plus every terminal JSON-RPC id and raw request hash, including ids already retired by prior restores.</summary>
    public JsonDeviceCheckpoint ExportCheckpoint(string sessionId)
    {
        // Receipts with an id go to the id list and id-less receipts go to the hash list; for
        // example, retired {a}, receipt "b" and an id-less receipt with hash h export ids [a, b]
        // and hashes [h].
        lock (_gate) return new JsonDeviceCheckpoint
        {
            SessionId = sessionId,
            ClientId = _checkpointClientId,
            Format = Format,
            Values = _state.ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal),
            HistoricalExecutionCount = _executionCount,
            CapturedAt = _clock.GetUtcNow(),
            RetiredRequestIds = _retiredRequestIds.Concat(_receipts.Values.Where(receipt => !string.IsNullOrWhiteSpace(receipt.RequestId)).Select(receipt => receipt.RequestId!)).Distinct(StringComparer.Ordinal).ToList(),
            RetiredRequestHashes = _retiredRequestHashes.Concat(_receipts.Values.Where(receipt => string.IsNullOrWhiteSpace(receipt.RequestId)).Select(receipt => receipt.RequestSha256)).Distinct(StringComparer.Ordinal).ToList()
        };
    }

    public void RestoreCheckpoint(string sessionId, JsonDeviceCheckpoint checkpoint)
    {
        lock (_gate)
        {
            // Restore is allowed at most once and only before any command, because a set
            // _restoredAt also blocks it.
            if (_executionCount != 0 || _receipts.Count != 0 || _restoredAt is not null)
            {
                throw new EngineException("JSON_DEVICE_RESTORE_NOT_FRESH", "Restore is limited to a fresh, disconnected runtime before any execution.");
            }
            // Equal counts plus every checkpoint key found with the same scalar kind means the key
            // sets match exactly. A null Values fails the count test. CapturedAt may be at most
            // one minute ahead of the clock.
            if (checkpoint.SchemaVersion != "dralalin-json-device-checkpoint-1.0" || checkpoint.SessionId != sessionId ||
                checkpoint.ClientId != _checkpointClientId || checkpoint.Format != Format ||
                checkpoint.HistoricalExecutionCount < 0 || checkpoint.CapturedAt == default ||
                checkpoint.CapturedAt > _clock.GetUtcNow().AddMinutes(1) ||
                checkpoint.Values?.Count != _state.Count ||
                checkpoint.Values.Any(pair => !_state.TryGetValue(pair.Key, out var previous) || ScalarKind(pair.Value) != ScalarKind(previous)) ||
                checkpoint.RetiredRequestIds is null || checkpoint.RetiredRequestHashes is null ||
                checkpoint.RetiredRequestIds.Count + checkpoint.RetiredRequestHashes.Count > ReceiptCapacity ||
                checkpoint.RetiredRequestIds.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 1024) ||
                checkpoint.RetiredRequestHashes.Any(hash => hash is null || hash.Length != 64 || hash.Any(character => !Uri.IsHexDigit(character))) ||
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(checkpoint, DRALALINJson.Options).Length > MaxPayloadBytes)
            {
                throw new EngineException("JSON_DEVICE_CHECKPOINT_INVALID", "Checkpoint identity, format, field set, scalar types or limits do not match the preserved device.");
            }
            // Only values are replaced; the key set fixed at construction is unchanged.
            foreach (var pair in checkpoint.Values) _state[pair.Key] = pair.Value.Clone();
            // Setting both counters makes executionsSinceRestore start at zero while
            // executionCount continues from the historical total.
            _executionCount = _restoredExecutionCount = checkpoint.HistoricalExecutionCount;
            _retiredRequestIds.UnionWith(checkpoint.RetiredRequestIds);
            // Lowercased because request hashes are computed in lowercase, while checkpoint hashes
            // may use either case.
            _retiredRequestHashes.UnionWith(checkpoint.RetiredRequestHashes.Select(hash => hash.ToLowerInvariant()));
            _restoredAt = _clock.GetUtcNow();
            _stateOrigin = "RESTORED_CHECKPOINT";
        }
    }

    public JsonDeviceCommandResult Execute(byte[] payload)
    {
        // The size is checked before parsing so oversized input is never tokenized; malformed JSON
        // fails in JsonDocument.Parse rather than with an EngineException.
        if (payload.Length > MaxPayloadBytes) throw new EngineException("JSON_DEVICE_PAYLOAD_LIMIT", "JSON device payload exceeds 65536 bytes.");
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        // JSON-RPC property names and method values are case-sensitive. Do not use
        // case-insensitive lookup or conversion here.
        JsonElement rpcId = default, method = default;
        var hasId = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("id", out rpcId);
        // For a string id this is its value and for a number its raw text, so id 7 and id "7" both
        // become "7" and share one receipt key.
        var idText = hasId ? rpcId.ToString() : null;
        var hasMethod = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("method", out method);
        // When method is present it must be exactly thing.service.property.set with a number or
        // string id whose text is not blank. ALINK_JSON always requires method. Other formats
        // accept a bare object with no id.
        if ((hasMethod && (method.ValueKind != JsonValueKind.String || method.GetString() != "thing.service.property.set" || rpcId.ValueKind is not JsonValueKind.Number and not JsonValueKind.String || string.IsNullOrWhiteSpace(idText))) ||
            (Format == "ALINK_JSON" && !hasMethod))
        {
            throw new EngineException("JSON_DEVICE_COMMAND_UNSUPPORTED", "JSON device supports correlated thing.service.property.set commands only.");
        }
        string? correlationId = null;
        // Read from sys.ext in every format, even without a method, and later added to the reply's
        // sys.ext.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("sys", out var sys) && sys.ValueKind == JsonValueKind.Object && sys.TryGetProperty("ext", out var ext) && ext.ValueKind == JsonValueKind.Object && ext.TryGetProperty("correlationId", out var extCorrelation))
        {
            if (extCorrelation.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(extCorrelation.GetString()))
                throw new EngineException("JSON_DEVICE_COMMAND_INVALID", "Independent correlationId must be a nonempty string.");
            correlationId = extCorrelation.GetString();
        }
        // Fields come from params when present, otherwise from the root object itself.
        var values = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("params", out var explicitParams) ? explicitParams : root;
        var commandMetadata = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Metadata is collected only for method-style commands, from sys.ext and from params but
        // never from root fields; both sources share one dictionary, so a name in both must agree.
        if (method.ValueKind == JsonValueKind.String)
        {
            if (root.TryGetProperty("sys", out var sysElement) && sysElement.ValueKind == JsonValueKind.Object && sysElement.TryGetProperty("ext", out var sysExtElement) && sysExtElement.ValueKind == JsonValueKind.Object)
                ReadCommandMetadata(sysExtElement, idText, commandMetadata);
            if (!values.Equals(root) && values.ValueKind == JsonValueKind.Object)
                ReadCommandMetadata(values, idText, commandMetadata);
        }
        var entries = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // For example [{"id":"temp","value":21}] yields temp = 21; other item properties are
        // ignored and a repeated id is rejected.
        if (Format == "JSON_ARRAY")
        {
            if (values.ValueKind != JsonValueKind.Array) throw new EngineException("JSON_DEVICE_COMMAND_INVALID", "JSON_ARRAY values must be an array of id/value items.");
            foreach (var item in values.EnumerateArray())
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("id", out var key) || key.ValueKind != JsonValueKind.String || !item.TryGetProperty("value", out var value) || !entries.TryAdd(key.GetString()!, value.Clone()))
                    throw new EngineException("JSON_DEVICE_COMMAND_INVALID", "JSON_ARRAY has an invalid or repeated id/value item.");
        }
        else
        {
            if (values.ValueKind != JsonValueKind.Object) throw new EngineException("JSON_DEVICE_COMMAND_INVALID", "JSON device values must be an object.");
            foreach (var property in values.EnumerateObject())
            {
                // Root-level id, method and version are skipped as envelope fields, and metadata
                // names inside params are skipped for method commands. ALINK_JSON unwraps
                // {"temp":{"value":21}} to 21. TryAdd catches names repeated within the JSON
                // object.
                if ((!values.Equals(root) || property.Name is not "id" and not "method" and not "version") &&
                    (method.ValueKind != JsonValueKind.String || values.Equals(root) || !IsCommandMetadata(property.Name)) &&
                    !entries.TryAdd(property.Name, Format == "ALINK_JSON" && property.Value.ValueKind == JsonValueKind.Object && property.Value.TryGetProperty("value", out var wrapped) ? wrapped.Clone() : property.Value.Clone()))
                    throw new EngineException("JSON_DEVICE_COMMAND_INVALID", "Repeated JSON command field.");
            }
        }
        // The hash covers the exact bytes, so whitespace or key-order differences give a different
        // hash and a different identity for id-less commands.
        var requestSha256 = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
        var identityKey = string.IsNullOrWhiteSpace(idText) ? "sha:" + requestSha256 : "id:" + idText;
        lock (_gate)
        {
            // Checked under the lock against the fixed state keys so a metadata name never shadows
            // a device field.
            if (commandMetadata.Keys.Any(_state.ContainsKey)) throw new EngineException("JSON_DEVICE_COMMAND_INVALID", "Command metadata conflicts with a configured state field.");
            // An id-bearing command is blocked if either its id or its exact bytes were retired by
            // a restore.
            if ((idText is not null && _retiredRequestIds.Contains(idText)) || _retiredRequestHashes.Contains(requestSha256))
            {
                throw new EngineException("JSON_DEVICE_RESTORED_COMMAND_REPLAY_BLOCKED", "This command belongs to a restored historical checkpoint; it cannot be executed or replied to again.");
            }
            if (_receipts.TryGetValue(identityKey, out var receipt))
            {
                if (receipt.RequestSha256 != requestSha256) throw new EngineException("JSON_DEVICE_REQUEST_CONFLICT", "Command id is already bound to different bytes.");
                // A resent identical command returns the stored receipt and reply bytes without
                // changing state or the execution count.
                return receipt with { Status = "DUPLICATE" };
            }
            // Checked after the duplicate lookup, so duplicates still answer when full; for
            // example, 250 retired entries plus 6 receipts reject every new command.
            if (_receipts.Count + _retiredRequestIds.Count + _retiredRequestHashes.Count >= ReceiptCapacity)
            {
                throw new EngineException("JSON_DEVICE_RECEIPT_OVERFLOW", "Device receipt capacity exhausted; create a new batch session.");
            }
            // Every field must already exist with the same ScalarKind; for example, a number field
            // rejects "21" as a string.
            if (entries.Count == 0 || entries.Any(pair => !_state.TryGetValue(pair.Key, out var previous) || ScalarKind(previous) != ScalarKind(pair.Value)))
                throw new EngineException("JSON_DEVICE_WRITE_REJECTED", "Command has unknown fields, incompatible types or no state values.");
            // Shallow copies taken before and after the write let the receipt show exactly which
            // values changed.
            var before = new Dictionary<string, JsonElement>(_state);
            foreach (var pair in entries) _state[pair.Key] = pair.Value;
            _executionCount++;
            _stateOrigin = "COMMAND_EXECUTED";
            var after = new Dictionary<string, JsonElement>(_state);
            // The id is echoed as the original JSON element, so a number id stays a number in the
            // reply even though the receipt key uses text.
            var response = new Dictionary<string, object?> { ["id"] = idText is null ? null : rpcId.Clone(), ["code"] = 200, ["message"] = "success", ["requestSha256"] = requestSha256, ["data"] = entries, ["executionCount"] = _executionCount };
            if (method.ValueKind == JsonValueKind.String)
                response.Add("method", "thing.service.property.set.reply");
            // Added after the metadata conflict check, so correlationId appears in the reply's
            // sys.ext only.
            if (correlationId is not null) commandMetadata.Add("correlationId", JsonSerializer.SerializeToElement(correlationId));
            if (commandMetadata.Count > 0) response.Add("sys", new { ext = commandMetadata });
            if (_clientId is not null) response.Add("clientId", _clientId);
            var responsePayload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(response, DRALALINJson.Options);
            // Stamped with local time, like reportedAt in CaptureReport.
            var result = new JsonDeviceCommandResult(idText, requestSha256, "EXECUTED", _executionCount, before, after, responsePayload, _clock.GetLocalNow()) { CorrelationId = correlationId };
            _receipts.Add(identityKey, result);
            return result;
        }
    }

    static bool IsCommandMetadata(string name) => name is "needResponse" or "ruleActionId" or "commandId" or "integrationContractVersion"
        or "ruleExecutionId" or "traceId" or "causationId" or "causationDepth";
    /// <summary>
    /// needResponse must be a boolean, causationDepth a non-negative Int32, and the others
    /// non-blank strings. commandId must equal the JSON-RPC id text. Names repeated within one
    /// source, or differing in kind or text across sources (traceId "t1" in sys.ext and "t2" in
    /// params), are rejected.
    /// </summary>
    static void ReadCommandMetadata(JsonElement source, string? requestId, Dictionary<string, JsonElement> metadata)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in source.EnumerateObject())
        {
            if (!IsCommandMetadata(property.Name)) continue;
            var valid = property.Name switch
            {
                "needResponse" => property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                "causationDepth" => property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var depth) && depth >= 0,
                _ => property.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.Value.GetString())
            };
            // valid is tested first, so GetString on commandId only runs on a string.
            if (!valid || !names.Add(property.Name) || (property.Name == "commandId" && property.Value.GetString() != requestId) ||
                (metadata.TryGetValue(property.Name, out var previous) && (previous.ValueKind != property.Value.ValueKind || previous.ToString() != property.Value.ToString())))
                throw new EngineException("JSON_DEVICE_COMMAND_INVALID", "Command metadata has an invalid type, duplicate field or conflicting identity/value.");
            metadata[property.Name] = property.Value.Clone();
        }
    }

    public JsonDeviceStateReport CaptureReport(string commandId, string reportId)
    {
        lock (_gate)
        {
            // Only id-keyed receipts are searched, so id-less commands cannot be reported; after a
            // restore a new command must run first.
            if (!_receipts.TryGetValue("id:" + commandId, out var receipt))
                throw new EngineException("JSON_DEVICE_REPORT_COMMAND_NOT_EXECUTED", "Report requires a command actually executed by this device.");
            // A duplicate does not raise the count, so the latest command stays reportable after
            // resends.
            if (receipt.ExecutionCount != _executionCount)
                throw new EngineException("JSON_DEVICE_REPORT_COMMAND_STALE", "A later command has changed the device state; report the latest command.");
            var reportedAt = _clock.GetLocalNow();
            // Encodes the whole current state, not only the fields the command wrote.
            var payload = JsonDeviceReportEncoding.Encode(Format, _state, reportId, _clientId);
            if (payload.Length > MaxPayloadBytes) throw new EngineException("JSON_DEVICE_PAYLOAD_LIMIT", "Device state report exceeds 65536 bytes.");
            return new JsonDeviceStateReport(Format, receipt.RequestSha256, receipt.ExecutionCount, receipt.ExecutedAt, reportedAt, payload);
        }
    }

    /// <summary>
    /// Maps kinds to names so booleans match regardless of true or false, and every non-scalar kind
    /// maps to "invalid".
    /// </summary>
    static string ScalarKind(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True or JsonValueKind.False => "boolean",
        JsonValueKind.Number => "number",
        JsonValueKind.String => "string",
        _ => "invalid"
    };
}

public sealed class JsonDeviceStateReportRequest
{
    public const string ContractVersion = "2026.10.06-1";
    public string SessionId { get; init; } = string.Empty;
    public string BatchId { get; init; } = string.Empty;
    public string CommandId { get; init; } = string.Empty;
    public string ReportId { get; init; } = string.Empty;
    public string Route { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 1 when omitted; Parse allows only 0 to 2.
    /// </summary>
    public int Qos { get; init; } = 1;

    public static JsonDeviceStateReportRequest Parse(JsonElement parameters)
    {
        RpcParameterValidator.Validate("device.state.report", parameters);
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Repeated property names are rejected before deserialization, so no single value among
        // the copies is picked.
        if (parameters.EnumerateObject().Any(property => !names.Add(property.Name)))
            throw new EngineException("REQUEST_INVALID", "Report request contains repeated fields.");
        var value = DRALALINJson.DeserializeStrict<JsonDeviceStateReportRequest>(parameters, "device.state.report")
            ?? throw new EngineException("REQUEST_INVALID", "Report request is required.");
        // Route must be non-null and at most 2048 characters but may be empty.
        if (string.IsNullOrWhiteSpace(value.SessionId) || value.SessionId.Length > 256 ||
            !SoldebexNaming.IsValidIdentifier(value.BatchId) || value.BatchId.Length > 256 ||
            !IsValidCommandId(value.CommandId) ||
            !SoldebexNaming.IsValidIdentifier(value.ReportId) || value.ReportId.Length > 256 ||
            value.Route is null || value.Route.Length > 2048 || value.Qos is < 0 or > 2)
            throw new EngineException("REQUEST_INVALID", "Report needs a session, Soldebex_ batch/report identifiers, a Soldebex_ or UUID command identifier, a route and QoS 0-2.");
        return value;
    }

    /// <summary>
    /// Accepts a valid Soldebex identifier of up to 256 characters, a 32-digit GUID without
    /// hyphens, or a 36-character hyphenated GUID, which can match JSON-RPC ids as CaptureReport
    /// looks them up.
    /// </summary>
    private static bool IsValidCommandId(string? value) =>
        (value is { Length: <= 256 } && SoldebexNaming.IsValidIdentifier(value)) ||
        (value is { Length: 32 } && Guid.TryParseExact(value, "N", out _)) ||
        (value is { Length: 36 } && Guid.TryParseExact(value, "D", out _));
}
