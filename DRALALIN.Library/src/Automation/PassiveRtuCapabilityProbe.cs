/*
 * Tests ModbusRtuSlaveRuntime in passive TCP registration mode by acting as the master on a
 * loopback listener. The runtime dials out and must first send the FMQ registration bytes; the
 * probe then writes a register with FC06 in two chunks, reads it back over the wire with FC03, and
 * checks the same value through the runtime's own API. Last, it checks that disconnect closes the
 * socket. A five-second linked deadline bounds every step.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DRALALIN.Engine;
using DRALALIN.Protocols;
using DRALALIN.Protocols.Modbus;

namespace DRALALIN.Automation;

internal static class PassiveRtuCapabilityProbe
{
    public static async Task ProbeAsync(string protocol, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // With TcpPassiveRegistration the slave runtime opens the TCP connection itself to the
        // given host and port, here the probe's listener.
        var runtime = new ModbusRtuSlaveRuntime(new SessionDefinition { Id = "Soldebex_probe_" + protocol, Protocol = protocol, Transport = "TCP", Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, ClientId = "Soldebex_probe_rtu", TcpPassiveRegistration = true, AutoReconnect = false });
        await using (runtime)
        {
            // Accept is started before ConnectAsync so the runtime's outgoing connection has a
            // pending accept to meet.
            var accept = listener.AcceptTcpClientAsync(deadline.Token).AsTask();
            await runtime.ConnectAsync(deadline.Token);
            using var master = await accept;
            var stream = master.GetStream();
            // Registration must match the encoder byte for byte, and is read before any Modbus
            // traffic.
            var registration = FmqPassiveRegistration.Encode(runtime.Definition.ClientId);
            var received = new byte[registration.Length];
            await stream.ReadExactlyAsync(received, deadline.Token);
            if (!received.SequenceEqual(registration))
                throw new InvalidOperationException("Passive TCP registration differs from FMQ raw-frame contract.");

            // Appends the Modbus CRC in little-endian order, so a 6-byte body becomes an 8-byte
            // frame.
            static byte[] Rtu(byte[] body)
            {
                var frame = new byte[body.Length + 2];
                body.CopyTo(frame, 0);
                BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(body.Length), ModbusCodec.ComputeCrc(body));
                return frame;
            }
            var write = Rtu([1, 6, 0, 8, 0, 42]);
            // Sending the first 3 bytes separately makes the runtime rebuild a frame split across
            // TCP reads.
            await stream.WriteAsync(write.AsMemory(0, 3), deadline.Token);
            await stream.WriteAsync(write.AsMemory(3), deadline.Token);
            // An FC06 reply echoes the request, so all 8 bytes, CRC included, must equal what was
            // sent.
            var reply = new byte[8];
            await stream.ReadExactlyAsync(reply, deadline.Token);
            if (!reply.SequenceEqual(write))
                throw new InvalidOperationException("RTU FC06 did not echo the executed write with CRC.");
            await stream.WriteAsync(Rtu([1, 3, 0, 8, 0, 1]), deadline.Token);
            // Seven bytes: address, function, byte count 2, the two value bytes (0, 42) and the
            // CRC.
            var readback = new byte[7];
            await stream.ReadExactlyAsync(readback, deadline.Token);
            if (!readback.SequenceEqual(Rtu([1, 3, 2, 0, 42])))
                throw new InvalidOperationException("RTU wire readback did not prove FC06 state.");
            // Reading register 8 through the runtime API checks that wire writes and API reads
            // share one register store.
            var register = JsonSerializer.SerializeToElement(await runtime.ExecuteAsync("modbus.readRegisters", JsonSerializer.SerializeToElement(new { area = "HoldingRegisters", start = 8, count = 1 }), deadline.Token));
            if (register.GetProperty("values")[0].GetInt32() != 42)
                throw new InvalidOperationException("RTU register state differs from wire readback.");
            await runtime.DisconnectAsync(deadline.Token);
            if (await stream.ReadAsync(new byte[1], deadline.Token) != 0)
                throw new InvalidOperationException("RTU socket was not released.");
        }
    }
}
