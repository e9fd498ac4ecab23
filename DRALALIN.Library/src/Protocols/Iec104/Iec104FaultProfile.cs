/*
 * Describes one fault to inject into IEC104 traffic and turns fault names from text into
 * Iec104FaultType values. Names are trimmed, stripped of hyphens and lowercased, so "Wrong-IOA"
 * maps to WrongIoa.
 */
namespace DRALALIN.Protocols.Iec104;

public sealed record Iec104FaultProfile(Iec104FaultType Type, int DelayMs = 0, int FragmentSize = 0, int FragmentIntervalMs = 10, int? CommonAddress = null, int? InformationObjectAddress = null);

public static class Iec104FaultTypeParser
{
    /// <summary>
    /// Null input reaches the default arm, so null and unknown names both throw
    /// Iec104FrameException.
    /// </summary>
    public static Iec104FaultType Parse(string? value) => value?.Trim().Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant() switch
    {
        "drop" => Iec104FaultType.Drop,
        "delay" => Iec104FaultType.Delay,
        "fragment" => Iec104FaultType.Fragment,
        "disconnect" => Iec104FaultType.Disconnect,
        "wrongsequence" => Iec104FaultType.WrongSequence,
        "duplicateiframe" => Iec104FaultType.DuplicateIFrame,
        "wrongcommonaddress" => Iec104FaultType.WrongCommonAddress,
        "wrongioa" => Iec104FaultType.WrongIoa,
        "negativeconfirmation" => Iec104FaultType.NegativeConfirmation,
        "malformedlength" => Iec104FaultType.MalformedLength,
        _ => throw new Iec104FrameException("IEC104_FAULT_INVALID", "未知 IEC104 故障类型：" + value)
    };
}
