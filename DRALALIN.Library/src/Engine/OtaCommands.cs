/*
 * Parses and checks MQTT OTA upgrade invocations, and builds the JSON reply that answers them.
 * IsInvocation is a quick check of the method field that never throws for bad JSON. Parse checks
 * the whole frame and throws an EngineException whose code names the kind of problem. The
 * OtaUpgradeCommand it returns carries the id, task number, version, absolute URL and the optional
 * topic and device key. BuildReply repeats the command's id, task and version, but takes the
 * device key and topics from the session configuration, not from the command.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DRALALIN.Engine;

/// <summary>
/// Sha256 is the lowercase hex digest of the body and Bytes is the number of body bytes read, as
/// produced by OtaDownloadClient.DownloadAsync.
/// </summary>
public sealed record OtaDownloadResult(string Sha256, long Bytes);

public static class OtaUpgradeCommandParser
{
    public const string InvokeMethod = "thing.service.ota.upgrade.invoke";
    public const string ReplyMethod = "thing.service.ota.upgrade.reply";

    /// <summary>
    /// Returns false for malformed JSON, a root that is not an object, a method that is missing or
    /// not a string, or any other method name. The name comparison is ordinal, so a different
    /// letter case does not match.
    /// </summary>
    public static bool IsInvocation(byte[] payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("method", out var method) &&
                method.ValueKind == JsonValueKind.String &&
                string.Equals(method.GetString(), InvokeMethod, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Malformed JSON is not caught here, so a JsonException comes out of this method rather than
    /// an EngineException.
    /// </summary>
    public static OtaUpgradeCommand Parse(byte[] payload)
    {
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        // id and method are read with GetString, which returns null for JSON null and throws
        // InvalidOperationException for other kinds that are not strings.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("id", out var idElement) || string.IsNullOrWhiteSpace(idElement.GetString()) ||
            !root.TryGetProperty("method", out var methodElement) ||
            !string.Equals(methodElement.GetString(), InvokeMethod, StringComparison.Ordinal))
            throw new EngineException("OTA_COMMAND_INVALID", "Received MQTT frame is not a SoldeBex OTA upgrade invocation.");
        // taskId must be a JSON integer that fits in Int64 and is above zero. version may be a
        // string or a number (see Scalar), and a blank result counts as missing. url only has to
        // be absolute here; its scheme, host and port are checked later, when it is downloaded.
        if (!root.TryGetProperty("params", out var parameters) || parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty("taskId", out var taskElement) || !taskElement.TryGetInt64(out var taskId) || taskId <= 0 ||
            !parameters.TryGetProperty("version", out var versionElement) || string.IsNullOrWhiteSpace(Scalar(versionElement)) ||
            !parameters.TryGetProperty("url", out var urlElement) || !Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var url))
            throw new EngineException("OTA_COMMAND_INVALID", "OTA command lacks taskId, version, or an absolute download URL.");
        // Both values stay null when sys or its members are absent, and MatchesBoundCommand reads
        // null as no constraint.
        string? deviceKey = null;
        string? commandTopic = null;
        if (root.TryGetProperty("sys", out var sys))
        {
            if (sys.ValueKind != JsonValueKind.Object)
                throw new EngineException("OTA_COMMAND_INVALID", "OTA command sys must be an object when present.");
            if (sys.TryGetProperty("deviceKey", out var keyElement))
            {
                if (keyElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(keyElement.GetString()))
                    throw new EngineException(
                        "OTA_COMMAND_DEVICE_KEY_INVALID",
                        "OTA command sys.deviceKey must be a non-empty string when present.");
                deviceKey = keyElement.GetString();
            }
            if (sys.TryGetProperty("ext", out var ext))
            {
                if (ext.ValueKind != JsonValueKind.Object)
                    throw new EngineException("OTA_COMMAND_INVALID", "OTA command sys.ext must be an object when present.");
                if (ext.TryGetProperty("commandTopic", out var topicElement))
                {
                    // The topic must pass IsConcreteTopic, so a wildcard topic such as a/+/b is
                    // rejected even though it is a string.
                    if (topicElement.ValueKind != JsonValueKind.String ||
                        !IsConcreteTopic(topicElement.GetString() ?? string.Empty))
                        throw new EngineException(
                            "OTA_COMMAND_TOPIC_INVALID",
                            "OTA command sys.ext.commandTopic must be a concrete topic when present.");
                    commandTopic = topicElement.GetString();
                }
            }
        }
        // idElement is known to hold a non-blank string at this point, because the id check above
        // passed.
        return new OtaUpgradeCommand(idElement.GetString()!, taskId, Scalar(versionElement), url, commandTopic, deviceKey);
    }

    /// <summary>
    /// code is always 200, whatever status and errorCode say. module is filled with the command id.
    /// The sys block comes from the configuration, so the reply names this session's own key and
    /// topics.
    /// </summary>
    public static string BuildReply(
        OtaUpgradeCommand command,
        OtaDeviceConfiguration configuration,
        int status,
        int progress,
        string? errorCode = null,
        string? errorMessage = null) =>
        JsonSerializer.Serialize(new
        {
            id = command.CommandId,
            method = ReplyMethod,
            code = 200,
            sys = new { deviceKey = configuration.DeviceKey, ext = new { commandTopic = configuration.CommandTopic, replyTopic = configuration.ReplyTopic } },
            @params = new
            {
                taskId = command.TaskId,
                version = command.Version,
                status,
                progress,
                module = command.CommandId,
                errorCode,
                msg = errorMessage
            }
        }, DRALALINJson.Options);

    /// <summary>
    /// Numbers keep their raw JSON text, so 1.10 stays "1.10" instead of becoming 1.1. Kinds other
    /// than string and number give an empty string, which Parse treats as a missing version.
    /// </summary>
    private static string Scalar(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Number => value.GetRawText(),
        _ => string.Empty
    };

    /// <summary>
    /// "a/b" passes. "", "a/+/b", "a/#" and "a b" all fail because they are empty or contain a
    /// wildcard, NUL or whitespace.
    /// </summary>
    public static bool IsConcreteTopic(string value) => value.Length > 0 && value.IndexOfAny(['+', '#', '\0']) < 0 && !value.Any(char.IsWhiteSpace);
}
