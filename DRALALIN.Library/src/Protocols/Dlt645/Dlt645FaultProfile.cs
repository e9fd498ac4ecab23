/*
 * Describes a fault to inject, with its type, an optional delay, a fragment size and a meter
 * address, and parses fault names from text. Parsing trims and lowercases the name and accepts
 * hyphenated aliases for two types. Null or unknown names throw a Dlt645FrameException whose
 * message carries the raw input.
 */
namespace DRALALIN.Protocols.Dlt645;

public sealed record Dlt645FaultProfile(Dlt645FaultType Type, int DelayMs = 0, int FragmentSize = 0, string? MeterAddress = null);

public static class Dlt645FaultTypeParser
{
    public static Dlt645FaultType Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "drop" => Dlt645FaultType.Drop,
        "delay" => Dlt645FaultType.Delay,
        "badchecksum" or "bad-checksum" => Dlt645FaultType.BadChecksum,
        "wrongaddress" or "wrong-address" => Dlt645FaultType.WrongAddress,
        "fragment" => Dlt645FaultType.Fragment,
        "abnormal" => Dlt645FaultType.Abnormal,
        _ => throw new Dlt645FrameException("DLT645_FAULT_INVALID", "未知 DL/T 645 故障类型：" + value)
    };
}
