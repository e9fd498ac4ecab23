namespace DRALALIN.Protocols.Modbus;

public sealed partial class ModbusThingModelRegistry
{
    /// <summary>
    /// Checks one property mapping: its range, the wire format against the data type and length,
    /// the byte and word order, and that a configured initial value can be encoded.
    /// </summary>
    private static void ValidatePropertyMapping(ModbusThingModelDefinition model)
    {
        var map = model.Mapping!;
        var label = $"属性 {model.Identifier}";
        ValidateRange(map.DataArea, map.Address, map.Length, label);
        var dataType = NormalizeDataType(model.DataType);
        if (map.DataArea is ModbusArea.Coils or ModbusArea.DiscreteInputs)
        {
            // Bit areas carry one boolean per address: BOOLEAN takes one bit, ARRAY and OBJECT any count.
            if (!string.IsNullOrWhiteSpace(map.WireFormat) && NormalizeWireFormat(map.WireFormat) != "BOOLEAN")
                throw Invalid($"{label} 映射到位区时线格式只能是 BOOLEAN。");
            if (dataType is not ("BOOLEAN" or "ARRAY" or "OBJECT") || (dataType == "BOOLEAN" && map.Length != 1))
                throw Invalid($"{label} 的数据类型与位区映射不兼容。");
        }
        else
        {
            var wire = EffectiveWireFormat(model);
            if (!IsDataTypeCompatible(model.DataType, wire)) throw Invalid($"{label} 的数据类型 {model.DataType} 与线格式 {wire} 不兼容。");
            // An ARRAY holds one 16-bit element per register, so any length fits.
            if (dataType != "ARRAY" && map.Length != RequiredRegisterLength(wire, map.Length))
                throw Invalid($"{label} 的线格式 {wire} 需要 {RequiredRegisterLength(wire, map.Length)} 个寄存器。");
            if (!IsSupportedByteOrder(map.ByteOrder)) throw Invalid($"{label} 的字节序只能是 BigEndian 或 LittleEndian。");
            if (!IsSupportedWordOrder(map.WordOrder)) throw Invalid($"{label} 的字序只能是 HighWordFirst 或 LowWordFirst。");
        }
        if (!HasInitialValue(model)) return;
        try
        {
            if (map.DataArea is ModbusArea.Coils or ModbusArea.DiscreteInputs) ModbusThingModelValueCodec.EncodeBits(map, model.InitialValue!.Value);
            else ModbusThingModelValueCodec.EncodeRegisters(model, model.InitialValue!.Value);
        }
        catch (Engine.EngineException error)
        {
            throw Invalid($"{label} 的初始值无效：{error.Message}");
        }
    }

    /// <summary>
    /// The wire format a register mapping uses. Without one configured, it follows the data type:
    /// INTEGER, ARRAY and OBJECT take UINT16, DECIMAL FLOAT32, STRING ASCII.
    /// </summary>
    internal static string EffectiveWireFormat(ModbusThingModelDefinition model)
    {
        if (!string.IsNullOrWhiteSpace(model.Mapping?.WireFormat)) return NormalizeWireFormat(model.Mapping.WireFormat);
        return NormalizeDataType(model.DataType) switch
        {
            "BOOLEAN" => "BOOLEAN",
            "DECIMAL" => "FLOAT32",
            "STRING" => "ASCII",
            "ENUM" => "ENUM",
            _ => "UINT16"
        };
    }
}
