/*
 * Shares System.Text.Json settings: camelCase names, case-insensitive reading and nulls omitted on
 * write, plus a strict copy that also rejects unmatched JSON properties. DeserializeStrict reads
 * with that copy and turns parse failures into REQUEST_INVALID errors naming the context.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRALALIN.Engine;

public static class DRALALINJson
{
    public static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    public static readonly JsonSerializerOptions StrictOptions = new(Options) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    public static T DeserializeStrict<T>(JsonElement value, string context = "request")
    {
        try { return JsonSerializer.Deserialize<T>(value, StrictOptions)!; }
        catch (JsonException error) { throw new EngineException("REQUEST_INVALID", $"{context} is invalid: {error.Message}", false, error); }
    }
}
