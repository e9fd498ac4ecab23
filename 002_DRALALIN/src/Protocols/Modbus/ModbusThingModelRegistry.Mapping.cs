// PLACEHOLDER: to be written (issue 4).
namespace DRALALIN.Protocols.Modbus;

public sealed partial class ModbusThingModelRegistry
{
    private static void ValidatePropertyMapping(ModbusThingModelDefinition model) => throw new NotImplementedException();
}
