/*
 * Converts thing-model JSON values to and from the bool and ushort arrays of Modbus data tables.
 * Encoding and decoding both resolve the wire format through
 * ModbusThingModelRegistry.EffectiveWireFormat, so the two directions always agree. ARRAY data
 * types take a per-register path and ASCII a byte-packing path. Every other format is written
 * big-endian into a byte buffer, which ToRegisters reorders into registers and FromRegisters
 * undoes on read. Failures surface as EngineException with a single error code, and
 * EncodeRegisters turns integer overflow into that same exception.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Modbus;

/// <summary>
/// 物模型值与 Modbus 数据表之间的编解码。位区按映射长度编码：长度 1 为布尔值，更长为布尔数组。
/// 寄存器区按线格式编码；字节序只交换寄存器内的两个字节，字序只影响 32/64 位值的寄存器顺序。
/// </summary>
internal static class ModbusThingModelValueCodec
{
    /// <summary>
    /// Accepts a bare scalar only for a one-bit mapping. Any other input must be a JSON array
    /// exactly Length long, so a one-element array also works for Length 1. Example: Length 3 with
    /// [true, 0, "false"] gives {true, false, false}.
    /// </summary>
    public static bool[] EncodeBits(ModbusPropertyMapping mapping, JsonElement value)
    {
        if (mapping.Length == 1 && value.ValueKind != JsonValueKind.Array) return [ToBoolean(value)];
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != mapping.Length)
            throw Invalid($"位区映射需要 {mapping.Length} 个布尔值。");
        return value.EnumerateArray().Select(ToBoolean).ToArray();
    }

    /// <summary>
    /// OverflowException comes from the checked casts in EncodeWord and in the INT32 and UINT32
    /// cases; catching it here reports the property and its raw value instead.
    /// </summary>
    public static ushort[] EncodeRegisters(ModbusThingModelDefinition property, JsonElement value)
    {
        try { return EncodeRegisterValue(property, value); }
        catch (OverflowException) { throw Invalid($"属性 {property.Identifier} 的值超出线格式范围：{value.GetRawText()}"); }
    }

    private static ushort[] EncodeRegisterValue(ModbusThingModelDefinition property, JsonElement value)
    {
        var map = property.Mapping!;
        var wire = ModbusThingModelRegistry.EffectiveWireFormat(property);
        // ARRAY puts one 16-bit element in each mapped register.
        if (ModbusThingModelRegistry.NormalizeDataType(property.DataType) == "ARRAY")
        {
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != map.Length)
                throw Invalid($"数组属性 {property.Identifier} 需要 {map.Length} 个元素。");
            // Each element gets the byte order but not the word order, because an element never
            // spans more than one register.
            return value.EnumerateArray().Select(item => SwapBytes(map, EncodeWord(wire, item))).ToArray();
        }
        if (wire == "ASCII")
        {
            // A non-string value is stored as its JSON text, so the number 12 becomes the two
            // characters "12"; characters outside ASCII become '?' under Encoding.ASCII.
            var text = value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();
            var bytes = Encoding.ASCII.GetBytes(text);
            // Example: Length 2 allows 4 bytes, so "ABCD" fits and "ABCDE" throws.
            if (bytes.Length > map.Length * 2) throw Invalid($"字符串属性 {property.Identifier} 超过 {map.Length * 2} 字节。");
            var registers = new ushort[map.Length];
            // Two characters per register, the first in the high byte; unused bytes stay 0.
            for (var index = 0; index < bytes.Length; index++)
                registers[index / 2] |= (ushort)(index % 2 == 0 ? bytes[index] << 8 : bytes[index]);
            return registers.Select(register => SwapBytes(map, register)).ToArray();
        }
        var raw = new byte[ModbusThingModelRegistry.RequiredRegisterLength(wire, map.Length) * 2];
        switch (wire)
        {
            // BOOLEAN takes one register holding 1 or 0.
            case "BOOLEAN": BinaryPrimitives.WriteUInt16BigEndian(raw, ToBoolean(value) ? (ushort)1 : (ushort)0); break;
            case "INT16" or "UINT16" or "ENUM": BinaryPrimitives.WriteUInt16BigEndian(raw, EncodeWord(wire, value)); break;
            // The checked cast throws for values outside int, e.g. 3000000000 on INT32, which
            // EncodeRegisters reports as out of range.
            case "INT32": BinaryPrimitives.WriteInt32BigEndian(raw, checked((int)ToInteger(value))); break;
            case "UINT32": BinaryPrimitives.WriteUInt32BigEndian(raw, checked((uint)ToInteger(value))); break;
            // The narrowing to float rounds to single precision and never throws; a double beyond
            // float's range becomes infinity.
            case "FLOAT32": BinaryPrimitives.WriteSingleBigEndian(raw, (float)ToDouble(value)); break;
            case "FLOAT64": BinaryPrimitives.WriteDoubleBigEndian(raw, ToDouble(value)); break;
        }
        return ToRegisters(map, raw);
    }

    /// <summary>
    /// Mirrors EncodeBits: Length 1 yields a single bool, and any other length returns the given
    /// array itself.
    /// </summary>
    public static object DecodeBits(ModbusPropertyMapping mapping, bool[] bits) => mapping.Length == 1 ? bits[0] : bits;

    public static object DecodeRegisters(ModbusThingModelDefinition property, ushort[] registers)
    {
        var map = property.Mapping!;
        var wire = ModbusThingModelRegistry.EffectiveWireFormat(property);
        // The register count comes from the array passed in, not from map.Length.
        if (ModbusThingModelRegistry.NormalizeDataType(property.DataType) == "ARRAY")
            return registers.Select(register => DecodeWord(wire, SwapBytes(map, register))).ToArray();
        if (wire == "ASCII")
        {
            var bytes = registers.Select(register => SwapBytes(map, register)).SelectMany(register => new[] { (byte)(register >> 8), (byte)register }).ToArray();
            // Trims trailing zero padding so a string shorter than the mapping reads back
            // unchanged; zero bytes inside the text stay.
            return Encoding.ASCII.GetString(bytes).TrimEnd('\0');
        }
        // raw is back in big-endian order, so the reads below mirror the writes in
        // EncodeRegisterValue.
        var raw = FromRegisters(map, registers);
        return wire switch
        {
            "BOOLEAN" => BinaryPrimitives.ReadUInt16BigEndian(raw) != 0,
            "INT16" or "UINT16" or "ENUM" => DecodeWord(wire, BinaryPrimitives.ReadUInt16BigEndian(raw)),
            "INT32" => BinaryPrimitives.ReadInt32BigEndian(raw),
            "UINT32" => BinaryPrimitives.ReadUInt32BigEndian(raw),
            "FLOAT32" => BinaryPrimitives.ReadSingleBigEndian(raw),
            "FLOAT64" => BinaryPrimitives.ReadDoubleBigEndian(raw),
            _ => throw Invalid("不支持的 Modbus 线格式。")
        };
    }

    /// <summary>
    /// INT16 first checks the signed range and then reinterprets the bits, so -1 becomes 0xFFFF.
    /// UINT16 and ENUM must fit 0 to 65535, so -1 overflows.
    /// </summary>
    private static ushort EncodeWord(string wire, JsonElement value) => wire == "INT16"
        ? unchecked((ushort)checked((short)ToInteger(value)))
        : checked((ushort)ToInteger(value));

    /// <summary>
    /// INT16 reads back as short (0xFFFF gives -1); UINT16 and ENUM widen to int, so 65535 stays
    /// positive.
    /// </summary>
    private static object DecodeWord(string wire, ushort register) => wire == "INT16" ? (short)register : (int)register;

    /// <summary>Big-endian bytes to registers: LowWordFirst reverses the words, LittleEndian swaps each word's bytes.</summary>
    private static ushort[] ToRegisters(ModbusPropertyMapping map, byte[] raw)
    {
        // Example: UINT32 0x12345678 is raw 12 34 56 78. BigEndian with HighWordFirst gives
        // [0x1234, 0x5678], LowWordFirst gives [0x5678, 0x1234], and LittleEndian gives [0x3412,
        // 0x7856].
        var registers = new ushort[raw.Length / 2];
        for (var index = 0; index < registers.Length; index++)
            registers[index] = SwapBytes(map, BinaryPrimitives.ReadUInt16BigEndian(raw.AsSpan(index * 2, 2)));
        // Only the exact string "LowWordFirst" reverses the words; null or any other value keeps
        // the high word first.
        if (map.WordOrder == "LowWordFirst") Array.Reverse(registers);
        return registers;
    }

    private static byte[] FromRegisters(ModbusPropertyMapping map, ushort[] registers)
    {
        // Reverses the words before swapping the bytes, which undoes ToRegisters step by step.
        var ordered = map.WordOrder == "LowWordFirst" ? registers.Reverse().ToArray() : registers;
        var raw = new byte[ordered.Length * 2];
        for (var index = 0; index < ordered.Length; index++)
            BinaryPrimitives.WriteUInt16BigEndian(raw.AsSpan(index * 2, 2), SwapBytes(map, ordered[index]));
        return raw;
    }

    /// <summary>
    /// Only the exact string "LittleEndian" swaps, and the match is case-sensitive.
    /// </summary>
    private static ushort SwapBytes(ModbusPropertyMapping map, ushort register) =>
        map.ByteOrder == "LittleEndian" ? BinaryPrimitives.ReverseEndianness(register) : register;

    private static bool ToBoolean(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number when value.TryGetInt64(out var number) && number is 0 or 1 => number == 1,
        JsonValueKind.String when bool.TryParse(value.GetString(), out var flag) => flag,
        JsonValueKind.String when value.GetString() is "0" or "1" => value.GetString() == "1",
        _ => throw Invalid("布尔值无效：" + value.GetRawText())
    };

    /// <summary>Numbers, or strings holding a number; a fraction is rounded for integer wire formats.</summary>
    private static long ToInteger(JsonElement value)
    {
        // Integral JSON numbers take this exact path, so large values don't lose precision by
        // passing through double.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var integer)) return integer;
        var number = ToDouble(value);
        if (double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > long.MaxValue) throw Invalid("数值无效：" + value.GetRawText());
        // Example: 12.5 gives 13 and -2.5 gives -3.
        return (long)Math.Round(number, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Strings parse with the invariant culture, so "1.5" works in any locale while "1,5" throws.
    /// </summary>
    private static double ToDouble(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => number,
        _ => throw Invalid("数值无效：" + value.GetRawText())
    };

    private static EngineException Invalid(string message) => new("MODBUS_THING_MODEL_VALUE_INVALID", message);
}
