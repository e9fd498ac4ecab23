/*
 * Guards DL/T 645 write frames. Dlt645WriteAuthorization keeps a 4-byte password and a 4-byte
 * operator code in memory, checks them in constant time against the bytes right after a write
 * request's data identifier, and zeroes them when they are replaced or disposed.
 * Dlt645WriteEvidence finds a write frame in a message payload and returns a copy with everything
 * from the data field onward zeroed. It records the decoded address, identifier and value in
 * metadata under one key, so repeat calls return the message as it is.
 */
using System.Security.Cryptography;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Dlt645;

internal sealed class Dlt645WriteAuthorization : IDisposable
{
    internal const int PasswordBytes = 4;
    internal const int OperatorBytes = 4;
    /// <summary>
    /// Eight bytes in total: the password followed by the operator code, both placed after the data
    /// identifier.
    /// </summary>
    internal const int HeaderBytes = PasswordBytes + OperatorBytes;
    private byte[]? _password;
    private byte[]? _operatorCode;

    public bool Configured => _password is not null && _operatorCode is not null;

    /// <summary>
    /// Both values are parsed before anything is replaced, so invalid input leaves the previous
    /// credentials in place. If the operator code fails, the already parsed password is zeroed
    /// before the exception is rethrown.
    /// </summary>
    public void Configure(string passwordHex, string operatorCodeHex)
    {
        byte[] parsedPassword = Parse(passwordHex);
        byte[] parsedOperator;
        try { parsedOperator = Parse(operatorCodeHex); }
        catch { CryptographicOperations.ZeroMemory(parsedPassword); throw; }
        Dispose(); _password = parsedPassword; _operatorCode = parsedOperator;
    }

    /// <summary>
    /// The data must be longer than the identifier plus 8 header bytes, so at least one value byte
    /// is needed. For 2007 that means 13 or more data bytes.
    /// </summary>
    public bool Verify(Dlt645Frame frame)
    {
        int identifierBytes = frame.Version.DataIdentifierBytes();
        if (!Configured || frame.IsAbnormal || (frame.ControlCode & 0x80) != 0
            || frame.Operation != Dlt645Operation.WriteData
            || frame.Data.Length <= identifierBytes + HeaderBytes) return false;
        ReadOnlySpan<byte> identifierRelative = frame.Data.AsSpan(identifierBytes);
        // FixedTimeEquals makes the timing independent of where the bytes differ. The
        // non-short-circuit & also ensures both comparisons always run.
        bool passwordMatches = CryptographicOperations.FixedTimeEquals(_password!, identifierRelative.Slice(0, PasswordBytes));
        bool operatorMatches = CryptographicOperations.FixedTimeEquals(_operatorCode!, identifierRelative.Slice(PasswordBytes, OperatorBytes));
        return passwordMatches & operatorMatches;
    }

    /// <summary>
    /// Zeroes both arrays and then drops them, which makes Configured false. A second call does
    /// nothing harmful.
    /// </summary>
    public void Dispose()
    {
        if (_password is not null) CryptographicOperations.ZeroMemory(_password);
        if (_operatorCode is not null) CryptographicOperations.ZeroMemory(_operatorCode);
        _password = null; _operatorCode = null;
    }

    private static byte[] Parse(string? value)
    {
        // Both values are checked against PasswordBytes, which equals OperatorBytes, so each must
        // be exactly 8 hex characters yielding 4 bytes.
        if (value is null || value.Length != PasswordBytes * 2 || value.Any(static character => !Uri.IsHexDigit(character)))
            throw new EngineException("DLT645_WRITE_AUTHORIZATION_INVALID", "写口令和操作者码均须为4字节Hex，且只能保存在当前会话内存。");
        return Convert.FromHexString(value);
    }
}

internal static class Dlt645WriteEvidence
{
    private const string EvidenceKey = "dlt645ProtectedWrite";

    /// <summary>
    /// Returns false when the key is missing or holds anything other than a ProtectedWrite.
    /// </summary>
    public static bool TryGet(RuntimeMessage message, out ProtectedWrite? evidence)
    {
        evidence = message.Metadata.GetValueOrDefault(EvidenceKey) as ProtectedWrite; return evidence is not null;
    }

    /// <summary>
    /// The original message is returned when it already carries evidence, is JSON text, contains no
    /// write frame, or the frame is a failure response. Otherwise a new message keeps the id,
    /// timestamp, direction, source and route but gets the redacted payload.
    /// </summary>
    public static RuntimeMessage Protect(RuntimeMessage message, Dlt645ProtocolVersion version)
    {
        if (TryGet(message, out _) || IsJsonPayload(message.Payload)) return message;
        byte[] raw = message.Payload;
        int head = FindWriteHead(raw, version);
        if (head < 0) return message;
        byte control = raw[head + 8];
        // Exactly 12 bytes from head to payload end is the size of a frame with no data: start, 6
        // address bytes, start, control, length, checksum and end.
        bool failureResponse = (control & 0x80) != 0 && raw[head + 9] == 0 && raw.Length - head == 0x0C;
        if (failureResponse) return message;
        byte[] redacted = raw.ToArray();
        // The copy keeps start, address, control and length bytes. The data, checksum and end byte
        // all become zero.
        int clearFrom = Math.Min(redacted.Length, head + 10);
        redacted.AsSpan(clearFrom).Clear();
        var evidence = new Dictionary<string, object?>
        {
            ["protocol"] = version.Code(), ["version"] = version.Code(),
            ["operation"] = Dlt645Operation.WriteData.ToString(), ["controlCode"] = control,
            ["credentialsRedacted"] = true, ["rawWireFrame"] = false,
            ["frameEvidenceKind"] = "REDACTED_WRITE_AUTHORIZATION_HEADER",
            ["dataIdentifier"] = null, ["valueHex"] = null
        };
        string? parseError = null;
        try
        {
            // Decoding uses the unredacted bytes with a lenient checksum so the evidence survives
            // a bad checksum, and checksumValid records the result. The 0xFE wake-up bytes before
            // the head stay with the frame, so its preamble is still recorded.
            int frameStart = head;
            while (frameStart > 0 && raw[frameStart - 1] == 0xFE) frameStart--;
            Dlt645Frame frame = new Dlt645Codec().Decode(raw.AsSpan(frameStart), version, strictChecksum: false);
            evidence["checksumValid"] = frame.ChecksumValid;
            // FindWriteHead also accepts response controls such as 0x94, because IsWriteControl
            // masks the high bits. Those frames are therefore rejected here.
            if ((frame.ControlCode & 0x80) != 0) throw new Dlt645FrameException("DLT645_WRITE_RESPONSE_DATA_INVALID", "写响应不得携带授权数据。");
            // This is the same length rule as Verify, so a frame without a full authorization
            // header plus a value yields a parse error and null valueHex.
            if (frame.Operation != Dlt645Operation.WriteData || frame.Data.Length <= version.DataIdentifierBytes() + 8)
                throw new Dlt645FrameException("DLT645_WRITE_HEADER_INVALID", "写帧缺少完整授权头或点位数据。");
            evidence["meterAddress"] = frame.MeterAddress; evidence["dataIdentifier"] = frame.DataIdentifier;
            evidence["valueHex"] = Convert.ToHexString(frame.ValuePayload);
            evidence["checksumValid"] = frame.ChecksumValid; evidence["abnormal"] = frame.IsAbnormal; evidence["preamble"] = frame.HasPreamble;
        }
        catch (Dlt645FrameException exception)
        { parseError = exception.Code; evidence.TryAdd("checksumValid", false); evidence["valueHex"] = null; }

        var metadata = new Dictionary<string, object?>(message.Metadata)
        {
            [EvidenceKey] = new ProtectedWrite(evidence, parseError),
            ["payloadRedacted"] = true, ["redactionKind"] = "DLT645_WRITE_AUTHORIZATION_HEADER", ["rawWireFrame"] = false
        };
        // The evidence fields are also copied flat into metadata, overwriting any existing entries
        // with the same names.
        foreach (KeyValuePair<string, object?> item in evidence) metadata[item.Key] = item.Value;
        return new RuntimeMessage
        {
            Id = message.Id, Timestamp = message.Timestamp, Direction = message.Direction,
            Source = message.Source, Route = message.Route, Payload = redacted, Metadata = metadata
        };
    }

    /// <summary>
    /// Only the low five bits are compared, so for example 0x14 and 0x94 both count as write
    /// controls.
    /// </summary>
    private static bool IsWriteControl(byte control) => (control & 0x1F) is 0x04 or 0x14;

    /// <summary>
    /// Scans for a 0x68 start byte with a control byte inside the payload and returns -1 when none
    /// is found. A non-write frame that decodes with a valid checksum is skipped whole, so 0x68
    /// bytes inside its data are not taken as heads.
    /// </summary>
    private static int FindWriteHead(byte[] raw, Dlt645ProtocolVersion version)
    {
        var codec = new Dlt645Codec();
        for (int offset = 0; offset + 9 < raw.Length; offset++)
        {
            if (raw[offset] != 0x68) continue;
            if (IsWriteControl(raw[offset + 8])) return offset;
            try
            {
                Dlt645Frame candidate = codec.Decode(raw.AsSpan(offset), version, strictChecksum: true);
                // Jumps to the frame's last byte, and the loop increment then moves past it.
                offset += candidate.Raw.Length - 1;
            }
            catch (Dlt645FrameException) { /* ordinary 0x68 data inside a read response */ }
        }
        return -1;
    }

    /// <summary>
    /// After skipping JSON whitespace, the first byte must be '{', '[' or '"'. Binary frames that
    /// start with 0x68 are therefore never parsed, and other payloads count only if the whole
    /// buffer parses.
    /// </summary>
    private static bool IsJsonPayload(byte[] raw)
    {
        int index = 0;
        while (index < raw.Length && raw[index] is 0x09 or 0x0A or 0x0D or 0x20) index++;
        if (index == raw.Length || raw[index] is not (0x7B or 0x5B or 0x22)) return false;
        try { using var document = System.Text.Json.JsonDocument.Parse(raw); return true; }
        catch (System.Text.Json.JsonException) { return false; }
    }

    internal sealed record ProtectedWrite(Dictionary<string, object?> Fields, string? Error);
}
internal sealed record Dlt645WriteReceipt(
    string SessionId, string Protocol, string MeterAddress, string DataIdentifier,
    string BeforeValueHex, string AfterValueHex, long ExecutionCount, string RequestLogId,
    bool AuthorizationVerified, DateTimeOffset ReceivedAt, DateTimeOffset ExecutedAt);
