/*
 * Decodes Modbus requests that arrive as TCP ADUs or RTU frames, runs each function against a
 * shared ModbusDataStore, and builds the matching response frame. ProcessTcpAdu and
 * ProcessRtuFrame strip their framing and pass the PDU to ProcessPdu, which dispatches on the
 * function code. The reader and writer helpers throw exceptions that ProcessPdu turns into
 * two-byte Modbus exception responses. Writes go through CommitWrite, which asks the optional
 * acceptance callback before touching the store and calls the commit callback afterwards. The
 * static length helpers let a stream reader work out how many bytes make up one frame before it
 * calls the processors.
 */
using System.Buffers.Binary;

namespace DRALALIN.Protocols.Modbus;

/// <summary>
/// 实现 Modbus TCP/RTU 使用的八种公共 PDU 功能码。
/// </summary>
public sealed class ModbusCodec
{
    private readonly ModbusDataStore _store;
    private readonly byte _unitId;
    /// <summary>
    /// Optional veto for writes. A false result rejects the write with exception code 0x03 before
    /// the store changes, and a null callback allows every write.
    /// </summary>
    private readonly Func<ModbusWriteRange, bool>? _canAcceptWrite;
    /// <summary>
    /// Optional notification, called only after the store write has returned without throwing.
    /// </summary>
    private readonly Action<ModbusWriteRange>? _writeCommitted;

    public ModbusCodec(
        ModbusDataStore store,
        int unitId,
        Func<ModbusWriteRange, bool>? canAcceptWrite = null,
        Action<ModbusWriteRange>? writeCommitted = null)
    {
        _store = store;
        // Unit addresses outside 1..247 are clamped, so 0 becomes 1 and 300 becomes 247. This
        // keeps 0 free as the broadcast address that ProcessPdu and ProcessRtuFrame accept.
        _unitId = (byte)Math.Clamp(unitId, 1, 247);
        _canAcceptWrite = canAcceptWrite;
        _writeCommitted = writeCommitted;
    }

    /// <summary>解析 Modbus TCP ADU，处理其中的 PDU 并返回带 MBAP 头的响应帧。</summary>
    public byte[] ProcessTcpAdu(ReadOnlySpan<byte> request)
    {
        // 1. 校验最小长度（Header 7 字节 + PDU 至少 1 字节）
        if (request.Length < 8)
        {
            // Framing errors throw instead of producing a Modbus exception PDU.
            throw new ModbusFrameException("MODBUS_LENGTH_INVALID", "MBAP 报文长度不足");
        }

        // 2. 读取 MBAP 的协议标识和长度字段
        ushort protocolId = BinaryPrimitives.ReadUInt16BigEndian(request[2..4]);
        ushort length = BinaryPrimitives.ReadUInt16BigEndian(request[4..6]);

        // The length field counts the Unit ID plus the PDU. A read of holding registers has a
        // 5-byte PDU, so it carries length 6 and is 12 bytes long; one extra or missing byte fails
        // the exact-length check.
        if (protocolId != 0 || length < 2 || request.Length != length + 6)
        {
            throw new ModbusFrameException("MODBUS_MBAP_INVALID", "MBAP Header 无效");
        }

        // 3. 读取 Unit ID（第 7 个字节），其后为 PDU。
        byte unitId = request[6];
        var pdu = request[7..];

        // 4. 分发 PDU
        var responsePdu = ProcessPdu(unitId, pdu);

        // 5. 复制 MBAP 头并修正长度
        var frame = new byte[7 + responsePdu.Length];
        // The first four bytes are the transaction and protocol identifiers, echoed unchanged so
        // the client can match the reply to its request.
        request[..4].CopyTo(frame);
        // The length again counts the Unit ID plus the PDU. For example, a 2-byte exception PDU
        // gives length 3 and a 9-byte frame.
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4, 2), (ushort)(responsePdu.Length + 1));
        frame[6] = unitId; // 重要：回包携带客户端原 Unit ID
        responsePdu.CopyTo(frame.AsSpan(7)); // 写入 PDU

        return frame;
    }

    /// <summary>
    /// Checks an RTU frame laid out as unit, PDU, then CRC low byte first, and returns the reply
    /// frame. It returns an empty array when nothing should be sent back: a frame for another unit,
    /// or a broadcast to unit 0, which is still executed.
    /// </summary>
    public byte[] ProcessRtuFrame(ReadOnlySpan<byte> request)
    {
        // Four bytes is the smallest accepted frame: unit, function code and two CRC bytes.
        if (request.Length < 4)
        {
            throw new ModbusFrameException("MODBUS_RTU_LENGTH_INVALID", "RTU 帧长度不足");
        }

        int requestLength = request.Length;

        // Reads the last two bytes, which hold the CRC low byte first.
        ushort receivedCrc = BinaryPrimitives.ReadUInt16LittleEndian(request.Slice(requestLength - 2, requestLength - (requestLength - 2)));
        ushort calculatedCrc = ComputeCrc(request[..^2]);
        if (receivedCrc != calculatedCrc)
        {
            throw new ModbusFrameException(
                "MODBUS_CRC_INVALID", $"CRC 校验失败，接收 0x{receivedCrc:X4}，计算 0x{calculatedCrc:X4}");
        }

        byte unitId = request[0];
        // Frames addressed to other units are dropped silently and are not answered with an
        // exception.
        if (unitId != _unitId && unitId != 0)
        {
            return [];
        }

        var response = ProcessPdu(unitId, request[1..^2]);
        if (unitId == 0)
        {
            return [];
        }

        // The reply is the unit byte, then the response PDU, then two CRC bytes computed over
        // everything before them.
        Span<byte> rtuFrame = new byte[response.Length + 3];
        rtuFrame[0] = unitId;
        response.CopyTo(rtuFrame[1..]);
        BinaryPrimitives.WriteUInt16LittleEndian(
            rtuFrame[^2..],
            ComputeCrc(rtuFrame[..^2]));
        return rtuFrame.ToArray();
    }

    /// <summary>
    /// Returns the response PDU for one request PDU. Protocol-level failures do not throw out of
    /// here; they become a two-byte exception PDU. An empty PDU yields 0x80 0x03.
    /// </summary>
    public byte[] ProcessPdu(byte unit, ReadOnlySpan<byte> pdu)
    {
        if (pdu.IsEmpty)
        {
            return Exception(0x00, 0x03);
        }

        var function = pdu[0];
        // Through the TCP path a foreign unit reaches this check and is answered with exception
        // 0x02. ProcessRtuFrame has already dropped such frames.
        if (unit != _unitId && unit != 0)
        {
            return Exception(function, 0x02);
        }

        // ArgumentOutOfRangeException from the store, for a range past address 65535, becomes
        // 0x02. ModbusValueException from length, count or veto checks becomes 0x03. Anything else
        // becomes 0x04, including exceptions thrown by either callback.
        try
        {
            return function switch
            {
                0x01 => ReadBits(function, pdu, ModbusArea.Coils),
                0x02 => ReadBits(function, pdu, ModbusArea.DiscreteInputs),
                0x03 => ReadRegisters(function, pdu, ModbusArea.HoldingRegisters),
                0x04 => ReadRegisters(function, pdu, ModbusArea.InputRegisters),
                0x05 => WriteSingleCoil(pdu),
                0x06 => WriteSingleRegister(pdu),
                0x0F => WriteMultipleCoils(pdu),
                0x10 => WriteMultipleRegisters(pdu),
                _ => Exception(function, 0x01)
            };
        }
        // PDU 长度与字节数、功能参数不符属于非法数据值（0x03），而非地址错误。
        catch (ArgumentOutOfRangeException) { return Exception(function, 0x02); }
        catch (ModbusValueException) { return Exception(function, 0x03); }
        catch { return Exception(function, 0x04); }
    }

    /// <summary>
    /// Modbus CRC-16. It starts at 0xFFFF and shifts right eight times per byte, XORing 0xA001
    /// whenever the bit shifted out was 1. Callers store the result low byte first.
    /// </summary>
    public static ushort ComputeCrc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x0001) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
        }

        return crc;
    }

    /// <summary>
    /// Returns 0 while fewer than six header bytes are available and -1 for a length field outside
    /// 2..254. Otherwise it returns the total ADU size, so a length field of 6 means 12 bytes.
    /// </summary>
    public static int GetTcpFrameLength(ReadOnlySpan<byte> header)
    {
        if (header.Length < 6)
        {
            return 0;
        }

        var length = BinaryPrimitives.ReadUInt16BigEndian(header[4..6]);
        // 限制长度字段在 254 (即 1 字节 Unit ID + 253 字节 PDU) 之内
        return length < 2 || length > 254 ? -1 : length + 6;
    }

    /// <summary>
    /// Predicts the full RTU request size from its first bytes, returning 0 when more bytes are
    /// needed. Fixed-format requests are 8 bytes: unit, function, four parameter bytes and CRC.
    /// Multiple writes add the byte count at offset 6 to 9, so writing 2 registers (byte count 4)
    /// takes 13 bytes.
    /// </summary>
    public static int GetRtuRequestLength(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 2)
        {
            return 0;
        }

        return buffer[1] switch
        {
            0x01 or 0x02 or 0x03 or 0x04 or 0x05 or 0x06 => 8,
            0x0F or 0x10 when buffer.Length >= 7 => 9 + buffer[6],
            0x0F or 0x10 => 0,
            _ => 8 // 未知功能码等待 CRC，后续由统一异常响应拒绝。
        };
    }

    /// <summary>
    /// Packs the requested bits LSB first, with bit i going to data byte i/8 at position i%8. For
    /// count 10 the byte count is 2, and bit 9 lands in the second byte as 0x02.
    /// </summary>
    private byte[] ReadBits(byte function, ReadOnlySpan<byte> pdu, ModbusArea area)
    {
        EnsureLength(pdu, 5);
        var start = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(1, 2));
        var count = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(3, 2));
        // At most 2000 bits keeps the byte count at 250, which fits the one-byte count field.
        if (count is < 1 or > 2000)
        {
            throw new ModbusValueException();
        }

        var bits = _store.ReadBits(area, start, count);
        var byteCount = (count + 7) / 8;
        var response = new byte[2 + byteCount];
        response[0] = function;
        response[1] = (byte)byteCount;
        for (var index = 0; index < bits.Length; index++)
        {
            if (bits[index]) { response[2 + (index / 8)] |= (byte)(1 << (index % 8)); }
        }

        return response;
    }

    private byte[] ReadRegisters(byte function, ReadOnlySpan<byte> pdu, ModbusArea area)
    {
        EnsureLength(pdu, 5);
        var start = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(1, 2));
        var count = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(3, 2));
        // 125 registers give 250 data bytes, the most this response carries in its one-byte count
        // field.
        if (count is < 1 or > 125)
        {
            throw new ModbusValueException();
        }

        var values = _store.ReadRegisters(area, start, count);
        var response = new byte[2 + (values.Length * 2)];
        response[0] = function;
        response[1] = (byte)(values.Length * 2);
        for (var index = 0; index < values.Length; index++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2 + (index * 2), 2), values[index]);
        }

        return response;
    }

    private byte[] WriteSingleCoil(ReadOnlySpan<byte> pdu)
    {
        EnsureLength(pdu, 5);
        var address = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(1, 2));
        var raw = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(3, 2));
        // Only 0xFF00 (on) and 0x0000 (off) are accepted; any other value becomes exception 0x03.
        if (raw is not (0x0000 or 0xFF00))
        {
            throw new ModbusValueException();
        }

        // 先校验，成功后再统一提交并通知业务层。
        CommitWrite(ModbusArea.Coils, address, 1, () => _store.WriteBit(ModbusArea.Coils, address, raw == 0xFF00));
        // A successful single write echoes the request PDU unchanged.
        return pdu[..5].ToArray();
    }

    private byte[] WriteSingleRegister(ReadOnlySpan<byte> pdu)
    {
        EnsureLength(pdu, 5);
        var address = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(1, 2));
        var value = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(3, 2));
        CommitWrite(ModbusArea.HoldingRegisters, address, 1,
            () => _store.WriteRegister(ModbusArea.HoldingRegisters, address, value));
        return pdu[..5].ToArray();
    }

    private byte[] WriteMultipleCoils(ReadOnlySpan<byte> pdu)
    {
        if (pdu.Length < 6) throw new ModbusValueException(); // the exact length follows from the byte count below
        var start = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(1, 2));
        var count = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(3, 2));
        var byteCount = pdu[5];
        // The byte count must equal the packed size of count bits, and the PDU must end exactly
        // after the data. For example, 10 coils need byte count 2 and an 8-byte PDU. The 1968
        // limit caps the PDU at 6 + 246 bytes.
        if (count is < 1 or > 1968 || byteCount != (count + 7) / 8 || pdu.Length != 6 + byteCount)
        {
            throw new ModbusValueException();
        }

        var values = new bool[count];
        for (var index = 0; index < values.Length; index++)
        {
            // Unpacks with the same LSB-first bit order that ReadBits uses.
            values[index] = (pdu[6 + (index / 8)] & (1 << (index % 8))) != 0;
        }

        CommitWrite(ModbusArea.Coils, start, count, () => _store.WriteBits(ModbusArea.Coils, start, values));
        // The reply repeats the function code, start address and quantity from the request.
        return [0x0F, pdu[1], pdu[2], pdu[3], pdu[4]];
    }

    private byte[] WriteMultipleRegisters(ReadOnlySpan<byte> pdu)
    {
        if (pdu.Length < 6) throw new ModbusValueException(); // the exact length follows from the byte count below
        var start = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(1, 2));
        var count = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(3, 2));
        var byteCount = pdu[5];
        // Each register takes two bytes, so 123 registers need byte count 246 and a 252-byte PDU.
        if (count is < 1 or > 123 || byteCount != count * 2 || pdu.Length != 6 + byteCount)
        {
            throw new ModbusValueException();
        }

        var values = new ushort[count];
        for (var index = 0; index < values.Length; index++)
        {
            values[index] = BinaryPrimitives.ReadUInt16BigEndian(pdu.Slice(6 + (index * 2), 2));
        }

        CommitWrite(ModbusArea.HoldingRegisters, start, count,
            () => _store.WriteRegisters(ModbusArea.HoldingRegisters, start, values));
        return [0x10, pdu[1], pdu[2], pdu[3], pdu[4]];
    }

    /// <summary>先询问业务层是否允许写入；写入成功后再通知业务层。</summary>
    private void CommitWrite(ModbusArea area, ushort start, ushort quantity, Action write)
    {
        // The same range value is passed to both callbacks.
        var range = new ModbusWriteRange(area, start, quantity, "external");
        // Comparing with false treats a null callback as approval.
        if (_canAcceptWrite?.Invoke(range) == false)
        {
            throw new ModbusValueException();
        }

        // If the store throws, the commit callback is skipped and the exception propagates to
        // ProcessPdu.
        write();
        _writeCommitted?.Invoke(range);
    }

    /// <summary>
    /// Sets the high bit of the function code and appends the code, so function 0x03 with code 0x02
    /// gives 0x83 0x02.
    /// </summary>
    private static byte[] Exception(byte function, byte code) => [(byte)(function | 0x80), code];

    /// <summary>
    /// Requires the exact length, so requests with trailing bytes are rejected as well as short
    /// ones.
    /// </summary>
    private static void EnsureLength(ReadOnlySpan<byte> pdu, int length)
    {
        if (pdu.Length != length)
        {
            throw new ModbusValueException();
        }
    }

    /// <summary>
    /// ProcessPdu maps this exception to exception code 0x03.
    /// </summary>
    private sealed class ModbusValueException : Exception;
}
