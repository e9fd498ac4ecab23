/*
 * Holds the octet widths of the cause, common address and object address fields, defaulting to 2,
 * 2 and 3.
 */
namespace DRALALIN.Protocols.Iec104;

public sealed class Iec104ProtocolOptions
{
    public int CauseOfTransmissionLength { get; init; } = 2;
    public int CommonAddressLength { get; init; } = 2;
    public int InformationObjectAddressLength { get; init; } = 3;

    /// <summary>
    /// The init accessors do not run this check, so callers must call Validate themselves; it
    /// throws, naming the property, for any width outside its allowed range.
    /// </summary>
    public void Validate()
    {
        if (CauseOfTransmissionLength is < 1 or > 2)
            throw new ArgumentOutOfRangeException(nameof(CauseOfTransmissionLength));
        if (CommonAddressLength is < 1 or > 2)
            throw new ArgumentOutOfRangeException(nameof(CommonAddressLength));
        if (InformationObjectAddressLength is < 1 or > 3)
            throw new ArgumentOutOfRangeException(nameof(InformationObjectAddressLength));
    }
}
