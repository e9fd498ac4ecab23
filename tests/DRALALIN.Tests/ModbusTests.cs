/*
 * Runs a Modbus slave session end to end through the session engine. Each test creates a session
 * with "session.create" and starts it with "modbus.start". It then acts as the master over raw
 * TCP, an RTU gateway link, MQTT topics or a socat pty pair, and checks both the wire replies and
 * the engine's register and thing-model views, which share one store. The helpers at the end build
 * frames: Mbap wraps a PDU for unit 1, and Rtu appends the CRC from ModbusCodec. MbapAsync,
 * ReadExactAsync and ReadSomeAsync read replies under the shared Timeout, so a silent slave fails
 * a test instead of hanging it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DRALALIN.Engine;
using DRALALIN.Protocols.Modbus;
using MQTTnet;
using MQTTnet.Server;

namespace DRALALIN.Tests;

public sealed class ModbusTests
{
    /// <summary>
    /// The shared bound on every connect, read and reply wait in these tests.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task TcpSlaveServesMasterCommandsAndThingModels()
    {
        // await using disposes the engine when the test ends, whether it passed or failed.
        await using var engine = await TestSupport.StartEngineAsync();
        var port = TestSupport.FreeTcpPort();
        var id = await CreateAsync(engine, new
        {
            name = "modbus tcp", protocol = "ModbusTCP", transport = "TCP", host = "127.0.0.1", port, unitId = 1,
            modbusThingModels = new object[]
            {
                new { modelName = "温度", identifier = "temperature", dataType = "DECIMAL", initialValue = 21.5, mapping = new { dataArea = "HoldingRegisters", address = 10, length = 2, wireFormat = "FLOAT32" } },
                new { modelName = "锁定", identifier = "locked", dataType = "INTEGER", isReadonly = true, initialValue = 7, mapping = new { address = 20 } }
            }
        });
        // The slave only listens after this call, so the master connects after it.
        await engine.CallAsync("modbus.start", new { sessionId = id });
        using var master = new TcpClient();
        await master.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Timeout);
        var stream = master.GetStream();

        // Each check sends one request and compares the whole reply, transaction id included.
        // Function 6 writes 0x1234 to holding register 0, and the reply echoes the request.
        Assert.Equal(Mbap(1, 6, 0, 0, 0x12, 0x34), await MbapAsync(stream, Mbap(1, 6, 0, 0, 0x12, 0x34)));
        // Function 3 reads register 0 back: a byte count of 2, then 0x12 0x34.
        Assert.Equal(Mbap(2, 3, 2, 0x12, 0x34), await MbapAsync(stream, Mbap(2, 3, 0, 0, 0, 1)));
        // Function 5 with 0xFF00 turns coil 3 on, and the reply echoes the request.
        Assert.Equal(Mbap(3, 5, 0, 3, 0xFF, 0), await MbapAsync(stream, Mbap(3, 5, 0, 3, 0xFF, 0)));
        // Function 1 reads coils 0 to 7 into one byte. 0x08 has only bit 3 set, which is the coil
        // written above.
        Assert.Equal(Mbap(4, 1, 1, 0x08), await MbapAsync(stream, Mbap(4, 1, 0, 0, 0, 8)));
        // The thing model seeded 21.5 as a big-endian FLOAT32 into registers 10-11.
        Assert.Equal(Mbap(5, 3, 4, 0x41, 0xAC, 0, 0), await MbapAsync(stream, Mbap(5, 3, 0, 10, 0, 2)));
        // A read-only property vetoes the write (illegal value); a range past 65535 is an illegal address.
        Assert.Equal(Mbap(6, 0x90, 3), await MbapAsync(stream, Mbap(6, 0x10, 0, 20, 0, 1, 2, 0, 9)));
        // An exception reply sets the high bit of the function code (0x03 | 0x80 = 0x83), followed
        // by exception code 2.
        Assert.Equal(Mbap(7, 0x83, 2), await MbapAsync(stream, Mbap(7, 3, 0xFF, 0xFF, 0, 2)));

        // The engine reads the value the master wrote over the wire, so both sides see the same
        // registers.
        var read = await engine.CallAsync("modbus.readRegisters", new { sessionId = id, area = "HoldingRegisters", start = 0, count = 1 });
        Assert.Equal(0x1234, read.GetProperty("values")[0].GetInt32());
        // The area is given in lower case here and capitalised elsewhere, and both name the coil
        // area.
        Assert.True((await engine.CallAsync("modbus.registers.get", new { sessionId = id, area = "coils", start = 3, count = 1 })).GetProperty("values")[0].GetBoolean());
        await engine.CallAsync("modbus.writeRegisters", new { sessionId = id, area = "HoldingRegisters", start = 5, values = new[] { 99 } });
        await engine.CallAsync("modbus.registers.set", new { sessionId = id, area = "Coils", start = 0, values = new[] { true } });
        // The master sees the 99 that the engine wrote at register 5.
        Assert.Equal(Mbap(8, 3, 2, 0, 99), await MbapAsync(stream, Mbap(8, 3, 0, 5, 0, 1)));
        // Coil 0 was set by the engine and coil 3 by the master, so the byte is 0x09 (bits 0 and
        // 3).
        Assert.Equal(Mbap(9, 1, 1, 0x09), await MbapAsync(stream, Mbap(9, 1, 0, 0, 0, 8)));
        // Registers 4 and 5 are exported. Register 4 was never written and reads 0.
        var export = await engine.CallAsync("modbus.registers.export", new { sessionId = id, area = "HoldingRegisters", start = 4, count = 2 });
        Assert.Equal(2, export.GetProperty("count").GetInt32());
        Assert.Equal("[0,99]", export.GetProperty("values").GetRawText());

        // setValue and save change the mapped registers; a master write changes the model's value.
        await engine.CallAsync("modbus.thingModels.setValue", new { sessionId = id, identifier = "temperature", value = 30.25 });
        // 30.25 is 1.111001 × 2^4, which as a big-endian FLOAT32 is 0x41F20000.
        Assert.Equal(Mbap(10, 3, 4, 0x41, 0xF2, 0, 0), await MbapAsync(stream, Mbap(10, 3, 0, 10, 0, 2)));
        // Function 16 writes 0x41480000 (12.5) into registers 10 and 11, and the reply echoes the
        // start address and quantity.
        Assert.Equal(Mbap(11, 0x10, 0, 10, 0, 2), await MbapAsync(stream, Mbap(11, 0x10, 0, 10, 0, 2, 4, 0x41, 0x48, 0, 0)));
        var models = await engine.CallAsync("modbus.thingModels.get", new { sessionId = id });
        Assert.Equal(12.5, Model(models, "temperature").GetProperty("currentValue").GetDouble());
        // The save replaces the whole model set. "mode" stores -2 as INT16 in holding register 30.
        await engine.CallAsync("modbus.thingModels.save", new
        {
            sessionId = id,
            models = new[] { new { modelName = "模式", identifier = "mode", dataType = "INTEGER", initialValue = -2, mapping = new { address = 30, wireFormat = "INT16" } } }
        });
        // -2 as a two's-complement INT16 is 0xFFFE.
        Assert.Equal(Mbap(12, 3, 2, 0xFF, 0xFE), await MbapAsync(stream, Mbap(12, 3, 0, 30, 0, 1)));
        // The read-only model is gone with the save, so its register now takes a master write.
        Assert.Equal(Mbap(13, 6, 0, 20, 0, 1), await MbapAsync(stream, Mbap(13, 6, 0, 20, 0, 1)));
        // The master's write went to register 20, so "mode" still holds its initial -2.
        Assert.Equal(-2, Model(await engine.CallAsync("modbus.thingModels.get", new { sessionId = id }), "mode").GetProperty("currentValue").GetInt32());
    }

    [Fact]
    public async Task TcpSlaveClosesMastersOverMaxClientsAndStopReleasesThePort()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        var port = TestSupport.FreeTcpPort();
        // maxClients = 1 allows only one master at a time.
        var id = await CreateAsync(engine, new { name = "modbus tcp", protocol = "ModbusTCP", transport = "TCP", host = "127.0.0.1", port, maxClients = 1 });
        await engine.CallAsync("modbus.start", new { sessionId = id });
        using var first = new TcpClient();
        await first.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Timeout);
        // A reply proves the first master has been taken in before the second arrives.
        await MbapAsync(first.GetStream(), Mbap(1, 3, 0, 0, 0, 1));
        using var second = new TcpClient();
        // The TCP connect itself can still succeed, so the limit is checked by what the slave does
        // next.
        await second.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Timeout);
        // A read of 0 means the slave closed the extra connection. If the slave had left it open,
        // the read would time out and throw instead.
        Assert.Equal(0, await ReadSomeAsync(second.GetStream()));
        // session.list counts only the master that was accepted.
        Assert.Equal(1, (await engine.CallAsync("session.list")).EnumerateArray().Single().GetProperty("clientCount").GetInt32());

        // Stopping reports the "disconnected" state and closes the master that was still
        // connected.
        var stopped = await engine.CallAsync("modbus.stop", new { sessionId = id });
        Assert.Equal("disconnected", stopped.GetProperty("state").GetString());
        Assert.Equal(0, await ReadSomeAsync(first.GetStream()));
        // Starting a listener on the same port throws if the slave still holds it, so a successful
        // start shows the port was released.
        using var probe = new TcpListener(IPAddress.Loopback, port);
        probe.Start();
    }

    [Fact]
    public async Task RtuSlaveAnswersGatewayOverTcp()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // Port 0 lets the OS choose a port. The test plays the gateway, and the started session
        // connects to it.
        using var gateway = new TcpListener(IPAddress.Loopback, 0);
        gateway.Start();
        var id = await CreateAsync(engine, new { name = "rtu gateway", protocol = "ModbusRTU", transport = "TCP", host = "127.0.0.1", port = ((IPEndPoint)gateway.LocalEndpoint).Port, unitId = 3 });
        // Accepting is started before the session starts, so the wait can be bounded once the
        // session dials in.
        var accept = gateway.AcceptTcpClientAsync();
        await engine.CallAsync("modbus.start", new { sessionId = id });
        using var link = await accept.WaitAsync(Timeout);
        var stream = link.GetStream();
        // Function 6 for unit 3 writes 42 to register 8. The frame is 6 body bytes plus a 2-byte
        // CRC, and the reply echoes all 8 bytes.
        var write = Rtu(3, 6, 0, 8, 0, 42);
        await stream.WriteAsync(write);
        Assert.Equal(write, await ReadExactAsync(stream, 8));
        // Frames for another unit get no answer, so the next bytes are the reply to unit 3's read.
        await stream.WriteAsync(Rtu(4, 3, 0, 8, 0, 1));
        await stream.WriteAsync(Rtu(3, 3, 0, 8, 0, 1));
        // The 7 reply bytes are the unit, the function, byte count 2, value 0x002A and the CRC.
        Assert.Equal(Rtu(3, 3, 2, 0, 42), await ReadExactAsync(stream, 7));
        var read = await engine.CallAsync("modbus.readRegisters", new { sessionId = id, area = "HoldingRegisters", start = 8, count = 1 });
        Assert.Equal(42, read.GetProperty("values")[0].GetInt32());
    }

    [Fact]
    public async Task RtuSlaveAnswersOverMqttTopics()
    {
        var brokerPort = TestSupport.FreeTcpPort();
        // An in-process MQTTnet broker on a free port carries both topics.
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(brokerPort).Build());
        await broker.StartAsync();
        await using var engine = await TestSupport.StartEngineAsync();
        var id = await CreateAsync(engine, new { name = "rtu mqtt", protocol = "ModbusRTU", transport = "MQTT", host = "127.0.0.1", port = brokerPort, unitId = 1, clientId = "rtu-slave", requestTopic = "plant/rtu/down", responseTopic = "plant/rtu/up" });
        // The engine accepts register writes before the session starts. Function 4 later reads
        // this input register.
        await engine.CallAsync("modbus.writeRegisters", new { sessionId = id, area = "InputRegisters", start = 2, values = new[] { 0x0102 } });
        await engine.CallAsync("modbus.start", new { sessionId = id });

        using var master = new MqttClientFactory().CreateMqttClient();
        // RunContinuationsAsynchronously keeps the test's continuation off the MQTT client's
        // receive callback.
        var reply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        master.ApplicationMessageReceivedAsync += args =>
        {
            // TrySetResult ignores any later message instead of throwing. ToArray flattens the
            // ReadOnlySequence payload.
            reply.TrySetResult(args.ApplicationMessage.Payload.ToArray());
            return Task.CompletedTask;
        };
        await master.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", brokerPort).WithClientId("master").Build());
        // The master subscribes before it publishes, because the broker does not keep a reply
        // published before the subscription.
        await master.SubscribeAsync("plant/rtu/up");
        // The payload is a bare RTU frame, CRC included, with no MBAP header.
        await master.PublishAsync(new MqttApplicationMessageBuilder().WithTopic("plant/rtu/down").WithPayload(Rtu(1, 4, 0, 2, 0, 1)).Build());
        // The reply is unit 1, function 4, byte count 2, then the seeded 0x0102, plus the CRC.
        Assert.Equal(Rtu(1, 4, 2, 1, 2), await reply.Task.WaitAsync(Timeout));
        await master.DisconnectAsync();
        await broker.StopAsync();
    }

    [SocatFact]
    public async Task RtuSlaveAnswersOverSerialPtyPair()
    {
        var directory = TestSupport.NewDirectory();
        string slaveEnd = Path.Combine(directory, "ttySlave"), masterEnd = Path.Combine(directory, "ttyMaster");
        // socat links two raw ptys without echo, so bytes pass through unchanged and the master
        // never reads back its own writes.
        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={slaveEnd} pty,raw,echo=0,link={masterEnd}") { RedirectStandardError = true })!;
        try
        {
            // The links appear only after socat starts. The loop stops at the deadline, and a
            // missing link then shows up as a failure to open.
            var deadline = DateTime.UtcNow + Timeout;
            while (!(File.Exists(slaveEnd) && File.Exists(masterEnd)) && DateTime.UtcNow < deadline) await Task.Delay(20);
            await using var engine = await TestSupport.StartEngineAsync();
            var id = await CreateAsync(engine, new
            {
                name = "rtu serial", protocol = "ModbusRTU", transport = "SERIAL", unitId = 1,
                serialPort = new { portName = slaveEnd, baudRate = 19200, dataBits = 8, parity = "None", stopBits = "One" }
            });
            await engine.CallAsync("modbus.start", new { sessionId = id });
            // The line settings match the session. ReadTimeout makes Read throw after 3000 ms
            // instead of blocking.
            using var master = new SerialPort(masterEnd, 19200, Parity.None, 8, StopBits.One) { ReadTimeout = 3000 };
            master.Open();
            // Function 15 writes 3 coils from address 4 using 1 data byte. 0b101 turns coils 4 and
            // 6 on and leaves coil 5 off.
            var request = Rtu(1, 0x0F, 0, 4, 0, 3, 1, 0b101);
            master.Write(request, 0, request.Length);
            var reply = new byte[8];
            // Read can return fewer bytes than asked for, so the loop keeps reading until all 8
            // have arrived.
            for (var offset = 0; offset < reply.Length;) offset += master.Read(reply, offset, reply.Length - offset);
            // The reply echoes the start and quantity: 6 bytes plus the CRC.
            Assert.Equal(Rtu(1, 0x0F, 0, 4, 0, 3), reply);
            var coils = await engine.CallAsync("modbus.registers.get", new { sessionId = id, area = "Coils", start = 4, count = 3 });
            Assert.Equal("[true,false,true]", coils.GetProperty("values").GetRawText());
            await engine.CallAsync("modbus.stop", new { sessionId = id });
        }
        finally
        {
            // Kill in finally ends socat even when an assertion throws.
            socat.Kill();
        }
    }

    [Fact]
    public async Task FrameDecodeReadsModbusTcpAndRtuFrames()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // This frame is transaction 7, protocol 0, length 6, unit 1, function 3, address 0x0010 =
        // 16 and quantity 2.
        var tcp = await engine.CallAsync("frame.decode", new { protocol = "ModbusTCP", rawHex = "00 07 00 00 00 06 01 03 00 10 00 02", transport = "TCP" });
        Assert.Equal("PASS", tcp.GetProperty("status").GetString());
        var fields = tcp.GetProperty("fields");
        Assert.Equal(7, fields.GetProperty("modbus.transactionId").GetInt32());
        Assert.Equal(3, fields.GetProperty("modbus.functionCode").GetInt32());
        Assert.Equal(16, fields.GetProperty("modbus.address").GetInt32());
        Assert.Equal(2, fields.GetProperty("modbus.quantity").GetInt32());

        // The hex comes from Rtu, so its CRC is correct.
        var rtu = await engine.CallAsync("frame.decode", new { protocol = "ModbusRTU", rawHex = Convert.ToHexString(Rtu(1, 6, 0, 8, 0, 42)), transport = "SERIAL" });
        fields = rtu.GetProperty("fields");
        Assert.Equal("PASS", rtu.GetProperty("status").GetString());
        Assert.True(fields.GetProperty("modbus.crcValid").GetBoolean());
        Assert.Equal(42, fields.GetProperty("modbus.value").GetInt32());
        // The CRC bytes 00 00 do not match the body. Decoding still returns fields and reports the
        // mismatch in crcValid.
        var corrupt = await engine.CallAsync("frame.decode", new { protocol = "ModbusRTU", rawHex = "01 06 00 08 00 2A 00 00", transport = "TCP" });
        Assert.False(corrupt.GetProperty("fields").GetProperty("modbus.crcValid").GetBoolean());
    }

    [Fact]
    public async Task ThingModelsFollowWireFormatByteAndWordOrder()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // The session is never started. The models are written into the registers when the session
        // is created.
        var id = await CreateAsync(engine, new
        {
            name = "orders", protocol = "ModbusTCP", transport = "TCP", host = "127.0.0.1", port = TestSupport.FreeTcpPort(),
            modbusThingModels = new object[]
            {
                new { modelName = "计数", identifier = "counter", dataType = "INTEGER", initialValue = 0x11223344, mapping = new { address = 0, length = 2, wireFormat = "UINT32", wordOrder = "LowWordFirst" } },
                new { modelName = "名称", identifier = "label", dataType = "STRING", initialValue = "ABC", mapping = new { address = 2, length = 2, byteOrder = "LittleEndian" } },
                new { modelName = "开关", identifier = "switches", dataType = "ARRAY", initialValue = new[] { true, false, true }, mapping = new { dataArea = "Coils", address = 0, length = 3 } },
                new { modelName = "能量", identifier = "energy", dataType = "DECIMAL", initialValue = 1.5, mapping = new { dataArea = "InputRegisters", address = 0, length = 4, wireFormat = "DOUBLE" } }
            }
        });
        // 0x3344 = 13124 and 0x1122 = 4386. 'B''A' = 0x4241 = 16961, and 'C' then 0 is 0x0043 =
        // 67.
        var registers = await engine.CallAsync("modbus.registers.get", new { sessionId = id, area = "HoldingRegisters", start = 0, count = 4 });
        // Low word first: 0x3344 then 0x1122. "ABC" little-endian: 'B''A' then 'C' 0.
        Assert.Equal("[13124,4386,16961,67]", registers.GetProperty("values").GetRawText());
        // 1.5 as a DOUBLE is 0x3FF8000000000000. The first register holds the high word 0x3FF8 =
        // 16376.
        Assert.Equal("[16376,0,0,0]", (await engine.CallAsync("modbus.registers.get", new { sessionId = id, area = "InputRegisters", start = 0, count = 4 })).GetProperty("values").GetRawText());
        // 0x4948 read little-endian gives 'H''I'. The zero register after it fills the rest of the
        // string, and the model reads "HI".
        await engine.CallAsync("modbus.writeRegisters", new { sessionId = id, area = "HoldingRegisters", start = 2, values = new[] { 0x4948, 0 } });
        // Setting coil 1 makes all three mapped coils true.
        await engine.CallAsync("modbus.writeRegisters", new { sessionId = id, area = "Coils", start = 1, values = new[] { true } });
        var models = await engine.CallAsync("modbus.thingModels.get", new { sessionId = id });
        // Reading the registers back in LowWordFirst order rebuilds the original 0x11223344.
        Assert.Equal(0x11223344, Model(models, "counter").GetProperty("currentValue").GetInt64());
        Assert.Equal("HI", Model(models, "label").GetProperty("currentValue").GetString());
        Assert.Equal("[true,true,true]", Model(models, "switches").GetProperty("currentValue").GetRawText());
        Assert.Equal(1.5, Model(models, "energy").GetProperty("currentValue").GetDouble());
        // "TOO LONG" is 8 bytes, and two registers hold only 4.
        Assert.Equal("MODBUS_THING_MODEL_VALUE_INVALID", (await engine.CallFailsAsync("modbus.thingModels.setValue", new { sessionId = id, identifier = "label", value = "TOO LONG" })).Code);
        Assert.Equal("MODBUS_THING_MODEL_NOT_FOUND", (await engine.CallFailsAsync("modbus.thingModels.setValue", new { sessionId = id, identifier = "missing", value = 1 })).Code);
    }

    [Fact]
    public async Task ThingModelSaveRejectsMappingsThatCannotHoldTheValue()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        var id = await CreateAsync(engine, new { name = "invalid", protocol = "ModbusTCP", transport = "TCP", host = "127.0.0.1", port = TestSupport.FreeTcpPort() });
        // Each entry breaks one rule. A STRING is mapped as INT16, and a FLOAT32 gets one
        // register. The byte order is lower-case and the word order is "Swapped". One format is
        // BCD, and one INTEGER is mapped to coils. Two registers start at 65535, and 40000 is
        // above the INT16 maximum of 32767.
        object[] invalid =
        [
            new { dataType = "STRING", mapping = new { address = 0, wireFormat = "INT16" } },
            new { dataType = "DECIMAL", mapping = new { address = 0, length = 1, wireFormat = "FLOAT32" } },
            new { dataType = "INTEGER", mapping = new { address = 0, length = 2, wireFormat = "UINT32", byteOrder = "littleendian" } },
            new { dataType = "INTEGER", mapping = new { address = 0, length = 2, wireFormat = "INT32", wordOrder = "Swapped" } },
            new { dataType = "INTEGER", mapping = new { address = 0, wireFormat = "BCD" } },
            new { dataType = "INTEGER", mapping = new { dataArea = "Coils", address = 0 } },
            new { dataType = "BOOLEAN", mapping = new { address = 65535, length = 2, wireFormat = "BOOLEAN" } },
            new { dataType = "INTEGER", initialValue = 40000, mapping = new { address = 0, wireFormat = "INT16" } }
        ];
        foreach (var model in invalid)
        {
            // Turning the object into a JSON node lets the test add modelName and identifier to
            // each anonymous object.
            var element = JsonSerializer.SerializeToNode(model)!.AsObject();
            element["modelName"] = "m";
            element["identifier"] = "m";
            var error = await engine.CallFailsAsync("modbus.thingModels.save", new { sessionId = id, models = new[] { element } });
            // The message carries the model and the actual code, so a failing entry names itself.
            Assert.True(error.Code == "MODBUS_THING_MODEL_INVALID", element.ToJsonString() + " -> " + error.Code);
        }
        // After every save was rejected, the session still has no models.
        Assert.Empty((await engine.CallAsync("modbus.thingModels.get", new { sessionId = id })).GetProperty("options").EnumerateArray());
    }

    /// <summary>
    /// Returns the new session's id, which every later call passes as sessionId.
    /// </summary>
    private static async Task<string> CreateAsync(SessionEngine engine, object definition)
    {
        var created = await engine.CallAsync("session.create", new { definition, persist = false });
        return created.GetProperty("session").GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Single throws if the identifier is missing or appears twice.
    /// </summary>
    private static JsonElement Model(JsonElement models, string identifier) =>
        models.GetProperty("options").EnumerateArray().Single(model => model.GetProperty("identifier").GetString() == identifier);

    /// <summary>An MBAP ADU for unit 1 with the given transaction id and PDU.</summary>
    private static byte[] Mbap(ushort transaction, params byte[] pdu)
    {
        // The 7-byte header holds the transaction id, a protocol id left at zero, a length, and
        // the unit. For Mbap(1, 6, 0, 0, 0x12, 0x34) the frame is 12 bytes long.
        var frame = new byte[7 + pdu.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, transaction);
        // The length counts the unit byte plus the PDU, so a 5-byte PDU gives 6.
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(pdu.Length + 1));
        frame[6] = 1;
        pdu.CopyTo(frame, 7);
        return frame;
    }

    private static async Task<byte[]> MbapAsync(NetworkStream stream, byte[] request)
    {
        await stream.WriteAsync(request);
        // The header is read first, and its length field says how many bytes (unit plus PDU)
        // follow. This takes exactly one reply off the stream, so the next check starts at the
        // right byte.
        var header = await ReadExactAsync(stream, 6);
        var rest = await ReadExactAsync(stream, BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)));
        return [.. header, .. rest];
    }

    private static byte[] Rtu(params byte[] body)
    {
        var frame = new byte[body.Length + 2];
        body.CopyTo(frame, 0);
        // The CRC is written low byte first, as RTU frames carry it.
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(body.Length), ModbusCodec.ComputeCrc(body));
        return frame;
    }

    private static async Task<byte[]> ReadExactAsync(Stream stream, int count)
    {
        using var timeout = new CancellationTokenSource(Timeout);
        var buffer = new byte[count];
        // ReadExactlyAsync throws if the stream ends early or if the Timeout cancels the read.
        await stream.ReadExactlyAsync(buffer, timeout.Token);
        return buffer;
    }

    private static async Task<int> ReadSomeAsync(Stream stream)
    {
        using var timeout = new CancellationTokenSource(Timeout);
        // A result of 0 means end of stream. A reset connection is also treated as 0, but a
        // timeout throws and fails the test.
        try { return await stream.ReadAsync(new byte[16], timeout.Token); }
        catch (IOException) { return 0; }
    }

    /// <summary>Skips the serial case where socat, which makes the pty pair, is not on PATH.</summary>
    private sealed class SocatFactAttribute : FactAttribute
    {
        public SocatFactAttribute()
        {
            // Each folder on PATH is checked for a file named socat. If none has it, Skip is set
            // and the test reports as skipped instead of failing.
            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            if (!path.Split(Path.PathSeparator).Any(folder => File.Exists(Path.Combine(folder, "socat"))))
                Skip = "socat is not on PATH: the Modbus RTU serial case needs it for a pty pair (apt-get install socat).";
        }
    }
}
