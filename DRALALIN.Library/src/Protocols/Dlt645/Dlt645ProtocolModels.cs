/*
 * Holds one DL/T 645 data point's identifier, hex value and writable flag, as a mutable definition
 * and as an immutable snapshot record.
 */
using System.Buffers.Binary;

namespace DRALALIN.Protocols.Dlt645;

/// <summary>A data point inside one logical DL/T 645 device.</summary>
public sealed class Dlt645PointDefinition
{
    public string DataIdentifier { get; set; } = string.Empty;

    public string ValueHex { get; set; } = string.Empty;

    public bool Writable { get; set; }
}

public sealed record Dlt645PointSnapshot(string DataIdentifier, string ValueHex, bool Writable);
