// PLACEHOLDER: to be written on System.IO.Ports (issue 4).
namespace DRALALIN.Protocols.Modbus;

public sealed class WindowsSerialChannel : ISerialByteChannel
{
    public WindowsSerialChannel(SerialPortDefinition definition) => throw new NotImplementedException();
    public Task<int> ReadAsync(byte[] buffer, CancellationToken token) => throw new NotImplementedException();
    public Task WriteAsync(byte[] buffer, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}
