namespace DRALALIN.Protocols.Jt808;

/// <summary>One decoded JT/T 808 message; Frame is the whole frame as received, escaped.</summary>
public sealed record Jt808Packet(
    ushort MessageId,
    ushort Sequence,
    string Phone,
    string Version,
    byte[] Body,
    bool IsSubpackage,
    ushort PackageTotal,
    ushort PackageIndex,
    byte[] Frame);

/// <summary>Result byte of the common responses 0x0001 and 0x8001.</summary>
public static class Jt808Result
{
    public const byte Success = 0;
}
