/*
 * Converts IEC 60870-5-104 APDUs between byte arrays and frame objects. Encoding builds the 6-byte
 * APCI (start byte, length byte and four control octets) and, for I-frames, appends the ASDU from
 * EncodeAsdu. Decode checks that header, picks I, S or U format from the low bits of the first
 * control octet, and passes an I-frame payload to DecodeAsdu. The options fix the widths of the
 * cause, common address and object address fields, and both directions read them, so both peers
 * need the same settings. SplitFrames cuts a received stream into whole APDUs for Decode.
 */
namespace DRALALIN.Protocols.Iec104;

public sealed class Iec104Codec
{
    /// <summary>
    /// Largest value of the length byte, which counts every byte after itself, so a whole APDU is
    /// at most 255 bytes.
    /// </summary>
    public const int MaxApduBytes = 253;
    /// <summary>
    /// The 253-byte APDU limit minus the four control octets.
    /// </summary>
    public const int MaxAsduBytes = 249;
    private readonly Iec104ProtocolOptions _options;

    public Iec104Codec(Iec104ProtocolOptions? options = null)
    {
        _options = options ?? new Iec104ProtocolOptions();
        // Validated only once, here; later code reads the field lengths unchecked, and
        // WriteUnsigned treats any length other than 1 or 2 as 3.
        _options.Validate();
    }

    public byte[] EncodeIFrame(int sendSequence, int receiveSequence, Iec104Asdu asdu)
    {
        ValidateSequence(sendSequence, nameof(sendSequence));
        ValidateSequence(receiveSequence, nameof(receiveSequence));
        var encodedAsdu = EncodeAsdu(asdu);
        var bytes = new byte[6 + encodedAsdu.Length];
        // The length byte is 4 control octets plus the ASDU; EncodeAsdu caps the ASDU at 249
        // bytes, so this is at most 253.
        bytes[0] = 0x68; bytes[1] = checked((byte)(4 + encodedAsdu.Length));
        // Sequence numbers are shifted left one bit so that bit 0 of each pair stays 0, which
        // marks I-format; for example, send sequence 5 is written as 0x0A 0x00.
        WriteSequence(bytes.AsSpan(2, 2), sendSequence); WriteSequence(bytes.AsSpan(4, 2), receiveSequence);
        encodedAsdu.CopyTo(bytes, 6);
        return bytes;
    }

    public byte[] EncodeSFrame(int receiveSequence)
    {
        ValidateSequence(receiveSequence, nameof(receiveSequence));
        // A first control octet of 0x01 marks S-format; only the receive sequence in octets 3 and
        // 4 is filled in.
        byte[] bytes = [0x68, 0x04, 0x01, 0x00, 0x00, 0x00];
        WriteSequence(bytes.AsSpan(4, 2), receiveSequence);
        return bytes;
    }

    /// <summary>
    /// The enum value is written as the first control octet without checking that it is defined.
    /// </summary>
    public byte[] EncodeUFrame(Iec104UFunction function) => [0x68, 0x04, (byte)function, 0x00, 0x00, 0x00];

    public Iec104Frame Decode(ReadOnlySpan<byte> raw)
    {
        if (raw.Length < 2 || raw[0] != 0x68) throw Error("IEC104_START_INVALID", "IEC104 APDU 必须以 68H 开始。");
        byte length = raw[1];
        if (length is < 4 or > MaxApduBytes) throw Error("IEC104_LENGTH_INVALID", "IEC104 APDU 长度字段必须为 4..253。");
        // The span must hold exactly one APDU, and extra bytes are rejected rather than ignored.
        // Since the length is at least 4, indexes 2 to 5 are always present below.
        if (raw.Length != length + 2) throw Error("IEC104_FRAME_INCOMPLETE", "IEC104 APDU 长度与实际字节数不一致。");
        byte control = raw[2];
        if ((control & 0x01) == 0)
        {
            // raw[4] is the low byte of the receive sequence, whose bit 0 must be clear, as
            // EncodeIFrame writes it.
            if ((raw[4] & 0x01) != 0) throw Error("IEC104_I_FRAME_INVALID", "IEC104 I 格式控制域的序号最低位必须为 0。");
            if (length == 4) throw Error("IEC104_ASDU_MISSING", "I 格式 APDU 缺少 ASDU。");
            var frame = new Iec104Frame
            {
                FrameType = Iec104FrameType.I,
                SendSequence = ReadSequence(raw.Slice(2, 2)),
                ReceiveSequence = ReadSequence(raw.Slice(4, 2)),
                Asdu = DecodeAsdu(raw[6..])
            };
            return frame;
        }
        // Low bits 01 mean S-format; anything left (low bits 11) is handled as U-format below.
        if ((control & 0x03) == 0x01)
        {
            if (length != 4 || control != 0x01 || raw[3] != 0 || (raw[4] & 0x01) != 0)
                throw Error("IEC104_S_FRAME_INVALID", "IEC104 S 格式控制域非法。");
            return new Iec104Frame { FrameType = Iec104FrameType.S, ReceiveSequence = ReadSequence(raw.Slice(4, 2)) };
        }
        // A U-frame is accepted only when its first octet equals a defined Iec104UFunction value
        // and the other three octets are zero.
        if (length != 4 || raw[3] != 0 || raw[4] != 0 || raw[5] != 0 || !Enum.IsDefined(typeof(Iec104UFunction), control))
            throw Error("IEC104_U_FRAME_INVALID", "IEC104 U 格式控制域非法。");
        return new Iec104Frame { FrameType = Iec104FrameType.U, UFunction = (Iec104UFunction)control };
    }

    /// <summary>
    /// Scans for 0x68 and uses the following length byte. An out-of-range length makes the 0x68
    /// count as noise, and the search restarts one byte later. An incomplete frame at the end stops
    /// the scan and is left out. The caller is not told how many bytes were used; for example, [68
    /// 04 43 00 00 00 68 04] yields one frame, and the last two bytes are not returned.
    /// </summary>
    public IReadOnlyList<byte[]> SplitFrames(ReadOnlySpan<byte> bytes)
    {
        var frames = new List<byte[]>(); int index = 0;
        while (index < bytes.Length)
        {
            int start = bytes[index..].IndexOf((byte)0x68); if (start < 0) break; index += start;
            if (bytes.Length - index < 2) break;
            byte length = bytes[index + 1]; if (length is < 4 or > MaxApduBytes) { index++; continue; }
            int frameLength = length + 2; if (bytes.Length - index < frameLength) break;
            frames.Add(bytes.Slice(index, frameLength).ToArray()); index += frameLength;
        }
        return frames;
    }

    private byte[] EncodeAsdu(Iec104Asdu asdu)
    {
        var objects = asdu.InformationObjects ?? [];
        // The count must fit the 7 low bits of the variable structure qualifier, because bit 7 is
        // the SQ flag.
        if (objects.Count is < 1 or > 127) throw Error("IEC104_OBJECT_COUNT_INVALID", "ASDU 信息体数量必须为 1..127。");
        if (!IsSupported(asdu.TypeId)) throw Error("IEC104_ASDU_UNSUPPORTED", $"不支持 ASDU 类型 {asdu.TypeId}。");
        if (IsCommand(asdu.TypeId) && objects.Count != 1) throw Error("IEC104_COMMAND_COUNT_INVALID", "命令 ASDU 必须只包含一个信息体。");
        // Variable structure qualifier: the object count, with 0x80 added when Sequence is set.
        var output = new List<byte>(32) { (byte)asdu.TypeId, checked((byte)(objects.Count | (asdu.Sequence ? 0x80 : 0))) };
        // The cause goes in the low six bits, with bit 6 for negative and bit 7 for test; for
        // example, cause 7 with Negative set gives 0x47.
        byte cause = (byte)((byte)asdu.Cause & 0x3f);
        if (asdu.Negative) cause |= 0x40;
        if (asdu.Test) cause |= 0x80;
        output.Add(cause);
        // With a two-byte cause, the second byte is the originator address; the checked cast
        // throws OverflowException above 255.
        if (_options.CauseOfTransmissionLength == 2) output.Add(checked((byte)asdu.OriginatorAddress));
        WriteUnsigned(output, asdu.CommonAddress, _options.CommonAddressLength, "commonAddress");
        for (int i = 0; i < objects.Count; i++)
        {
            var item = objects[i];
            // With SQ=1 only the first address is written, and later objects must follow it by
            // position; for example, 100 then 101, 102. A gap throws.
            if (!asdu.Sequence || i == 0) WriteUnsigned(output, item.InformationObjectAddress, _options.InformationObjectAddressLength, "informationObjectAddress");
            else if (item.InformationObjectAddress != objects[0].InformationObjectAddress + i) throw Error("IEC104_SEQUENCE_IOA_INVALID", "SQ=1 时信息体地址必须连续。");
            EncodeInformationObject(output, asdu.TypeId, item);
        }
        // The size is checked only after the whole ASDU is built.
        if (output.Count > MaxAsduBytes) throw Error("IEC104_ASDU_TOO_LARGE", "IEC104 ASDU 超过 249 字节。");
        return output.ToArray();
    }

    private Iec104Asdu DecodeAsdu(ReadOnlySpan<byte> bytes)
    {
        // The header is type, variable structure qualifier, cause bytes and common address.
        int headerLength = 2 + _options.CauseOfTransmissionLength + _options.CommonAddressLength;
        if (bytes.Length < headerLength) throw Error("IEC104_ASDU_INCOMPLETE", "IEC104 ASDU 头不完整。");
        var type = (Iec104TypeId)bytes[0];
        if (!IsSupported(type)) throw Error("IEC104_ASDU_UNSUPPORTED", $"不支持 ASDU 类型 0x{bytes[0]:X2}。");
        int count = bytes[1] & 0x7f; bool sequence = (bytes[1] & 0x80) != 0;
        if (count == 0 || (IsCommand(type) && count != 1)) throw Error("IEC104_OBJECT_COUNT_INVALID", "ASDU 信息体数量非法。");
        byte cause = bytes[2]; int offset = 3; int originator = 0;
        // The originator is read only for a two-byte cause and is otherwise reported as 0.
        if (_options.CauseOfTransmissionLength == 2) originator = bytes[offset++];
        int common = ReadUnsigned(bytes, ref offset, _options.CommonAddressLength);
        var objects = new List<Iec104InformationObject>(count);
        int firstIoa = 0;
        for (int i = 0; i < count; i++)
        {
            // With SQ=1, addresses after the first are not on the wire; they are computed as first
            // address plus index, the same rule EncodeAsdu enforces.
            int ioa = sequence && i > 0 ? firstIoa + i : ReadUnsigned(bytes, ref offset, _options.InformationObjectAddressLength);
            if (i == 0) firstIoa = ioa;
            objects.Add(DecodeInformationObject(bytes, ref offset, type, ioa));
        }
        // The objects must use the payload exactly; leftover bytes are an error.
        if (offset != bytes.Length) throw Error("IEC104_ASDU_TRAILING_BYTES", "IEC104 ASDU 包含未消费的尾随字节。");
        return new Iec104Asdu
        {
            TypeId = type, Sequence = sequence, Cause = (Iec104Cause)(cause & 0x3f), Negative = (cause & 0x40) != 0,
            Test = (cause & 0x80) != 0, OriginatorAddress = originator, CommonAddress = common,
            InformationObjects = objects
        };
    }

    /// <summary>
    /// Writes one element without its address. Single and double points merge the high four quality
    /// bits into the value byte. Measured values write a full quality byte after the value. Single
    /// and double commands put the qualifier in bits 2 to 6 and select in bit 7. Set-points put the
    /// qualifier in the low 7 bits of a separate byte.
    /// </summary>
    private static void EncodeInformationObject(List<byte> output, Iec104TypeId type, Iec104InformationObject item)
    {
        switch (type)
        {
            case Iec104TypeId.M_SP_NA_1: output.Add((byte)((ToBoolean(item.Value) ? 1 : 0) | ((byte)item.Quality & 0xf0))); break;
            case Iec104TypeId.M_DP_NA_1: output.Add((byte)((byte)ToDoublePoint(item.Value) & 0x03 | ((byte)item.Quality & 0xf0))); break;
            case Iec104TypeId.M_ME_NB_1: WriteInt16(output, Convert.ToInt16(item.Value, System.Globalization.CultureInfo.InvariantCulture)); output.Add((byte)item.Quality); break;
            case Iec104TypeId.M_ME_NC_1: WriteSingle(output, Convert.ToSingle(item.Value, System.Globalization.CultureInfo.InvariantCulture)); output.Add((byte)item.Quality); break;
            case Iec104TypeId.C_SC_NA_1: output.Add((byte)((ToBoolean(item.Value) ? 1 : 0) | ((item.Qualifier & 0x1f) << 2) | (item.Select ? 0x80 : 0))); break;
            case Iec104TypeId.C_DC_NA_1: output.Add((byte)((byte)ToDoublePoint(item.Value) & 0x03 | ((item.Qualifier & 0x1f) << 2) | (item.Select ? 0x80 : 0))); break;
            case Iec104TypeId.C_SE_NB_1: WriteInt16(output, Convert.ToInt16(item.Value, System.Globalization.CultureInfo.InvariantCulture)); output.Add((byte)(item.Qualifier & 0x7f | (item.Select ? 0x80 : 0))); break;
            case Iec104TypeId.C_SE_NC_1: WriteSingle(output, Convert.ToSingle(item.Value, System.Globalization.CultureInfo.InvariantCulture)); output.Add((byte)(item.Qualifier & 0x7f | (item.Select ? 0x80 : 0))); break;
            // A qualifier of 0 is replaced with 20 on encoding.
            case Iec104TypeId.C_IC_NA_1: output.Add(item.Qualifier == 0 ? (byte)20 : item.Qualifier); break;
            case Iec104TypeId.C_CS_NA_1: EncodeCp56Time2a(output, item.Timestamp ?? throw Error("IEC104_TIMESTAMP_REQUIRED", "时钟同步命令缺少 CP56Time2a。")); break;
            default: throw Error("IEC104_ASDU_UNSUPPORTED", $"不支持 ASDU 类型 {type}。");
        }
    }

    private static Iec104InformationObject DecodeInformationObject(ReadOnlySpan<byte> bytes, ref int offset, Iec104TypeId type, int ioa)
    {
        // This checks the whole element length from ValueSize before the switch, so the cases can
        // index freely. It also rejects defined types that ValueSize does not list.
        EnsureAvailable(bytes, offset, ValueSize(type));
        object? value = null; Iec104Quality quality = Iec104Quality.Good; bool select = false; byte qualifier = 0; DateTimeOffset? timestamp = null;
        switch (type)
        {
            case Iec104TypeId.M_SP_NA_1: { byte data = bytes[offset++]; value = (data & 1) != 0; quality = (Iec104Quality)(data & 0xf0); break; }
            case Iec104TypeId.M_DP_NA_1: { byte data = bytes[offset++]; value = (Iec104DoublePointState)(data & 0x03); quality = (Iec104Quality)(data & 0xf0); break; }
            case Iec104TypeId.M_ME_NB_1: value = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(bytes.Slice(offset, 2)); offset += 2; quality = (Iec104Quality)bytes[offset++]; break;
            case Iec104TypeId.M_ME_NC_1: value = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(offset, 4)); offset += 4; quality = (Iec104Quality)bytes[offset++]; break;
            case Iec104TypeId.C_SC_NA_1: { byte data = bytes[offset++]; value = (data & 1) != 0; qualifier = (byte)((data >> 2) & 0x1f); select = (data & 0x80) != 0; break; }
            case Iec104TypeId.C_DC_NA_1: { byte data = bytes[offset++]; value = (Iec104DoublePointState)(data & 0x03); qualifier = (byte)((data >> 2) & 0x1f); select = (data & 0x80) != 0; break; }
            case Iec104TypeId.C_SE_NB_1: value = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(bytes.Slice(offset, 2)); offset += 2; qualifier = (byte)(bytes[offset] & 0x7f); select = (bytes[offset++] & 0x80) != 0; break;
            case Iec104TypeId.C_SE_NC_1: value = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(offset, 4)); offset += 4; qualifier = (byte)(bytes[offset] & 0x7f); select = (bytes[offset++] & 0x80) != 0; break;
            // For interrogation, the qualifier byte is returned both as Qualifier and as Value.
            case Iec104TypeId.C_IC_NA_1: qualifier = bytes[offset++]; value = qualifier; break;
            case Iec104TypeId.C_CS_NA_1: timestamp = DecodeCp56Time2a(bytes, ref offset); break;
        }
        return new Iec104InformationObject { InformationObjectAddress = ioa, Value = value, Quality = quality, Select = select, Qualifier = qualifier, Timestamp = timestamp };
    }

    /// <summary>
    /// Byte length of each element after its address; it must match what DecodeInformationObject
    /// reads for that type.
    /// </summary>
    private static int ValueSize(Iec104TypeId type) => type switch
    {
        Iec104TypeId.M_SP_NA_1 or Iec104TypeId.M_DP_NA_1 or Iec104TypeId.C_SC_NA_1 or Iec104TypeId.C_DC_NA_1 or Iec104TypeId.C_IC_NA_1 => 1,
        Iec104TypeId.M_ME_NB_1 or Iec104TypeId.C_SE_NB_1 => 3,
        Iec104TypeId.M_ME_NC_1 or Iec104TypeId.C_SE_NC_1 => 5,
        Iec104TypeId.C_CS_NA_1 => 7,
        _ => throw Error("IEC104_ASDU_UNSUPPORTED", $"不支持 ASDU 类型 {type}。")
    };
    /// <summary>
    /// Every type id of 45 or more counts as a command and is limited to one object.
    /// </summary>
    private static bool IsCommand(Iec104TypeId type) => (byte)type >= 45;
    private static bool IsSupported(Iec104TypeId type) => Enum.IsDefined(type);
    /// <summary>
    /// Sequence numbers have 15 bits because bit 0 of each control pair is a format flag.
    /// </summary>
    private static void ValidateSequence(int sequence, string name) { if (sequence is < 0 or > 32767) throw new ArgumentOutOfRangeException(name, "IEC104 序号必须为 0..32767。"); }
    private static void WriteSequence(Span<byte> destination, int sequence) => System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(destination, checked((ushort)(sequence << 1)));
    private static int ReadSequence(ReadOnlySpan<byte> bytes) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes) >> 1;
    /// <summary>
    /// Little-endian, lowest byte first; any length other than 1 or 2 allows up to 0xFFFFFF.
    /// </summary>
    private static void WriteUnsigned(List<byte> output, int value, int length, string field)
    {
        int max = length switch { 1 => 0xff, 2 => 0xffff, _ => 0xffffff };
        if (value < 0 || value > max) throw Error("IEC104_ADDRESS_INVALID", $"{field} 超出 {length} 字节范围。");
        for (int i = 0; i < length; i++) output.Add((byte)(value >> (8 * i)));
    }
    private static int ReadUnsigned(ReadOnlySpan<byte> bytes, ref int offset, int length)
    {
        EnsureAvailable(bytes, offset, length); int value = 0;
        for (int i = 0; i < length; i++) value |= bytes[offset++] << (8 * i);
        return value;
    }
    private static void WriteInt16(List<byte> output, short value) { output.Add((byte)value); output.Add((byte)(value >> 8)); }
    private static void WriteSingle(List<byte> output, float value) { Span<byte> tmp = stackalloc byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(tmp, value); output.AddRange(tmp.ToArray()); }
    private static bool ToBoolean(object? value) => value is bool b ? b : Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Accepts the enum itself, its name case-insensitively, or anything Convert.ToByte accepts,
    /// which is then cast to the enum.
    /// </summary>
    private static Iec104DoublePointState ToDoublePoint(object? value) => value is Iec104DoublePointState state ? state : value is string text && Enum.TryParse(text, true, out state) ? state : (Iec104DoublePointState)Convert.ToByte(value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes the wall-clock fields of the timestamp as given, without converting the offset.
    /// Seconds and milliseconds share one 16-bit field; for example, 12.345 s gives 12345, written
    /// as 0x39 0x30. The day of month goes in bits 0 to 4, and the weekday (Monday 1 to Sunday 7)
    /// in bits 5 to 7. The year is kept modulo 100.
    /// </summary>
    private static void EncodeCp56Time2a(List<byte> output, DateTimeOffset timestamp)
    {
        var local = timestamp;
        ushort milliseconds = checked((ushort)(local.Second * 1000 + local.Millisecond));
        output.Add((byte)milliseconds); output.Add((byte)(milliseconds >> 8)); output.Add((byte)local.Minute);
        output.Add((byte)local.Hour); int dayOfWeek = local.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)local.DayOfWeek;
        output.Add((byte)(local.Day | (dayOfWeek << 5))); output.Add((byte)local.Month); output.Add((byte)(local.Year % 100));
    }

    private static DateTimeOffset DecodeCp56Time2a(ReadOnlySpan<byte> bytes, ref int offset)
    {
        EnsureAvailable(bytes, offset, 7);
        ushort milliseconds = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
        int second = milliseconds / 1000; int millisecond = milliseconds % 1000;
        // The masks drop the high flag bits of each field. The year is read as 2000 plus the low 7
        // bits, and the result is built with a zero offset.
        int minute = bytes[offset + 2] & 0x3f; int hour = bytes[offset + 3] & 0x1f;
        int day = bytes[offset + 4] & 0x1f; int month = bytes[offset + 5] & 0x0f; int year = 2000 + (bytes[offset + 6] & 0x7f);
        offset += 7;
        // Impossible fields such as day 0 or month 13 make the constructor throw, and that is
        // rewrapped as a frame error.
        try { return new DateTimeOffset(year, month, day, hour, minute, second, millisecond, TimeSpan.Zero); }
        catch (ArgumentOutOfRangeException ex) { throw new Iec104FrameException("IEC104_TIMESTAMP_INVALID", ex.Message); }
    }

    private static void EnsureAvailable(ReadOnlySpan<byte> bytes, int offset, int count) { if (offset < 0 || count < 0 || offset + count > bytes.Length) throw Error("IEC104_ASDU_INCOMPLETE", "IEC104 信息体不完整。"); }
    private static Iec104FrameException Error(string code, string message) => new(code, message);
}
