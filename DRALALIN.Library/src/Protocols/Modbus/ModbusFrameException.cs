/*
 * Exception for malformed frames that carries a machine-readable code alongside the message.
 */
namespace DRALALIN.Protocols.Modbus;

public sealed class ModbusFrameException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
