/*
 * Builds and parses JT808 frames and the bodies of several terminal messages. Encode lays out the
 * header (message id, a properties word holding body length and flags, an optional version byte,
 * BCD phone, sequence, optional package fields), appends the body and an XOR checksum, escapes the
 * result and wraps it in 0x7E delimiters. Decode reverses each step and rejects frames whose
 * delimiters, escapes, checksum or declared body length do not match. The Build* methods return
 * only bodies, which callers pass to Encode as the body argument.
 */
using System.Buffers.Binary;
using System.Text;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Jt808;

public static class Jt808Codec
{
    /// <summary>
    /// Code page 936 turns the plate number into bytes in BuildRegistrationBody.
    /// </summary>
    private static readonly Encoding PlateEncoding = CodePagesEncodingProvider.Instance.GetEncoding(936)!;

    public static byte[] Encode(ushort messageId, ushort sequence, string phone, string version,
        ReadOnlySpan<byte> body, ushort packageTotal = 0, ushort packageIndex = 0)
    {
        // The properties word keeps the body length in its low 10 bits (Decode masks with 0x03FF),
        // so 1023 is the largest length that fits.
        if (body.Length > 1023)
        {
            throw new EngineException("JT808_BODY_TOO_LARGE", "单个 JT808 消息体不能超过 1023 字节，请使用分包");
        }

        // Only the exact ordinal string "2019" selects the longer layout; any other value, null
        // included, produces the shorter one.
        bool is2019 = string.Equals(version, "2019", StringComparison.Ordinal);
        // A nonzero packageTotal alone marks the frame as split; packageIndex is ignored when
        // packageTotal is 0.
        bool subpackaged = packageTotal > 0;
        ushort properties = checked((ushort)body.Length);
        if (is2019)
        {
            properties |= 0x4000;
        }

        if (subpackaged)
        {
            properties |= 0x2000;
        }

        byte[] phoneBcd = EncodeBcd(phone, is2019 ? 10 : 6);
        // Header, body and one checksum byte. Example: the shorter layout, no packages and a
        // 5-byte body give 2+2+0+6+2+0+5+1 = 18 bytes.
        int payloadLength = 2 + 2 + (is2019 ? 1 : 0) + phoneBcd.Length + 2 + (subpackaged ? 4 : 0) + body.Length + 1;
        byte[] payload = new byte[payloadLength];
        int offset = 0;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(offset, 2), messageId);
        offset += 2;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(offset, 2), properties);
        offset += 2;
        if (is2019)
        {
            payload[offset++] = 1;
        }

        phoneBcd.CopyTo(payload.AsSpan(offset));
        offset += phoneBcd.Length;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(offset, 2), sequence);
        offset += 2;
        if (subpackaged)
        {
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(offset, 2), packageTotal);
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(offset + 2, 2), packageIndex);
            offset += 4;
        }

        body.CopyTo(payload.AsSpan(offset));
        // The checksum covers the unescaped header and body, so it must be computed before Escape
        // runs.
        payload[^1] = ComputeChecksum(payload.AsSpan(0, payload.Length - 1));

        // Escaping happens after the checksum so that no 0x7E is left inside the frame except the
        // two delimiters.
        byte[] escaped = Escape(payload);
        byte[] frame = new byte[escaped.Length + 2];
        frame[0] = 0x7E;
        escaped.CopyTo(frame.AsSpan(1));
        frame[^1] = 0x7E;
        return frame;
    }

    public static Jt808Packet Decode(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 2 || frame[0] != 0x7E || frame[^1] != 0x7E)
        {
            throw new EngineException("JT808_DELIMITER_INVALID", "JT808 报文缺少 0x7E 起止标识");
        }

        byte[] payload = Unescape(frame[1..^1]);
        // 13 is the smallest header of the shorter layout plus checksum: 2+2+6+2+1.
        if (payload.Length < 13)
        {
            throw new EngineException("JT808_LENGTH_INVALID", "JT808 报文长度不足");
        }

        byte checksum = payload[^1];
        byte calculated = ComputeChecksum(payload.AsSpan(0, payload.Length - 1));
        if (checksum != calculated)
        {
            throw new EngineException("JT808_CHECKSUM_INVALID", $"JT808 校验码错误，接收 0x{checksum:X2}，计算 0x{calculated:X2}");
        }

        ushort messageId = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(0, 2));
        ushort properties = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(2, 2));
        int bodyLength = properties & 0x03FF;
        bool is2019 = (properties & 0x4000) != 0;
        bool subpackaged = (properties & 0x2000) != 0;
        int offset = 4;
        // The version flag bit alone picks the layout and the version string of the packet.
        string version = is2019 ? "2019" : "2013";
        if (is2019)
        {
            if (payload[offset++] != 1)
            {
                throw new EngineException("JT808_VERSION_INVALID", "不支持的 JT808 协议版本标识");
            }
        }

        int phoneLength = is2019 ? 10 : 6;
        string phone = DecodeBcd(payload.AsSpan(offset, phoneLength));
        offset += phoneLength;
        ushort sequence = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(offset, 2));
        offset += 2;
        ushort packageTotal = 0;
        ushort packageIndex = 0;
        if (subpackaged)
        {
            // Four package bytes plus the trailing checksum must still remain after the header.
            if (payload.Length < offset + 5)
            {
                throw new EngineException("JT808_SUBPACKAGE_INVALID", "JT808 分包字段不完整");
            }

            packageTotal = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(offset, 2));
            packageIndex = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(offset + 2, 2));
            offset += 4;
        }

        // The bytes between header and checksum must equal the declared length exactly; extra or
        // missing bytes are rejected.
        if (payload.Length - 1 - offset != bodyLength)
        {
            throw new EngineException("JT808_BODY_LENGTH_MISMATCH", "JT808 消息体长度与消息体属性不一致");
        }

        return new Jt808Packet(
            messageId,
            sequence,
            phone,
            version,
            payload.AsSpan(offset, bodyLength).ToArray(),
            subpackaged,
            packageTotal,
            packageIndex,
            frame.ToArray());
    }

    public static byte[] BuildRegistrationBody(SessionDefinition definition)
    {
        // Field widths depend on the version. In the shorter layout the body is 4+5+20+7+1 = 37
        // bytes plus the plate bytes.
        bool is2019 = definition.JtVersion == "2019";
        int manufacturerLength = is2019 ? 11 : 5;
        int terminalModelLength = is2019 ? 30 : 20;
        int terminalIdLength = is2019 ? 30 : 7;
        byte[] plate = PlateEncoding.GetBytes(definition.PlateNumber);
        byte[] body = new byte[2 + 2 + manufacturerLength + terminalModelLength + terminalIdLength + 1 + plate.Length];
        // Checked casts throw OverflowException for ids below 0 or above 65535.
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(0, 2), checked((ushort)definition.ProvinceId));
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(2, 2), checked((ushort)definition.CityId));
        WriteAscii(body.AsSpan(4, manufacturerLength), definition.ManufacturerId);
        WriteAscii(body.AsSpan(4 + manufacturerLength, terminalModelLength), definition.TerminalModel);
        WriteAscii(body.AsSpan(4 + manufacturerLength + terminalModelLength, terminalIdLength), definition.TerminalId);
        // A single byte fixed to 1 sits between the terminal id and the plate bytes, which are
        // written without padding.
        body[4 + manufacturerLength + terminalModelLength + terminalIdLength] = 1;
        plate.CopyTo(body.AsSpan(5 + manufacturerLength + terminalModelLength + terminalIdLength));
        return body;
    }

    public static byte[] BuildLocationBody(Jt808Location location)
    {
        // Each extra item takes one id byte, one length byte and its value.
        int extrasLength = location.Extras.Sum(x => 2 + x.Value.Length);
        byte[] body = new byte[28 + extrasLength];
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(0, 4), location.Alarm);
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(4, 4), location.Status);
        // The sign is dropped and degrees are scaled by one million. Example: 39.9086 becomes
        // 39908600. Math.Round rounds midpoints to even.
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(8, 4), checked((uint)Math.Round(Math.Abs(location.Latitude) * 1_000_000)));
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(12, 4), checked((uint)Math.Round(Math.Abs(location.Longitude) * 1_000_000)));
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(16, 2), checked((ushort)Math.Clamp(location.Altitude, 0, 65535)));
        // Speed is written in tenths of a km/h. Example: 60.3 becomes 603.
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(18, 2), checked((ushort)Math.Clamp(Math.Round(location.SpeedKph * 10), 0, 65535)));
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(20, 2), checked((ushort)Math.Clamp(location.Direction, 0, 359)));
        // The time is converted to local time and formatted as 12 digits, which pack into 6 BCD
        // bytes.
        EncodeBcd(location.Time.ToLocalTime().ToString("yyMMddHHmmss"), 6).CopyTo(body.AsSpan(22, 6));
        int offset = 28;
        foreach (var extra in location.Extras)
        {
            body[offset++] = extra.Key;
            // Throws when an extra value is longer than 255 bytes. Items are written in dictionary
            // enumeration order.
            body[offset++] = checked((byte)extra.Value.Length);
            extra.Value.CopyTo(body.AsSpan(offset));
            offset += extra.Value.Length;
        }

        return body;
    }

    public static byte[] BuildBatchLocationBody(IReadOnlyList<Jt808Location> locations)
    {
        var items = locations.Select(BuildLocationBody).ToList();
        // Three header bytes, then each item body with a 2-byte length prefix. Example: two
        // 28-byte items give 3 + 2×30 = 63 bytes.
        byte[] body = new byte[3 + items.Sum(x => x.Length + 2)];
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(0, 2), checked((ushort)items.Count));
        // The byte after the count is always written as 0.
        body[2] = 0;
        int offset = 3;
        foreach (byte[] item in items)
        {
            BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(offset, 2), checked((ushort)item.Length));
            offset += 2;
            item.CopyTo(body.AsSpan(offset));
            offset += item.Length;
        }

        return body;
    }

    public static byte[] BuildTerminalCommonResponse(ushort responseSequence, ushort responseMessageId, byte result)
    {
        byte[] body = new byte[5];
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(0, 2), responseSequence);
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(2, 2), responseMessageId);
        body[4] = result;
        return body;
    }

    /// <summary>
    /// Every byte is XORed together, and an empty span yields 0.
    /// </summary>
    public static byte ComputeChecksum(ReadOnlySpan<byte> data)
    {
        byte result = 0;
        foreach (byte value in data)
        {
            result ^= value;
        }

        return result;
    }

    private static byte[] Escape(ReadOnlySpan<byte> data)
    {
        // The extra capacity is only a starting guess. Each 0x7D or 0x7E becomes two bytes.
        List<byte> output = new(data.Length + 8);
        foreach (byte value in data)
        {
            if (value == 0x7D)
            {
                output.Add(0x7D);
                output.Add(0x01);
            }
            else if (value == 0x7E)
            {
                output.Add(0x7D);
                output.Add(0x02);
            }
            else
            {
                output.Add(value);
            }
        }

        return output.ToArray();
    }

    private static byte[] Unescape(ReadOnlySpan<byte> data)
    {
        List<byte> output = new(data.Length);
        for (int index = 0; index < data.Length; index++)
        {
            if (data[index] != 0x7D)
            {
                output.Add(data[index]);
                continue;
            }

            // A 0x7D must always be followed by 0x01 or 0x02; a trailing 0x7D or any other
            // following byte is rejected.
            if (++index >= data.Length)
            {
                throw new EngineException("JT808_ESCAPE_INVALID", "JT808 转义符位于报文末尾");
            }

            output.Add(data[index] switch
            {
                0x01 => 0x7D,
                0x02 => 0x7E,
                _ => throw new EngineException("JT808_ESCAPE_INVALID", $"未知转义序列 0x7D 0x{data[index]:X2}")
            });
        }

        return output.ToArray();
    }

    private static byte[] EncodeBcd(string value, int byteLength)
    {
        // Non-digit characters are dropped and the rest is left-padded with zeros to two digits
        // per byte. Null gives all zeros.
        string digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray()).PadLeft(byteLength * 2, '0');
        if (digits.Length > byteLength * 2)
        {
            // Too many digits are cut from the left, keeping the rightmost ones.
            digits = digits[^(byteLength * 2)..];
        }

        byte[] result = new byte[byteLength];
        for (int i = 0; i < result.Length; i++)
        {
            // Two digits go into one byte, high nibble first. Example: "13" gives 0x13.
            result[i] = (byte)(((digits[i * 2] - '0') << 4) | (digits[i * 2 + 1] - '0'));
        }

        return result;
    }

    private static string DecodeBcd(ReadOnlySpan<byte> value)
    {
        // Each byte yields two characters, so leading zeros written by EncodeBcd come back in the
        // phone string.
        StringBuilder builder = new(value.Length * 2);
        foreach (byte item in value)
        {
            builder.Append((char)('0' + ((item >> 4) & 0x0F)));
            builder.Append((char)('0' + (item & 0x0F)));
        }

        return builder.ToString();
    }

    private static void WriteAscii(Span<byte> target, string value)
    {
        // Clearing first leaves a shorter value zero-padded on the right. A longer value is cut to
        // the field width.
        target.Clear();
        Encoding.ASCII.GetBytes(value ?? string.Empty).AsSpan(0, Math.Min(target.Length, Encoding.ASCII.GetByteCount(value ?? string.Empty))).CopyTo(target);
    }
}
