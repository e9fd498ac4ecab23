/*
 * Holds a JSON device's report format, response route and initial state fields, and checks them
 * before use.
 */
using System.Linq;
using System.Text.Json;

namespace DRALALIN.Engine;

public sealed class JsonDeviceDefinition
{
    public string Format { get; set; } = "JSON";
    public string ResponseRoute { get; set; } = string.Empty;
    public Dictionary<string, JsonElement> InitialState { get; set; } = new(
        StringComparer.Ordinal);

    /// <summary>
    /// Rejects the definition in one check if the format is not JSON, JSON_ARRAY or ALINK_JSON, the
    /// state is null, empty or over 64 entries, a key is blank, or any value is an object, array or
    /// null. Sixty-four string or number fields pass.
    /// </summary>
    public static void Validate(JsonDeviceDefinition definition)
    {
        if ((definition.Format is not "JSON" and
             not "JSON_ARRAY" and
             not "ALINK_JSON") ||
            definition.InitialState is null or { Count: < 1 or > 64 } ||
            definition.InitialState.Any(pair =>
                string.IsNullOrWhiteSpace(pair.Key) ||
                pair.Value.ValueKind is not (JsonValueKind.String or
                    JsonValueKind.Number or
                    JsonValueKind.True or
                    JsonValueKind.False)))
        {
            throw new EngineException(
                "JSON_DEVICE_CONFIG_INVALID",
                "JSON device needs a supported format and 1-64 scalar state fields.");
        }
    }
}
