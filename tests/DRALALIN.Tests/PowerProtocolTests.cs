/*
 * Runs power-protocol sessions end to end: a test starts the session engine, creates a session
 * through "session.create" with connect set, then plays the remote peer on loopback sockets using
 * the project's own codecs. For DL/T 645 and IEC 103 the test owns the listener and the engine
 * dials in as the device; for IEC 104 the engine serves the port and the test connects as master.
 * Each test writes requests on the wire, decodes and checks the replies, and reads engine-side
 * state back through JSON calls. A per-test deadline token bounds every accept and read, so a
 * missing reply fails the test instead of hanging it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DRALALIN.Automation;
using DRALALIN.Engine;
using DRALALIN.Protocols.Dlt645;
using DRALALIN.Protocols.Iec103;
using DRALALIN.Protocols.Iec104;

namespace DRALALIN.Tests;

/// <summary>DL/T 645, IEC 104 and IEC 103 sessions driven through the engine, the peer played with the project's codecs.</summary>
public sealed class PowerProtocolTests
{
    /// <summary>
    /// The token cancels once the given number of seconds (10 by default) has passed, so every
    /// socket accept, read and write that takes it fails with cancellation rather than waiting
    /// forever.
    /// </summary>
    private static CancellationToken Deadline(int seconds = 10) => new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token;

    /// <summary>
    /// Because connect is true the engine starts its transport right after creating the session, so
    /// any listener the session must reach has to be started before this call. The id is read from
    /// session.id in the reply, and the null-forgiving operator assumes that value is a string.
    /// </summary>
    private static async Task<string> CreateAsync(SessionEngine engine, object definition)
    {
        var created = await engine.CallAsync("session.create", new { persist = false, connect = true, definition });
        return created.GetProperty("session").GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The theory runs once per protocol version: the 1997 data identifier has two bytes and the
    /// 2007 one has four, and the same point value is served under each.
    /// </summary>
    [Theory]
    [InlineData("DLT645_1997", "9010")]
    [InlineData("DLT645_2007", "00010000")]
    public async Task Dlt645MeterAnswersReadsAuthorizedWritesAndArmedFaults(string protocol, string identifier)
    {
        var token = Deadline();
        // The parsed version drives both encoding of requests and decoding of replies, so the test
        // and the engine must agree on it.
        var version = Dlt645ProtocolVersionExtensions.Parse(protocol);
        var codec = new Dlt645Codec();
        await using var engine = await TestSupport.StartEngineAsync();
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
        // and handed to the engine as the gateway to dial.
        using var gateway = new TcpListener(IPAddress.Loopback, 0);
        gateway.Start();
        var id = await CreateAsync(engine, new
        {
            name = "meter", protocol, transport = "TCP", host = "127.0.0.1",
            port = ((IPEndPoint)gateway.LocalEndpoint).Port, dlt645MeterAddress = "123456789012",
            dlt645Points = new[] { new { dataIdentifier = identifier, valueHex = "12345678", writable = true } }
        });
        // Completes only once the engine connects, which connect = true in CreateAsync starts.
        using var master = await gateway.AcceptTcpClientAsync(token);
        var stream = master.GetStream();
        // The encoded identifier bytes are reused as the prefix of every read and write payload
        // below.
        var di = Dlt645Codec.BuildDataIdentifier(version, identifier);

        async Task<Dlt645Frame> AskAsync(Dlt645Operation operation, byte[] data, string address = "123456789012")
        {
            // A master wakes the meter with four FE bytes before each request.
            await stream.WriteAsync(codec.EncodeRequest(version, address, operation, data, includePreamble: true), token);
            // The reply is read without any FE preamble: its first ten bytes are the header, and
            // byte 9 is the data length L.
            var header = new byte[10];
            await stream.ReadExactlyAsync(header, token);
            // A full frame is the ten header bytes, L data bytes, then the checksum and end byte,
            // so 12 + L in all; for L = 8 that is 20 bytes.
            var frame = new byte[12 + header[9]];
            header.CopyTo(frame, 0);
            // Fills the rest of the frame from offset 10, that is the L data bytes plus the two
            // trailer bytes.
            await stream.ReadExactlyAsync(frame.AsMemory(10), token);
            return codec.Decode(frame, version);
        }

        // A master that does not know the address asks for it under the wildcard address.
        Assert.Equal("123456789012", (await AskAsync(Dlt645Operation.ReadAddress, [], "AAAAAAAAAAAA")).MeterAddress);
        var read = await AskAsync(Dlt645Operation.ReadData, di);
        // A normal reply sets bit 0x80 on the request control code, which is 0x01 in 1997 and 0x11
        // in 2007.
        Assert.Equal(version == Dlt645ProtocolVersion.Dlt645_1997 ? 0x81 : 0x91, read.ControlCode);
        Assert.Equal("123456789012", read.MeterAddress);
        Assert.Equal(identifier, read.DataIdentifier);
        Assert.Equal("12345678", Convert.ToHexString(read.ValuePayload));

        // Both the password and the operator code are four bytes, matching the hex strings later
        // given to writeAuthorization.set.
        byte[] password = [0x00, 0x11, 0x22, 0x33], operatorCode = [0x01, 0x02, 0x03, 0x04];
        // The write payload order is identifier, password, operator code, then the new value; a
        // different order would not match the configured authorization.
        byte[] WriteData(byte[] pass, string value) => [.. di, .. pass, .. operatorCode, .. Convert.FromHexString(value)];
        // Without authorization a write is refused with an abnormal reply and nothing changes.
        Assert.True((await AskAsync(Dlt645Operation.WriteData, WriteData(password, "87654321"))).IsAbnormal);
        var proof = await engine.CallAsync("dlt645.writeAuthorization.set", new { sessionId = id, passwordHex = "00112233", operatorCodeHex = "01020304" });
        Assert.True(proof.GetProperty("configured").GetBoolean());
        // This password differs from the configured one only in its last byte (0x34 instead of
        // 0x33), so the write is still refused after authorization is set.
        Assert.True((await AskAsync(Dlt645Operation.WriteData, WriteData([0x00, 0x11, 0x22, 0x34], "87654321"))).IsAbnormal);
        var written = await AskAsync(Dlt645Operation.WriteData, WriteData(password, "87654321"));
        Assert.False(written.IsAbnormal);
        Assert.Equal(Dlt645Operation.WriteData, written.Operation);
        var data = await engine.CallAsync("dlt645.data.get", new { sessionId = id });
        // Only the accepted write counts: the two refused writes leave the count at one.
        Assert.Equal(1, data.GetProperty("writeExecutionCount").GetInt64());
        Assert.Equal("87654321", data.GetProperty("points")[0].GetProperty("valueHex").GetString());

        // Changing the value from the engine side must show up in the very next read over the
        // wire.
        await engine.CallAsync("dlt645.data.set", new { sessionId = id, dataIdentifier = identifier, valueHex = "00000042" });
        Assert.Equal("00000042", Convert.ToHexString((await AskAsync(Dlt645Operation.ReadData, di)).ValuePayload));

        // An armed fault spoils exactly the next answer.
        await engine.CallAsync("dlt645.fault.arm", new { sessionId = id, type = "abnormal" });
        var faulty = await AskAsync(Dlt645Operation.ReadData, di);
        Assert.True(faulty.IsAbnormal);
        // An abnormal reply also sets bit 0x40, giving 0x81 | 0x40 = 0xC1 and 0x91 | 0x40 = 0xD1.
        Assert.Equal(version == Dlt645ProtocolVersion.Dlt645_1997 ? 0xC1 : 0xD1, faulty.ControlCode);
        // The following read is normal again, which shows that the fault was used up by one
        // answer.
        Assert.False((await AskAsync(Dlt645Operation.ReadData, di)).IsAbnormal);
    }

    /// <summary>
    /// Reads one APDU: byte 0 is the start byte and byte 1 the length of everything after those
    /// two, so a U-frame with length 4 is read as six bytes.
    /// </summary>
    private static async Task<Iec104Frame> ReadApduAsync(NetworkStream stream, Iec104Codec codec, CancellationToken token)
    {
        var header = new byte[2];
        await stream.ReadExactlyAsync(header, token);
        var frame = new byte[2 + header[1]];
        header.CopyTo(frame, 0);
        await stream.ReadExactlyAsync(frame.AsMemory(2), token);
        return codec.Decode(frame);
    }

    [Fact]
    public async Task Iec104OutstationServesInterrogationSelectExecuteAndSpontaneousTelemetry()
    {
        var token = Deadline();
        await using var engine = await TestSupport.StartEngineAsync();
        var port = TestSupport.FreeTcpPort();
        // t0 is set to 1000 ms so that the STOPDT step at the end can wait past it.
        var id = await CreateAsync(engine, new
        {
            name = "rtu", protocol = "IEC104", transport = "TCP", host = "127.0.0.1", port, iec104CommonAddress = 7, iec104T0Ms = 1000,
            iec104Points = new object[]
            {
                new { informationObjectAddress = 1001, type = "M_SP_NA_1", value = true, writable = true },
                new { informationObjectAddress = 2001, type = "M_ME_NC_1", value = 1.5 }
            }
        });
        using var master = new TcpClient();
        await master.ConnectAsync(IPAddress.Loopback, port, token);
        var stream = master.GetStream();
        var codec = new Iec104Codec();
        // sent is N(S) for the next I-frame the test sends; received counts the I-frames read so
        // far and goes out as N(R).
        int sent = 0, received = 0;
        // sent++ puts the current value in the frame and then advances it, keeping N(S) in step
        // with the outstation's receive sequence.
        async Task SendAsync(Iec104TypeId type, Iec104InformationObject item, int commonAddress = 7, Iec104Cause cause = Iec104Cause.Activation) =>
            await stream.WriteAsync(codec.EncodeIFrame(sent++, received,
                new Iec104Asdu { TypeId = type, Cause = cause, CommonAddress = commonAddress, InformationObjects = [item] }), token);
        // Skips at most one S-frame, then requires an I-frame whose send sequence equals the
        // number of I-frames read before it.
        async Task<Iec104Asdu> NextAsduAsync()
        {
            var frame = await ReadApduAsync(stream, codec, token);
            // The outstation acknowledges every w = 8 received I-frames with an S-frame.
            if (frame.FrameType == Iec104FrameType.S) frame = await ReadApduAsync(stream, codec, token);
            Assert.Equal(Iec104FrameType.I, frame.FrameType);
            Assert.Equal(received++, frame.SendSequence);
            return frame.Asdu!;
        }

        // No I-frame is exchanged until STARTDT has been confirmed.
        await stream.WriteAsync(codec.EncodeUFrame(Iec104UFunction.StartDataTransferActivation), token);
        Assert.Equal(Iec104UFunction.StartDataTransferConfirmation, (await ReadApduAsync(stream, codec, token)).UFunction);

        // Qualifier 20 asks for a station interrogation, answered by ACTCON, one ASDU per point
        // and ACTTERM.
        await SendAsync(Iec104TypeId.C_IC_NA_1, new Iec104InformationObject { Qualifier = 20 });
        Assert.Equal(Iec104Cause.ActivationConfirmation, (await NextAsduAsync()).Cause);
        // The two point ASDUs are expected in configuration order, the single point 1001 first and
        // the float 2001 second.
        var single = await NextAsduAsync();
        var floating = await NextAsduAsync();
        Assert.Equal((Iec104TypeId.M_SP_NA_1, Iec104Cause.InterrogatedByStation, 1001, (object?)true),
            (single.TypeId, single.Cause, single.InformationObjects[0].InformationObjectAddress, single.InformationObjects[0].Value));
        Assert.Equal((Iec104TypeId.M_ME_NC_1, 1.5f), (floating.TypeId, (float)floating.InformationObjects[0].Value!));
        Assert.Equal(Iec104Cause.ActivationTermination, (await NextAsduAsync()).Cause);

        // Select, then an execute that differs from the selection is refused and uses it up.
        await SendAsync(Iec104TypeId.C_SC_NA_1, new Iec104InformationObject { InformationObjectAddress = 1001, Value = false, Select = true });
        Assert.False((await NextAsduAsync()).Negative);
        await SendAsync(Iec104TypeId.C_SC_NA_1, new Iec104InformationObject { InformationObjectAddress = 1001, Value = true });
        // The execute carries true while the selection carried false, so it is refused; the
        // selection is consumed, which is why it is selected again before the matching execute.
        Assert.True((await NextAsduAsync()).Negative);
        await SendAsync(Iec104TypeId.C_SC_NA_1, new Iec104InformationObject { InformationObjectAddress = 1001, Value = false, Select = true });
        Assert.False((await NextAsduAsync()).Negative);
        await SendAsync(Iec104TypeId.C_SC_NA_1, new Iec104InformationObject { InformationObjectAddress = 1001, Value = false });
        var executed = await NextAsduAsync();
        Assert.Equal((Iec104Cause.ActivationConfirmation, false), (executed.Cause, executed.Negative));
        Assert.Equal(Iec104Cause.ActivationTermination, (await NextAsduAsync()).Cause);
        // The executed command changes the point, and the outstation reports the new value
        // spontaneously after ACTTERM.
        var report = await NextAsduAsync();
        Assert.Equal((Iec104Cause.Spontaneous, (object?)false), (report.Cause, report.InformationObjects[0].Value));
        var points = await engine.CallAsync("iec104.points.get", new { sessionId = id });
        Assert.False(points.GetProperty("points")[0].GetProperty("value").GetBoolean());

        // N(R) = received acknowledges every I-frame read so far before more traffic is asked for.
        await stream.WriteAsync(codec.EncodeSFrame(received), token);
        // The Invalid quality set here must come back unchanged in the spontaneous ASDU that
        // emitTelemetry produces.
        await engine.CallAsync("iec104.points.set", new { sessionId = id, informationObjectAddress = 2001, value = 3.25, quality = "Invalid" });
        await engine.CallAsync("iec104.emitTelemetry", new { sessionId = id, informationObjectAddresses = new[] { 2001 } });
        var telemetry = await NextAsduAsync();
        Assert.Equal((Iec104TypeId.M_ME_NC_1, Iec104Cause.Spontaneous, 7), (telemetry.TypeId, telemetry.Cause, telemetry.CommonAddress));
        Assert.Equal((3.25f, Iec104Quality.Invalid), ((float)telemetry.InformationObjects[0].Value!, telemetry.InformationObjects[0].Quality));

        // Refusals name the first failed check: common address, then cause, then the object.
        await SendAsync(Iec104TypeId.C_SC_NA_1, new Iec104InformationObject { InformationObjectAddress = 1001, Value = true }, commonAddress: 8);
        await SendAsync(Iec104TypeId.C_IC_NA_1, new Iec104InformationObject { Qualifier = 20 }, cause: Iec104Cause.Spontaneous);
        await SendAsync(Iec104TypeId.C_SC_NA_1, new Iec104InformationObject { InformationObjectAddress = 2001, Value = true });
        // The replies are read in the same order as the requests, and each must be negative with
        // the expected cause.
        foreach (var cause in new[] { Iec104Cause.UnknownCommonAddress, Iec104Cause.UnknownCause, Iec104Cause.UnknownInformationObjectAddress })
        {
            var refused = await NextAsduAsync();
            Assert.Equal((cause, true), (refused.Cause, refused.Negative));
        }

        // The outstation counts sequences from its own side, so its send sequence must equal the
        // test's received and its receive sequence the test's sent.
        var connections = await engine.CallAsync("iec104.connections.get", new { sessionId = id });
        var link = Assert.Single(connections.GetProperty("connections").EnumerateArray());
        Assert.Equal("STARTED", link.GetProperty("dataTransferState").GetString());
        Assert.Equal(received, link.GetProperty("sendSequence").GetInt32());
        Assert.Equal(sent, link.GetProperty("receiveSequence").GetInt32());

        // After STOPDT the link stays open past t0 and still answers a test frame.
        async Task<Iec104UFunction?> NextUFunctionAsync()
        {
            var frame = await ReadApduAsync(stream, codec, token);
            while (frame.FrameType == Iec104FrameType.S) frame = await ReadApduAsync(stream, codec, token);
            return frame.UFunction;
        }
        await stream.WriteAsync(codec.EncodeUFrame(Iec104UFunction.StopDataTransferActivation), token);
        Assert.Equal(Iec104UFunction.StopDataTransferConfirmation, await NextUFunctionAsync());
        // Waits 1500 ms, longer than the 1000 ms t0 configured for this session.
        await Task.Delay(1500, token);
        await stream.WriteAsync(codec.EncodeUFrame(Iec104UFunction.TestFrameActivation), token);
        Assert.Equal(Iec104UFunction.TestFrameConfirmation, await NextUFunctionAsync());
    }

    [Fact]
    public async Task Iec104InterrogationLongerThanTheWindowGoesOutAsTheMasterAcknowledges()
    {
        var token = Deadline();
        await using var engine = await TestSupport.StartEngineAsync();
        var port = TestSupport.FreeTcpPort();
        // k = 2, while the answer is ACTCON, one ASDU for each of the four types and ACTTERM.
        await CreateAsync(engine, new
        {
            name = "rtu", protocol = "IEC104", transport = "TCP", host = "127.0.0.1", port, iec104CommonAddress = 7, iec104K = 2, iec104W = 1,
            iec104Points = new object[]
            {
                new { informationObjectAddress = 1, type = "M_SP_NA_1", value = true }, new { informationObjectAddress = 2, type = "M_DP_NA_1", value = "On" },
                new { informationObjectAddress = 3, type = "M_ME_NB_1", value = 5 }, new { informationObjectAddress = 4, type = "M_ME_NC_1", value = 1.5 }
            }
        });
        using var master = new TcpClient();
        await master.ConnectAsync(IPAddress.Loopback, port, token);
        var stream = master.GetStream();
        var codec = new Iec104Codec();
        await stream.WriteAsync(codec.EncodeUFrame(Iec104UFunction.StartDataTransferActivation), token);
        Assert.Equal(Iec104UFunction.StartDataTransferConfirmation, (await ReadApduAsync(stream, codec, token)).UFunction);
        // The only I-frame the test sends, with N(S) = 0 and N(R) = 0.
        await stream.WriteAsync(codec.EncodeIFrame(0, 0, new Iec104Asdu
        {
            TypeId = Iec104TypeId.C_IC_NA_1, Cause = Iec104Cause.Activation, CommonAddress = 7, InformationObjects = [new Iec104InformationObject { Qualifier = 20 }]
        }), token);
        var causes = new List<Iec104Cause>();
        // U- and S-frames are skipped; the loop ends once an ACTTERM has been collected.
        while (causes.LastOrDefault() != Iec104Cause.ActivationTermination)
        {
            var frame = await ReadApduAsync(stream, codec, token);
            if (frame.FrameType != Iec104FrameType.I) continue;
            causes.Add(frame.Asdu!.Cause);
            // Each I-frame is acknowledged at once with N(R) equal to the number collected; with k
            // = 2 the outstation can hold only two unacknowledged frames, so without these
            // S-frames it could not send all six.
            await stream.WriteAsync(codec.EncodeSFrame(causes.Count), token);
        }
        // One ASDU per point is expected, since each point has a different type; with ACTCON and
        // ACTTERM that makes six.
        Assert.Equal([Iec104Cause.ActivationConfirmation, .. Enumerable.Repeat(Iec104Cause.InterrogatedByStation, 4), Iec104Cause.ActivationTermination], causes);
    }

    [Theory]
    [InlineData("TCP")]
    [InlineData("UDP")]
    public async Task Iec103DeviceEmitsEventsAndExecutesCommandsOverTheGateway(string transport)
    {
        var token = Deadline();
        await using var engine = await TestSupport.StartEngineAsync();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        // The UDP socket is bound for both cases, but only the port for the chosen transport goes
        // into the definition.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Start();
        var port = ((IPEndPoint)(transport == "TCP" ? listener.LocalEndpoint : udp.Client.LocalEndPoint!)).Port;
        var id = await CreateAsync(engine, new
        {
            name = "relay", protocol = "IEC103", transport, host = "127.0.0.1", port,
            iec103 = new { linkAddress = 3, commonAddress = 4, points = new[] { new { functionType = 160, informationNumber = 16, writable = true } } }
        });
        // A null peer selects the datagram path in ReadAsync and in the sends below.
        using var peer = transport == "TCP" ? await listener.AcceptTcpClientAsync(token) : null;
        // Set from each received datagram, so UDP replies go back to whatever endpoint the device
        // sent from.
        IPEndPoint? device = null;
        async Task<Iec103Frame> ReadAsync()
        {
            if (peer is null)
            {
                var datagram = await udp.ReceiveAsync(token);
                device = datagram.RemoteEndPoint;
                return Iec103Codec.Decode(datagram.Buffer);
            }
            // Over TCP bytes are taken one at a time until TryTake finds a whole frame in the
            // buffer, so no byte of the next frame is read too early.
            var pending = new List<byte>();
            var one = new byte[1];
            while (true)
            {
                await peer.GetStream().ReadExactlyAsync(one, token);
                pending.Add(one[0]);
                if (Iec103Codec.TryTake(pending, out var frame)) return Iec103Codec.Decode(frame);
            }
        }

        var points = await engine.CallAsync("iec103.points.get", new { sessionId = id });
        Assert.Equal(160, points.GetProperty("points")[0].GetProperty("functionType").GetInt32());
        await engine.CallAsync("iec103.emitEvent", new { sessionId = id, functionType = 160, informationNumber = 16, value = true });
        var spontaneous = await ReadAsync();
        Assert.Equal(3, spontaneous.LinkAddress);
        // ASDU 1, VSQ 01H, COT 1 (spontaneous), CA, FUN, INF, DPI 2 (ON).
        Assert.Equal("01010104A01002", Convert.ToHexString(spontaneous.Asdu[..7]));

        // General command ASDU 20 with RII 9 from the master: link ACK, COT 20 acknowledgement, COT 12 event.
        var command = Iec103Codec.Variable(0x53, 3, [20, 1, 20, 4, 160, 16, 1, 9]);
        if (peer is null) await udp.SendAsync(command, device!, token);
        else await peer.GetStream().WriteAsync(command, token);
        // An empty ASDU is the link-level acknowledgement.
        Assert.Empty((await ReadAsync()).Asdu);
        var acknowledged = (await ReadAsync()).Asdu;
        // Index 2 is the cause, index 6 the double point value (1, OFF) and index 11 follows the
        // four time bytes and carries the return identifier 9.
        Assert.Equal((20, 1, 9), (acknowledged[2], acknowledged[6], acknowledged[11]));
        Assert.Equal(12, (await ReadAsync()).Asdu[2]);
        // A repeat with the same FCB replays the answer without running the command again.
        if (peer is null) await udp.SendAsync(command, device!, token);
        else await peer.GetStream().WriteAsync(command, token);
        // The repeated frame carries identical bytes, so its FCB has not toggled, and the same
        // three answers return in the same order.
        Assert.Empty((await ReadAsync()).Asdu);
        Assert.Equal(20, (await ReadAsync()).Asdu[2]);
        Assert.Equal(12, (await ReadAsync()).Asdu[2]);
        points = await engine.CallAsync("iec103.points.get", new { sessionId = id });
        // An execution count of one shows that the repeat was answered from the stored reply and
        // the command did not run a second time.
        Assert.Equal(1, points.GetProperty("executionCount").GetInt32());
        Assert.False(points.GetProperty("points")[0].GetProperty("value").GetBoolean());
    }

    [Fact]
    public async Task Iec103DeviceDropsTheLinkOnABrokenStreamAndStaysUsable()
    {
        var token = Deadline();
        await using var engine = await TestSupport.StartEngineAsync();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var id = await CreateAsync(engine, new
        {
            name = "relay", protocol = "IEC103", transport = "TCP", host = "127.0.0.1", port = ((IPEndPoint)listener.LocalEndpoint).Port,
            iec103 = new { points = new[] { new { functionType = 160, informationNumber = 1 } } }
        });
        using var peer = await listener.AcceptTcpClientAsync(token);
        // 0x00 starts no FT1.2 frame, so the device gives up the link.
        await peer.GetStream().WriteAsync(new byte[] { 0x00 }, token);
        // A read that returns 0 means the device closed its end of the connection.
        Assert.Equal(0, await peer.GetStream().ReadAsync(new byte[1], token));
        // WaitAsync bounds the call by the deadline, and the accept that follows proves the engine
        // dialled again.
        await engine.CallAsync("session.connect", new { sessionId = id }).WaitAsync(token);
        using var again = await listener.AcceptTcpClientAsync(token);
        // A gateway that closes the stream normally ends the link too, so connect dials again.
        again.Close();
        while ((await engine.CallAsync("session.list")).EnumerateArray().Single().GetProperty("state").GetString() != "disconnected") await Task.Delay(50, token);
        await engine.CallAsync("session.connect", new { sessionId = id }).WaitAsync(token);
        // A third accept shows that the session can still connect after both ways of losing the
        // link.
        using var third = await listener.AcceptTcpClientAsync(token);
        await engine.CallAsync("session.disconnect", new { sessionId = id }).WaitAsync(token);
    }

    [Fact]
    public async Task FrameDecodeReadsEachPowerProtocol()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        async Task<JsonElement> FieldsAsync(string protocol, byte[] frame)
        {
            var decoded = await engine.CallAsync("frame.decode", new { protocol, rawHex = Convert.ToHexString(frame) });
            Assert.Equal("PASS", decoded.GetProperty("status").GetString());
            return decoded.GetProperty("fields");
        }

        // The 2007 identifier goes on the wire low byte first, so 00 00 01 00 is decoded as
        // "00010000", and the value bytes come back in wire order.
        var dlt = new Dlt645Codec().Encode(Dlt645ProtocolVersion.Dlt645_2007, "000000000001", Dlt645Operation.ReadData, [0x00, 0x00, 0x01, 0x00, 0x78, 0x56, 0x34, 0x12], includePreamble: true);
        var dltFields = await FieldsAsync("DLT645_2007", dlt);
        Assert.True(dltFields.GetProperty("dlt645.preamble").GetBoolean());
        Assert.Equal("00010000", dltFields.GetProperty("dlt645.dataIdentifier").GetString());
        Assert.Equal("78563412", dltFields.GetProperty("dlt645.valueHex").GetString());

        // N(S) = 5 and N(R) = 2, so the decoded sendSequence field can be checked against 5.
        var iec104 = new Iec104Codec().EncodeIFrame(5, 2, new Iec104Asdu
        {
            TypeId = Iec104TypeId.M_SP_NA_1, Cause = Iec104Cause.Spontaneous, CommonAddress = 1,
            InformationObjects = [new Iec104InformationObject { InformationObjectAddress = 1001, Value = true }]
        });
        var iec104Fields = await FieldsAsync("IEC104", iec104);
        Assert.Equal("M_SP_NA_1", iec104Fields.GetProperty("iec104.typeId").GetString());
        Assert.Equal(5, iec104Fields.GetProperty("iec104.sendSequence").GetInt32());
        Assert.Equal(1001, iec104Fields.GetProperty("iec104.informationObjectAddress").GetInt32());

        var iec103 = Iec103Codec.Variable(8, 1, Iec103Codec.Event(1, 160, 16, true, 1, 0, DateTimeOffset.UtcNow));
        var iec103Fields = await FieldsAsync("IEC103", iec103);
        Assert.Equal(160, iec103Fields.GetProperty("iec103.functionType").GetInt32());
        Assert.True(iec103Fields.GetProperty("iec103.value").GetBoolean());

        // The length byte 04 declares four bytes after the header while five follow; the call must
        // still return a result, with status ERROR.
        var broken = await engine.CallAsync("frame.decode", new { protocol = "IEC104", rawHex = "680401000000FF" });
        Assert.Equal("ERROR", broken.GetProperty("status").GetString());
    }
}
