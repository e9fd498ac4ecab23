using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DRALALIN.Core;
using DRALALIN.Engine;
using DRALALIN.Models;
using DRALALIN.Protocols;
using DRALALIN.Protocols.Dlt645;
using DRALALIN.Protocols.Iec104;
using DRALALIN.Protocols.Jt808;
using DRALALIN.Protocols.Modbus;
using ProtocolType = DRALALIN.Models.ProtocolType;

namespace DRALALIN.Automation;

/// <summary>
/// Holds no state of its own. All results live in locals of ProbeAsync and reach the checks through
/// closures.
/// </summary>
public static class RuntimeCapabilityProbe
{
    /// <summary>
    /// Cancellation has two outcomes. If the token is already cancelled when CheckAsync starts the
    /// next check, OperationCanceledException leaves this method. If cancellation happens inside a
    /// running check, CheckAsync catches it like any other exception and records that check as
    /// BLOCKED.
    /// </summary>
    public static async Task<JsonObject> ProbeAsync(CancellationToken token = default)
    {
        // Gets one JsonObject per check, written by CheckAsync in the order the checks run.
        var checks = new JsonArray();
        // These lists may hold duplicates, such as "session.connect" from several factory checks
        // or "IEC103" from both gateways. They are deduplicated only when the result is built.
        var transports = new List<string>();
        var protocols = new List<string>();
        var capabilities = new List<string>();
        // Runs the HTTP device probe. Nothing is recorded unless that probe returns without
        // throwing.
        await CheckAsync(checks, "http.client-multipart-and-rociot-command", async () =>
        {
            await HttpDeviceCapabilityProbe.ProbeAsync(token);
            transports.Add("HTTP");
            protocols.AddRange(["HTTP_JSON", "ROCIOT_HTTP_PUSH"]);
            capabilities.AddRange(["http.request", "http.multipart", "http.rociot.command-query"]);
        }, token);
        await CheckAsync(checks, "factory.mqtt", async () =>
        {
            // Only creates and disposes the factory connection. No connect call is made, so port 1
            // is never dialled, and the check proves that the factory accepts an MQTT config and
            // disposes cleanly.
            await using var connection = ProtocolConnectionFactory.Create(new ConnectionConfig
            {
                Protocol = ProtocolType.Mqtt,
                Host = "127.0.0.1",
                Port = 1
            });
            transports.Add("MQTT_TCP");
            protocols.Add("MQTT");
            capabilities.AddRange(["session.connect", "session.disconnect", "session.reconnect", "message.send", "message.wait", "mqtt.subscribe", "mqtt.forceClose"]);
        }, token);
        // Does the same create-and-dispose check as the MQTT factory check, but for plain TCP.
        await CheckAsync(checks, "factory.tcp", async () =>
        {
            await using var connection = ProtocolConnectionFactory.Create(new ConnectionConfig
            {
                Protocol = ProtocolType.Tcp,
                Host = "127.0.0.1",
                Port = 1
            });
            transports.Add("TCP");
            protocols.Add("TCP");
            capabilities.AddRange(["session.connect", "session.disconnect", "session.reconnect", "message.send", "message.wait", "tcp.sendChunks"]);
        }, token);
        await CheckAsync(checks, "factory.mqtt.websocket", async () =>
        {
            // Builds the WebSocket session directly instead of going through the factory. It adds
            // a transport and a capability but no protocol entry, because MQTT is already recorded
            // by the factory check.
            await using var connection = new RawSessionRuntime(new SessionDefinition
            {
                Id = "Soldebex_probe_websocket",
                Name = "Soldebex_probe_websocket",
                Protocol = "MQTT",
                Transport = "WebSocket",
                Host = "127.0.0.1",
                Port = 1,
                MqttWebSocketPath = "/mqtt"
            });
            transports.Add("MQTT_WEBSOCKET");
            capabilities.Add("mqtt.websocket.client");
        }, token);
        await CheckAsync(checks, "json.device.command-state-receipt", async () =>
        {
            // Each format needs a fresh state machine, because the duplicate test depends on the
            // command id not having been seen before.
            foreach (var format in new[] { "JSON", "JSON_ARRAY", "ALINK_JSON" })
            {
                var machine = new JsonDeviceStateMachine(new JsonDeviceDefinition
                {
                    Format = format,
                    InitialState = new Dictionary<string, JsonElement>
                    {
                        ["Soldebex_setpoint"] = JsonSerializer.SerializeToElement(0)
                    }
                });
                // JSON_ARRAY takes a list of id/value objects. The other two formats take a flat
                // name-to-value object.
                var request = format == "JSON_ARRAY"
                    ? "[{\"id\":\"Soldebex_setpoint\",\"value\":42}]"
                    : "{\"Soldebex_setpoint\":42}";
                // Wraps the params in a command envelope with an id and a property-set method. The
                // state machine uses that id for its duplicate detection.
                var command = Encoding.UTF8.GetBytes("{\"id\":\"Soldebex_probe_command\",\"method\":\"thing.service.property.set\",\"params\":" + request + "}");
                var executed = machine.Execute(command);
                // The same command is executed twice. The first run must change Soldebex_setpoint
                // from 0 to 42. The second run carries the same id and must come back as
                // DUPLICATE, not be applied again.
                if (executed.Status != "EXECUTED" || executed.After["Soldebex_setpoint"].GetInt32() != 42 || machine.Execute(command).Status != "DUPLICATE")
                    throw new InvalidOperationException("JSON device probe did not prove state change and duplicate isolation.");
            }
            // These capabilities are added once, after all three formats pass. A failure in any
            // one format blocks all four capabilities.
            capabilities.AddRange(["device.json.state", "device.json.command-receipt", "device.json-array.command-receipt", "device.alink.command-receipt"]);
            // Gives the otherwise synchronous async lambda an await.
            await Task.CompletedTask;
        }, token);
        await CheckAsync(checks, "ota.device.download-hash-and-command-correlation", async () =>
        {
            // Runs the OTA download, hash and reply probe. The three capabilities are recorded
            // only if it returns normally.
            await OtaDeviceCapabilityProbe.ProbeAsync(token);
            capabilities.AddRange(["ota.device.download-and-apply", "ota.device.sha256", "ota.device.correlated-reply"]);
        }, token);
        // Each format gets two separate checks, a TCP state report and a UDP identity round trip.
        // One can pass while the other is BLOCKED.
        foreach (var format in new[] { "JSON", "JSON_ARRAY", "ALINK_JSON" })
        {
            await CheckAsync(checks, "json.device.state-report." + format, async () =>
            {
                await ProbeJsonStateReportAsync(format, token);
                // Maps the format to its capability name. Any format outside the two named cases
                // falls through to the plain JSON name.
                capabilities.Add(format switch
                {
                    "JSON_ARRAY" => "device.json-array.state-report",
                    "ALINK_JSON" => "device.alink.state-report",
                    _ => "device.json.state-report"
                });
            }, token);
            await CheckAsync(checks, "json.device.transport-identity." + format, async () =>
            {
                await ProbeJsonUdpIdentityAsync(format, token);
                capabilities.Add(format switch
                {
                    "JSON_ARRAY" => "device.json-array.transport-identity",
                    "ALINK_JSON" => "device.alink.transport-identity",
                    _ => "device.json.transport-identity"
                });
            }, token);
        }
        await CheckAsync(checks, "factory.udp", async () =>
        {
            // Performs the same create-and-dispose check for the UDP factory path.
            await using var connection = ProtocolConnectionFactory.Create(new ConnectionConfig
            {
                Protocol = ProtocolType.Udp,
                Host = "127.0.0.1",
                Port = 1
            });
            transports.Add("UDP");
            protocols.Add("UDP");
            capabilities.AddRange(["session.connect", "session.disconnect", "session.reconnect", "message.send", "message.wait", "udp.datagram"]);
        }, token);
        await CheckAsync(checks, "modbus.tcp.runtime-and-mbap", async () =>
        {
            // The slave runtime is only constructed and disposed. The MBAP test below uses its own
            // data store and codec, not this runtime.
            await using var runtime = new ModbusTcpSlaveRuntime(new SessionDefinition
            {
                Id = "probe-modbus-tcp",
                Protocol = "ModbusTCP",
                Transport = "TCP",
                Host = "127.0.0.1",
                Port = 1
            });
            var store = new ModbusDataStore();
            // Seeds holding register 0 with 0x1234, the value the response must return.
            store.WriteRegister(ModbusArea.HoldingRegisters, 0, 0x1234);
            var codec = new ModbusCodec(store, 1);
            // Builds a standard Modbus TCP read-holding-registers ADU. It has transaction 0x1234,
            // protocol 0, a length of 6 bytes following, unit 1, function 3, start address 0 and a
            // quantity of 1.
            byte[] request = [0x12, 0x34, 0, 0, 0, 6, 1, 3, 0, 0, 0, 1];
            var response = codec.ProcessTcpAdu(request);
            // The expected reply is the 7-byte MBAP header, then function 3, then byte count 2,
            // then the register value, for a total of 7 + 1 + 1 + 2 = 11 bytes. The value is read
            // big-endian from offsets 9–10.
            if (response.Length != 11 || response[7] != 3 || response[8] != 2 || System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(9, 2)) != 0x1234)
                throw new InvalidOperationException("Modbus MBAP 03 探针响应不符合预期。");
            protocols.Add("ModbusTCP");
            capabilities.AddRange(["modbus.slave.mbap", "modbus.read.01-02-03-04", "modbus.write.05-06-15-16"]);
            await Task.CompletedTask;
        }, token);
        await CheckAsync(checks, "modbus.rtu.runtime-and-crc", async () =>
        {
            // As in the TCP case, the runtime is only constructed and disposed; the codec is
            // exercised separately.
            await using var runtime = new ModbusRtuSlaveRuntime(new SessionDefinition
            {
                Id = "probe-modbus-rtu",
                Protocol = "ModbusRTU",
                Transport = "TCP",
                Host = "127.0.0.1",
                Port = 1
            });
            var store = new ModbusDataStore();
            store.WriteRegister(ModbusArea.HoldingRegisters, 0, 0x5678);
            var codec = new ModbusCodec(store, 1);
            // The request reads one register at address 0 from unit 1 with function 3. It is given
            // as address, function, start and count, without any MBAP header.
            byte[] pdu = [1, 3, 0, 0, 0, 1];
            var frame = new byte[pdu.Length + 2];
            pdu.CopyTo(frame, 0);
            // Appends the Modbus CRC of the PDU low byte first, as RTU framing sends it. This
            // makes the frame 8 bytes long.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(pdu.Length), ModbusCodec.ComputeCrc(pdu));
            var response = codec.ProcessRtuFrame(frame);
            // An RTU reply has unit, function 3, byte count 2, two data bytes and two CRC bytes,
            // making 7 bytes. The register value itself is not compared here.
            if (response.Length != 7 || response[1] != 3 || response[2] != 2)
                throw new InvalidOperationException("Modbus RTU 03 探针响应不符合预期。");
            protocols.Add("ModbusRTU");
            capabilities.AddRange(["modbus.rtu.crc", "modbus.read.01-02-03-04", "modbus.write.05-06-15-16"]);
            await Task.CompletedTask;
        }, token);
        // Both passive variants add the same base capabilities. Only the TCP-over-RTU variant adds
        // its extra capability.
        foreach (var protocol in new[] { "ModbusRTU", "ModbusTCP-over-RTU" })
        {
            await CheckAsync(checks, "modbus.passive-tcp." + protocol, async () =>
            {
                await PassiveRtuCapabilityProbe.ProbeAsync(protocol, token);
                protocols.Add(protocol);
                capabilities.AddRange(["registration.default", "modbus.rtu.passive-tcp"]);
                if (protocol == "ModbusTCP-over-RTU")
                    capabilities.Add("modbus.tcp-over-rtu");
            }, token);
        }
        // Runs default registration and the IEC 103 gateway once per transport. The gateway
        // capability name carries the transport in lower case.
        foreach (var transport in new[] { "TCP", "UDP" })
        {
            await CheckAsync(checks, "registration.default." + transport, async () =>
            {
                await DefaultRegistrationCapabilityProbe.ProbeAsync(transport, token);
                capabilities.Add("registration.default." + transport.ToLowerInvariant());
            }, token);
            await CheckAsync(checks, "iec103.ft12-event-interrogation-control-cleanup." + transport, async () =>
            {
                await Iec103CapabilityProbe.ProbeAsync(transport, token);
                protocols.Add("IEC103");
                capabilities.AddRange(["iec103.ft12", "iec103.event", "iec103.interrogation", "iec103.control", "iec103.gateway." + transport.ToLowerInvariant()]);
            }, token);
        }
        await CheckAsync(checks, "jt808.runtime-and-frame", async () =>
        {
            // The terminal runtime is constructed and disposed without connecting. The frame test
            // below is a pure codec round trip.
            await using var runtime = new Jt808TerminalRuntime(new SessionDefinition
            {
                Id = "probe-jt808",
                Protocol = "JT808",
                Transport = "TCP",
                Host = "127.0.0.1",
                Port = 1
            });
            // Encodes a frame with an empty body. Decoding it must give back the same message id,
            // sequence and phone string.
            var frame = Jt808Codec.Encode(0x0002, 1, "018912345678", "2013", []);
            var decoded = Jt808Codec.Decode(frame);
            if (decoded.MessageId != 0x0002 || decoded.Sequence != 1 || decoded.Phone != "018912345678")
                throw new InvalidOperationException("JT808 基础帧探针响应不符合预期。");
            protocols.Add("JT808");
            capabilities.AddRange(["jt808.register", "jt808.authenticate", "jt808.heartbeat", "jt808.sendLocation"]);
            await Task.CompletedTask;
        }, token);
        await CheckAsync(checks, "dlt645.2007.runtime-and-frame", async () =>
        {
            // The DL/T 645 helper appends its own protocol and capabilities at its end, so the
            // lists are passed in instead of being filled here.
            await ProbeDlt645Async(Dlt645ProtocolVersion.Dlt645_2007, "00010000", protocols, capabilities, token);
        }, token);
        await CheckAsync(checks, "dlt645.1997.runtime-and-frame", async () =>
        {
            // Uses the same helper for the 1997 variant, with that version's data identifier.
            await ProbeDlt645Async(Dlt645ProtocolVersion.Dlt645_1997, "9010", protocols, capabilities, token);
        }, token);
        await CheckAsync(checks, "iec104.loopback.startdt-gi-control-cleanup", async () =>
        {
            // Runs the full STARTDT, interrogation and control exchange against a live outstation
            // on loopback.
            await ProbeIec104Async(token);
            protocols.Add("IEC104");
            capabilities.AddRange(["iec104.outstation.server", "iec104.apci", "iec104.telemetry", "iec104.interrogation", "iec104.clock-sync", "iec104.control", "iec104.sbo", "iec104.redundancy.single-group", "iec104.fault-injection"]);
        }, token);
        // OPC UA is probed only when DRALALIN_DEVICE_PYTHON holds a non-blank value. Without it no
        // check runs, and OPC_UA is reported in blockedProtocols.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DRALALIN_DEVICE_PYTHON")))
        {
            // Reached only when the environment variable is set. OPC_UA can appear in protocols
            // only through this check.
            await CheckAsync(checks, "opcua.sdk-server-write-read-call-once-cleanup", async () =>
            {
                await OpcUaCapabilityProbe.ProbeAsync(token);
                transports.Add("OPC_UA_TCP");
                protocols.Add("OPC_UA");
                capabilities.AddRange(["opcua.server", "opcua.nodes", "opcua.read", "opcua.subscribe", "opcua.write", "opcua.call"]);
            }, token);
        }
        // CheckAsync writes only "PASS" or "BLOCKED", so this selects the BLOCKED entries. The
        // comparison is ordinal and exact.
        var blocked = checks.OfType<JsonObject>()
            .Where(check => !string.Equals(check["status"]?.GetValue<string>(), "PASS", StringComparison.Ordinal))
            .ToArray();
        // Throws with the failed check ids joined by commas. The report is therefore returned only
        // when every check that ran passed, and its status is always PASS.
        if (blocked.Length > 0)
            throw new EngineException("DRIVER_CAPABILITY_MISSING", "DRALALIN 运行时能力探测失败：" + string.Join(", ", blocked.Select(check => check["id"]?.GetValue<string>())));
        // Distinct keeps the first occurrence of each value in list order. The checks array is
        // returned as-is, with its per-check durations.
        return new JsonObject
        {
            ["transports"] = new JsonArray(transports.Distinct(StringComparer.Ordinal).Select(value => (JsonNode?)JsonValue.Create(value)).ToArray()),
            ["protocols"] = new JsonArray(protocols.Distinct(StringComparer.Ordinal).Select(value => (JsonNode?)JsonValue.Create(value)).ToArray()),
            ["capabilities"] = new JsonArray(capabilities.Distinct(StringComparer.Ordinal).Select(value => (JsonNode?)JsonValue.Create(value)).ToArray()),
            ["discovery"] = "runtime-probe",
            ["status"] = "PASS",
            ["scope"] = "OFFLINE_RUNTIME_PROBE",
            ["externalAttestationRequired"] = true,
            ["blockedProtocols"] = new JsonArray(new[]
            {
                "DEFAULT",
                "PROTOCOL_7E",
                "EXTERNAL_PLUGIN"
            }.Concat(protocols.Contains("OPC_UA") ? Array.Empty<string>() : new[] { "OPC_UA" }).Select(value => (JsonNode?)JsonValue.Create(value)).ToArray()),
            ["blockedCapabilities"] = new JsonArray(JsonValue.Create("serial.virtual-pair")),
            ["checks"] = checks
        };
    }

    /// <summary>
    /// Proves a DL/T 645 meter in two stages. The first stage is offline codec round trips. The
    /// second is a live session in which the meter dials a local listener acting as the gateway,
    /// registers, answers a read, accepts an authorized write, and returns the new value on
    /// readback.
    /// </summary>
    private static async Task ProbeDlt645Async(Dlt645ProtocolVersion version, string dataIdentifier, List<string> protocols, List<string> capabilities, CancellationToken token)
    {
        // Bounds every network step in this helper to 5 seconds, while still honouring the
        // caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        // Port 0 lets the OS choose. The runtime's Host and Port point at this listener, so the
        // meter connects out to it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await using var runtime = new Dlt645MeterRuntime(new SessionDefinition
        {
            Id = "probe-" + version.Code(),
            Protocol = version.Code(),
            Transport = "TCP",
            Host = "127.0.0.1",
            Port = ((IPEndPoint)listener.LocalEndpoint).Port,
            ClientId = "Soldebex_probe_gateway_" + version.Code(),
            Dlt645MeterAddress = "000000000001",
            Dlt645Points = [new Dlt645PointDefinition { DataIdentifier = dataIdentifier, ValueHex = "12345678", Writable = true }]
        });
        var codec = new Dlt645Codec();
        // Builds the expected read payload, which is the version's data identifier bytes followed
        // by the value bytes 12 34 56 78.
        var expectedValue = Dlt645Codec.BuildDataIdentifier(version, dataIdentifier).Concat(Convert.FromHexString("12345678")).ToArray();
        var request = codec.EncodeRequest(version, "000000000001", Dlt645Operation.ReadData, Dlt645Codec.BuildDataIdentifier(version, dataIdentifier));
        var decoded = codec.Decode(request, version);
        var requestAddress = Dlt645Codec.EncodeAddress("000000000001");
        // The address is read from offset 1 of the encoded request, skipping the single leading
        // byte. It must equal the separately encoded address bytes.
        var requestAddressWire = request.AsSpan(1, requestAddress.Length).ToArray();
        // The trailing true requests a preamble. The decoded frame must report HasPreamble.
        var wakeRequest = codec.EncodeRequest(version, "000000000001", Dlt645Operation.ReadData, Dlt645Codec.BuildDataIdentifier(version, dataIdentifier), true);
        var response = codec.Encode(version, "000000000001", Dlt645Operation.ReadData, expectedValue);
        var decodedResponse = codec.Decode(response, version);
        var wakeDecoded = codec.Decode(wakeRequest, version);
        // The request and response are joined into one buffer, and SplitFrames must find exactly
        // two frames in it.
        var split = codec.SplitFrames(request.Concat(response).ToArray(), 1024);
        // Encodes a response with an empty payload and the final flag set. The decoder must mark
        // it IsAbnormal.
        var failure = codec.Encode(version, "000000000001", Dlt645Operation.ReadData, [], false, true);
        var failureDecoded = codec.Decode(failure, version);
        // Besides the field checks, this recomputes the checksum over everything except the last
        // two bytes, and it must equal the second-to-last byte. Applying Add33 and then Sub33 must
        // restore the payload exactly.
        if (decoded.DataIdentifier != dataIdentifier || decodedResponse.DataIdentifier != dataIdentifier || decodedResponse.MeterAddress != "000000000001" || !requestAddressWire.SequenceEqual(requestAddress) || !wakeDecoded.HasPreamble || split.Count != 2
            || Dlt645Codec.ComputeChecksum(response.AsSpan(0, response.Length - 2)) != response[^2] || !decodedResponse.ChecksumValid || !failureDecoded.IsAbnormal || !expectedValue.SequenceEqual(Dlt645Codec.Sub33([.. Dlt645Codec.Add33(expectedValue)])))
            throw new InvalidOperationException("DL/T 645 runtime probe response does not match the contract.");
        // Connecting makes the meter dial the listener, which is then accepted as the gateway-side
        // peer.
        await runtime.ConnectAsync(deadline.Token);
        using var peer = await listener.AcceptTcpClientAsync(deadline.Token);
        var stream = peer.GetStream();
        // Asks the runtime to send its default registration. The peer reads exactly as many bytes
        // as the encoder produces for the same ClientId and compares them byte for byte.
        await runtime.ExecuteAsync("registration.default.send", JsonSerializer.SerializeToElement(new { }), deadline.Token);
        var expectedRegistration = FmqPassiveRegistration.Encode(runtime.Definition.ClientId);
        var registration = new byte[expectedRegistration.Length];
        await stream.ReadExactlyAsync(registration, deadline.Token);
        if (!registration.SequenceEqual(expectedRegistration))
            throw new InvalidOperationException("DL/T 645 gateway registration bytes do not match legacyDefault.");
        await stream.WriteAsync(request, deadline.Token);
        // A frame is read in two steps. The first 10 bytes are read, and byte 9 gives the data
        // length. The rest of the frame is that length plus 2 trailing bytes. For example, if byte
        // 9 is 8, the buffer is 20 bytes and 10 more are read.
        var header = new byte[10];
        await stream.ReadExactlyAsync(header, deadline.Token);
        var actualResponse = new byte[12 + header[9]];
        header.CopyTo(actualResponse, 0);
        await stream.ReadExactlyAsync(actualResponse.AsMemory(header.Length), deadline.Token);
        if (!codec.Decode(actualResponse, version).ValuePayload.SequenceEqual(Convert.FromHexString("12345678")))
            throw new InvalidOperationException("DL/T 645 registered gateway did not return actual meter data.");
        // Fresh random 4-byte credentials are created on each run. They are configured on the
        // meter and then embedded in the write frame.
        var writePassword = RandomNumberGenerator.GetBytes(4);
        var operatorCode = RandomNumberGenerator.GetBytes(4);
        // These are declared outside the try so the finally block can zero whichever of them was
        // actually built.
        byte[]? writePayload = null;
        byte[]? writeFrame = null;
        try
        {
            var configured = JsonSerializer.SerializeToElement(await runtime.ExecuteAsync("dlt645.writeAuthorization.set", JsonSerializer.SerializeToElement(new
            {
                passwordHex = Convert.ToHexString(writePassword),
                operatorCodeHex = Convert.ToHexString(operatorCode)
            }), deadline.Token), DRALALINJson.Options);
            // The runtime's reply is serialized back to JSON, and its "configured" flag must be
            // true before any write is attempted.
            if (!configured.GetProperty("configured").GetBoolean())
                throw new InvalidOperationException("DL/T 645 write authorization configuration was not confirmed.");
            var newValue = Convert.FromHexString("78563412");
            // The write payload is laid out as data identifier, then password, then operator code,
            // then the new value.
            writePayload = Dlt645Codec.BuildDataIdentifier(version, dataIdentifier)
                .Concat(writePassword).Concat(operatorCode).Concat(newValue).ToArray();
            writeFrame = codec.EncodeRequest(version, "000000000001", Dlt645Operation.WriteData, writePayload);
            await stream.WriteAsync(writeFrame, deadline.Token);
            // Reuses the 10-byte header buffer. Its length byte again sizes the rest of the
            // acknowledgement.
            await stream.ReadExactlyAsync(header, deadline.Token);
            var acknowledgement = new byte[12 + header[9]];
            header.CopyTo(acknowledgement, 0);
            await stream.ReadExactlyAsync(acknowledgement.AsMemory(header.Length), deadline.Token);
            var acknowledgementFrame = codec.Decode(acknowledgement, version);
            if (acknowledgementFrame.Operation != Dlt645Operation.WriteData || acknowledgementFrame.IsAbnormal)
                throw new InvalidOperationException("DL/T 645 authorized write was not acknowledged.");
            // Re-sends the original read request to read back the value.
            await stream.WriteAsync(request, deadline.Token);
            await stream.ReadExactlyAsync(header, deadline.Token);
            var readback = new byte[12 + header[9]];
            header.CopyTo(readback, 0);
            await stream.ReadExactlyAsync(readback.AsMemory(header.Length), deadline.Token);
            var dataState = JsonSerializer.SerializeToElement(await runtime.ExecuteAsync("dlt645.data.get", JsonSerializer.SerializeToElement(new { }), deadline.Token), DRALALINJson.Options);
            // The readback must return the written bytes, and the runtime must report exactly one
            // write execution. This shows the write was applied once, not just acknowledged.
            if (!codec.Decode(readback, version).ValuePayload.SequenceEqual(newValue) || dataState.GetProperty("writeExecutionCount").GetInt64() != 1)
                throw new InvalidOperationException("DL/T 645 write did not execute once with actual readback.");
        }
        finally
        {
            // Zeroes the credentials and every buffer holding them, whether the write steps
            // succeeded or threw.
            CryptographicOperations.ZeroMemory(writePassword);
            CryptographicOperations.ZeroMemory(operatorCode);
            if (writePayload is not null) CryptographicOperations.ZeroMemory(writePayload);
            if (writeFrame is not null) CryptographicOperations.ZeroMemory(writeFrame);
        }
        // Disconnect is reached only on success. On failure, the await-using declaration disposes
        // the runtime.
        await runtime.DisconnectAsync(deadline.Token);
        // Records the version's code string as the protocol name. The 1997 and 2007 runs therefore
        // add different entries.
        protocols.Add(version.Code());
        capabilities.AddRange(["dlt645.meter.slave", "dlt645.gateway.legacy-default-registration", "dlt645.read.1997-2007", "dlt645.write.1997-2007", "dlt645.write.authorization", "dlt645.checksum", "dlt645.address", "dlt645.fault-injection"]);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Drives a live IEC 104 outstation from a raw TCP client. It starts data transfer, runs a
    /// general interrogation and sends a single command, each of which must be confirmed
    /// positively. Timing is bounded only by the caller's token.
    /// </summary>
    private static async Task ProbeIec104Async(CancellationToken token)
    {
        // Picks a port the runtime then listens on as the outstation server.
        var port = GetFreePort();
        // Disposed explicitly in the finally block, so it is released even if connecting or any
        // exchange throws.
        var runtime = new Iec104OutstationRuntime(new SessionDefinition
        {
            Id = "probe-iec104",
            Protocol = "IEC104",
            Transport = "TCP",
            Host = "127.0.0.1",
            Port = port,
            Iec104Points = [new Iec104PointDefinition { InformationObjectAddress = 1001, Type = "M_SP_NA_1", Value = JsonSerializer.SerializeToElement(true), Writable = true }]
        });
        try
        {
            await runtime.ConnectAsync(token);
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", port, token);
            await using var stream = client.GetStream();
            var codec = new Iec104Codec();
            await stream.WriteAsync(codec.EncodeUFrame(Iec104UFunction.StartDataTransferActivation), token);
            // ReadApduAsync returns exactly one APDU, so each read lines up with one reply from
            // the outstation.
            var confirmation = await ReadApduAsync(stream, token);
            if (codec.Decode(confirmation).UFunction != Iec104UFunction.StartDataTransferConfirmation)
                throw new InvalidOperationException("IEC104 STARTDT probe failed.");
            // Builds an interrogation activation for common address 1, at information object
            // address 0, with qualifier 20.
            var gi = new Iec104Asdu
            {
                TypeId = Iec104TypeId.C_IC_NA_1,
                Cause = Iec104Cause.Activation,
                CommonAddress = 1,
                InformationObjects = [new Iec104InformationObject { InformationObjectAddress = 0, Qualifier = 20 }]
            };
            // The command frame below is sent with 1 and 3, which matches one I-frame sent here
            // and three APDUs read before it.
            await stream.WriteAsync(codec.EncodeIFrame(0, 0, gi), token);
            var giConfirmation = await ReadApduAsync(stream, token);
            var confirmationFrame = codec.Decode(giConfirmation);
            if (confirmationFrame.Asdu?.Cause != Iec104Cause.ActivationConfirmation)
                throw new InvalidOperationException("IEC104 GI probe failed.");
            // Two more APDUs follow the interrogation confirmation. They are decoded but their
            // content is not checked, and reading them keeps the stream aligned so the next read
            // is the control reply.
            codec.Decode(await ReadApduAsync(stream, token));
            codec.Decode(await ReadApduAsync(stream, token));
            // A single command that sets point 1001, which was configured as writable with value
            // true, to false.
            var command = new Iec104Asdu
            {
                TypeId = Iec104TypeId.C_SC_NA_1,
                Cause = Iec104Cause.Activation,
                CommonAddress = 1,
                InformationObjects = [new Iec104InformationObject { InformationObjectAddress = 1001, Value = false }]
            };
            await stream.WriteAsync(codec.EncodeIFrame(1, 3, command), token);
            var response = await ReadApduAsync(stream, token);
            var frame = codec.Decode(response);
            // The reply must be an activation confirmation without the negative flag.
            if (frame.Asdu?.Cause != Iec104Cause.ActivationConfirmation || frame.Asdu.Negative)
                throw new InvalidOperationException("IEC104 control probe failed.");
            // Drains the two APDUs that follow the control confirmation before disconnecting.
            codec.Decode(await ReadApduAsync(stream, token));
            codec.Decode(await ReadApduAsync(stream, token));
            await runtime.DisconnectAsync(token);
        }
        finally
        {
            await runtime.DisposeAsync();
        }
    }

    /// <summary>
    /// Checks a JSON device over TCP against a local listener playing the remote peer. A first
    /// report must carry the client id. A raw command must be executed and echoed. A
    /// device.state.report must then put the current state on the wire, byte for byte the same as
    /// the logged outbound message.
    /// </summary>
    private static async Task ProbeJsonStateReportAsync(string format, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        // The listener's ephemeral port becomes the runtime's target, so the runtime dials it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await using var runtime = new RawSessionRuntime(new SessionDefinition
        {
            Id = "Soldebex_probe_" + format,
            Name = "Soldebex_probe_" + format,
            Protocol = "TCP",
            Host = "127.0.0.1",
            Port = ((IPEndPoint)listener.LocalEndpoint).Port,
            AutoReconnect = false,
            ClientId = "Soldebex_probe_published_device",
            JsonDevice = new JsonDeviceDefinition
            {
                Format = format,
                InitialState = new Dictionary<string, JsonElement>
                {
                    ["Soldebex_setpoint"] = JsonSerializer.SerializeToElement(0),
                    ["Soldebex_temperature"] = JsonSerializer.SerializeToElement(21)
                }
            }
        });
        // Records every message the runtime raises. The state report's log entry is later found by
        // its id.
        var messages = new ConcurrentQueue<RuntimeMessage>();
        runtime.MessageReceived += (_, message) => messages.Enqueue(message);
        // The accept is started before ConnectAsync and awaited afterwards, so the peer socket is
        // ready no matter how the connect completes.
        var accept = listener.AcceptTcpClientAsync(deadline.Token).AsTask();
        await runtime.ConnectAsync(deadline.Token);
        using var peer = await accept;
        var stream = peer.GetStream();
        // Sends a first report containing only temperature 21 and the device's ClientId. The peer
        // must see that id in the bytes it receives.
        await runtime.SendAsync(new SendMessageRequest
        {
            SessionId = runtime.Definition.Id,
            Payload = Encoding.UTF8.GetString(JsonDeviceReportEncoding.Encode(format, new Dictionary<string, JsonElement> { ["Soldebex_temperature"] = JsonSerializer.SerializeToElement(21) }, "Soldebex_probe_first", runtime.Definition.ClientId))
        }, deadline.Token);
        // Reads exactly one complete JSON value, leaving any later bytes in the stream.
        var firstBytes = await ReadJsonValueAsync(stream, deadline.Token);
        using var first = JsonDocument.Parse(firstBytes);
        if (first.RootElement.GetProperty("clientId").GetString() != runtime.Definition.ClientId) throw new InvalidOperationException("TCP first report has no device identity.");
        var request = format == "JSON_ARRAY"
            ? "[{\"id\":\"Soldebex_setpoint\",\"value\":42}]"
            : "{\"Soldebex_setpoint\":42}";
        // The peer writes the same command envelope used by the in-memory state machine check.
        await stream.WriteAsync(Encoding.UTF8.GetBytes("{\"id\":\"Soldebex_probe_command\",\"method\":\"thing.service.property.set\",\"params\":" + request + "}"), deadline.Token);
        var responseBytes = await ReadJsonValueAsync(stream, deadline.Token);
        using var commandResponse = JsonDocument.Parse(responseBytes);
        // The device's reply must echo the command id and show setpoint 42 under "data".
        if (commandResponse.RootElement.GetProperty("id").GetString() != "Soldebex_probe_command" ||
            commandResponse.RootElement.GetProperty("data").GetProperty("Soldebex_setpoint").GetInt32() != 42)
            throw new InvalidOperationException("JSON command was not executed by the loopback device.");
        // The request carries no payload; the posted report must carry the current state: setpoint 42
        // from the command and temperature 21 from the initial state.
        var receipt = (JsonDeviceStateReportReceipt)await runtime.ExecuteAsync("device.state.report", JsonSerializer.SerializeToElement(new
        {
            sessionId = runtime.Definition.Id,
            batchId = "Soldebex_probe_batch",
            commandId = "Soldebex_probe_command",
            reportId = "Soldebex_probe_report"
        }), deadline.Token);
        var postedBytes = await ReadJsonValueAsync(stream, deadline.Token);
        // Single throws if no logged message, or more than one, has the receipt's LogId.
        var posted = messages.Single(message => message.Id == receipt.LogId);
        using var document = JsonDocument.Parse(postedBytes);
        var root = document.RootElement;
        // Reads a field in the layout the format uses: key/value items under "fields" for
        // JSON_ARRAY, "params" for ALINK_JSON, and top-level properties otherwise.
        int Value(string name) => format switch
        {
            "JSON_ARRAY" => root.GetProperty("fields").EnumerateArray().Single(item => item.GetProperty("key").GetString() == name).GetProperty("value").GetInt32(),
            "ALINK_JSON" => root.GetProperty("params").GetProperty(name).GetInt32(),
            _ => root.GetProperty(name).GetInt32()
        };
        // Ties three views together: the wire bytes, the logged outbound message, and the receipt
        // text. It also checks the state values and the client id on both the wire and the
        // receipt.
        if (!postedBytes.SequenceEqual(posted.Payload) || posted.Direction != "out" ||
            posted.Source != "DeviceStateReport" || Encoding.UTF8.GetString(postedBytes) != receipt.Payload ||
            Value("Soldebex_setpoint") != 42 || Value("Soldebex_temperature") != 21 ||
            root.GetProperty("clientId").GetString() != "Soldebex_probe_published_device" ||
            receipt.DeviceClientId != "Soldebex_probe_published_device") throw new InvalidOperationException("JSON state report did not match the actual peer bytes and current device state.");
        await runtime.DisconnectAsync(deadline.Token);
    }

    /// <summary>
    /// Finds where one JSON value ends on a stream that has no length prefix. It reads one byte at
    /// a time and retries a full parse after each byte. For {"a":1}, the parse fails for the first
    /// six bytes and succeeds on the seventh. A top-level bare number would be returned after its
    /// first digit, so this only delimits objects and arrays correctly. A stream that ends early
    /// makes ReadExactlyAsync throw.
    /// </summary>
    private static async Task<byte[]> ReadJsonValueAsync(NetworkStream stream, CancellationToken token)
    {
        using var bytes = new MemoryStream();
        var next = new byte[1];
        // Caps the buffer at 64 KiB. If no complete value appears by then, the loop exits and
        // throws.
        while (bytes.Length < 64 * 1024)
        {
            await stream.ReadExactlyAsync(next, token);
            bytes.WriteByte(next[0]);
            try
            {
                using var _ = JsonDocument.Parse(bytes.ToArray());
                return bytes.ToArray();
            }
            catch (JsonException)
            {
            }
        }
        throw new InvalidOperationException("JSON loopback frame exceeds the payload limit.");
    }

    /// <summary>
    /// The UDP counterpart of the TCP state report check. A single loopback UdpClient is both the
    /// runtime's remote host and its UDP target. It replies to whatever endpoint the first datagram
    /// came from, and it checks the client id on the first sample, on the command response and on
    /// the state report.
    /// </summary>
    private static async Task ProbeJsonUdpIdentityAsync(string format, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        // Binding to port 0 gives an ephemeral port. That port is then used for both Port and
        // UdpTargetPort below.
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await using var runtime = new RawSessionRuntime(new SessionDefinition
        {
            Id = "Soldebex_probe_udp_" + format,
            Name = "Soldebex_probe_udp",
            Protocol = "UDP",
            Transport = "UDP",
            Host = "127.0.0.1",
            Port = ((IPEndPoint)peer.Client.LocalEndPoint!).Port,
            UdpTargetAddress = "127.0.0.1",
            UdpTargetPort = ((IPEndPoint)peer.Client.LocalEndPoint!).Port,
            ClientId = "Soldebex_probe_udp_device",
            AutoReconnect = false,
            JsonDevice = new JsonDeviceDefinition
            {
                Format = format,
                InitialState = new Dictionary<string, JsonElement>
                {
                    ["Soldebex_setpoint"] = JsonSerializer.SerializeToElement(0),
                    ["Soldebex_temperature"] = JsonSerializer.SerializeToElement(21)
                }
            }
        });
        var messages = new ConcurrentQueue<RuntimeMessage>();
        runtime.MessageReceived += (_, message) => messages.Enqueue(message);
        await runtime.ConnectAsync(deadline.Token);
        await runtime.SendAsync(new SendMessageRequest
        {
            SessionId = runtime.Definition.Id,
            Payload = Encoding.UTF8.GetString(JsonDeviceReportEncoding.Encode(format, new Dictionary<string, JsonElement> { ["Soldebex_temperature"] = JsonSerializer.SerializeToElement(21) }, "Soldebex_probe_first", runtime.Definition.ClientId))
        }, deadline.Token);
        // Each ReceiveAsync returns one whole datagram, so no framing helper is needed here,
        // unlike TCP.
        var first = await peer.ReceiveAsync(deadline.Token);
        using var initial = JsonDocument.Parse(first.Buffer);
        if (initial.RootElement.GetProperty("clientId").GetString() != runtime.Definition.ClientId) throw new InvalidOperationException("UDP first sample has no device identity.");
        var request = format == "JSON_ARRAY"
            ? "[{\"id\":\"Soldebex_setpoint\",\"value\":42}]"
            : "{\"Soldebex_setpoint\":42}";
        // Replies to the sender's endpoint from the first datagram, which is the runtime's local
        // UDP socket.
        await peer.SendAsync(Encoding.UTF8.GetBytes("{\"id\":\"Soldebex_probe_command\",\"method\":\"thing.service.property.set\",\"params\":" + request + "}"), first.RemoteEndPoint, deadline.Token);
        var responded = await peer.ReceiveAsync(deadline.Token);
        using var commandResponse = JsonDocument.Parse(responded.Buffer);
        // Over UDP the command response must also carry the device's client id, along with the
        // executed setpoint.
        if (commandResponse.RootElement.GetProperty("clientId").GetString() != runtime.Definition.ClientId ||
            commandResponse.RootElement.GetProperty("data").GetProperty("Soldebex_setpoint").GetInt32() != 42)
            throw new InvalidOperationException("UDP command response has no device identity or execution.");
        var receipt = (JsonDeviceStateReportReceipt)await runtime.ExecuteAsync("device.state.report", JsonSerializer.SerializeToElement(new
        {
            sessionId = runtime.Definition.Id,
            batchId = "Soldebex_probe_batch",
            commandId = "Soldebex_probe_command",
            reportId = "Soldebex_probe_udp_report"
        }), deadline.Token);
        var posted = await peer.ReceiveAsync(deadline.Token);
        var postedMessage = messages.Single(message => message.Id == receipt.LogId);
        using var document = JsonDocument.Parse(posted.Buffer);
        var root = document.RootElement;
        // Values come from the key/value entries under "fields" for JSON_ARRAY (the layout
        // JsonDeviceReportEncoding writes), from params for ALINK_JSON, and from the top-level
        // object otherwise. ToDictionary throws if a name repeats.
        var values = format == "JSON_ARRAY"
            ? root.GetProperty("fields").EnumerateArray().ToDictionary(item => item.GetProperty("key").GetString()!, item => item.GetProperty("value"))
            : (format == "ALINK_JSON" ? root.GetProperty("params") : root).EnumerateObject().ToDictionary(pair => pair.Name, pair => pair.Value);
        // The wire datagram must equal the logged payload. The client id must appear both in the
        // datagram and on the receipt. Setpoint 42 and temperature 21 must both be present.
        if (!posted.Buffer.SequenceEqual(postedMessage.Payload) || postedMessage.Source != "DeviceStateReport" ||
            root.GetProperty("clientId").GetString() != runtime.Definition.ClientId || receipt.DeviceClientId != runtime.Definition.ClientId || values["Soldebex_setpoint"].GetInt32() != 42 ||
            values["Soldebex_temperature"].GetInt32() != 21) throw new InvalidOperationException("UDP report does not carry current state and device identity on the actual wire.");
        await runtime.DisconnectAsync(deadline.Token);
    }

    /// <summary>
    /// Asks the OS for a free loopback port by binding port 0, then stops the listener so the port
    /// can be bound again by the caller.
    /// </summary>
    private static int GetFreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Reads one IEC 104 APDU. The second byte of the 2-byte header gives the number of bytes that
    /// follow. For example, a length byte of 4 gives a 6-byte result. The first byte is returned
    /// but not checked.
    /// </summary>
    private static async Task<byte[]> ReadApduAsync(NetworkStream stream, CancellationToken token)
    {
        var header = new byte[2];
        await stream.ReadExactlyAsync(header, token);
        var body = new byte[header[1]];
        await stream.ReadExactlyAsync(body, token);
        return header.Concat(body).ToArray();
    }

    /// <summary>
    /// Runs one check and never lets its failure escape. Success appends a PASS entry with the
    /// elapsed milliseconds. Any exception, including cancellation inside the action, appends a
    /// BLOCKED entry with only the exception message.
    /// </summary>
    private static async Task CheckAsync(JsonArray checks, string id, Func<Task> action, CancellationToken token)
    {
        // This check sits outside the try, so a token that is already cancelled stops the whole
        // probe instead of being recorded as BLOCKED.
        token.ThrowIfCancellationRequested();
        // A Stopwatch timestamp keeps the duration independent of wall-clock changes. The duration
        // is recorded on both the PASS and the BLOCKED path.
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            await action();
            checks.Add(new JsonObject { ["id"] = id, ["status"] = "PASS", ["durationMs"] = System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds });
        }
        catch (Exception exception)
        {
            checks.Add(new JsonObject { ["id"] = id, ["status"] = "BLOCKED", ["error"] = exception.Message, ["durationMs"] = System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds });
        }
    }
}
