/*
 * Plays the master side of an IEC 103 exchange over loopback TCP or UDP to test
 * Iec103DeviceRuntime end to end. The runtime is pointed at a local port, and local helpers read
 * and write frames on whichever socket matches the transport. The probe triggers an event, sends a
 * command and an interrogation, checks bytes in the replies and the runtime's point readback, then
 * checks the TCP connection is closed after disconnect. Everything shares one five-second
 * deadline.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DRALALIN.Engine;
using DRALALIN.Protocols.Iec103;

namespace DRALALIN.Automation;

internal static class Iec103CapabilityProbe
{
    public static async Task ProbeAsync(string transport, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        // Both the TCP listener and the UDP socket are opened up front; only the one matching the
        // transport is used, and the other is disposed unused.
        using var listener = new TcpListener(IPAddress.Loopback, 0); using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); listener.Start();
        var port = transport == "TCP" ? ((IPEndPoint)listener.LocalEndpoint).Port : ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        await using var runtime = new Iec103DeviceRuntime(new SessionDefinition { Id = "Soldebex_probe_iec103_" + transport, Protocol = "IEC103", Transport = transport, Host = "127.0.0.1", Port = port, Iec103 = new Iec103DeviceDefinition { Points = [new Iec103PointDefinition { FunctionType = 160, InformationNumber = 1, Writable = true }] } });
        await runtime.ConnectAsync(deadline.Token);
        // For TCP the runtime dials in and is accepted here; for UDP there is no peer and stream
        // stays null, which is what the helpers branch on.
        using var peer = transport == "TCP" ? await listener.AcceptTcpClientAsync(deadline.Token) : null;
        NetworkStream? stream = peer?.GetStream(); IPEndPoint? endpoint = null;
        async Task<Iec103Frame> ReadFrameAsync()
        {
            if (stream is not null)
            {
                // Reads the first two bytes to learn the frame size: a 0x10 start byte means a
                // fixed 5-byte frame, otherwise the length is h[1] + 6, so h[1] = 12 gives 18
                // bytes; the rest is read into the same buffer after the header.
                var h = new byte[2]; await stream.ReadExactlyAsync(h, deadline.Token); var f = new byte[h[0] == 0x10 ? 5 : h[1] + 6]; h.CopyTo(f, 0); await stream.ReadExactlyAsync(f.AsMemory(2), deadline.Token); return Iec103Codec.Decode(f);
            }
            // The sender's endpoint is remembered from each datagram so WriteFrameAsync can reply;
            // in UDP mode a write before any read would pass a null endpoint.
            var datagram = await udp.ReceiveAsync(deadline.Token); endpoint = datagram.RemoteEndPoint; return Iec103Codec.Decode(datagram.Buffer);
        }
        async Task WriteFrameAsync(byte control, byte[] asdu)
        {
            var bytes = Iec103Codec.Variable(control, 1, asdu); if (stream is not null) await stream.WriteAsync(bytes, deadline.Token); else await udp.SendAsync(bytes, endpoint!, deadline.Token);
        }
        await runtime.ExecuteAsync("iec103.emitEvent", JsonSerializer.SerializeToElement(new { functionType = 160, informationNumber = 1 }), deadline.Token);
        // The spontaneous event must arrive as the first frame, with a 12-byte ASDU whose bytes 0
        // and 2 are both 1.
        var spont = await ReadFrameAsync(); if (spont.Asdu.Length != 12 || spont.Asdu[0] != 1 || spont.Asdu[2] != 1) throw new InvalidOperationException("IEC103 event probe failed.");
        // After the command, three frames are read and only the middle one is kept; the expected
        // reply reuses bytes from the request, with 42 from its last byte showing up at index 11.
        await WriteFrameAsync(0x53, [0x14, 1, 0x14, 1, 160, 1, 2, 42]); await ReadFrameAsync(); var con = await ReadFrameAsync(); var control = con.Asdu; await ReadFrameAsync();
        if (control[2] != 0x14 || control[6] != 2 || control[11] != 42) throw new InvalidOperationException("IEC103 control/RII probe failed.");
        // The interrogation request draws three frames, and the last one is kept as the end frame.
        await WriteFrameAsync(0x73, [7, 1, 9, 1, 0xFF, 0, 5]); await ReadFrameAsync(); await ReadFrameAsync(); var fin = await ReadFrameAsync(); var end = fin.Asdu;
        var readback = JsonSerializer.SerializeToElement(await runtime.ExecuteAsync("iec103.points.get", JsonSerializer.SerializeToElement(new { }), deadline.Token), DRALALINJson.Options);
        // Readback must report a single execution and the point now true, so the earlier command
        // must have reached point state.
        if (end[0] != 8 || end[6] != 5 || readback.GetProperty("executionCount").GetInt32() != 1 || !readback.GetProperty("points")[0].GetProperty("value").GetBoolean()) throw new InvalidOperationException("IEC103 interrogation/readback probe failed.");
        // A zero-byte read means the runtime closed its end of the TCP connection; for UDP there
        // is nothing to check.
        await runtime.DisconnectAsync(deadline.Token); if (stream is not null && await stream.ReadAsync(new byte[1], deadline.Token) != 0) throw new InvalidOperationException("IEC103 socket was not released.");
    }
}
