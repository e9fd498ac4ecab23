using System.IO.Ports;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Modbus;

/// <summary>
/// A serial port opened through System.IO.Ports, which serves COM ports on Windows and tty
/// devices (a socat pty pair too) elsewhere. The port is open from construction until Dispose.
/// </summary>
public sealed class WindowsSerialChannel : ISerialByteChannel
{
    private readonly SerialPort _port;

    public WindowsSerialChannel(SerialPortDefinition definition)
    {
        _port = new SerialPort(
            definition.PortName,
            definition.BaudRate,
            Enum.Parse<Parity>(definition.Parity, true),
            definition.DataBits,
            Enum.Parse<StopBits>(definition.StopBits, true));
        try
        {
            _port.Open();
        }
        catch (Exception error)
        {
            _port.Dispose();
            throw new EngineException("SERIAL_CONNECT_FAILED", $"串口 {definition.PortName} 打开失败：{error.Message}", true, error);
        }
    }

    /// <summary>Waits until at least one byte arrives; the count may be smaller than the buffer.</summary>
    public Task<int> ReadAsync(byte[] buffer, CancellationToken token) => _port.BaseStream.ReadAsync(buffer, 0, buffer.Length, token);

    public async Task WriteAsync(byte[] buffer, CancellationToken token)
    {
        await _port.BaseStream.WriteAsync(buffer, token);
        await _port.BaseStream.FlushAsync(token);
    }

    public void Dispose() => _port.Dispose();
}
