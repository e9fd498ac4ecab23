/*
 * Builds a fixed catalogue of device-side smoke-test scenarios, one per protocol and transport
 * combination, and serves them by Id. Each builder calls Create to get the shared shell: a single
 * "device" session, a connect step, a disconnect in Finally, and the list of required environment
 * names. The builder then appends protocol-specific sends, waits and assertions made with Action,
 * Wait and Equal. Placeholders such as "${fmqHost}" stay as literal text in the templates, and
 * RequiredEnvironment lists the names each template expects. List and Get project the catalogue
 * into anonymous objects, and Get also serializes the whole scenario.
 */
using System.Text;
using System.Text.Json;
using DRALALIN.Engine;
using DRALALIN.Protocols.Dlt645;
using DRALALIN.Protocols.Iec103;
using DRALALIN.Protocols.Iec104;
using DRALALIN.Protocols.Modbus;
using DRALALIN.Protocols.OpcUa;

namespace DRALALIN.Automation;

public static class ProtocolSmokeScenarios
{
    /// <summary>
    /// Built once during static initialization. Build holds 24 templates: 12 JSON, 4 Modbus, 1
    /// serial Modbus, JT808, 2 DL/T645, IEC104, 2 IEC103 and OPC UA. A duplicate Id makes
    /// ToDictionary throw, so the type initializer fails and every member of this class becomes
    /// unusable.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TestScenario> Templates = Build();
    /// <summary>
    /// Protocol and transport are read from the "device" session, which Create adds to every
    /// template, so the indexer cannot miss here. The evidence scope and device-only flag are
    /// constants, not per-template values.
    /// </summary>
    public static object List() => Templates.Values.Select(scenario => new
    {
        scenario.Id,
        scenario.Name,
        scenario.Description,
        scenario.RequiredEnvironment,
        protocol = scenario.Sessions["device"].Definition.Protocol,
        transport = scenario.Sessions["device"].Definition.Transport,
        runtime = RuntimeLabel(scenario),
        evidenceScope = "SOLDEBEX_DRALALIN_DEVICE_ONLY",
        deviceEvidenceOnly = true
    }).ToArray();

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so the id must be the full Id, for example
    /// "Soldebex_smoke_JSON_TCP".
    /// </summary>
    public static object Get(string id)
    {
        // An unknown id raises an EngineException with the SCENARIO_TEMPLATE_NOT_FOUND code
        // instead of returning null.
        if (!Templates.TryGetValue(id, out var scenario))
            throw new EngineException("SCENARIO_TEMPLATE_NOT_FOUND", $"Unknown protocol smoke template: {id}", false);
        return new
        {
            id,
            runtime = RuntimeLabel(scenario),
            protocol = scenario.Sessions["device"].Definition.Protocol,
            transport = scenario.Sessions["device"].Definition.Transport,
            scenario = ScenarioSerializer.Serialize(scenario),
            required = scenario.RequiredEnvironment
        };
    }

    /// <summary>
    /// Joins the device definition's protocol and transport. Json("JSON", "MQTT_WEBSOCKET") yields
    /// "MQTT/WebSocket", and Modbus("ModbusRTU", "TCP") yields "ModbusRTU/TCP".
    /// </summary>
    private static string RuntimeLabel(TestScenario scenario)
    {
        var definition = scenario.Sessions["device"].Definition;
        return $"{definition.Protocol}/{definition.Transport}";
    }

    private static IReadOnlyDictionary<string, TestScenario> Build()
    {
        var scenarios = new List<TestScenario>();
        // Three formats times four transports gives 12 JSON templates, with Ids such as
        // "Soldebex_smoke_ALINK_JSON_UDP".
        foreach (var format in new[] { "JSON", "JSON_ARRAY", "ALINK_JSON" })
        foreach (var transport in new[] { "MQTT_TCP", "MQTT_WEBSOCKET", "TCP", "UDP" })
            scenarios.Add(Json(format, transport));
        // The suffix is protocol plus transport, so each of these four calls must keep a distinct
        // pair to avoid an Id clash in ToDictionary.
        scenarios.Add(Modbus("ModbusTCP", "TCP"));
        scenarios.Add(Modbus("ModbusRTU", "TCP"));
        scenarios.Add(Modbus("ModbusRTU", "MQTT"));
        scenarios.Add(Modbus("ModbusTCP-over-RTU", "TCP"));
        // Reuses the Modbus builder with the "SERIAL" transport; see ModbusSerial.
        scenarios.Add(ModbusSerial());
        scenarios.Add(Jt808());
        scenarios.Add(Dlt645("DLT645_1997"));
        scenarios.Add(Dlt645("DLT645_2007"));
        scenarios.Add(Iec104());
        scenarios.Add(Iec103("TCP"));
        scenarios.Add(Iec103("UDP"));
        scenarios.Add(OpcUa());
        // A duplicate Id throws ArgumentException here, which surfaces as the initializer failure
        // described on Templates.
        return scenarios.ToDictionary(scenario => scenario.Id, StringComparer.Ordinal);
    }

    /// <summary>
    /// Every template gets "Soldebex_smoke_" plus the suffix as its Id, so the suffix must be
    /// unique. Connect is always the first step, and disconnect goes in Finally so it still runs
    /// when a step fails.
    /// </summary>
    private static TestScenario Create(string suffix, SessionDefinition definition, params string[] required)
    {
        // RequiredEnvironment always starts with the four broker and evidence names, followed by
        // whatever extras the caller passes.
        var scenario = new TestScenario
        {
            Id = "Soldebex_smoke_" + suffix,
            Name = "Soldebex_" + suffix,
            Description = "Ten distinct device reports/polls and one platform command. Device evidence only; the platform owner supplies real traffic and verifies storage. Use a new batch and device identity.",
            Tags = ["Soldebex_", "protocol-smoke", "device-only"],
            RequiredEnvironment = ["fmqHost", "fmqPort", "targetIdentity", "evidenceScope", .. required],
            Sessions = new Dictionary<string, ScenarioSession> { ["device"] = new() { Isolation = "temporary", PortVariable = "fmqPort", Definition = definition } }
        };
        // Runs after the builder has filled the definition, so any Host a builder sets is
        // overwritten. The definition is the same object stored in the session, so these writes
        // reach the template.
        definition.Host = "${fmqHost}"; definition.AutoReconnect = false;
        scenario.Steps.Add(Action("connect", "session.connect"));
        scenario.Finally.Add(Action("disconnect", "session.disconnect"));
        return scenario;
    }

    /// <summary>
    /// Traced by transport. "MQTT_TCP" gives protocol MQTT over TCP, and "MQTT_WEBSOCKET" gives
    /// MQTT over WebSocket. "TCP" gives TCP over TCP, and "UDP" gives UDP over UDP through the
    /// fix-up below. Every JSON variant uses port 1883.
    /// </summary>
    private static TestScenario Json(string format, string transport)
    {
        // True only for MQTT_TCP and MQTT_WEBSOCKET. It decides the protocol, routes, QoS, the
        // subscription and the longer environment list.
        var mqtt = transport.StartsWith("MQTT", StringComparison.Ordinal);
        var d = new SessionDefinition
        {
            Protocol = mqtt ? "MQTT" : transport,
            Transport = transport == "MQTT_WEBSOCKET" ? "WebSocket" : "TCP",
            Port = 1883,
            ClientId = "${clientId}", Username = "${username}", Password = "${password}",
            MqttWebSocketPath = transport == "MQTT_WEBSOCKET" ? "${webSocketPath}" : "/mqtt",
            Qos = 1, UdpTargetAddress = "${fmqHost}",
            JsonDevice = new()
            {
                Format = format, ResponseRoute = mqtt ? "${responseTopic}" : string.Empty,
                InitialState = new()
                {
                    ["Soldebex_setpoint"] = JsonSerializer.SerializeToElement(0),
                    ["Soldebex_temperature"] = JsonSerializer.SerializeToElement(29)
                }
            }
        };
        // The Transport initializer only picks WebSocket or TCP, so UDP needs this separate
        // override.
        if (transport == "UDP") d.Transport = "UDP";
        // Only MQTT sessions subscribe to the downlink topic. Raw TCP and UDP sessions get no
        // subscription list from this code.
        if (mqtt) d.Subscriptions = [new() { Topic = "${downTopic}", Qos = 1, Active = true }];
        // MQTT needs nine extra names and raw sockets need four. WebSocket adds one more, so
        // MQTT_WEBSOCKET ends with 4 + 10 = 14 required names.
        var required = mqtt
            ? ["batchId", "commandId", "postReportId", "clientId", "username", "password", "upTopic", "downTopic", "responseTopic"]
            : new[] { "batchId", "commandId", "postReportId", "clientId" };
        if (transport == "MQTT_WEBSOCKET") required = [.. required, "webSocketPath"];
        var s = Create(format + "_" + transport, d, required);
        // Sends ten distinct reports with temperatures 20 to 29. The escaped braces make the third
        // argument the literal text "${commandId}_sample_01" through "_10". Only non-MQTT
        // encodings receive the clientId placeholder as the fourth argument; MQTT passes null.
        for (var i = 0; i < 10; i++)
        {
            var state = new Dictionary<string, JsonElement> { ["Soldebex_temperature"] = JsonSerializer.SerializeToElement(20 + i) };
            var payload = JsonDeviceReportEncoding.Encode(format, state, $"${{commandId}}_sample_{i + 1:00}", mqtt ? null : "${clientId}");
            var report = Action($"report_{i + 1:00}", "message.send");
            // The encoder returns bytes, and the step carries them as UTF-8 text.
            report.Payload = Encoding.UTF8.GetString(payload);
            // MQTT reports publish to the up topic at QoS 1. Raw sockets get an empty route and
            // QoS 0.
            report.Route = mqtt ? "${upTopic}" : string.Empty;
            report.Qos = mqtt ? 1 : 0;
            s.Steps.Add(report);
        }
        // The three waits must arrive in this order: the inbound command, then the state-machine
        // event with EXECUTED and setpoint 42, then the outbound reply with code 200. All three
        // are matched by the same commandId placeholder.
        s.Steps.Add(Wait("command", "in", new() { ["payload.json:$.id"] = "${commandId}" }));
        s.Steps.Add(Wait("state_change", "event", new() { ["payload.json:$.requestId"] = "${commandId}" },
            Equal("payload.json:$.status", "EXECUTED"), Equal("payload.json:$.after.Soldebex_setpoint", 42)));
        s.Steps.Add(Wait("reply", "out", new() { ["payload.json:$.id"] = "${commandId}" },
            Equal("payload.json:$.method", "thing.service.property.set.reply"),
            Equal("payload.json:$.code", 200),
            Equal("payload.json:$.data.Soldebex_setpoint", 42)));
        // Sent after the reply. The asserts require the report to come from the device state
        // machine, with the command executed exactly once.
        var postReport = Action("post_report", "device.state.report", new()
        {
            ["batchId"] = "${batchId}", ["commandId"] = "${commandId}", ["reportId"] = "${postReportId}"
        },
            Equal("metadata.valueSource", "DEVICE_STATE_MACHINE"),
            Equal("metadata.executionCount", 1),
            Equal("message.source", "DeviceStateReport"));
        // Uses the same route and QoS rule as the ten reports.
        postReport.Route = mqtt ? "${upTopic}" : string.Empty;
        postReport.Qos = mqtt ? 1 : 0;
        s.Steps.Add(postReport);
        // The empty collection expression gives an empty parameter dictionary. The asserted 42 is
        // the setpoint the command set.
        s.Steps.Add(Action("readback", "device.state.get", [], Equal("payload.json:$.values.Soldebex_setpoint", 42)));
        return s;
    }

    /// <summary>
    /// Builds a register-level Modbus exchange. The device answers ten reads, accepts one write to
    /// register 100, and proves that write both on the wire and in local state.
    /// </summary>
    private static TestScenario Modbus(string protocol, string transport)
    {
        // The pattern binds before &&, so this is (RTU or TCP-over-RTU) and transport TCP.
        // ModbusTCP/TCP, RTU/MQTT and RTU/SERIAL are not tcpLike.
        var tcpLike = protocol is "ModbusRTU" or "ModbusTCP-over-RTU" && transport == "TCP";
        // Defines 11 registers. Addresses 0 to 9 are read-only and start at 101 to 110; for
        // example, address 3 starts at 104. Address 100 is writable and starts at 0.
        var models = Enumerable.Range(0, 10).Append(100).Select(address => new ModbusThingModelDefinition
        {
            ModelName = "Soldebex_register_" + address,
            Identifier = "Soldebex_register_" + address,
            InitialValue = JsonSerializer.SerializeToElement(address == 100 ? 0 : 101 + address),
            Mapping = new() { Address = address },
            IsReadonly = address != 100
        }).ToList();
        // Port 502 and unit 1. MQTT needs five credential and topic names, tcpLike needs only
        // clientId, and ModbusTCP/TCP and SERIAL add none.
        var s = Create(protocol + "_" + transport, new()
        {
            Protocol = protocol, Transport = transport, Port = 502, UnitId = 1,
            ClientId = "${clientId}", Username = "${username}", Password = "${password}",
            RequestTopic = "${downTopic}", ResponseTopic = "${responseTopic}", ModbusThingModels = models,
            TcpPassiveRegistration = tcpLike
        }, transport == "MQTT" ? ["clientId", "username", "password", "downTopic", "responseTopic"] : tcpLike ? ["clientId"] : []);
        // Only tcpLike sessions wait first for their own outbound passive registration. Its id
        // "Soldebex_registration" is the one the CRC loop below skips.
        if (tcpLike) s.Steps.Add(Wait("registration", "out", new() { ["message.source"] = "PassiveTcpRegistration" }));
        // Each address gets an inbound function-3 read with unit 1, then the outbound response.
        // The first register must equal the initial value 101 + address.
        for (var address = 0; address < 10; address++)
        {
            s.Steps.Add(Wait($"poll_{address:00}", "in", new() { ["modbus.functionCode"] = 3, ["modbus.address"] = address }, Equal("modbus.unitId", 1)));
            s.Steps.Add(Wait($"value_{address:00}", "out", new() { ["modbus.functionCode"] = 3, ["metadata.requestAddress"] = address }, Equal("modbus.registers[0]", 101 + address)));
        }
        // A function-6 write of 42 to register 100 and its echo reply. The wire read-back request
        // and response then prove the new value.
        s.Steps.Add(Wait("write", "in", new() { ["modbus.functionCode"] = 6, ["modbus.address"] = 100, ["modbus.value"] = 42 }));
        s.Steps.Add(Wait("write_reply", "out", new() { ["modbus.functionCode"] = 6, ["modbus.address"] = 100, ["modbus.value"] = 42 }));
        s.Steps.Add(Wait("wire_readback_request", "in", new() { ["modbus.functionCode"] = 3, ["modbus.address"] = 100 }));
        s.Steps.Add(Wait("wire_readback_response", "out", new() { ["modbus.functionCode"] = 3, ["metadata.requestAddress"] = 100 }, Equal("modbus.registers[0]", 42)));
        // Also checks the device's own register store, independent of the captured frames.
        s.Steps.Add(Action("state_readback", "modbus.readRegisters", new() { ["area"] = "HoldingRegisters", ["start"] = 100, ["count"] = 1 }, Equal("payload.json:$.values[0]", 42)));
        // This has to run after every step is added, because only steps present now get the CRC
        // check. Ids carry the "Soldebex_" prefix from Action, hence the prefixed name in the
        // filter. The cast holds because Wait always stores match as a Dictionary<string,
        // object?>.
        if (protocol is "ModbusRTU" or "ModbusTCP-over-RTU")
            foreach (var step in s.Steps.Where(step => step.Action == "message.wait" && step.Id != "Soldebex_registration"))
                ((Dictionary<string, object?>)step.Parameters["match"])["modbus.crcValid"] = true;
        return s;
    }

    /// <summary>
    /// Calls Modbus with "SERIAL", so tcpLike is false and there is no registration wait. The CRC
    /// check still applies because the protocol is ModbusRTU. The Id becomes
    /// "Soldebex_smoke_ModbusRTU_SERIAL".
    /// </summary>
    private static TestScenario ModbusSerial()
    {
        var scenario = Modbus("ModbusRTU", "SERIAL");
        // The definition is reached through the session because Modbus does not return it. Port
        // 502 and Host stay set from the shared path.
        scenario.Sessions["device"].Definition.SerialPort = new()
        {
            PortName = "${serialPort}", BaudRate = 9600, DataBits = 8, Parity = "None", StopBits = "One"
        };
        // Modbus passed no extras for SERIAL, so this list ends with the four base names plus
        // serialPort.
        scenario.RequiredEnvironment.Add("serialPort");
        // Replaces the generic text that Create set.
        scenario.Description = "Direct Windows SERIAL RTU slave using the existing Windows communication API and shared RTU state/CRC codec. Explicit COM port, 9600/8/None/One; the orchestrator must supply matching real FMQ serial port parameters and a managed physical/virtual pair. Offline injected-channel tests never prove serial.virtual-pair.";
        return scenario;
    }

    /// <summary>
    /// The JT808 flow runs in order: register, confirm, authenticate, confirm, ten locations, then
    /// a platform location query and its auto-reply. Earlier captures feed later matches, so the
    /// order of these steps cannot change.
    /// </summary>
    private static TestScenario Jt808()
    {
        // The long heartbeat interval keeps heartbeats from mixing into the short run; only
        // terminalPhone and terminalId are extra required names.
        var s = Create("JT808_TCP", new()
        {
            Protocol = "JT808", Transport = "TCP", Port = 19001, JtVersion = "2013", TerminalPhone = "${terminalPhone}", TerminalId = "${terminalId}",
            HeartbeatSeconds = 3600
        }, "terminalPhone", "terminalId");
        s.Steps.Add(Action("register", "jt808.register"));
        // Stores the phone as it appears in the outbound registration frame. The query capture and
        // query_reply match on terminalWirePhone, so this capture must come before them.
        s.Steps.Add(Action(
            "terminal_wire_phone",
            "message.capture",
            new()
            {
                ["direction"] = "out",
                ["source"] = "observation",
                ["path"] = "jt808.phone",
                ["storeAs"] = "terminalWirePhone",
                ["match"] = new Dictionary<string, object?> { ["jt808.messageId"] = 0x0100 }
            }
        ));
        // Accepts only a registration response correlated to the request, with result 0.
        s.Steps.Add(Wait(
            "registered",
            "in",
            new()
            {
                ["jt808.messageId"] = 0x8100,
                ["metadata.correlatedResponse"] = true
            },
            Equal("jt808.response.result", 0)
        ));
        // Checks that the device's own state also records registration, beyond the wire response.
        s.Steps.Add(Action(
            "registration_state",
            "jt808.deviceState.get",
            [],
            Equal("payload.json:$.registered", true)
        ));
        s.Steps.Add(Action("authenticate", "jt808.authenticate"));
        // The 0x8001 general response must refer to message 0x0102, so an unrelated general
        // response does not satisfy this wait.
        s.Steps.Add(Wait(
            "authenticated",
            "in",
            new()
            {
                ["jt808.messageId"] = 0x8001,
                ["jt808.response.messageId"] = 0x0102,
                ["metadata.correlatedResponse"] = true
            },
            Equal("jt808.response.result", 0)
        ));
        s.Steps.Add(Action(
            "authentication_state",
            "jt808.deviceState.get",
            [],
            Equal("payload.json:$.authenticated", true)
        ));
        // Latitudes run 30.00 to 30.09 in floating-point division, and speed runs 0 to 9. The last
        // report, i = 9, gives 30.09, which query_reply asserts.
        for (var i = 0; i < 10; i++)
        {
            s.Steps.Add(Action(
                $"location_{i + 1:00}",
                "jt808.sendLocation",
                new()
                {
                    ["location"] = new
                    {
                        latitude = 30.0 + i / 100.0,
                        longitude = 120.0,
                        speed = i
                    }
                }
            ));
        }
        // Stores the sequence of the platform-originated, empty-body query. query_reply then has
        // to echo it.
        var locationQuery = Action(
            "location_query",
            "message.capture",
            new()
            {
                ["direction"] = "in",
                ["source"] = "observation",
                ["path"] = "jt808.sequence",
                ["storeAs"] = "downlinkSequence",
                ["unique"] = true,
                ["match"] = new Dictionary<string, object?>
                {
                    ["jt808.messageId"] = 0x8201,
                    ["jt808.phone"] = "${terminalWirePhone}",
                    ["jt808.version"] = "2013",
                    ["jt808.isSubpackage"] = false,
                    ["jt808.bodyLength"] = 0,
                    ["message.source"] = "System"
                }
            }
        );
        // Raises the step from Action's 10 s default to the 90 s that Wait steps use.
        locationQuery.TimeoutMs = 90000;
        s.Steps.Add(locationQuery);
        // The reply must be the automatic response carrying the captured sequence and phone. Its
        // latitude must be the last one sent, 30.09.
        s.Steps.Add(Wait(
            "query_reply",
            "out",
            new()
            {
                ["jt808.messageId"] = 0x0201,
                ["jt808.response.sequence"] = "${downlinkSequence}",
                ["jt808.phone"] = "${terminalWirePhone}",
                ["message.source"] = "ProtocolAutoResponse"
            },
            Equal("jt808.location.latitude", 30.09)
        ));
        return s;
    }

    /// <summary>
    /// Builds ten points with two-digit values "01000000" to "10000000". Only the first point is
    /// writable.
    /// </summary>
    private static TestScenario Dlt645(string protocol)
    {
        var version = Dlt645ProtocolVersionExtensions.Parse(protocol);
        // For 1997 the identifiers are four hex digits, "9000" to "9009". For 2007 they are eight
        // hex digits stepping by 0x10000, "00010000" to "000A0000".
        var points = Enumerable.Range(1, 10).Select(index => new Dlt645PointDefinition
        {
            DataIdentifier = version == Dlt645ProtocolVersion.Dlt645_1997 ? $"{0x9000 + index - 1:X4}" : $"{0x00010000 + (index - 1) * 0x00010000:X8}",
            ValueHex = $"{index:00}000000",
            Writable = index == 1
        }).ToList();
        // The DL/T645 templates use port 19006 and need meterAddress and clientId.
        var s = Create(protocol + "_TCP", new()
        {
            Protocol = protocol, Transport = "TCP", Port = 19006,
            ClientId = "${clientId}", Dlt645MeterAddress = "${meterAddress}", Dlt645Points = points
        }, "meterAddress", "clientId");
        s.Description = "DL/T645 TCP via a formally published legacyDefault gateway. clientId is the actual gatewayClientId for the same published DLT protocol/product; meterAddress identifies the meter, not the gateway. Connect, send the pure 7E 80 UTF8(clientId) 7E registration frame, then await ten distinct meter polls, one external WRITE_DATA and a separate READ_DATA readback. Registration has no ACK; the platform owner must verify committed gateway session/node/sessionEpoch/actor. Custom RULE/DRIVER registration requires its own frozen scenario. No automatic reconnect or command replay. Device evidence only.";
        // Sends the default registration and waits for it outbound. The asserts mark it as the
        // legacyDefault kind and as not meter data.
        s.Steps.Add(Action("register", "registration.default.send"));
        s.Steps.Add(Wait("registration", "out", new() { ["message.source"] = "DefaultRegistration" },
            Equal("metadata.registrationKind", "legacyDefault"),
            Equal("metadata.isMeterData", false)));
        // Step ids come from the identifier, such as "Soldebex_poll_9000", and are unique because
        // the identifiers are. Each value response must carry that point's ValueHex.
        foreach (var point in points)
        {
            s.Steps.Add(Wait("poll_" + point.DataIdentifier, "in",
                new()
                {
                    ["dlt645.operation"] = "ReadData",
                    ["dlt645.dataIdentifier"] = point.DataIdentifier
                }));
            s.Steps.Add(Wait("value_" + point.DataIdentifier, "out",
                new()
                {
                    ["dlt645.operation"] = "ReadData",
                    ["dlt645.dataIdentifier"] = point.DataIdentifier
                }, Equal("dlt645.valueHex", point.ValueHex)));
        }
        // The write targets the first point, the only writable one. write_reply matches on the
        // operation alone and only asserts a normal, non-abnormal answer.
        s.Steps.Add(Wait("write", "in", new()
        {
            ["dlt645.operation"] = "WriteData",
            ["dlt645.dataIdentifier"] = points[0].DataIdentifier
        }));
        s.Steps.Add(Wait("write_reply", "out", new() { ["dlt645.operation"] = "WriteData" },
            Equal("dlt645.abnormal", false)));
        s.Steps.Add(Wait("readback_request", "in", new()
        {
            ["dlt645.operation"] = "ReadData",
            ["dlt645.dataIdentifier"] = points[0].DataIdentifier
        }));
        // The read-back must show "42000000" in place of the initial "01000000".
        s.Steps.Add(Wait("readback_response", "out", new()
        {
            ["dlt645.operation"] = "ReadData",
            ["dlt645.dataIdentifier"] = points[0].DataIdentifier
        }, Equal("dlt645.valueHex", "42000000")));
        // Has no assertions, so it only needs to complete within the default timeout.
        s.Steps.Add(Action("state_readback", "dlt645.data.get"));
        return s;
    }

    private static TestScenario Iec104()
    {
        // IEC104 uses port 2404 and needs no extra environment names. Points use addresses 1001 to
        // 1010, with even indexes true, so address 1001 starts false and is the only writable one.
        var s = Create("IEC104_TCP", new()
        {
            Protocol = "IEC104",
            Transport = "TCP",
            Port = 2404,
            Iec104Points = Enumerable.Range(1, 10).Select(index => new Iec104PointDefinition
            {
                InformationObjectAddress = 1000 + index,
                Type = "M_SP_NA_1",
                Value = JsonSerializer.SerializeToElement(index % 2 == 0),
                Writable = index == 1
            }).ToList()
        });
        // Both frames are matched on their full payload hex, so any byte difference leaves the
        // wait unsatisfied.
        s.Steps.Add(Wait("startdt", "in", new() { ["payload.hex"] = "680407000000" }));
        s.Steps.Add(Wait("startdt_reply", "out", new() { ["payload.hex"] = "68040B000000" }));
        // Each telemetry action emits one address, and the next wait requires that address's
        // single-point frame outbound.
        for (var index = 1; index <= 10; index++)
        {
            s.Steps.Add(Action($"telemetry_{index:00}", "iec104.emitTelemetry", new()
            {
                ["informationObjectAddresses"] = new[] { 1000 + index }
            }));
            s.Steps.Add(Wait($"telemetry_frame_{index:00}", "out", new()
            {
                ["iec104.typeId"] = "M_SP_NA_1",
                ["iec104.informationObjectAddress"] = 1000 + index
            }));
        }
        // Expects the command on address 1001 with value true. It must be followed by a
        // non-negative confirmation, a termination and a spontaneous update carrying true.
        s.Steps.Add(Wait("control", "in", new()
        {
            ["iec104.typeId"] = "C_SC_NA_1",
            ["iec104.informationObjectAddress"] = 1001,
            ["iec104.cause"] = "Activation",
            ["iec104.value"] = true
        }));
        s.Steps.Add(Wait("activation_confirmation", "out", new()
        {
            ["iec104.typeId"] = "C_SC_NA_1",
            ["iec104.informationObjectAddress"] = 1001,
            ["iec104.cause"] = "ActivationConfirmation"
        }, Equal("iec104.negative", false)));
        s.Steps.Add(Wait("activation_termination", "out", new()
        {
            ["iec104.typeId"] = "C_SC_NA_1",
            ["iec104.informationObjectAddress"] = 1001,
            ["iec104.cause"] = "ActivationTermination"
        }));
        s.Steps.Add(Wait("control_telemetry", "out", new()
        {
            ["iec104.typeId"] = "M_SP_NA_1",
            ["iec104.informationObjectAddress"] = 1001,
            ["iec104.cause"] = "Spontaneous",
            ["iec104.value"] = true
        }));
        // Asserts true on the first point. The first configured point, 1001, started false, so
        // true means the command changed state.
        s.Steps.Add(Action("state_readback", "iec104.points.get",
            [],
            Equal("payload.json:$.points[0].value", true)));
        return s;
    }

    private static TestScenario Iec103(string transport)
    {
        // TCP uses port 8888 and UDP uses 8889, so both templates carry distinct endpoints. The
        // extra names supply the return information id and scan number matched later.
        var s = Create("IEC103_" + transport, new()
        {
            Protocol = "IEC103",
            Transport = transport,
            Port = transport == "TCP" ? 8888 : 8889,
            Iec103 = new()
            {
                LinkAddress = 1,
                CommonAddress = 1,
                Points = Enumerable.Range(1, 10).Select(index => new Iec103PointDefinition
                {
                    FunctionType = 160,
                    InformationNumber = index,
                    Value = index % 2 == 0,
                    Writable = index == 1
                }).ToList()
            }
        }, "returnInformationId", "scanNumber");
        s.Description = "IEC103 FT1.2 transparent gateway, one-octet link/common address 1. Send one fixed secondary link-status frame after connect; the platform starts ASDU7/8 general interrogation after proving the session. Real ASDU1 with DPI/CP32/SIN and ASDU20 control with RII. Generic services, disturbance files and vendor envelopes are excluded. Device evidence only.";
        // Sends the default registration; this template has no wait that matches it.
        s.Steps.Add(Action("register", "registration.default.send"));
        // Each emitted event for information numbers 1 to 10 must come out as a type-1, cause-1
        // frame. That frame needs a valid time tag and checksum.
        for (var index = 1; index <= 10; index++)
        {
            s.Steps.Add(Action($"event_{index:00}", "iec103.emitEvent", new()
            {
                ["functionType"] = 160,
                ["informationNumber"] = index
            }));
            s.Steps.Add(Wait($"event_frame_{index:00}", "out", new()
            {
                ["iec103.typeId"] = 1,
                ["iec103.cause"] = 1,
                ["iec103.informationNumber"] = index
            }, Equal("iec103.timeTagValid", true), Equal("iec103.checksumValid", true)));
        }
        // Matches the platform's interrogation on every addressing field plus the scanNumber
        // placeholder. The outbound end frame below must echo the same scan number.
        s.Steps.Add(Wait("interrogation", "in", new Dictionary<string, object?>
        {
            ["message.source"] = "System",
            ["iec103.linkAddress"] = 1,
            ["iec103.commonAddress"] = 1,
            ["iec103.typeId"] = 7,
            ["iec103.cause"] = 9,
            ["iec103.functionType"] = 255,
            ["iec103.informationNumber"] = 0,
            ["iec103.scanNumber"] = "${scanNumber}",
            ["iec103.checksumValid"] = true
        }));
        s.Steps.Add(Wait("interrogation_end", "out", new Dictionary<string, object?>
        {
            ["message.source"] = "ProtocolAutoResponse",
            ["iec103.linkAddress"] = 1,
            ["iec103.commonAddress"] = 1,
            ["iec103.typeId"] = 8,
            ["iec103.cause"] = 10,
            ["iec103.functionType"] = 255,
            ["iec103.informationNumber"] = 0,
            ["iec103.scanNumber"] = "${scanNumber}",
            ["iec103.checksumValid"] = true
        }));
        // Expects the control on information number 1, the only writable point. The reply must
        // echo the returnInformationId placeholder and carry value true.
        s.Steps.Add(Wait("control", "in", new()
        {
            ["iec103.typeId"] = 20,
            ["iec103.commandValue"] = 2,
            ["iec103.functionType"] = 160,
            ["iec103.informationNumber"] = 1,
            ["iec103.returnInformationId"] = "${returnInformationId}"
        }));
        s.Steps.Add(Wait("control_reply", "out", new()
        {
            ["iec103.typeId"] = 1,
            ["iec103.cause"] = 20,
            ["iec103.informationNumber"] = 1,
            ["iec103.returnInformationId"] = "${returnInformationId}"
        }, Equal("iec103.value", true)));
        // Requires exactly one execution. The first point must now be true, where it started
        // false.
        s.Steps.Add(Action("state_readback", "iec103.points.get",
            [],
            Equal("payload.json:$.executionCount", 1),
            Equal("payload.json:$.points[0].value", true)));
        return s;
    }

    private static TestScenario OpcUa()
    {
        const string id = "OPC_UA_TCP";
        // OPC UA uses port 4840 with a 15 s session timeout and needs no extra environment names.
        // The setpoint is the only writable node.
        var scenario = Create(id, new()
        {
            Protocol = "OPC_UA", Transport = "TCP", Port = 4840, TimeoutMs = 15000,
            OpcUa = new()
            {
                Nodes =
                [
                    new() { NodeId = "ns=2;s=Soldebex_temperature", BrowseName = "Soldebex_temperature", Value = JsonSerializer.SerializeToElement(20.0) },
                    new() { NodeId = "ns=2;s=Soldebex_setpoint", BrowseName = "Soldebex_setpoint", Value = JsonSerializer.SerializeToElement(0.0), Writable = true }
                ],
                Methods =
                [
                    new() { NodeId = "ns=2;s=Soldebex_setOnce", BrowseName = "Soldebex_setOnce", Operation = "SetOnce" },
                    new() { NodeId = "ns=2;s=Soldebex_incrementOnce", BrowseName = "Soldebex_incrementOnce", Operation = "IncrementOnce" }
                ]
            }
        });
        scenario.Description = "Official OPC UA SDK device server at opc.tcp://fmqHost:fmqPort/Soldebex/. Requires host DRALALIN_DEVICE_PYTHON pointing to existing asyncua 2.0.1. Namespace 2, explicit typed/read-only/writable nodes. Waits for actual client monitoring, then ten changes 21..30 at 250ms intervals; client sampling/publishing must preserve all ten samples. SetOnce/IncrementOnce methods require requestId(String), value(Double), return Double. None/Anonymous template; secure policy requires certificate/key/trusted-client configuration. Client must Subscribe, Write and Read back; SDK events are service receipts, not captured raw network frames.";
        // Waits until the client monitors the temperature node. Changes sent before that could be
        // missed by the client.
        scenario.Steps.Add(Wait("monitoring_ready", "event", new() { ["payload.json:$.event"] = "OPCUA_CLIENT_MONITORING_READY", ["payload.json:$.nodeId"] = "ns=2;s=Soldebex_temperature" }));
        // Sets temperatures 21.0 to 30.0, each followed by a 250 ms delay step, giving about 2.5 s
        // of spacing. Each delay keeps Action's 10 s timeout, which is well above 250 ms.
        for (var i = 0; i < 10; i++)
        {
            scenario.Steps.Add(Action($"node_change_{i + 1:00}", "opcua.node.set", new() { ["nodeId"] = "ns=2;s=Soldebex_temperature", ["value"] = 21.0 + i }));
            var interval = Action($"sample_interval_{i + 1:00}", "delay");
            interval.DurationMs = 250;
            scenario.Steps.Add(interval);
        }
        // The client write must set the setpoint to 42 in a single execution. The following read
        // event must then report the same 42.
        scenario.Steps.Add(Wait("write", "event", new() { ["payload.json:$.event"] = "OPCUA_CLIENT_WRITE", ["payload.json:$.nodeId"] = "ns=2;s=Soldebex_setpoint" }, Equal("payload.json:$.after", 42), Equal("payload.json:$.executionCount", 1)));
        scenario.Steps.Add(Wait("client_readback", "event", new() { ["payload.json:$.event"] = "OPCUA_CLIENT_READ", ["payload.json:$.nodeId"] = "ns=2;s=Soldebex_setpoint", ["payload.json:$.value"] = 42 }));
        // The selector embeds the full node id as written. The write count must still be 1 after
        // the read.
        scenario.Steps.Add(Action("state_readback", "opcua.state.get", [], Equal("payload.json:$.nodes.ns=2;s=Soldebex_setpoint", 42), Equal("payload.json:$.writeExecutionCount", 1)));
        return scenario;
    }

    /// <summary>
    /// Step ids get the "Soldebex_" prefix, and every step runs on the "device" session with a
    /// default timeout of 10 s. A null parameters argument becomes an empty dictionary.
    /// </summary>
    private static TestStep Action(string id, string action, Dictionary<string, object?>? parameters = null, params TestAssertion[] assertions) =>
        new()
        {
            Id = "Soldebex_" + id,
            Action = action,
            Session = "device",
            TimeoutMs = 10000,
            Parameters = parameters ?? [],
            Assertions = [.. assertions]
        };

    /// <summary>
    /// The match dictionary is stored by reference under "match". That is why the Modbus builder
    /// can later cast and extend it.
    /// </summary>
    private static TestStep Wait(string id, string direction, Dictionary<string, object?> match, params TestAssertion[] assertions)
    {
        var step = Action(id, "message.wait", new()
        {
            ["direction"] = direction,
            ["match"] = match
        }, assertions);
        // Overrides Action's 10 s default, because waits depend on the platform's traffic
        // arriving.
        step.TimeoutMs = 90000;
        return step;
    }

    /// <summary>
    /// Builds an equality assertion. The expected value is kept as an object, so its type (int,
    /// bool, double, string) is whatever the caller passed.
    /// </summary>
    private static TestAssertion Equal(string selector, object? value) => new() { Selector = selector, Operator = "equals", Expected = value };
}
