// PLACEHOLDER: to be written (issue 4).
using System.Text.Json;

namespace DRALALIN.Protocols.Modbus;

internal static class ModbusThingModelValueCodec
{
    public static bool[] EncodeBits(ModbusPropertyMapping mapping, JsonElement value) => throw new NotImplementedException();
    public static ushort[] EncodeRegisters(ModbusThingModelDefinition property, JsonElement value) => throw new NotImplementedException();
    public static object DecodeBits(ModbusPropertyMapping mapping, bool[] bits) => throw new NotImplementedException();
    public static object DecodeRegisters(ModbusThingModelDefinition property, ushort[] registers) => throw new NotImplementedException();
}
