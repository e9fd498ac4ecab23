/*
 * Turns scenario step parameters into device data. Capture pulls a value out of a received
 * LogRecord payload as hex, as text, as a JSON field or as a decoded observation field. Compute
 * builds checksums, CRCs, HMACs or AES ciphertexts over hex, ASCII or UTF-8 input. Where bytes are
 * produced, both return upper-case hex, and they reject malformed or oversized input with an
 * EngineException that carries a code. Size limits are layered: raw strings are capped before
 * decoding, and decoded bytes are capped at MaxDataBytes afterwards. HMAC and AES keys never come
 * from the step itself; ResolveKey reads them from the variables map through a keyRef of the form
 * env.NAME.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text.Json;
using DRALALIN.Engine;
namespace DRALALIN.Automation;

public static class ScenarioDeviceOperations {
    /// <summary>
    /// Cap on decoded byte counts: 65536 bytes, which is 131072 hex characters, the text limit used
    /// in StrictHex and Decode.
    /// </summary>
    public const int MaxDataBytes = 64 * 1024;
    private static readonly Regex Hex = new("^[0-9a-fA-F]*$", RegexOptions.Compiled);

    public static void ValidateVariable(string name, string value) {
        // A name starts with a letter and may then hold letters, digits, underscores and dots, up
        // to 64 characters in all. ResolveKey passes an empty value, so there only the name is
        // checked.
        if (!Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_.]{0,63}$") || value.Length > 131072)
            throw new EngineException("DEVICE_VARIABLE_LIMIT", "变量名必须为 1-64 位安全标识，值不得超过 131072 字符。");
    }

    public static string StrictHex(string value) {
        if (value.Length > 262144) throw new EngineException("DEVICE_DATA_LIMIT", "报文超过允许的大小。");
        // Separators are stripped before validation, so "0a:1b-2c 3d" becomes "0a1b2c3d" and is
        // returned as "0A1B2C3D".
        var normalized = Regex.Replace(value ?? string.Empty, "[\\s:_-]", string.Empty);
        if (normalized.Length == 0 || normalized.Length % 2 != 0 || !Hex.IsMatch(normalized))
            throw new EngineException("SCENARIO_HEX_INVALID", "HEX 必须为非空偶数字节，且只能包含 0-9、A-F。 ");
        // The raw length check above leaves room for separators; this check caps the remaining
        // digits at 131072, which is 65536 bytes.
        if (normalized.Length > 131072) throw new EngineException("DEVICE_DATA_LIMIT", "报文超过 65536 字节。");
        return normalized.ToUpperInvariant();
    }

    public static string Capture(LogRecord log, IReadOnlyDictionary<string, object?> parameters) {
        // Source is matched case-insensitively, and a missing or blank value means hex.
        var source = Convert.ToString(parameters.GetValueOrDefault("source"))?.ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(source)) source = "hex";
        var bytes = log.PayloadBytes;
        if (bytes.Length > MaxDataBytes) throw new EngineException("DEVICE_DATA_LIMIT", "捕获报文超过 65536 字节。");
        if (source == "observation") {
            var path = Convert.ToString(parameters.GetValueOrDefault("path"));
            // Paths under metadata. are refused, so an observation capture can only read fields
            // produced by decoding the frame.
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith("metadata.", StringComparison.OrdinalIgnoreCase))
                throw new EngineException("MESSAGE_CAPTURE_PATH", "Observation capture requires a decoded field, not caller metadata.");
            var observation = ProtocolObservationFactory.FromOutput(log);
            if (observation.ParseError is not null) throw new EngineException("MESSAGE_CAPTURE_PARSE", observation.ParseError.Message);
            if (!observation.Fields.TryGetValue(path!, out var found) || found is null) throw new EngineException("MESSAGE_CAPTURE_PATH", "Decoded field is unavailable: " + path);
            // The field is round-tripped through JSON. A string yields its text, and numbers and
            // booleans yield their JSON spelling, such as 42 or true. Objects, arrays and null are
            // refused.
            var element = JsonSerializer.SerializeToElement(found, DRALALINJson.Options);
            return element.ValueKind switch {
                JsonValueKind.String => element.GetString() ?? string.Empty,
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => element.GetRawText(),
                _ => throw new EngineException("MESSAGE_CAPTURE_PATH", "Observation capture requires a scalar field.")
            };
        }
        if (source is "hex" or "bytes") {
            // Length defaults to the rest of the payload after offset. With a 10-byte payload and
            // offset 4 it is 6, which gives 12 hex characters.
            int offset = Number(parameters, "offset", 0), length = Number(parameters, "length", bytes.Length - offset);
            if (offset < 0 || offset > bytes.Length || length < 0 || length > bytes.Length - offset)
                throw new EngineException("MESSAGE_CAPTURE_RANGE", "message.capture 的 offset/length 超出收到的报文字节范围。");
            return Convert.ToHexString(bytes.AsSpan(offset, length));
        }
        if (source is "ascii" or "utf8") {
            // The ascii source refuses any byte above 127 instead of letting the decoder replace
            // it; the utf8 source decodes with a throwing decoder.
            if (source == "ascii" && bytes.Any(value => value > 127)) throw new EngineException("DEVICE_ASCII_INVALID", "ASCII 报文包含非 ASCII 字节。");
            var text = source == "ascii" ? Encoding.ASCII.GetString(bytes) : StrictUtf8(bytes);
            // Here offset and length count UTF-16 characters of the decoded text, not payload
            // bytes.
            int offset = Number(parameters, "offset", 0), length = Number(parameters, "length", text.Length - offset);
            if (offset < 0 || offset > text.Length || length < 0 || length > text.Length - offset) throw new EngineException("MESSAGE_CAPTURE_RANGE", "message.capture 的文本切片超出收到报文范围。");
            return text.Substring(offset, length);
        }
        if (source == "json") {
            var path = Convert.ToString(parameters.GetValueOrDefault("path"));
            if (string.IsNullOrWhiteSpace(path)) throw new EngineException("MESSAGE_CAPTURE_PATH", "JSON capture 必须填写 path。");
            using var document = JsonDocument.Parse(bytes);
            var node = document.RootElement;
            // Every "$." occurrence is removed and the rest is split on dots, so "$.data.temp"
            // walks data and then temp. Only object properties can be stepped through, so a path
            // cannot index into an array.
            foreach (var segment in path.Replace("$.", string.Empty, StringComparison.Ordinal).Split('.', StringSplitOptions.RemoveEmptyEntries)) {
                if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(segment, out node)) throw new EngineException("MESSAGE_CAPTURE_PATH", "JSON 字段不存在：" + path);
            }
            // Strings come back unquoted; any other value, including objects and arrays, comes
            // back as its raw JSON text.
            return node.ValueKind == JsonValueKind.String ? node.GetString() ?? string.Empty : node.GetRawText();
        }
        throw new EngineException("MESSAGE_CAPTURE_SOURCE", "message.capture source 仅支持 hex、ascii、utf8、json 或 observation。");
    }

    /// <summary>Compute downlink auth/MAC/CRC with existing checksum and AES-GCM implementations.</summary>
    public static string Compute(IReadOnlyDictionary<string, object?> parameters, IReadOnlyDictionary<string, string> variables) {
        // Algorithm names are matched after upper-casing, so hmac-sha256 is accepted too.
        var algorithm = Convert.ToString(parameters.GetValueOrDefault("algorithm"))?.ToUpperInvariant();
        var inputText = Convert.ToString(parameters.GetValueOrDefault("input")) ?? string.Empty;
        var inputFormat = Convert.ToString(parameters.GetValueOrDefault("inputFormat"));
        inputFormat = string.IsNullOrWhiteSpace(inputFormat) ? "HEX" : inputFormat.ToUpperInvariant();
        var input = Decode(inputText, inputFormat);
        // Inline key parameters are rejected in any letter case, even for algorithms that use no
        // key.
        if (parameters.Keys.Any(name => name.Equals("key", StringComparison.OrdinalIgnoreCase) || name.Equals("keyHex", StringComparison.OrdinalIgnoreCase)))
            throw new EngineException("DEVICE_COMPUTE_KEY_REF", "禁止场景内联密钥。");
        // The prefix goes before the decoded input and the suffix after it, and the combined
        // length is capped again below.
        if (parameters.TryGetValue("prefixHex", out var prefix)) input = [.. Convert.FromHexString(StrictHex(Convert.ToString(prefix)!)), .. input];
        if (parameters.TryGetValue("suffixHex", out var suffix)) input = [.. input, .. Convert.FromHexString(StrictHex(Convert.ToString(suffix)!))];
        if (input.Length > MaxDataBytes) throw new EngineException("DEVICE_DATA_LIMIT", "拼接输入超过 65536 字节。");
        // SUM8 adds the bytes modulo 256, so 0xFF and 0x02 give "01". XOR8 folds them with
        // exclusive-or, so 0x0F and 0xF0 give "FF". CRC16_MODBUS uses BIG_ENDIAN order when
        // byteOrder is blank or absent.
        return algorithm switch {
            "SUM8" => ((byte)input.Aggregate(0, (sum, item) => (sum + item) & 0xFF)).ToString("X2"),
            "XOR8" => ((byte)input.Aggregate(0, (sum, item) => sum ^ item)).ToString("X2"),
            "CRC16_MODBUS" => CrcWire(input, string.IsNullOrWhiteSpace(Convert.ToString(parameters.GetValueOrDefault("byteOrder"))) ? "BIG_ENDIAN" : Convert.ToString(parameters["byteOrder"])!),
            "HMAC-SHA256" => Convert.ToHexString(HMACSHA256.HashData(ResolveKey(parameters, variables), input)),
            "AES-GCM" => EncryptGcm(input, ResolveKey(parameters, variables), parameters),
            "AES-CBC" => EncryptCbc(input, ResolveKey(parameters, variables), parameters),
            _ => throw new EngineException("DEVICE_COMPUTE_ALGORITHM", "device.compute 仅支持 SUM8、XOR8、CRC16_MODBUS、HMAC-SHA256、AES-GCM 或 AES-CBC。")
        };
    }

    private static byte[] Decode(string value, string format) {
        // Text length is capped first, so oversized strings are refused before they are decoded.
        if (value.Length > 131072) throw new EngineException("DEVICE_DATA_LIMIT", "输入超过大小限制。");
        var decoded = format switch {
            "HEX" => Convert.FromHexString(StrictHex(value)),
            "ASCII" => value.All(character => character <= 127) ? Encoding.ASCII.GetBytes(value) : throw new EngineException("DEVICE_ASCII_INVALID", "ASCII 输入包含非 ASCII 字符。"),
            "UTF8" => new UTF8Encoding(false, true).GetBytes(value),
            _ => throw new EngineException("DEVICE_COMPUTE_FORMAT", "inputFormat 仅支持 HEX、ASCII 或 UTF8。")
        };
        // UTF-8 and ASCII can yield more bytes than 65536 from text within the character limit, so
        // the decoded size needs its own check.
        if (decoded.Length > MaxDataBytes) throw new EngineException("DEVICE_DATA_LIMIT", "输入超过 65536 字节。");
        return decoded;
    }

    private static string CrcWire(byte[] bytes, string order) {
        var value = Crc16(bytes);
        // LITTLE_ENDIAN swaps the two CRC bytes, so 0x1234 is written as "3412".
        return order.ToUpperInvariant() switch { "BIG_ENDIAN" => value.ToString("X4"), "LITTLE_ENDIAN" => (((value & 0xFF) << 8) | (value >> 8)).ToString("X4"), _ => throw new EngineException("DEVICE_COMPUTE_BYTE_ORDER", "CRC byteOrder 必须为 BIG_ENDIAN 或 LITTLE_ENDIAN。") };
    }
    private static byte[] ResolveKey(IReadOnlyDictionary<string, object?> parameters, IReadOnlyDictionary<string, string> variables) {
        var reference = Convert.ToString(parameters.GetValueOrDefault("keyRef"));
        // Only references that start with env. are accepted; the rest of the reference is the name
        // looked up in the variables map.
        if (string.IsNullOrWhiteSpace(reference) || !reference.StartsWith("env.", StringComparison.Ordinal)) throw new EngineException("DEVICE_COMPUTE_KEY_REF", "加密计算只接受 keyRef: env.<环境变量名>，禁止在场景中写入密钥。 ");
        var variable = reference[4..];
        ValidateVariable(variable, string.Empty);
        if (!variables.TryGetValue(variable, out var raw) || string.IsNullOrWhiteSpace(raw)) throw new EngineException("DEVICE_COMPUTE_KEY_MISSING", "未提供 keyRef 指向的运行环境密钥。 ");
        // The stored value must itself be hex. Its byte length sets the AES key size, and AES
        // accepts only 16, 24 or 32 bytes.
        return Convert.FromHexString(StrictHex(raw));
    }
    private static string EncryptGcm(byte[] plain, byte[] key, IReadOnlyDictionary<string, object?> parameters) {
        var nonce = Convert.FromHexString(StrictHex(Convert.ToString(parameters.GetValueOrDefault("nonceHex")) ?? string.Empty));
        // On .NET, NonceByteSizes.MaxSize is 12, so only 12-byte nonces pass.
        if (nonce.Length != AesGcm.NonceByteSizes.MaxSize) throw new EngineException("DEVICE_COMPUTE_NONCE", "AES-GCM nonceHex 必须是 12 字节。 ");
        // tagLength is optional, but when present it must render as exactly "16".
        if (parameters.TryGetValue("tagLength", out var tagLength) && Convert.ToString(tagLength) != "16") throw new EngineException("DEVICE_COMPUTE_TAG", "AES-GCM 仅支持 16 字节认证标签。");
        var aad = parameters.TryGetValue("aadHex", out var aadValue) ? Decode(Convert.ToString(aadValue) ?? string.Empty, "HEX") : Array.Empty<byte>();
        var cipher = new byte[plain.Length]; var tag = new byte[16];
        using var gcm = new AesGcm(key, 16); gcm.Encrypt(nonce, plain, cipher, tag, aad);
        // The output is the ciphertext, the same length as the input, followed by the 16-byte tag,
        // so a 10-byte input yields 52 hex characters.
        return Convert.ToHexString(cipher) + Convert.ToHexString(tag);
    }
    private static string EncryptCbc(byte[] plain, byte[] key, IReadOnlyDictionary<string, object?> parameters) {
        var iv = Convert.FromHexString(StrictHex(Convert.ToString(parameters.GetValueOrDefault("ivHex")) ?? string.Empty));
        if (iv.Length != 16) throw new EngineException("DEVICE_COMPUTE_IV", "AES-CBC ivHex 必须是 16 字节。 ");
        // PKCS7 padding always adds at least one byte, so the output rounds up to the next 16-byte
        // block: 16 bytes of input give 32 bytes of ciphertext.
        using var aes = Aes.Create(); aes.Key = key; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; using var encryptor = aes.CreateEncryptor(); return Convert.ToHexString(encryptor.TransformFinalBlock(plain, 0, plain.Length));
    }
    /// <summary>
    /// A missing name yields the fallback, but a value that is present yet null or not an integer
    /// throws instead of falling back.
    /// </summary>
    private static int Number(IReadOnlyDictionary<string, object?> values, string name, int fallback)
        => !values.TryGetValue(name, out var value) ? fallback
            : value is not null && int.TryParse(Convert.ToString(value), out var parsed) ? parsed : throw new EngineException("MESSAGE_CAPTURE_RANGE", "捕获范围必须为有效整数。");

    private static string StrictUtf8(byte[] value) => new UTF8Encoding(false, true).GetString(value);
    /// <summary>
    /// Reflected CRC-16 with initial value 0xFFFF and polynomial 0xA001, and no final inversion;
    /// the result fits in 16 bits.
    /// </summary>
    private static int Crc16(byte[] bytes) {
        var crc = 0xFFFF;
        foreach (var value in bytes) { crc ^= value; for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1; }
        return crc;
    }
}
