/*
 * Defines the result of a JSON device command, a checkpoint of observed device state, and the
 * encoding of state values into UTF-8 JSON reports. Encode shapes the same values into one of
 * three layouts chosen by format. When a client id is given, Encode validates it with
 * RequireClientId and writes it into the report.
 */
using System.Text.Json;

namespace DRALALIN.Engine;

public sealed record JsonDeviceCommandResult(
    string RequestId,
    string RequestSha256,
    string Status,
    long ExecutionCount,
    IReadOnlyDictionary<string, JsonElement> Before,
    IReadOnlyDictionary<string, JsonElement> After,
    byte[] Response,
    DateTimeOffset ExecutedAt)
{
    public string? CorrelationId { get; init; }
}

/// <summary>
/// Captures state values together with retired request ids and hashes. ValueSource and
/// IsCommandExecutionEvidence are fixed, marking the snapshot as observed state rather than proof
/// that a command ran.
/// </summary>
public sealed class JsonDeviceCheckpoint
{
    public string SchemaVersion { get; set; } =
        "dralalin-json-device-checkpoint-1.0";
    public string SessionId { get; set; } = string.Empty;
    public string Format { get; set; } = "JSON";
    public string? ClientId { get; set; }
    public Dictionary<string, JsonElement> Values { get; set; } =
        new(StringComparer.Ordinal);
    public long HistoricalExecutionCount { get; set; }
    public List<string> RetiredRequestIds { get; set; } = [];
    public List<string> RetiredRequestHashes { get; set; } = [];
    public DateTimeOffset CapturedAt { get; set; }
    public string ValueSource => "OBSERVED_DEVICE_STATE_CHECKPOINT";
    public bool IsCommandExecutionEvidence => false;
}

public static class JsonDeviceReportEncoding
{
    /// <summary>
    /// These keys name the device itself; in the flat layout a state field may not use any of them
    /// once a client id is attached.
    /// </summary>
    private static readonly string[] IdentityFields =
    [
        "imei",
        "number",
        "serialNumber",
        "clientId",
        "deviceId",
        "device_id",
        "deviceKey",
        "device_key",
        "SerNo",
        "serNo"
    ];

    public static string RequireClientId(string? clientId)
    {
        // The id is returned unchanged and never trimmed, so " A1 " is rejected rather than
        // corrected.
        if (string.IsNullOrWhiteSpace(clientId) ||
            clientId.Length > 128 ||
            clientId != clientId.Trim())
        {
            throw new EngineException(
                "JSON_DEVICE_IDENTITY_REQUIRED",
                "TCP/UDP JSON device clientId must be the published serialNumber, nonempty and at most 128 characters without surrounding whitespace.");
        }

        return clientId;
    }

    public static byte[] Encode(
        string format,
        IReadOnlyDictionary<string, JsonElement> values,
        string reportId,
        string? clientId = null)
    {
        if (clientId is not null)
        {
            RequireClientId(clientId);
        }

        object document;
        // JSON_ARRAY turns each pair into a Key/Value object; with a client id, the array is
        // wrapped as fields beside clientId.
        if (format == "JSON_ARRAY")
        {
            var fields = values
                .Select(pair => new { pair.Key, pair.Value })
                .ToArray();
            document = clientId is null
                ? fields
                : new { clientId, fields };
        }
        else if (format == "ALINK_JSON")
        {
            // ALINK_JSON nests the values under params and is the only layout that uses reportId.
            // Identity keys inside the values are not checked here.
            var envelope = new Dictionary<string, object?>();
            if (clientId is not null) envelope["clientId"] = clientId;
            envelope["id"] = reportId;
            envelope["version"] = "1.0";
            envelope["method"] = "thing.event.property.post";
            envelope["params"] = values;
            document = envelope;
        }
        else
        {
            // Any other format, including JSON, merges the values into the top-level object next
            // to clientId. For example, clientId "A1" with {temp: 21} puts clientId and temp side
            // by side, while also adding serialNumber throws.
            if (clientId is not null &&
                IdentityFields.Any(values.ContainsKey))
            {
                throw new EngineException(
                    "JSON_DEVICE_IDENTITY_CONFLICT",
                    "JSON state fields must not override transport identity fields.");
            }
            var envelope = new Dictionary<string, object?>();
            if (clientId is not null) envelope["clientId"] = clientId;
            foreach (var pair in values)
            {
                envelope[pair.Key] = pair.Value;
            }
            document = envelope;
        }

        return JsonSerializer.SerializeToUtf8Bytes(
            document,
            DRALALINJson.Options);
    }
}
