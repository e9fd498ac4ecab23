/*
 * Builds the automation capability catalog that clients read to learn which protocols, actions,
 * receive fields and assertion operators the device simulator offers. Get assembles a static
 * catalog as nested anonymous objects. GetWithRuntimeProbeAsync serializes that catalog to a
 * mutable JSON tree using the shared serializer options. It then swaps the static
 * runtime-capabilities block for the result of a live probe, stamped with a hash of the probed
 * capability names and version strings. Finally it appends scenario templates and known device
 * limitations. Neither method keeps state, and each call builds fresh objects.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

/// <summary>
/// Holds no fields, so Get and GetWithRuntimeProbeAsync can be called concurrently and in any
/// order.
/// </summary>
public static class AutomationCatalog
{
    /// <summary>
    /// Only the runtime probe observes the cancellation token. Serialization and the remaining
    /// edits to the tree run synchronously after the probe completes.
    /// </summary>
    public static async Task<JsonObject> GetWithRuntimeProbeAsync(CancellationToken token = default)
    {
        // Get returns an object graph, so the serialized node is a JSON object. AsObject turns it
        // into a mutable JsonObject that the following steps edit in place. If serialization
        // yields null, the method throws instead of returning a partial catalog.
        var value = JsonSerializer.SerializeToNode(Get(), DRALALINJson.Options)?.AsObject()
            ?? throw new InvalidOperationException("无法序列化 DRALALIN 能力目录。");
        // The probe result is edited and then embedded as a whole, so any key it already contains
        // with the same name as one set below is overwritten.
        var probed = await RuntimeCapabilityProbe.ProbeAsync(token);
        // A missing "capabilities" key gives an empty list, and null or empty entries are dropped.
        // Ordinal sorting makes the hash independent of probe order. A "capabilities" value that
        // is not an array, or an entry that is not a JSON string, makes AsArray or GetValue throw.
        // Duplicates are kept.
        var names = probed["capabilities"]?.AsArray().Select(item => item?.GetValue<string>() ?? string.Empty)
            .Where(item => item.Length > 0).OrderBy(item => item, StringComparer.Ordinal).ToArray()
            ?? Array.Empty<string>();
        // Joins the sorted names with newlines, hashes the UTF-8 bytes with SHA-256 and emits 64
        // lowercase hex characters. For example, ["b","a"] sorts to "a\nb" before hashing. The
        // separator keeps ["ab"] and ["a","b"] from colliding.
        probed["capabilitySetHash"] = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", names)))).ToLowerInvariant();
        // The driver version follows the product version at call time, while the worker version is
        // a fixed literal.
        probed["driverVersion"] = DRALALINVersion.ProductVersion;
        probed["workerVersion"] = "1.0";
        // Replaces the runtimeCapabilities object that Get produced, including its BLOCKED status,
        // routes, transports and supportedActions. The probed node becomes the only runtime
        // description in this output.
        value["runtimeCapabilities"] = probed;
        // These two values repeat the constants in Get, so a change to either prefix must be made
        // in both places.
        value["namingPrefix"] = "Soldebex_";
        value["environmentPrefix"] = "SOLDEBEX_";
        // Serialized with the same options as the catalog so that key naming stays consistent.
        value["scenarioTemplates"] = JsonSerializer.SerializeToNode(ProtocolSmokeScenarios.List(), DRALALINJson.Options);
        // Appears only in the probed catalog; Get does not include it. Each entry pairs a group
        // and transport kind with a stable code and a free-text detail.
        value["deviceLimitations"] = JsonSerializer.SerializeToNode(new[]
        {
            new { group = "ModbusRTU", kind = "SERIAL", code = "SERIAL_PORT_PAIR_REQUIRED", detail = "Windows serial runtime exists; an orchestrator-managed physical/virtual port pair and matching FMQ configuration must be proven. Offline injected channels do not establish serial.virtual-pair." },
            new { group = "IEC103", kind = "TCP_UDP_GATEWAY", code = "IEC103_PLATFORM_MAPPING_REQUIRED", detail = "Device runtime supports transparent FT1.2 ASDU1/7/8/20. The platform must publish one-octet link/common addresses, FUN/INF mappings and the correct CP32/SIN/RII parser; vendor gateway envelopes need their own contract." },
            new { group = "DEFAULT", kind = "TCP_UDP", code = "DEFAULT_BUSINESS_CONTRACT_MISSING", detail = "Default registration bytes are implemented and probe-backed; independent telemetry fields, commands and execution replies remain unspecified." },
            new { group = "PROTOCOL_7E", kind = "TCP", code = "PROTOCOL_7E_CONTRACT_MISSING", detail = "Provide the target 7E first-packet, escaping, checksum and command receipt contract; JT808 delimiters do not establish 7E support." },
            new { group = "OPC_UA", kind = "TCP", code = "OPC_UA_DEPLOYMENT_PREREQUISITES", detail = "Real SDK device requires DRALALIN_DEVICE_PYTHON pointing to existing asyncua 2.0.1; available only after its service probe passes. Secure endpoints require server certificate/key and trusted client certificates. Platform node/security publication and ten-sample history remain external evidence." },
            new { group = "EXTERNAL_PLUGIN", kind = "WORKER", code = "EXTERNAL_PLUGIN_RUNTIME_UNAVAILABLE", detail = "WorkerJsonl is a contract parser only; a verified worker host and fixture package with real downlink semantics are required." }
        }, DRALALINJson.Options);
        return value;
    }

    /// <summary>
    /// Returns an anonymous object graph that is meant to be serialized, so the member names below
    /// become the JSON keys. The product version and build identity are read on every call.
    /// </summary>
    public static object Get()
    {
        var version = DRALALINVersion.ProductVersion;
        // Must stay equal to the schema in distributedRunLifecycle.driverContract, which repeats
        // "3.0".
        const string schema = "3.0";
        const string naming = "Soldebex_";
        const string environmentPrefix = "SOLDEBEX_";
        var buildIdentity = DRALALINBuildIdentity.Get();
        const int processHostInterfaceVersion = 2;
        // Lists the same three protocols as runtimeBlockedProtocols, so the top-level protocols
        // entry advertises only what the static guard marks as blocked.
        var supportedProtocols = new[]
        {
            "DLT645_1997",
            "DLT645_2007",
            "IEC104"
        };
        var supportedRoutes = new[]
        {
            "MQTT_TCP",
            "TCP",
            "UDP"
        };
        // Transport names differ from the receive-field keys: both Modbus variants share the
        // "Modbus" key there, and MQTT, TCP and UDP appear here as well as in supportedRoutes.
        var supportedTransports = new[]
        {
            "MQTT",
            "TCP",
            "UDP",
            "ModbusTCP",
            "ModbusRTU",
            "JT808",
            "IEC104"
        };
        // Capability tags rather than the ids in the actions array. Some match action ids, such as
        // session.connect, while others, such as modbus.read.01-02-03-04 or session.reconnect,
        // have no entry in the actions array.
        var supportedActions = new[]
        {
            "session.connect",
            "session.disconnect",
            "session.reconnect",
            "message.send",
            "message.wait",
            "mqtt.subscribe",
            "mqtt.forceClose",
            "ota.device.download-and-apply",
            "ota.device.sha256",
            "ota.device.correlated-reply",
            "message.capture",
            "device.compute",
            "variable.composeHex",
            "tcp.sendChunks",
            "udp.datagram",
            "modbus.slave.mbap",
            "modbus.read.01-02-03-04",
            "modbus.write.05-06-15-16",
            "modbus.rtu.crc",
            "jt808.register",
            "jt808.authenticate",
            "jt808.heartbeat",
            "jt808.sendLocation",
            "iec104.outstation.server",
            "iec104.apci",
            "iec104.telemetry",
            "iec104.interrogation",
            "iec104.clock-sync",
            "iec104.control",
            "iec104.sbo",
            "iec104.redundancy.single-group",
            "iec104.fault-injection"
        };
        // The static runtime block reports its source as the runtime probe with status BLOCKED. It
        // stays in that state until GetWithRuntimeProbeAsync replaces the block with probed data.
        const string runtimeProbeId = "runtime-probe";
        const string runtimeProbeStatus = "BLOCKED";
        var runtimeBlockedProtocols = new[]
        {
            "DLT645_1997",
            "DLT645_2007",
            "IEC104"
        };
        // Every iec104.* operation listed here also appears in supportedActions, so those
        // capabilities are advertised and blocked at the same time in the static catalog.
        var runtimeBlockedOperations = new[]
        {
            "dlt645.meter.slave",
            "dlt645.read.1997-2007",
            "dlt645.write.1997-2007",
            "dlt645.write.authorization",
            "dlt645.checksum",
            "dlt645.address",
            "dlt645.fault-injection",
            "iec104.outstation.server",
            "iec104.apci",
            "iec104.telemetry",
            "iec104.interrogation",
            "iec104.clock-sync",
            "iec104.control",
            "iec104.sbo",
            "iec104.redundancy.single-group",
            "iec104.fault-injection"
        };
        // Tells readers that the block lifts once the protocol probe behind capabilities --json
        // passes.
        const string runtimeGuardDetail = "等待 capabilities --json 的运行时协议探针通过。";
        var variableOperators = new[]
        {
            "action",
            "sequence",
            "parallel",
            "repeat",
            "condition"
        };
        // Published as plain numbers. Nothing in this class checks or enforces them.
        var signalArmScope = new
        {
            delayMs = 2000,
            maximumTasksPerClient = 20,
            delayMsMaximum = 1000,
            fragmentSizeMaximum = 32
        };
        // Describes the device.state.report command, which AutomationActionPolicy lists as
        // non-idempotent. Its requiredFields repeat the fields of the device.state.report action
        // and add sessionId. Only TCP and UDP are listed as sendable routes.
        var stateReportPolicy = new
        {
            schemaVersion = "2026.10.06-1",
            command = "device.state.report",
            stateSource = "DEVICE_STATE_MACHINE",
            requiredFields = new[]
            {
                "sessionId",
                "batchId",
                "commandId",
                "reportId",
                "route",
                "qos"
            },
            deviceManagedCorrelation = true,
            externalCommandSequenceRequired = false,
            publishedSerialNumberSource = "SESSION_CLIENT_ID_AS_PUBLISHED_SERIAL_NUMBER",
            stateFieldName = "clientId",
            stateFieldAlias = "data",
            sendableRoutes = new[]
            {
                "TCP",
                "UDP"
            },
            productionSerialSource = "EXTERNAL_ORCHESTRATOR"
        };
        // Names only. The matching logic for each operator is not defined in this class.
        var assertionOperators = new[]
        {
            "equals",
            "notEquals",
            "contains",
            "regex",
            "exists",
            "range",
            "count",
            "latency",
            "hexEquals",
            "hexPrefix",
            "hexMask",
            "receivedWithin",
            "notReceivedWithin"
        };
        // Path-style keys: the "payload.json:" prefix is followed by a JSONPath expression
        // evaluated against the payload.
        var commonReceiveFields = new[]
        {
            "message.length",
            "message.direction",
            "message.route",
            "message.source",
            "payload.text",
            "payload.hex",
            "payload.json:$.code"
        };
        var mqttReceiveFields = new[]
        {
            "mqtt.topic",
            "mqtt.qos",
            "mqtt.retain",
            "mqtt.source"
        };
        var tcpReceiveFields = new[]
        {
            "tcp.endpoint",
            "tcp.length",
            "tcp.lineTerminated",
            "tcp.frame"
        };
        var udpReceiveFields = new[]
        {
            "udp.source.address",
            "udp.source.port",
            "udp.length",
            "udp.broadcast"
        };
        var modbusReceiveFields = new[]
        {
            "modbus.transactionId",
            "modbus.unitId",
            "modbus.functionCode",
            "modbus.address",
            "modbus.quantity",
            "modbus.registers[0]",
            "modbus.exceptionCode",
            "modbus.crcValid"
        };
        var jt808ReceiveFields = new[]
        {
            "jt808.version",
            "jt808.messageId",
            "jt808.phone",
            "jt808.sequence",
            "jt808.checksumValid",
            "jt808.location.latitude",
            "jt808.location.longitude",
            "jt808.location.speedKph",
            "jt808.response.result"
        };
        var dlt645ReceiveFields = new[]
        {
            "dlt645.version",
            "dlt645.meterAddress",
            "dlt645.controlCode",
            "dlt645.operation",
            "dlt645.dataIdentifier",
            "dlt645.checksumValid",
            "dlt645.abnormal",
            "dlt645.preamble",
            "dlt645.valueHex"
        };
        var iec104ReceiveFields = new[]
        {
            "iec104.frameType",
            "iec104.sendSequence",
            "iec104.receiveSequence",
            "iec104.typeId",
            "iec104.cause",
            "iec104.negative",
            "iec104.commonAddress",
            "iec104.informationObjectAddress"
        };
        var iec103ReceiveFields = new[]
        {
            "iec103.linkAddress",
            "iec103.commonAddress",
            "iec103.typeId",
            "iec103.cause",
            "iec103.functionType",
            "iec103.informationNumber",
            "iec103.value",
            "iec103.commandValue",
            "iec103.returnInformationId",
            "iec103.scanNumber",
            "iec103.timeTagValid",
            "iec103.checksumValid"
        };
        // Unlike the other protocol groups, these fields are read from the JSON payload and from
        // message metadata, not from decoded frame fields.
        var opcUaReceiveFields = new[]
        {
            "payload.json:$.event",
            "payload.json:$.nodeId",
            "payload.json:$.after",
            "payload.json:$.requestId",
            "payload.json:$.executionCount",
            "metadata.evidenceKind",
            "metadata.rawWireFrame"
        };
        // Both DLT645 keys point at the same array instance, so a change to dlt645ReceiveFields
        // affects both versions. Keys are group names and do not follow supportedTransports, for
        // example "Modbus" instead of "ModbusTCP" and "ModbusRTU".
        var receiveFields = new Dictionary<string, string[]>
        {
            ["Common"] = commonReceiveFields,
            ["MQTT"] = mqttReceiveFields,
            ["TCP"] = tcpReceiveFields,
            ["UDP"] = udpReceiveFields,
            ["Modbus"] = modbusReceiveFields,
            ["JT808"] = jt808ReceiveFields,
            ["DLT645_1997"] = dlt645ReceiveFields,
            ["DLT645_2007"] = dlt645ReceiveFields,
            ["IEC104"] = iec104ReceiveFields,
            ["IEC103"] = iec103ReceiveFields,
            ["OPC_UA"] = opcUaReceiveFields
        };
        // In distributedRunLifecycle, operations are sorted ordinally and states are the enum
        // names upper-cased. The idempotent map is built from DeviceAgentOperations.IsIdempotent,
        // not from AutomationActionPolicy. Replay is reported as unsupported, with outcome
        // BLOCKED. Each Action entry's group is used as a display grouping and does not always
        // match a receiveFields key, for example "Device" and "Control".
        return new
        {
            approvalVersion = version,
            schemaVersion = schema,
            namingPrefix = naming,
            environmentPrefix = environmentPrefix,
            buildIdentity,
            processHostInterfaceVersion = processHostInterfaceVersion,
            protocols = supportedProtocols,
            runtimeCapabilities = new
            {
                supportedRoutes = supportedRoutes,
                supportedTransports = supportedTransports,
                supportedActions = supportedActions,
                source = runtimeProbeId,
                status = runtimeProbeStatus,
                protocols = runtimeBlockedProtocols,
                operations = runtimeBlockedOperations,
                detail = runtimeGuardDetail
            },
            variableOperators = variableOperators,
            signalArmScope = signalArmScope,
            stateReportPolicy = stateReportPolicy,
            actions = new object[]
            {
                Action("session.connect", "Common", "Connect session"),
                Action("session.disconnect", "Common", "Disconnect session"),
                Action("message.send", "Common", "Send message", "route", "format", "payload"),
                Action("message.wait", "Common", "Wait for message", "route", "direction"),
                Action("ota.configure", "MQTT", "Configure bound OTA download-and-apply device", "expectedSha256", "currentVersion", "deviceKey", "commandTopic", "replyTopic", "allowedHosts", "allowedPorts"),
                Action("ota.state.get", "MQTT", "Read OTA simulated device state"),
                Action("message.capture", "Common", "Capture a received field", "storeAs", "source", "offset", "length", "path", "direction", "match", "futureOnly", "unique"),
                Action("device.compute", "Device", "Compute handshake data", "storeAs", "algorithm", "input", "inputFormat", "keyRef"),
                Action("variable.composeHex", "Device", "Compose strict HEX template", "storeAs", "template"),
                Action("device.state.get", "Common", "Read JSON device state"),
                Action("device.state.checkpoint.get", "Common", "Capture observed JSON state for a host swap"),
                Action("device.state.restore", "Common", "Restore observed state before first connection", "checkpoint"),
                Action("registration.default.send", "Common", "Send FMQ default registration bytes"),
                Action("device.state.report", "Common", "Report current device state after command", "batchId", "commandId", "reportId", "route", "qos"),
                Action("mqtt.subscribe", "MQTT", "Subscribe", "topic", "qos"),
                Action("mqtt.unsubscribe", "MQTT", "Unsubscribe", "topic"),
                Action("mqtt.forceClose", "MQTT", "Force close and publish LWT"),
                Action("tcp.sendChunks", "TCP", "Send TCP chunks", "chunks", "intervalMs", "format"),
                Action("modbus.readRegisters", "Modbus", "Read registers", "area", "start", "count"),
                Action("modbus.writeRegisters", "Modbus", "Write registers", "area", "start", "values"),
                Action("jt808.register", "JT808", "Register terminal"),
                Action("jt808.authenticate", "JT808", "Authenticate terminal"),
                Action("jt808.heartbeat", "JT808", "Send heartbeat"),
                Action("jt808.sendLocation", "JT808", "Send location", "location"),
                Action("jt808.deviceState.get", "JT808", "Read terminal state"),
                Action("jt808.startTrajectory", "JT808", "Start trajectory", "points", "intervalMs", "loop", "batch"),
                Action("jt808.stopTrajectory", "JT808", "Stop trajectory"),
                Action("dlt645.data.get", "DLT645", "Get meter points"),
                Action("dlt645.writeAuthorization.set", "DLT645", "Configure session-only write authorization", "passwordHex", "operatorCodeHex"),
                Action("dlt645.writeAuthorization.get", "DLT645", "Inspect redacted write authorization proof"),
                Action("dlt645.writeAuthorization.clear", "DLT645", "Clear session write authorization"),
                Action("dlt645.data.set", "DLT645", "Set meter point", "dataIdentifier", "valueHex", "writable"),
                Action("dlt645.data.reset", "DLT645", "Reset meter points"),
                Action("dlt645.emitReport", "DLT645", "Emit meter report", "dataIdentifier", "valueHex", "meterAddress", "includePreamble"),
                Action("dlt645.fault.arm", "DLT645", "Arm one-shot fault", "type", "delayMs", "fragmentSize", "meterAddress"),
                Action("dlt645.fault.clear", "DLT645", "Clear one-shot fault"),
                Action("dlt645.decode", "DLT645", "Decode frame", "hex"),
                Action("iec104.points.get", "IEC104", "Get points"),
                Action("iec104.points.set", "IEC104", "Set point", "informationObjectAddress", "type", "value", "quality", "writable"),
                Action("iec104.points.reset", "IEC104", "Reset points"),
                Action("iec104.emitTelemetry", "IEC104", "Emit telemetry", "informationObjectAddresses", "cause"),
                Action("iec104.connections.get", "IEC104", "Get connections"),
                Action("iec104.fault.arm", "IEC104", "Arm one-shot fault", "type", "delayMs", "fragmentSize", "fragmentIntervalMs", "commonAddress", "informationObjectAddress"),
                Action("iec104.fault.clear", "IEC104", "Clear one-shot fault"),
                Action("iec104.decode", "IEC104", "Decode APDU", "hex"),
                Action("iec103.points.get", "IEC103", "Read protection device state"),
                Action("iec103.emitEvent", "IEC103", "Emit time-tagged protection event", "functionType", "informationNumber"),
                Action("opcua.state.get", "OPC_UA", "Read SDK device state"),
                Action("opcua.node.set", "OPC_UA", "Change device node value", "nodeId", "value"),
                Action("delay", "Control", "Delay", "durationMs"),
                Action("variable.set", "Control", "Set variable", "name", "value")
            },
            distributedRunLifecycle = new
            {
                operations = DeviceAgentOperations.All.OrderBy(item => item, StringComparer.Ordinal).ToArray(),
                states = Enum.GetNames<DeviceAgentState>().Select(item => item.ToUpperInvariant()).ToArray(),
                transitions = new[]
                {
                    "NEW->PREPARED", "PREPARED->CONNECTED", "CONNECTED->PAUSED", "PAUSED->CONNECTED",
                    "CONNECTED->DISCONNECTED", "DISCONNECTED->RECONNECTING", "RECONNECTING->CONNECTED",
                    "*->CLEANING", "CLEANING->CLEANED", "*->FAILED", "*->BLOCKED"
                },
                idempotent = DeviceAgentOperations.All.OrderBy(item => item, StringComparer.Ordinal)
                    .ToDictionary(item => item, DeviceAgentOperations.IsIdempotent, StringComparer.Ordinal),
                cleanup = new[] { "MQTT", "TCP" },
                errorSchemas = DeviceAgentSchemaCatalog.GetAll(),
                driverContract = new { protocol = "1.0", schema = "3.0", exactMajorMinor = true },
                replay = new
                {
                    version = 1,
                    outcome = "BLOCKED",
                    idempotencyKeyRequired = true,
                    supported = false,
                    reason = "BLOCKED_ORIGINAL_PAYLOAD_UNAVAILABLE"
                }
            },
            assertionOperators = assertionOperators,
            receiveFields = receiveFields
        };
    }

    /// <summary>
    /// Builds one action descriptor. Because fields is a params array, an action given no field
    /// names serializes with an empty fields array, not null. For example, Action("delay",
    /// "Control", "Delay", "durationMs") yields id "delay", group "Control", label "Delay" and
    /// fields ["durationMs"].
    /// </summary>
    private static object Action(string id, string group, string label, params string[] fields) => new
    {
        id,
        group,
        label,
        fields
    };
}
