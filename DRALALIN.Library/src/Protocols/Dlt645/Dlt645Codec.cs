/*
 * Builds and parses DL/T 645 meter frames: a 0x68 head, six reversed address bytes, a second 0x68,
 * a control code, a length byte, data shifted by 0x33, an additive checksum and a 0x16 tail,
 * optionally preceded by four 0xFE bytes. Encode and EncodeRequest pick a control code from the
 * version and operation tables and hand off to EncodeControl. Decode validates a single frame, and
 * SplitFrames cuts checked frames out of a byte stream. Static helpers normalize hex addresses and
 * data identifiers, reverse their byte order for the wire and map control codes back to
 * operations; the instance holds no state.
 */
using System.Buffers.Binary;

namespace DRALALIN.Protocols.Dlt645;

public sealed class Dlt645Codec
{
    /// <summary>
    /// Marks both the frame start and the separator after the address, so Decode and SplitFrames
    /// require it at offset 0 and at offset 7 of a frame.
    /// </summary>
    private const byte FrameHead = 0x68;
    private const byte FrameTail = 0x16;
    /// <summary>
    /// Wake-up byte that may precede a frame; Decode skips any run of it and SplitFrames keeps such
    /// a run attached to the frame that follows it.
    /// </summary>
    private const byte Preamble = 0xFE;
    private static readonly byte[] DefaultPreamble = [Preamble, Preamble, Preamble, Preamble];

    /// <summary>
    /// Builds a response frame, since the control code comes from the response table; abnormal sets
    /// bit 0x40, and a non-null overrideAddress replaces meterAddress in the address field.
    /// Operations outside the table throw from ResponseControlCode.
    /// </summary>
    public byte[] Encode(
        Dlt645ProtocolVersion version,
        string meterAddress,
        Dlt645Operation operation,
        ReadOnlySpan<byte> plainData,
        bool includePreamble = false,
        bool abnormal = false,
        string? overrideAddress = null)
    {
        var control = ControlCode(version, operation, response: true, abnormal);
        return EncodeControl(version, overrideAddress ?? meterAddress, control, plainData, includePreamble);
    }

    /// <summary>
    /// Builds a request frame from the request table; requests are never flagged abnormal.
    /// </summary>
    public byte[] EncodeRequest(
        Dlt645ProtocolVersion version,
        string meterAddress,
        Dlt645Operation operation,
        ReadOnlySpan<byte> plainData,
        bool includePreamble = false)
    {
        var control = ControlCode(version, operation, response: false, abnormal: false);
        return EncodeControl(version, meterAddress, control, plainData, includePreamble);
    }

    /// <summary>
    /// Lays out the frame around a caller-supplied control byte; the total length is 12 plus the
    /// data length, so 4 data bytes give a 16-byte frame with the checksum at index 14 and the tail
    /// at 15.
    /// </summary>
    public byte[] EncodeControl(
        Dlt645ProtocolVersion version,
        string meterAddress,
        byte controlCode,
        ReadOnlySpan<byte> plainData,
        bool includePreamble = false)
    {
        var address = EncodeAddress(meterAddress);
        var wire = Add33(plainData);
        // The length field is one byte, so more than 255 data bytes cannot be described and are
        // rejected rather than truncated.
        if (wire.Length > byte.MaxValue)
            throw new Dlt645FrameException("DLT645_DATA_TOO_LARGE", "DL/T 645 数据区不能超过 255 字节。");

        var frame = new byte[12 + wire.Length];
        frame[0] = FrameHead;
        address.CopyTo(frame, 1);
        frame[7] = FrameHead;
        frame[8] = controlCode;
        frame[9] = (byte)wire.Length;
        wire.CopyTo(frame, 10);
        // The checksum covers everything from the first 0x68 through the last data byte; the
        // preamble is prefixed afterwards and never summed.
        frame[^2] = ComputeChecksum(frame.AsSpan(0, frame.Length - 2));
        frame[^1] = FrameTail;
        if (!includePreamble) return frame;

        var prefixed = new byte[DefaultPreamble.Length + frame.Length];
        DefaultPreamble.CopyTo(prefixed, 0);
        frame.CopyTo(prefixed, DefaultPreamble.Length);
        return prefixed;
    }

    /// <summary>
    /// Parses one frame that may start only at index 0 or after leading 0xFE bytes. Checks run in
    /// order: head and minimum length, separator, completeness, trailing bytes, tail and then
    /// checksum, each with its own error code. With strictChecksum false a mismatch is tolerated
    /// and reported through ChecksumValid.
    /// </summary>
    public Dlt645Frame Decode(
        ReadOnlySpan<byte> frame,
        Dlt645ProtocolVersion fallbackVersion,
        bool allowTrailingBytes = false,
        bool strictChecksum = true)
    {
        // Returns -1 when the first byte that is not 0xFE is also not 0x68, so other bytes before
        // the head are rejected rather than skipped.
        var start = FirstFrameHead(frame);
        if (start < 0 || frame.Length - start < 12)
            throw new Dlt645FrameException("DLT645_FRAME_HEAD_INVALID", "DL/T 645 帧头不存在或帧长度不足。");
        // frame[start] is 0x68 by construction of FirstFrameHead; the effective test here is the
        // separator at start + 7.
        if (frame[start] != FrameHead || frame[start + 7] != FrameHead)
            throw new Dlt645FrameException("DLT645_FRAME_SEPARATOR_INVALID", "DL/T 645 帧分隔符无效。");
        var length = frame[start + 9];
        var expectedLength = 12 + length;
        // Checked before the trailing-byte test so a partly received frame gets the distinct
        // incomplete code.
        if (frame.Length - start < expectedLength)
            throw new Dlt645FrameException("DLT645_FRAME_INCOMPLETE", "DL/T 645 帧尚未接收完整。");
        // With allowTrailingBytes, bytes after the tail are ignored and kept out of Raw.
        if (!allowTrailingBytes && frame.Length - start != expectedLength)
            throw new Dlt645FrameException("DLT645_FRAME_TRAILING_BYTES", "DL/T 645 帧包含未消费的尾部字节。");
        if (frame[start + expectedLength - 1] != FrameTail)
            throw new Dlt645FrameException("DLT645_FRAME_TAIL_INVALID", "DL/T 645 帧尾无效。");

        var checksum = ComputeChecksum(frame.Slice(start, expectedLength - 2));
        var wireChecksum = frame[start + expectedLength - 2];
        if (strictChecksum && checksum != wireChecksum)
            throw new Dlt645FrameException(
                "DLT645_CHECKSUM_INVALID",
                $"DL/T 645 校验和错误，接收 0x{wireChecksum:X2}，计算 0x{checksum:X2}。");

        // Raw keeps the wire bytes without the preamble and with the 0x33 offset still applied;
        // Data has the offset removed.
        var raw = frame.Slice(start, expectedLength).ToArray();
        var data = Sub33(frame.Slice(start + 10, length).ToArray());
        var controlCode = frame[start + 8];
        var version = ResolveVersion(fallbackVersion, data);
        // A mismatch throws earlier unless the checksum is lenient.
        return new Dlt645Frame
        {
            Version = version,
            MeterAddress = DecodeAddress(frame.Slice(start + 1, 6)),
            ControlCode = controlCode,
            Operation = ResolveOperation(version, controlCode),
            Data = data,
            Raw = raw,
            HasPreamble = start > 0,
            ChecksumValid = checksum == wireChecksum,
            IsAbnormal = IsAbnormal(controlCode)
        };
    }

    /// <summary>
    /// Scans a stream and returns each candidate that passes the separator, size, tail and checksum
    /// tests, together with the 0xFE bytes right before it. A failed candidate advances only one
    /// byte, so a stray 0x68 in the data cannot hide a later frame. Bytes outside returned frames
    /// are dropped.
    /// </summary>
    public IReadOnlyList<byte[]> SplitFrames(ReadOnlySpan<byte> data, int maxFrameBytes = 1024)
    {
        var frames = new List<byte[]>();
        var offset = 0;
        while (offset < data.Length)
        {
            while (offset < data.Length && data[offset] != FrameHead) offset++;
            // Fewer than 12 remaining bytes cannot hold even an empty frame, so scanning stops and
            // they stay out of the result.
            if (data.Length - offset < 12) break;
            if (data[offset + 7] != FrameHead)
            {
                offset++;
                continue;
            }

            var length = 12 + data[offset + 9];
            // With maxFrameBytes 100, a length byte of 200 gives 212 and the candidate is skipped.
            // The largest possible frame is 267 bytes, so the default of 1024 never filters
            // anything.
            if (length > maxFrameBytes)
            {
                offset++;
                continue;
            }

            // The declared frame runs past the buffer and may still be arriving, so scanning stops
            // instead of sliding on.
            if (data.Length - offset < length) break;
            if (data[offset + length - 1] == FrameTail &&
                ComputeChecksum(data.Slice(offset, length - 2)) == data[offset + length - 2])
            {
                var start = offset;
                while (start > 0 && data[start - 1] == Preamble) start--;
                frames.Add(data.Slice(start, length + offset - start).ToArray());
                offset += length;
            }
            else
            {
                offset++;
            }
        }
        return frames;
    }

    /// <summary>
    /// Puts the identifier on the wire low byte first: for a four-byte identifier, "02010100"
    /// becomes 00 01 01 02. The required length comes from the version through
    /// NormalizeDataIdentifier.
    /// </summary>
    public static byte[] BuildDataIdentifier(Dlt645ProtocolVersion version, string dataIdentifier)
    {
        var value = HexToBytes(NormalizeDataIdentifier(version, dataIdentifier));
        Array.Reverse(value);
        return value;
    }

    /// <summary>
    /// Reverses the leading identifier bytes of decoded data, undoing BuildDataIdentifier; when
    /// data is shorter than the identifier it returns an empty string instead of throwing.
    /// </summary>
    public static string ReadDataIdentifier(Dlt645ProtocolVersion version, ReadOnlySpan<byte> data)
    {
        var length = version.DataIdentifierBytes();
        if (data.Length < length) return string.Empty;
        var value = data[..length].ToArray();
        Array.Reverse(value);
        return Convert.ToHexString(value);
    }

    /// <summary>
    /// Returns the bytes after the identifier, or an empty array when nothing follows it.
    /// </summary>
    public static byte[] PayloadWithoutDataIdentifier(Dlt645ProtocolVersion version, ReadOnlySpan<byte> data)
    {
        var length = version.DataIdentifierBytes();
        return data.Length > length ? data[length..].ToArray() : [];
    }

    /// <summary>
    /// The length must be exactly twice the version's identifier byte count; unlike addresses,
    /// nothing is padded.
    /// </summary>
    public static string NormalizeDataIdentifier(Dlt645ProtocolVersion version, string value)
    {
        var normalized = NormalizeHex(value);
        var expected = version.DataIdentifierBytes() * 2;
        if (normalized.Length != expected)
            throw new Dlt645FrameException(
                "DLT645_DATA_IDENTIFIER_INVALID",
                $"{version.Code()} 数据标识必须为 {expected} 个十六进制字符。");
        return normalized;
    }

    /// <summary>
    /// Pads to 12 hex digits: "123" first becomes "0123" and then "000000000123". Null or
    /// whitespace-only input is rejected before any hex parsing.
    /// </summary>
    public static string NormalizeAddress(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new Dlt645FrameException("DLT645_ADDRESS_REQUIRED", "DL/T 645 表地址不能为空。");
        var normalized = NormalizeHex(value);
        if (normalized.Length > 12 || normalized.Length == 0)
            throw new Dlt645FrameException("DLT645_ADDRESS_INVALID", "DL/T 645 表地址必须是不超过 12 位的十六进制值。");
        if ((normalized.Length & 1) != 0) normalized = "0" + normalized;
        return normalized.PadLeft(12, '0');
    }

    /// <summary>
    /// Produces the six address bytes in wire order, low byte first, so "000000000123" becomes 23
    /// 01 00 00 00 00.
    /// </summary>
    public static byte[] EncodeAddress(string value)
    {
        var bytes = HexToBytes(NormalizeAddress(value));
        Array.Reverse(bytes);
        return bytes;
    }

    /// <summary>
    /// Reverses the six wire bytes back into a 12-digit upper-case hex string; any other length
    /// throws.
    /// </summary>
    public static string DecodeAddress(ReadOnlySpan<byte> address)
    {
        if (address.Length != 6)
            throw new Dlt645FrameException("DLT645_ADDRESS_LENGTH_INVALID", "DL/T 645 表地址必须为 6 字节。");
        var reversed = address.ToArray();
        Array.Reverse(reversed);
        return Convert.ToHexString(reversed);
    }

    /// <summary>
    /// Each data byte is offset on the wire and the addition wraps, so 0xE0 becomes 0x13; Sub33
    /// subtracts the same offset, turning 0x13 back into 0xE0.
    /// </summary>
    public static byte[] Add33(ReadOnlySpan<byte> data)
    {
        var result = new byte[data.Length];
        for (var index = 0; index < data.Length; index++) result[index] = unchecked((byte)(data[index] + 0x33));
        return result;
    }

    public static byte[] Sub33(ReadOnlySpan<byte> data)
    {
        var result = new byte[data.Length];
        for (var index = 0; index < data.Length; index++) result[index] = unchecked((byte)(data[index] - 0x33));
        return result;
    }

    /// <summary>
    /// Modulo-256 sum of the bytes: 0xF0 and 0x20 sum to 0x110 and yield 0x10. Masking at each step
    /// keeps the sum within 0..255.
    /// </summary>
    public static byte ComputeChecksum(ReadOnlySpan<byte> data)
    {
        var sum = 0;
        foreach (var value in data) unchecked
        {
            sum = (sum + value) & 0xFF;
        }
        return (byte)sum;
    }

    /// <summary>
    /// Clears bit 0x40 so abnormal replies map to the same operation; 0xD1 becomes 0x91, which is
    /// ReadData for 2007. It returns the first enum value whose request or response code for this
    /// version matches, otherwise Unsupported.
    /// </summary>
    public static Dlt645Operation ResolveOperation(Dlt645ProtocolVersion version, byte controlCode)
    {
        var baseControl = (byte)(controlCode & 0xBF);
        foreach (var operation in Enum.GetValues<Dlt645Operation>())
        {
            if (operation == Dlt645Operation.Unsupported) continue;
            if (RequestControlCode(version, operation) == baseControl ||
                ResponseControlCode(version, operation) == baseControl)
                return operation;
        }
        return Dlt645Operation.Unsupported;
    }

    /// <summary>
    /// ResponseControlCode sets bit 0x40 for abnormal replies and ResolveOperation masks it off.
    /// </summary>
    public static bool IsAbnormal(byte controlCode) => (controlCode & 0x40) != 0;

    /// <summary>
    /// Response codes are the request codes with bit 0x80 set, and abnormal also sets 0x40, so 2007
    /// ReadData 0x91 becomes 0xD1. Operations outside the table throw.
    /// </summary>
    public static byte ResponseControlCode(
        Dlt645ProtocolVersion version,
        Dlt645Operation operation,
        bool abnormal = false)
    {
        var normal = version switch
        {
            Dlt645ProtocolVersion.Dlt645_1997 => operation switch
            {
                Dlt645Operation.ReadData => 0x81,
                Dlt645Operation.ReadNext => 0x82,
                Dlt645Operation.ReadAddress => 0x83,
                Dlt645Operation.WriteData => 0x84,
                _ => throw UnsupportedOperation(operation)
            },
            Dlt645ProtocolVersion.Dlt645_2007 => operation switch
            {
                Dlt645Operation.ReadData => 0x91,
                Dlt645Operation.ReadNext => 0x92,
                Dlt645Operation.ReadAddress => 0x93,
                Dlt645Operation.WriteData => 0x94,
                _ => throw UnsupportedOperation(operation)
            },
            _ => throw new ArgumentOutOfRangeException(nameof(version), version, null)
        };
        return abnormal ? (byte)(normal | 0x40) : (byte)normal;
    }

    /// <summary>
    /// The 1997 table uses 0x01 to 0x04 and the 2007 table 0x11 to 0x14 for the same four
    /// operations; other operations throw, and an unknown version throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static byte RequestControlCode(Dlt645ProtocolVersion version, Dlt645Operation operation)
    {
        return version switch
        {
            Dlt645ProtocolVersion.Dlt645_1997 => operation switch
            {
                Dlt645Operation.ReadData => 0x01,
                Dlt645Operation.ReadNext => 0x02,
                Dlt645Operation.ReadAddress => 0x03,
                Dlt645Operation.WriteData => 0x04,
                _ => throw UnsupportedOperation(operation)
            },
            Dlt645ProtocolVersion.Dlt645_2007 => operation switch
            {
                Dlt645Operation.ReadData => 0x11,
                Dlt645Operation.ReadNext => 0x12,
                Dlt645Operation.ReadAddress => 0x13,
                Dlt645Operation.WriteData => 0x14,
                _ => throw UnsupportedOperation(operation)
            },
            _ => throw new ArgumentOutOfRangeException(nameof(version), version, null)
        };
    }

    private static byte ControlCode(
        Dlt645ProtocolVersion version,
        Dlt645Operation operation,
        bool response,
        bool abnormal)
    {
        return response ? ResponseControlCode(version, operation, abnormal) : RequestControlCode(version, operation);
    }

    private static Dlt645ProtocolVersion ResolveVersion(
        Dlt645ProtocolVersion fallbackVersion,
        ReadOnlySpan<byte> data)
    {
        return fallbackVersion;
    }

    /// <summary>
    /// Skips leading 0xFE bytes and returns the index of the next byte only if it is 0x68; empty or
    /// all-preamble input gives -1.
    /// </summary>
    private static int FirstFrameHead(ReadOnlySpan<byte> frame)
    {
        for (var index = 0; index < frame.Length; index++)
        {
            if (frame[index] != Preamble) return frame[index] == FrameHead ? index : -1;
        }
        return -1;
    }

    /// <summary>
    /// Odd lengths are rejected before conversion, and a FormatException from Convert.FromHexString
    /// is rewrapped with the codec's error code.
    /// </summary>
    private static byte[] HexToBytes(string value)
    {
        if ((value.Length & 1) != 0)
            throw new Dlt645FrameException("DLT645_HEX_INVALID", "十六进制值长度必须为偶数。");
        try { return Convert.FromHexString(value); }
        catch (FormatException exception)
        {
            throw new Dlt645FrameException("DLT645_HEX_INVALID", "十六进制值包含非法字符。", exception);
        }
    }

    /// <summary>
    /// Null becomes empty; "0x" in either case, spaces, dashes, underscores and commas are removed
    /// anywhere and the rest is upper-cased, so "0x12 34-ab" becomes "1234AB". Any remaining
    /// non-hex character throws.
    /// </summary>
    private static string NormalizeHex(string value)
    {
        var compact = (value ?? string.Empty)
            .Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace(",", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
        if (compact.Any(character => !Uri.IsHexDigit(character)))
            throw new Dlt645FrameException("DLT645_HEX_INVALID", "十六进制值包含非法字符。");
        return compact;
    }

    private static Dlt645FrameException UnsupportedOperation(Dlt645Operation operation) =>
        new("DLT645_OPERATION_UNSUPPORTED", $"DL/T 645 操作不支持：{operation}");
}
