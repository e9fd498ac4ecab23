/*
 * Describes monitored points: the snapshot record reports a point's current state, and the
 * definition holds settable configuration with defaults for type, value and quality.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRALALIN.Protocols.Iec104;

public sealed record Iec104PointSnapshot(
    int InformationObjectAddress,
    string Type,
    object Value,
    string Quality,
    bool Writable,
    DateTimeOffset UpdatedAt);

public sealed class Iec104PointDefinition
{
    public int InformationObjectAddress { get; set; }
    public string Type { get; set; } = "M_SP_NA_1";
    public JsonElement Value { get; set; } =
        JsonSerializer.SerializeToElement(false);
    /// <summary>
    /// The default quality is stored upper-cased, as GOOD.
    /// </summary>
    public string Quality { get; set; } = "Good".ToUpperInvariant();
    public bool Writable { get; set; }
}
