/*
 * Holds a decoded DL/T 645 frame, whose computed properties split the data field into an
 * identifier and a payload. DataIdentifier is null for address reads and when the data is shorter
 * than an identifier.
 */
namespace DRALALIN.Protocols.Dlt645;

public sealed record Dlt645Frame
{
    public required Dlt645ProtocolVersion Version { get; init; }
    public required string MeterAddress { get; init; }
    public required byte ControlCode { get; init; }
    public required Dlt645Operation Operation { get; init; }
    public required byte[] Data { get; init; }
    public required byte[] Raw { get; init; }
    public required bool HasPreamble { get; init; }
    public required bool ChecksumValid { get; init; }
    public required bool IsAbnormal { get; init; }
    public string? DataIdentifier => Operation == Dlt645Operation.ReadAddress || Data.Length < Version.DataIdentifierBytes()
        ? null
        : Dlt645Codec.ReadDataIdentifier(Version, Data);
    /// <summary>
    /// Address reads return a copy of all the data; write frames with bit 0x80 of the control code
    /// clear skip the identifier and 8 more bytes; all other frames defer to the codec.
    /// </summary>
    public byte[] ValuePayload => Operation switch
    {
        Dlt645Operation.ReadAddress => Data.ToArray(),
        Dlt645Operation.WriteData when (ControlCode & 0x80) == 0 => Data.Skip(Version.DataIdentifierBytes() + 8).ToArray(),
        _ => Dlt645Codec.PayloadWithoutDataIdentifier(Version, Data)
    };
}
