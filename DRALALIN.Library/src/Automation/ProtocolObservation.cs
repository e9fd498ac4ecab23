/*
 * Turns a RuntimeMessage (payload bytes, route, direction, source, metadata) into a
 * ProtocolObservation whose case-insensitive field dictionary is what assertions select from. The
 * registry picks an adapter by protocol name and falls back to a TCP adapter for unknown names.
 * The base adapter builds the common message, payload and metadata fields, then lets the subclass
 * add protocol fields, turning any exception into a parse error instead of throwing.
 * ProtocolObservationFactory rebuilds a RuntimeMessage from an arbitrary output object through
 * JSON and sends it through one shared registry. AssertionSpecMapper turns TestAssertion types
 * into selector and operator pairs that name these field keys.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using DRALALIN.Engine;
using DRALALIN.Protocols.Dlt645;
using DRALALIN.Protocols.Iec103;
using DRALALIN.Protocols.Iec104;
using DRALALIN.Protocols.Jt808;

namespace DRALALIN.Automation;

/// <summary>
/// 运行时只持有字节与路由。文本只是按需解释的观察视图。
/// </summary>
public sealed class ProtocolObservationRegistry
{
    /// <summary>
    /// Keyed by each adapter's Protocol, ignoring case, so the two Modbus RTU and two DLT645
    /// instances differ only by the name given to their constructors.
    /// </summary>
    private readonly Dictionary<string, IProtocolObservationAdapter> _adapters;

    public ProtocolObservationRegistry()
    {
        IProtocolObservationAdapter[] adapters =
        [
            new MqttObservationAdapter(),
            new TcpObservationAdapter(),
            new UdpObservationAdapter(),
            new ModbusTcpObservationAdapter(),
            new ModbusRtuObservationAdapter("ModbusRTU"),
            new ModbusRtuObservationAdapter("ModbusTCP-over-RTU"),
            new Jt808ObservationAdapter(),
            new Dlt645ObservationAdapter("DLT645_1997", Dlt645ProtocolVersion.Dlt645_1997),
            new Dlt645ObservationAdapter("DLT645_2007", Dlt645ProtocolVersion.Dlt645_2007),
            new Iec104ObservationAdapter(),
            new Iec103ObservationAdapter()
        ];
        // ToDictionary throws on a duplicate key, so every adapter added here needs a Protocol
        // name that stays distinct when case is ignored.
        _adapters = adapters.ToDictionary(static x => x.Protocol, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The returned observation carries the caller's protocol string and sessionId, even when the
    /// TCP fallback did the parsing.
    /// </summary>
    public ProtocolObservation Inspect(string sessionId, string protocol, RuntimeMessage message)
    {
        if (protocol.Equals("DLT645_1997", StringComparison.OrdinalIgnoreCase) ||
            protocol.Equals("DLT645_2007", StringComparison.OrdinalIgnoreCase))
        {
            // DLT645 messages are swapped for the message Dlt645WriteEvidence.Protect returns,
            // with the version parsed from the protocol name, before any adapter reads them; the
            // DLT645 adapter's TryGet branch then works on that returned message.
            message = Dlt645WriteEvidence.Protect(message, Dlt645ProtocolVersionExtensions.Parse(protocol));
        }
        var observation = (_adapters.GetValueOrDefault(protocol) ?? new TcpObservationAdapter()).Inspect(message);
        // Adapters leave SessionId empty and report their own Protocol, so the record copy fills
        // both from the arguments.
        return observation with { SessionId = sessionId, Protocol = protocol };
    }
}

internal abstract class ObservationAdapterBase : IProtocolObservationAdapter
{
    /// <summary>
    /// A static field in a non-generic base is shared by every subclass, so all adapters draw from
    /// one counter; Interlocked makes concurrent inspections get distinct numbers, starting at 1.
    /// </summary>
    private static long _sequence;

    public abstract string Protocol { get; }

    /// <summary>
    /// Implementations may throw on malformed input; Inspect catches it, and any fields written
    /// before the throw stay in the dictionary.
    /// </summary>
    protected abstract void AddProtocolFields(
        RuntimeMessage message,
        Dictionary<string, object?> fields);

    public ProtocolObservation Inspect(RuntimeMessage message)
    {
        var fields = BaseFields(message);
        ProtocolParseError? error = null;
        try
        {
            // Diagnostic messages skip protocol parsing and keep only the base fields, with
            // message.received set to false.
            if (message.Direction != "diagnostic") AddProtocolFields(message, fields);
        }
        catch (Exception ex)
        {
            // The code is built from the adapter's name, e.g. "ModbusTCP" gives
            // MODBUSTCP_PARSE_FAILED, and the exception text becomes the error message.
            error = new ProtocolParseError(Protocol.ToUpperInvariant() + "_PARSE_FAILED", ex.Message);
        }
        return new ProtocolObservation(
            Interlocked.Increment(ref _sequence),
            string.Empty,
            Protocol,
            message.Direction,
            message.Timestamp,
            message.Payload,
            TryText(message.Payload),
            message.Route,
            message.Source,
            fields,
            error);
    }

    /// <summary>所有协议默认可见的原始事实。</summary>
    protected static Dictionary<string, object?> BaseFields(RuntimeMessage message)
    {
        // Case-insensitive keys let selectors such as "Payload.Hex" match.
        var fields = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["message.received"] = message.Direction != "diagnostic",
            ["message.length"] = message.Payload.Length,
            ["message.direction"] = message.Direction,
            ["message.route"] = message.Route,
            ["message.source"] = message.Source,
            ["message.timestamp"] = message.Timestamp,
            // 二进制表达的是实际 payload，不是文本 payload 的副本。
            ["payload.hex"] = Convert.ToHexString(message.Payload),
            ["payload.text"] = TryText(message.Payload)
        };
        // Metadata keys are prefixed so they cannot clash with base fields; keys that differ only
        // by case overwrite each other, the later one winning.
        foreach (var item in message.Metadata)
            fields["metadata." + item.Key] = item.Value;
        return fields;
    }

    /// <summary>
    /// The shared UTF-8 encoding replaces invalid byte sequences with U+FFFD rather than throwing,
    /// so binary payloads usually come back as text with replacement characters, not null.
    /// </summary>
    protected static string? TryText(byte[] payload)
    {
        try { return Encoding.UTF8.GetString(payload); }
        catch { return null; }
    }
}

internal sealed class MqttObservationAdapter : ObservationAdapterBase
{
    /// <summary>
    /// The route is the topic; qos and retain come from metadata as stored, with no type
    /// conversion, defaulting to 0 and false.
    /// </summary>
    public override string Protocol => "MQTT";
    protected override void AddProtocolFields(RuntimeMessage message, Dictionary<string, object?> fields)
    {
        fields["mqtt.topic"] = message.Route;
        fields["mqtt.qos"] = Value(message, "qos", 0);
        fields["mqtt.retain"] = Value(message, "retain", false);
        fields["mqtt.source"] = message.Source;
    }

    private static object? Value(RuntimeMessage message, string key, object? fallback) =>
        message.Metadata.TryGetValue(key, out var value) ? value : fallback;
}

internal sealed class TcpObservationAdapter : ObservationAdapterBase
{
    /// <summary>
    /// Also used by the registry for every protocol name it does not know.
    /// </summary>
    public override string Protocol => "TCP";
    protected override void AddProtocolFields(RuntimeMessage message, Dictionary<string, object?> fields)
    {
        fields["tcp.endpoint"] = message.Route;
        fields["tcp.length"] = message.Payload.Length;
        var text = TryText(message.Payload);
        // True for both "\n" and "\r\n" endings; false for an empty payload.
        fields["tcp.lineTerminated"] = text?.EndsWith('\n') == true;
        fields["tcp.frame"] = Convert.ToHexString(message.Payload);
    }
}

internal sealed class UdpObservationAdapter : ObservationAdapterBase
{
    public override string Protocol => "UDP";
    protected override void AddProtocolFields(RuntimeMessage message, Dictionary<string, object?> fields)
    {
        fields["udp.endpoint"] = message.Route;
        fields["udp.length"] = message.Payload.Length;
        // Convert.ToBoolean throws on text other than true or false, which Inspect reports as a
        // UDP_PARSE_FAILED error.
        fields["udp.broadcast"] = message.Metadata.TryGetValue("broadcast", out var broadcast)
            && Convert.ToBoolean(broadcast, CultureInfo.InvariantCulture);
        var separator = message.Route.LastIndexOf(':');
        if (separator > 0)
        {
            fields["udp.source.address"] = message.Route[..separator];
            if (int.TryParse(message.Route[(separator + 1)..], out var port)) fields["udp.source.port"] = port;
        }
    }
}

internal sealed class ModbusTcpObservationAdapter : ObservationAdapterBase
{
    public override string Protocol => "ModbusTCP";
    protected override void AddProtocolFields(RuntimeMessage message, Dictionary<string, object?> fields)
    {
        var payload = message.Payload;
        // Eight bytes is the seven-byte MBAP header plus a function code.
        if (payload.Length < 8) throw new InvalidDataException("Modbus TCP frame is shorter than MBAP + function.");
        // MBAP fields are big-endian; the length field is stored as read and not checked against
        // the payload size.
        fields["modbus.transactionId"] = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(0, 2));
        fields["modbus.protocolId"] = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(2, 2));
        fields["modbus.length"] = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(4, 2));
        fields["modbus.unitId"] = payload[6];
        // Outgoing messages are parsed as responses, all others as requests.
        AddPdu(payload.AsSpan(7), fields, message.Direction == "out");
    }

    /// <summary>
    /// Shared with the RTU adapter, which passes the bytes between unit id and CRC.
    /// </summary>
    internal static void AddPdu(ReadOnlySpan<byte> pdu, Dictionary<string, object?> fields, bool response)
    {
        if (pdu.Length == 0) throw new InvalidDataException("Modbus PDU is empty.");
        var function = pdu[0];
        // A function byte of 0x83 gives function code 3 with isException true.
        fields["modbus.functionCode"] = function & 0x7f;
        fields["modbus.isException"] = (function & 0x80) != 0;
        if ((function & 0x80) != 0)
        {
            // -1 marks an exception reply with no code byte.
            fields["modbus.exceptionCode"] = pdu.Length > 1 ? pdu[1] : -1;
            return;
        }
        // Requests with at least five PDU bytes, and responses to write functions 5, 6, 15 and 16,
        // carry an address word and a second word; for 5 and 6 that second word is the written
        // value, so it is also stored as modbus.value.
        if (pdu.Length >= 5 && (!response || function is 5 or 6 or 15 or 16))
        {
            fields["modbus.address"] = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(1, 2));
            fields["modbus.quantity"] = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(3, 2));
            if (function is 5 or 6) fields["modbus.value"] = fields["modbus.quantity"];
        }
        // Only read responses whose byte count equals the remaining length and is even are
        // decoded: 03 04 00 0A 00 14 gives count 4 = 6 - 2 and registers [10, 20].
        if (response && function is 3 or 4 && pdu.Length >= 4 && pdu[1] == pdu.Length - 2 && pdu[1] % 2 == 0)
        {
            var registers = new List<int>();
            for (var index = 2; index + 1 < 2 + pdu[1]; index += 2)
                registers.Add(BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(index, 2)));
            fields["modbus.registers"] = registers;
        }
    }
}

internal sealed class ModbusRtuObservationAdapter(string protocol = "ModbusRTU") : ObservationAdapterBase
{
    public override string Protocol { get; } = protocol;
    protected override void AddProtocolFields(RuntimeMessage message, Dictionary<string, object?> fields)
    {
        var frame = message.Payload;
        // Four bytes is unit id, function code and the two CRC bytes.
        if (frame.Length < 4) throw new InvalidDataException("Modbus RTU frame is too short.");
        fields["modbus.unitId"] = frame[0];
        // The CRC sits in the last two bytes, low byte first, and covers every byte before it; a
        // mismatch only sets crcValid to false and parsing continues.
        var expected = BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(frame.Length - 2, 2));
        var calculated = ComputeCrc(frame.AsSpan(0, frame.Length - 2));
        fields["modbus.crc"] = expected;
        fields["modbus.crcValid"] = expected == calculated;
        fields["modbus.frameLength"] = frame.Length;
        // Frame length minus three drops the unit id and the two CRC bytes.
        ModbusTcpObservationAdapter.AddPdu(frame.AsSpan(1, frame.Length - 3), fields, message.Direction == "out");
        if (message.Metadata.TryGetValue("topic", out var topic)) fields["modbus.topic"] = topic;
        // Missing or null transport metadata is reported as "TCP".
        fields["modbus.transport"] = message.Metadata.GetValueOrDefault("transport") ?? "TCP";
    }

    /// <summary>
    /// CRC-16 as Modbus RTU uses it: start at 0xFFFF, XOR in each byte, then for each of eight bits
    /// shift right and XOR with 0xA001 when the dropped bit was 1.
    /// </summary>
    private static ushort ComputeCrc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xffff;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xa001 : crc >> 1);
        }
        return crc;
    }
}

internal sealed class Iec103ObservationAdapter : ObservationAdapterBase
{
    public override string Protocol => "IEC103";
    protected override void AddProtocolFields(RuntimeMessage message, Dictionary<string, object?> fields)
    {
        var frame = Iec103Codec.Decode(message.Payload);
        fields["iec103.linkAddress"] = frame.LinkAddress;
        fields["iec103.control"] = frame.Control;
        // Recorded as true whenever Iec103Codec.Decode returns without throwing.
        fields["iec103.checksumValid"] = true;
        var asdu = frame.Asdu;
        // Fields are added in stages by ASDU length: byte 0 type, byte 2 cause, byte 3 common
        // address, then bytes 4 and 5 once seven bytes exist; byte 1 is never read.
        if (asdu.Length < 4) return;
        fields["iec103.typeId"] = asdu[0];
        fields["iec103.cause"] = asdu[2];
        fields["iec103.commonAddress"] = asdu[3];
        if (asdu.Length < 7) return;
        fields["iec103.functionType"] = asdu[4];
        fields["iec103.informationNumber"] = asdu[5];
        // Type 1 is decoded only at exactly 12 bytes; value is true only when byte 6 equals 2, and
        // the time tag is valid only if milliseconds (bytes 7-8, little-endian) are under 60000,
        // minutes (low six bits of byte 9) under 60 with bit 0x80 clear, and hours (low five bits
        // of byte 10) under 24.
        if (asdu[0] == 1 && asdu.Length == 12)
        {
            fields["iec103.value"] = asdu[6] == 2;
            fields["iec103.dpi"] = asdu[6];
            fields["iec103.returnInformationId"] = asdu[11];
            fields["iec103.timeTagValid"] = BinaryPrimitives.ReadUInt16LittleEndian(asdu.AsSpan(7, 2)) < 60000 &&
                (asdu[9] & 0x3f) < 60 && (asdu[10] & 0x1f) < 24 && (asdu[9] & 0x80) == 0;
        }
        else if (asdu[0] == 20 && asdu.Length == 8)
        {
            // Type 20 at exactly eight bytes: byte 6 is the command value, byte 7 the return
            // information id.
            fields["iec103.commandValue"] = asdu[6];
            fields["iec103.returnInformationId"] = asdu[7];
        }
        else if (asdu[0] is 7 or 8 && asdu.Length == 7)
            fields["iec103.scanNumber"] = asdu[6];
    }
}

internal sealed class Jt808ObservationAdapter : ObservationAdapterBase
{
    public override string Protocol => "JT808";
    protected override void AddProtocolFields(RuntimeMessage message, Dictionary<string, object?> fields)
    {
        var packet = Jt808Codec.Decode(message.Payload);
        fields["jt808.messageId"] = packet.MessageId;
        fields["jt808.sequence"] = packet.Sequence;
        fields["jt808.phone"] = packet.Phone;
        fields["jt808.version"] = packet.Version;
        // Recorded as true whenever Jt808Codec.Decode returns without throwing.
        fields["jt808.checksumValid"] = true;
        fields["jt808.isSubpackage"] = packet.IsSubpackage;
        fields["jt808.bodyLength"] = packet.Body.Length;
        fields["jt808.packageTotal"] = packet.PackageTotal;
        fields["jt808.packageIndex"] = packet.PackageIndex;
        var body = packet.Body.AsSpan();
        // A 0x0201 body starts with a two-byte sequence before the location block, so the block is
        // read two bytes later; 28 bytes are required although only the first 22 are decoded.
        var offset = packet.MessageId == 0x0201 ? 2 : 0;
        if (packet.MessageId is 0x0200 or 0x0201 && body.Length >= offset + 28)
        {
            body = body[offset..];
            fields["jt808.location.alarm"] = BinaryPrimitives.ReadUInt32BigEndian(body[..4]);
            fields["jt808.location.status"] = BinaryPrimitives.ReadUInt32BigEndian(body.Slice(4, 4));
            // Latitude and longitude are millionths of a degree, so 31230000 gives 31.23; speed is
            // tenths, so 605 gives 60.5.
            fields["jt808.location.latitude"] = BinaryPrimitives.ReadUInt32BigEndian(body.Slice(8, 4)) / 1_000_000d;
            fields["jt808.location.longitude"] = BinaryPrimitives.ReadUInt32BigEndian(body.Slice(12, 4)) / 1_000_000d;
            fields["jt808.location.altitude"] = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(16, 2));
            fields["jt808.location.speedKph"] = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(18, 2)) / 10d;
            fields["jt808.location.direction"] = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(20, 2));
        }
        // For 0x0200 and 0x0201 the body was re-sliced above, but these message ids never reach
        // that branch, so their body starts at offset 0.
        if (packet.MessageId == 0x8001 && body.Length >= 5)
        {
            fields["jt808.response.sequence"] = BinaryPrimitives.ReadUInt16BigEndian(body[..2]);
            fields["jt808.response.messageId"] = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(2, 2));
            fields["jt808.response.result"] = body[4];
        }
        if (packet.MessageId == 0x8100 && body.Length >= 3)
        {
            fields["jt808.response.sequence"] = BinaryPrimitives.ReadUInt16BigEndian(body[..2]);
            fields["jt808.response.result"] = body[2];
        }
        // Reads packet.Body, not the re-sliced span, so the sequence comes from the first two
        // bytes.
        if (packet.MessageId == 0x0201 && packet.Body.Length >= 2)
            fields["jt808.response.sequence"] = BinaryPrimitives.ReadUInt16BigEndian(packet.Body.AsSpan(0, 2));
    }
}

internal sealed class Dlt645ObservationAdapter(string protocol, Dlt645ProtocolVersion version)
    : ObservationAdapterBase
{
    private readonly Dlt645ProtocolVersion _version = version;
    private readonly Dlt645Codec _codec = new();
    public override string Protocol { get; } = protocol;

    protected override void AddProtocolFields(RuntimeMessage message, Dictionary<string, object?> fields)
    {
        // Outgoing messages from the DefaultRegistration source get only base fields and never a
        // parse error.
        if (message.Direction == "out" && message.Source == "DefaultRegistration") return;
        // An event carrying a write receipt in metadata is described from that receipt, and no
        // frame is decoded.
        if (message.Direction == "event" &&
            message.Metadata.GetValueOrDefault("writeReceipt") is Dlt645WriteReceipt receipt)
        {
            fields["dlt645.writeReceipt"] = receipt;
            fields["dlt645.operation"] = "WriteData";
            fields["dlt645.dataIdentifier"] = receipt.DataIdentifier;
            fields["dlt645.valueHex"] = receipt.AfterValueHex;
            fields["dlt645.executionCount"] = receipt.ExecutionCount;
            return;
        }
        // Version, checksum and preamble are set from metadata first so they exist even when
        // decoding below throws; a successful decode overwrites them.
        fields["dlt645.version"] = _version.Code();
        fields["dlt645.checksumValid"] = message.Metadata.GetValueOrDefault("checksumValid") ?? false;
        fields["dlt645.preamble"] = message.Metadata.GetValueOrDefault("preamble") ?? false;
        // When write evidence is present, its fields are copied under the dlt645 prefix and the
        // payload is flagged as redacted; the frame itself is never decoded.
        if (Dlt645WriteEvidence.TryGet(message, out var writeEvidence))
        {
            foreach (var item in writeEvidence.Fields)
                fields["dlt645." + item.Key] = item.Value;
            fields["payload.redacted"] = true;
            if (writeEvidence.Error is { } protectedError)
            {
                // Throwing after the fields are copied yields a parse error such as
                // DLT645_2007_PARSE_FAILED, while the evidence fields stay in the observation.
                throw new Dlt645FrameException(protectedError, "写帧解析失败，敏感数据已保护。");
            }
            return;
        }
        var frame = _codec.Decode(message.Payload, _version);
        fields["dlt645.version"] = frame.Version.Code();
        fields["dlt645.meterAddress"] = frame.MeterAddress;
        fields["dlt645.controlCode"] = frame.ControlCode;
        fields["dlt645.operation"] = frame.Operation.ToString();
        fields["dlt645.dataIdentifier"] = frame.DataIdentifier;
        fields["dlt645.valueHex"] = Convert.ToHexString(frame.ValuePayload);
        fields["dlt645.checksumValid"] = frame.ChecksumValid;
        fields["dlt645.abnormal"] = frame.IsAbnormal;
        fields["dlt645.preamble"] = frame.HasPreamble;
    }
}

internal sealed class Iec104ObservationAdapter : ObservationAdapterBase
{
    private readonly Iec104Codec _codec = new();
    public override string Protocol => "IEC104";

    protected override void AddProtocolFields(RuntimeMessage message, Dictionary<string, object?> fields)
    {
        // Frames without an ASDU only report frame type, sequence numbers and the U function,
        // which is null when absent.
        var frame = _codec.Decode(message.Payload);
        fields["iec104.frameType"] = frame.FrameType.ToString();
        fields["iec104.sendSequence"] = frame.SendSequence;
        fields["iec104.receiveSequence"] = frame.ReceiveSequence;
        fields["iec104.uFunction"] = frame.UFunction?.ToString();
        var asdu = frame.Asdu;
        if (asdu is null) return;
        fields["iec104.typeId"] = asdu.TypeId.ToString();
        fields["iec104.cause"] = asdu.Cause.ToString();
        fields["iec104.negative"] = asdu.Negative;
        fields["iec104.commonAddress"] = asdu.CommonAddress;
        // Only the first information object's address and value are reported, both null when the
        // list is empty, alongside the total count.
        fields["iec104.informationObjectAddress"] = asdu.InformationObjects.FirstOrDefault()?.InformationObjectAddress;
        fields["iec104.informationObjectCount"] = asdu.InformationObjects.Count;
        fields["iec104.value"] = asdu.InformationObjects.FirstOrDefault()?.Value;
    }
}

/// <summary>
/// 显式包含维度的只读观察工厂。
/// </summary>
public static class ProtocolObservationFactory
{
    /// <summary>
    /// One registry for every factory call, so the adapter table is built once and the sequence
    /// counter keeps rising across calls.
    /// </summary>
    private static readonly ProtocolObservationRegistry Registry = new();

    /// <summary>
    /// Null, a JSON array, or an object with "received": false gives an empty observation; any
    /// other output must serialize to a JSON object, because TryGetProperty throws on other kinds.
    /// </summary>
    public static ProtocolObservation FromOutput(object? output)
    {
        if (output is null) return Empty(false);
        var element = System.Text.Json.JsonSerializer.SerializeToElement(output, DRALALINJson.Options);
        if (element.ValueKind == System.Text.Json.JsonValueKind.Array) return Empty(false);
        if (element.TryGetProperty("received", out var received) &&
            received.ValueKind == System.Text.Json.JsonValueKind.False) return Empty(false);
        var protocol = Text(element, "protocol") ?? "TCP";
        var sessionId = Text(element, "sessionId") ?? string.Empty;
        // Payload precedence: non-empty payloadBytes; otherwise the UTF-8 text of "payload";
        // otherwise, only when payloadBytes is absent, the whole JSON object. A present but empty
        // or unreadable payloadBytes with no "payload" leaves the payload empty.
        var bytes = Bytes(element, "payloadBytes");
        if (bytes.Length == 0 && element.TryGetProperty("payload", out var payload))
        {
            bytes = Encoding.UTF8.GetBytes(payload.ToString());
        }
        else if (bytes.Length == 0 && !element.TryGetProperty("payloadBytes", out _))
        {
            bytes = Encoding.UTF8.GetBytes(element.GetRawText());
        }
        var metadata = element.TryGetProperty("metadata", out var metadataElement)
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(metadataElement, DRALALINJson.Options)
              ?? []
            : [];
        // The route comes from "endpoint" first, then "route"; direction defaults to "in" and
        // source to "System".
        var message = new RuntimeMessage
        {
            Payload = bytes,
            Direction = Text(element, "direction") ?? "in",
            Source = Text(element, "source") ?? "System",
            Route = Text(element, "endpoint") ?? Text(element, "route") ?? string.Empty,
            Timestamp = Date(element, "timestamp"),
            Metadata = metadata
        };
        return Registry.Inspect(sessionId, protocol, message);
    }
    /// <summary>
    /// Sequence 0 marks observations not produced by an adapter; the timestamp is the current local
    /// time.
    /// </summary>
    private static ProtocolObservation Empty(bool received) => new(
        0, string.Empty, string.Empty, "in", RuntimeClock.LocalNow, [],
        null, null, "System",
        new Dictionary<string, object?> { ["message.received"] = received },
        null);

    /// <summary>
    /// Any present property yields its text, so a number or boolean becomes its JSON text and the
    /// default applies only when the property is missing.
    /// </summary>
    private static string? Text(System.Text.Json.JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) ? value.ToString() : null;

    /// <summary>
    /// A missing property or any deserialization error gives an empty array, which FromOutput then
    /// treats as no bytes.
    /// </summary>
    private static byte[] Bytes(System.Text.Json.JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)) return [];
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<byte[]>(value, DRALALINJson.Options) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// A missing or unparseable timestamp falls back to the current local time; parsing uses the
    /// current culture.
    /// </summary>
    private static DateTimeOffset Date(System.Text.Json.JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && DateTimeOffset.TryParse(value.ToString(), out var date)
            ? date
            : RuntimeClock.LocalNow;
}

/// <summary>向后兼容旧的测试模型，但断言只消费观察得到的字段。</summary>
public static class AssertionSpecMapper
{
    /// <summary>
    /// A Selector or Operator selects the explicit form, where a missing operator is derived from
    /// Type: textContains becomes contains, the *Equals types become equals, and other types pass
    /// through, so Selector "modbus.unitId" with Type "lengthEquals" maps to equals on that field.
    /// </summary>
    public static AssertionSpec Map(TestAssertion assertion)
    {
        if (!string.IsNullOrWhiteSpace(assertion.Selector) || !string.IsNullOrWhiteSpace(assertion.Operator))
        {
            var op = assertion.Operator ?? assertion.Type switch
            {
                "textContains" => "contains",
                "jsonPathEquals" or "lengthEquals" or "routeEquals" or
                    "directionEquals" or "statusEquals" => "equals",
                var value => value
            };
            return new AssertionSpec(
                assertion.Selector ?? "payload.text",
                op,
                assertion.Expected,
                assertion.Min,
                assertion.Max,
                assertion.Negate);
        }
        // Type-only assertions map to the base field keys built in ObservationAdapterBase, with
        // status read from the metadata prefix; jsonPathEquals appends Path after "payload.json:",
        // and unknown types use Path (default payload.text) as the selector and Type as the
        // operator.
        return assertion.Type switch
        {
            "textContains" => new AssertionSpec("payload.text", "contains",
                assertion.Expected, assertion.Min, assertion.Max, assertion.Negate),
            "regex" => new AssertionSpec("payload.text", "regex",
                assertion.Expected, assertion.Min, assertion.Max, assertion.Negate),
            "hexEquals" => new AssertionSpec("payload.hex", "hexEquals",
                assertion.Expected, assertion.Min, assertion.Max, assertion.Negate),
            "jsonPathEquals" => new AssertionSpec(
                "payload.json:" + assertion.Path, "equals",
                assertion.Expected, assertion.Min, assertion.Max, assertion.Negate),
            "lengthEquals" => new AssertionSpec("message.length", "equals",
                assertion.Expected, assertion.Min, assertion.Max, assertion.Negate),
            "routeEquals" => new AssertionSpec("message.route", "equals",
                assertion.Expected, assertion.Min, assertion.Max, assertion.Negate),
            "directionEquals" => new AssertionSpec("message.direction", "equals",
                assertion.Expected, assertion.Min, assertion.Max, assertion.Negate),
            "statusEquals" => new AssertionSpec("metadata.status", "equals",
                assertion.Expected, assertion.Min, assertion.Max, assertion.Negate),
            _ => new AssertionSpec(assertion.Path ?? "payload.text", assertion.Type,
                assertion.Expected, assertion.Min, assertion.Max, assertion.Negate)
        };
    }
}
