/*
 * Builds and parses IEC 60870-5-103 FT1.2 link frames. Fixed and Variable wrap control, address
 * and an ASDU. TryTake cuts one whole frame off a receive buffer by its start byte and length
 * field, and Decode then checks that frame's boundaries, lengths and checksum. Event builds a
 * time-tagged ASDU for Variable to wrap.
 */
using System.Buffers.Binary;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Iec103;

public sealed record Iec103Frame(byte Control, byte LinkAddress, byte[] Asdu);

public static class Iec103Codec
{
    /// <summary>
    /// The checksum byte keeps only the low byte of the sum: control 0x49 plus address 0xC0 is
    /// 0x109, stored as 0x09.
    /// </summary>
    public static byte[] Fixed(byte control, byte address) =>
        [0x10, control, address, unchecked((byte)(control + address)), 0x16];

    public static byte[] Variable(byte control, byte address, ReadOnlySpan<byte> asdu)
    {
        // Capping the ASDU at 253 bytes keeps the length field (ASDU plus control and address)
        // within one byte; a 3-byte ASDU gives length 5 and an 11-byte frame.
        if (asdu.Length > 0xfd)
            throw Invalid("ASDU exceeds FT1.2 length.");
        var length = checked((byte)(asdu.Length + 2));
        var bytes = new byte[length + 6];
        bytes[0] = bytes[3] = 0x68;
        bytes[1] = bytes[2] = length;
        bytes[4] = control;
        bytes[5] = address;
        asdu.CopyTo(bytes.AsSpan(6));
        bytes[^2] = Checksum(bytes.AsSpan(4, length));
        bytes[^1] = 0x16;
        return bytes;
    }

    public static Iec103Frame Decode(ReadOnlySpan<byte> frame)
    {
        if (frame.Length == 5 && frame[0] == 0x10 && frame[4] == 0x16 &&
            frame[3] == Checksum(frame.Slice(1, 2)))
            return new Iec103Frame(frame[1], frame[2], []);
        // The length byte must appear twice with the same value and equal the total frame length
        // minus six.
        if (frame.Length < 8 || frame[0] != 0x68 || frame[3] != 0x68 ||
            frame[1] < 2 || frame[1] != frame[2] || frame.Length != frame[1] + 6 ||
            frame[^1] != 0x16 || frame[^2] != Checksum(frame.Slice(4, frame[1])))
        {
            throw Invalid("Invalid FT1.2 boundary, length or checksum.");
        }
        return new Iec103Frame(frame[4], frame[5], frame.Slice(6, frame.Length - 8).ToArray());
    }

    /// <summary>
    /// Takes at most one frame per call and does not validate it, so callers loop and pass each
    /// result to Decode. A false result means more bytes are needed.
    /// </summary>
    public static bool TryTake(List<byte> pending, out byte[] frame)
    {
        frame = [];
        if (pending.Count == 0)
            return false;
        var length = pending[0] switch
        {
            0x10 => 5,
            0x68 when pending.Count >= 4 => pending[1] + 6,
            0x68 => 0,
            _ => -1,
        };
        // 261 is the largest variable frame (255 + 6). A buffer over 4096 bytes throws even when
        // it holds a complete frame.
        if (length < 0 || length > 261 || pending.Count > 4096)
            throw Invalid("Invalid FT1.2 stream boundary or receive limit.");
        if (length == 0 || pending.Count < length)
            return false;
        frame = [.. pending.GetRange(0, length)];
        pending.RemoveRange(0, length);
        return true;
    }

    public static byte[] Event(
        byte commonAddress,
        byte function,
        byte information,
        bool value,
        byte cause,
        byte supplementary,
        DateTimeOffset timestamp)
    {
        var bytes = new byte[]
        {
            0x01, 0x01, cause, commonAddress, function, information,
            value ? (byte)0x02 : (byte)0x01, 0, 0, 0, 0, supplementary,
        };
        var time = timestamp.UtcDateTime;
        // Bytes 7-8 hold the milliseconds within the minute, little-endian; 12.345 s is stored as
        // 12345.
        BinaryPrimitives.WriteUInt16LittleEndian(
            bytes.AsSpan(7),
            checked((ushort)(time.Second * 1000 + time.Millisecond)));
        bytes[9] = (byte)time.Minute;
        bytes[10] = (byte)time.Hour;
        return bytes;
    }

    private static byte Checksum(ReadOnlySpan<byte> bytes)
    {
        var sum = 0;
        foreach (var value in bytes) sum += value;
        return unchecked((byte)sum);
    }

    private static EngineException Invalid(string reason) =>
        new("IEC103_FRAME_INVALID", reason, false, null);
}
