/*
 * Holds the shared Modbus data shapes: the four table areas, thing-model definitions with their
 * register mapping and write target, the snapshots and activity records a runtime reports, the
 * runtime interface, and serial-port settings with their channel interface. Of these types, only
 * SerialPortDefinition checks its values; the rest only carry them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRALALIN.Protocols.Modbus;

/// <summary>Written and read by name in JSON ("HoldingRegisters"), as the RPC "area" parameter is; numbers are read too.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ModbusArea>))]
public enum ModbusArea
{
    /// <summary>
    /// Member order fixes the numbers 0 to 3 that JSON may also carry, so reordering the members
    /// changes what numeric input means.
    /// </summary>
    Coils,
    DiscreteInputs,
    HoldingRegisters,
    InputRegisters
}

/// <summary>One written range of a data table, and who wrote it.</summary>
public record struct ModbusWriteRange(ModbusArea Area, ushort Start, ushort Quantity, string Origin)
{
    /// <summary>
    /// Computed as int, so Start 65535 with Quantity 1 gives 65536 instead of wrapping around.
    /// </summary>
    public readonly int EndExclusive => Start + Quantity;
}

/// <summary>A Wumei thing-model entry: type 1 property, 2 function, 3 event.</summary>
public sealed class ModbusThingModelDefinition
{
    public string ModelName { get; set; } = string.Empty;
    public string Identifier { get; set; } = string.Empty;
    public int Type { get; set; } = 1;
    public string DataType { get; set; } = "INTEGER";
    public bool IsReadonly { get; set; }
    public JsonElement? InitialValue { get; set; }
    /// <summary>
    /// The codec and ValidatePropertyMapping dereference this with !, so a property reaching them
    /// must have a mapping.
    /// </summary>
    public ModbusPropertyMapping? Mapping { get; set; }
    public ModbusWriteTarget? WriteTarget { get; set; }
    public string? SourcePropertyIdentifier { get; set; }
}

public sealed class ModbusPropertyMapping
{
    public ModbusArea DataArea { get; set; } = ModbusArea.HoldingRegisters;
    public int Address { get; set; }
    /// <summary>
    /// Counts addresses: bits in the coil and discrete-input areas, registers otherwise, and two
    /// characters per register for ASCII.
    /// </summary>
    public int Length { get; set; } = 1;
    /// <summary>
    /// When this is blank, EffectiveWireFormat derives the format from DataType.
    /// </summary>
    public string? WireFormat { get; set; }
    /// <summary>
    /// Only "LittleEndian" and "LowWordFirst" change what the codec does; other values act as
    /// BigEndian and HighWordFirst.
    /// </summary>
    public string? ByteOrder { get; set; }
    public string? WordOrder { get; set; }
}

public sealed class ModbusWriteTarget
{
    public ModbusArea DataArea { get; set; } = ModbusArea.HoldingRegisters;
    public int Address { get; set; }
    public int Length { get; set; } = 1;
}

public sealed class ModbusThingModelSnapshot
{
    public string ModelName { get; init; } = string.Empty;
    public string Identifier { get; init; } = string.Empty;
    public int Type { get; init; }
    public string DataType { get; init; } = string.Empty;
    public bool IsReadonly { get; init; }
    public JsonElement? InitialValue { get; init; }
    public ModbusPropertyMapping? Mapping { get; init; }
    public ModbusWriteTarget? WriteTarget { get; init; }
    public string? SourcePropertyIdentifier { get; init; }
    public object? CurrentValue { get; init; }
    public DateTimeOffset? LastChangedAt { get; init; }
}

public sealed class ModbusThingModelActivity
{
    public string Kind { get; init; } = string.Empty;
    public string ModelName { get; init; } = string.Empty;
    public string Identifier { get; init; } = string.Empty;
    public object? OldValue { get; init; }
    public object? NewValue { get; init; }
    public ModbusArea DataArea { get; init; }
    public ushort Address { get; init; }
    public ushort Length { get; init; }
    public string Origin { get; init; } = string.Empty;
}

/// <summary>A slave runtime whose data tables carry thing models.</summary>
public interface IModbusThingModelRuntime
{
    IReadOnlyList<ModbusThingModelSnapshot> GetThingModels();
    void ReloadThingModels(IReadOnlyList<ModbusThingModelDefinition> models);
    void SetThingModelValue(string identifier, JsonElement value);
}

public sealed class SerialPortDefinition
{
    public string PortName { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public string Parity { get; set; } = "None";
    public string StopBits { get; set; } = "One";

    /// <summary>
    /// Accepts baud rates from 300 to 4000000 and 5 to 8 data bits. Parity and StopBits names match
    /// case-insensitively, and numeric strings parse too. StopBits None is rejected even though the
    /// enum has it. These are the names WindowsSerialChannel parses with Enum.Parse, so validating
    /// first keeps that parse from throwing.
    /// </summary>
    public static void Validate(SerialPortDefinition? definition)
    {
        if (definition is null || string.IsNullOrWhiteSpace(definition.PortName))
            throw new Engine.EngineException("SESSION_CONFIG_INVALID", "SERIAL 传输必须配置串口名称。");
        if (definition.BaudRate is < 300 or > 4_000_000 || definition.DataBits is < 5 or > 8 ||
            !Enum.TryParse<System.IO.Ports.Parity>(definition.Parity, true, out _) ||
            !Enum.TryParse<System.IO.Ports.StopBits>(definition.StopBits, true, out var stopBits) || stopBits == System.IO.Ports.StopBits.None)
            throw new Engine.EngineException("SESSION_CONFIG_INVALID", "串口参数无效。");
    }
}

/// <summary>The byte stream of an opened serial port.</summary>
public interface ISerialByteChannel : IDisposable
{
    /// <summary>
    /// The returned count may be smaller than the buffer, so callers must loop to collect a full
    /// frame.
    /// </summary>
    Task<int> ReadAsync(byte[] buffer, CancellationToken token);
    Task WriteAsync(byte[] buffer, CancellationToken token);
}
