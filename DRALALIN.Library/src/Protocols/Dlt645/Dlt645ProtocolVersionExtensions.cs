/*
 * Maps each DL/T 645 version to its code string and to the byte width of its data identifier. It
 * also parses loosely written version text back into a version, and any unknown enum value throws
 * ArgumentOutOfRangeException.
 */
namespace DRALALIN.Protocols.Dlt645;

public static class Dlt645ProtocolVersionExtensions
{
    public static string Code(this Dlt645ProtocolVersion version) => version switch
    {
        Dlt645ProtocolVersion.Dlt645_1997 => "DLT645_1997",
        Dlt645ProtocolVersion.Dlt645_2007 => "DLT645_2007",
        _ => throw new ArgumentOutOfRangeException(nameof(version), version, null)
    };

    /// <summary>
    /// Write-authorization checks skip this many data bytes, 2 for 1997 and 4 for 2007, to reach
    /// the password header.
    /// </summary>
    public static int DataIdentifierBytes(this Dlt645ProtocolVersion version) => version switch
    {
        Dlt645ProtocolVersion.Dlt645_1997 => 2,
        Dlt645ProtocolVersion.Dlt645_2007 => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(version), version, null)
    };

    /// <summary>
    /// Any text containing "1997" after trimming, such as "dlt645-1997", selects 1997. Null, blank
    /// or any other text falls back to 2007.
    /// </summary>
    public static Dlt645ProtocolVersion Parse(string? value) => string.IsNullOrWhiteSpace(value)
        ? Dlt645ProtocolVersion.Dlt645_2007
        : value.Trim().ToUpperInvariant().Contains("1997", StringComparison.Ordinal)
            ? Dlt645ProtocolVersion.Dlt645_1997
            : Dlt645ProtocolVersion.Dlt645_2007;
}
