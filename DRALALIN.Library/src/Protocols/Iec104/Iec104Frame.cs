/*
 * Plain data holders for a parsed IEC 60870-5-104 message. A frame carries its type, send and
 * receive sequence numbers and, depending on type, a U function or an ASDU. The ASDU in turn
 * carries header fields and a list of information objects, each with a value, a quality and an
 * optional timestamp.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace DRALALIN.Protocols.Iec104;

public sealed class Iec104Frame
{
    public required Iec104FrameType FrameType { get; init; }
    public int SendSequence { get; init; }
    public int ReceiveSequence { get; init; }
    public Iec104UFunction? UFunction { get; init; }
    public Iec104Asdu? Asdu { get; init; }
}

public sealed class Iec104Asdu
{
    public required Iec104TypeId TypeId { get; init; }
    public bool Sequence { get; init; }
    public required Iec104Cause Cause { get; init; }
    public bool Negative { get; init; }
    public bool Test { get; init; }
    public int OriginatorAddress { get; init; }
    public int CommonAddress { get; init; }
    public IReadOnlyList<Iec104InformationObject> InformationObjects { get; init; } =
        Array.Empty<Iec104InformationObject>();
}

public sealed class Iec104InformationObject
{
    public int InformationObjectAddress { get; init; }
    public object? Value { get; init; }
    public Iec104Quality Quality { get; init; }
    public bool Select { get; init; }
    public byte Qualifier { get; init; }
    public DateTimeOffset? Timestamp { get; init; }
}

/// <summary>
/// Carries a machine-readable code in addition to the message text.
/// </summary>
public sealed class Iec104FrameException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
