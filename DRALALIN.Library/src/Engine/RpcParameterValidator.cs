/*
 * Rejects RPC parameter objects whose top-level property names fall outside a per-method
 * whitelist. Validate looks the method up in a fixed table and, for a listed method, requires the
 * parameters to be a JSON object with every property name in that method's set; methods with the
 * device.agent. prefix and methods absent from the table pass unchecked. Only names are compared:
 * listed fields may be missing, and values are never examined. The public ValidateObject overload
 * applies the same rule with a caller-supplied list of names, and failures surface as
 * REQUEST_INVALID engine errors.
 */
using System.Text.Json;

namespace DRALALIN.Engine;

public static class RpcParameterValidator
{
    /// <summary>
    /// Example: session.connect with {"sessionId":"a"} passes, {"sessionId":"a","force":true}
    /// throws on force, and {} passes because presence of a field is never required.
    /// </summary>
    public static void Validate(string method, JsonElement parameters)
    {
        // The prefix check runs first, so any device.agent. method skips validation whatever the
        // table holds.
        if (method.StartsWith("device.agent.", StringComparison.Ordinal)) return;
        // Lookup is ordinal, so a method name differing only in case is treated as unlisted, and a
        // new RPC method gets no field check until it has an entry.
        if (!AllowedFields.TryGetValue(method, out var fields)) return;
        // The context string starts each error message, e.g. "RPC method session.connect
        // parameters must be a JSON object."
        ValidateObject(parameters, $"RPC method {method}", fields);
    }

    /// <summary>
    /// Builds a fresh ordinal set on every call; with no names only an empty object passes, and
    /// repeated names are harmless.
    /// </summary>
    public static void ValidateObject(JsonElement value, string context, params string[] allowedFields)
    {
        ValidateObject(value, context, Fields(allowedFields));
    }

    /// <summary>
    /// Shared by both entry points, so table lookups and caller lists produce the same messages.
    /// </summary>
    private static void ValidateObject(JsonElement value, string context, HashSet<string> allowedFields)
    {
        // Null, arrays, scalars and a default JsonElement (ValueKind Undefined) all fail here,
        // even for methods whose allowed set is empty.
        if (value.ValueKind != JsonValueKind.Object)
            throw new EngineException("REQUEST_INVALID", $"{context} parameters must be a JSON object.");
        // The first unknown property ends the check, so an error names one field even when several
        // are wrong; properties are visited in document order.
        foreach (var property in value.EnumerateObject())
        {
            // The match is ordinal and case-sensitive. "SessionId" is rejected here even though
            // DRALALINJson deserialization ignores case.
            if (allowedFields.Contains(property.Name)) continue;
            // Uses the same REQUEST_INVALID code as DRALALINJson.DeserializeStrict, so an unknown
            // field yields one error code whichever of the two checks catches it.
            throw new EngineException("REQUEST_INVALID",
                $"{context} contains unknown field '{property.Name}'.");
        }
    }

    /// <summary>
    /// Used by the table and the public overload alike; Fields() with no names yields an empty set
    /// that admits only {}.
    /// </summary>
    private static HashSet<string> Fields(params string[] names) =>
        new(names, StringComparer.Ordinal);

    /// <summary>
    /// Built once at type initialization and read through a read-only view. Entries list top-level
    /// names only, so nested values such as definition, rule, checkpoint, location, models or
    /// points pass with any contents. Some pairs differ subtly: message.send and
    /// message.sendWithReceipt share one set; session.update has no sessionId, so sending one
    /// beside definition fails; Modbus register reads take count while writes take values;
    /// mqtt.unsubscribe accepts qos like subscribe; the iec104 fault entry adds fragmentIntervalMs
    /// and address fields that the dlt645 one lacks, which has meterAddress instead.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HashSet<string>> AllowedFields =
        new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
    {
        ["app.initialize"]=Fields(), ["app.getDiagnostics"]=Fields(), ["app.shutdown"]=Fields(),
        ["session.list"]=Fields(), ["session.group.list"]=Fields(),
        ["session.group.create"]=Fields("name"), ["session.group.update"]=Fields("groupId","name"),
        ["session.group.delete"]=Fields("groupId"), ["session.group.assign"]=Fields("sessionId","groupId"),
        ["session.setPinned"]=Fields("sessionId","pinned"),
        ["session.getDefinition"]=Fields("sessionId"),
        ["session.create"]=Fields("protocol","definition","name","persist","connect"),
        ["session.duplicate"]=Fields("sessionId"), ["session.update"]=Fields("definition","persist"),
        ["session.delete"]=Fields("sessionId"), ["session.connect"]=Fields("sessionId"),
        ["session.disconnect"]=Fields("sessionId"), ["session.reconnect"]=Fields("sessionId"),
        ["session.reconnectAll"]=Fields(), ["session.disconnectAll"]=Fields(),
        ["message.send"]=Fields("sessionId","route","payload","format","qos","retain","source","resourceId","correlationId"),
        ["message.sendWithReceipt"]=Fields("sessionId","route","payload","format","qos","retain","source","resourceId","correlationId"),
        ["message.wait"]=Fields("sessionId","route","direction","timeoutMs","match"),
        ["ota.configure"]=Fields("sessionId","expectedSha256","currentVersion",
            "deviceKey","commandTopic","replyTopic","allowedHosts","allowedPorts",
            "maxDownloadBytes","downloadTimeoutMs"),
        ["ota.state.get"]=Fields("sessionId"),
        ["device.state.get"]=Fields("sessionId"),
        ["device.state.checkpoint.get"]=Fields("sessionId"),
        ["device.state.restore"]=Fields("sessionId","checkpoint"),
        ["registration.default.send"]=Fields("sessionId"),
        ["device.state.report"]=Fields("sessionId","batchId","commandId",
            "reportId","route","qos"),
        ["logs.query"]=Fields("limit","sessionId","before"),
        ["resource.list"]=Fields("kind"), ["resource.get"]=Fields("kind","id"),
        ["resource.save"]=Fields("kind","resource"), ["resource.delete"]=Fields("kind","id"),
        ["resource.import"]=Fields("path"), ["resource.export"]=Fields("path"),
        ["pointmap.list"]=Fields(), ["pointmap.get"]=Fields("id"), ["pointmap.save"]=Fields("resource"),
        ["polling.list"]=Fields(), ["polling.save"]=Fields("resource"), ["polling.start"]=Fields("id"), ["polling.stop"]=Fields("id"),
        ["frame.decode"]=Fields("protocol","rawHex","transport"),
        ["evidence.export"]=Fields("path","sessionId","limit","formats"),
        ["manual.saveAsScenario"]=Fields("action","sessionId","details"),
        ["session.testConnection"]=Fields("sessionId"),
        ["interaction.list"]=Fields("sessionId","limit"), ["interaction.get"]=Fields("id"),
        ["evidence.get"]=Fields("logId"), ["logs.clear"]=Fields("sessionId"), ["logs.export"]=Fields("path","sessionId"),
        ["config.export"]=Fields("path"), ["config.import"]=Fields("path"),
        ["automation.capabilities"]=Fields(), ["automation.catalog.get"]=Fields(), ["automation.policy.get"]=Fields(),
        ["automation.policy.update"]=Fields("allowedHosts","maxMessagesPerSecond","maxPayloadBytes","allowUdpBroadcast","maxJt808TerminalsWithoutApproval"),
        ["scenario.compile"]=Fields("yaml"), ["scenario.validate"]=Fields("yaml"),
        ["scenario.save"]=Fields("yaml"),
        ["scenario.list"]=Fields(),
        ["scenario.get"]=Fields("scenarioId"),
        ["scenario.templates.list"]=Fields(),
        ["scenario.templates.get"]=Fields("templateId"),
        ["scenario.run"]=Fields("yaml","scenarioId","environment"),
        ["run.list"]=Fields("limit"), ["run.get"]=Fields("runId"), ["run.cancel"]=Fields("runId"),
        ["run.report.export"]=Fields("runId","path","formats"),
        ["artifact.get"]=Fields("runId","artifactId"),
        ["device.contract.validate"]=Fields("path"),
        ["jt808.fleet.start"]=Fields("host","port","version","terminalCount","basePhone","authCode","manufacturerId",
            "terminalModel","connectTimeoutMs","connectPerSecond","heartbeatSeconds",
            "locationIntervalMs","startLatitude","startLongitude","speedKph"),
        ["jt808.fleet.pause"]=Fields(), ["jt808.fleet.resume"]=Fields(), ["jt808.fleet.stop"]=Fields(),
        ["jt808.fleet.get"]=Fields(), ["jt808.fleet.terminal.get"]=Fields("terminalId"),
        ["codex.status"]=Fields(), ["codex.install"]=Fields(),
        ["codex.configure"]=Fields("path"), ["codex.ask"]=Fields("prompt"),
        ["schedule.save"]=Fields("sessionId","enabled","intervalMs","repeatCount","sendOnConnect","sendImmediately","continueOnError","retryCount","payload","route","format","qos","retain"),
        ["schedule.start"]=Fields("sessionId"), ["schedule.pause"]=Fields("sessionId"),
        ["schedule.stop"]=Fields("sessionId"), ["schedule.executeOnce"]=Fields("sessionId"),
        ["autoReply.save"]=Fields("sessionId","enabled","matchMode","matchValue","responsePayload","responseFormat","responseDelayMs","useOriginalRoute","targetRoute","maxPerMinute"),
        ["autoReply.enable"]=Fields("sessionId"), ["autoReply.disable"]=Fields("sessionId"),
        ["autoReply.list"]=Fields("sessionId"), ["autoReply.rule.save"]=Fields("sessionId","rule"),
        ["autoReply.rule.delete"]=Fields("sessionId","ruleId"),
        ["autoReply.rule.setEnabled"]=Fields("sessionId","ruleId","enabled"),
        ["autoReply.test"]=Fields("sessionId","rule","route","payload"),
        ["mqtt.subscribe"]=Fields("sessionId","topic","qos"), ["mqtt.unsubscribe"]=Fields("sessionId","topic","qos"),
        ["mqtt.forceClose"]=Fields("sessionId"), ["tcp.forceClose"]=Fields("sessionId"),
        ["tcp.sendChunks"]=Fields("sessionId","chunks","format","intervalMs"),
        ["modbus.start"]=Fields("sessionId"), ["modbus.stop"]=Fields("sessionId"),
        ["modbus.readRegisters"]=Fields("sessionId","area","start","count"),
        ["modbus.writeRegisters"]=Fields("sessionId","area","start","values"),
        ["modbus.registers.get"]=Fields("sessionId","area","start","count"),
        ["modbus.registers.set"]=Fields("sessionId","area","start","values"),
        ["modbus.registers.export"]=Fields("sessionId","area","start","count"),
        ["modbus.thingModels.get"]=Fields("sessionId"),
        ["modbus.thingModels.save"]=Fields("sessionId","models"),
        ["modbus.thingModels.setValue"]=Fields("sessionId","identifier","value"),
        ["jt808.register"]=Fields("sessionId"), ["jt808.authenticate"]=Fields("sessionId"),
        ["jt808.heartbeat"]=Fields("sessionId"), ["jt808.sendLocation"]=Fields("sessionId","location"),
        ["jt808.logout"]=Fields("sessionId"), ["jt808.deviceState.get"]=Fields("sessionId"),
        ["jt808.send"]=Fields("sessionId", "messageId", "bodyHex"),
        ["jt808.startTrajectory"]=Fields("sessionId", "points", "intervalMs", "loop", "batch"),
        ["jt808.pauseTrajectory"]=Fields("sessionId"), ["jt808.stopTrajectory"]=Fields("sessionId"),
        ["jt808.decode"]=Fields("sessionId","hex"),
        ["dlt645.data.get"]=Fields("sessionId"),
        ["dlt645.writeAuthorization.set"]=Fields("sessionId","passwordHex","operatorCodeHex"),
        ["dlt645.writeAuthorization.get"]=Fields("sessionId"),
        ["dlt645.writeAuthorization.clear"]=Fields("sessionId"),
        ["dlt645.data.set"]=Fields("sessionId","dataIdentifier","valueHex","writable"),
        ["dlt645.data.reset"]=Fields("sessionId"),
        ["dlt645.emitReport"]=Fields("sessionId","dataIdentifier","valueHex",
            "meterAddress","includePreamble"),
        ["dlt645.fault.arm"]=Fields("sessionId","type","delayMs","fragmentSize","meterAddress"),
        ["dlt645.fault.clear"]=Fields("sessionId"),
        ["dlt645.decode"]=Fields("sessionId","hex"),
        ["iec104.points.get"]=Fields("sessionId"),
        ["iec104.points.set"]=Fields("sessionId","informationObjectAddress","type",
            "value","quality","writable"),
        ["iec104.points.reset"]=Fields("sessionId"),
        ["iec104.emitTelemetry"]=Fields("sessionId","informationObjectAddresses","cause"),
        ["iec104.connections.get"]=Fields("sessionId"),
        ["iec104.fault.arm"]=Fields("sessionId","type","delayMs","fragmentSize",
            "fragmentIntervalMs","commonAddress","informationObjectAddress"),
        ["iec104.fault.clear"]=Fields("sessionId"),
        ["iec104.decode"]=Fields("sessionId","hex"),
        ["iec103.points.get"]=Fields("sessionId"),
        ["iec103.emitEvent"]=Fields("sessionId","functionType","informationNumber","value"),
        ["opcua.state.get"]=Fields("sessionId"),
        ["opcua.node.set"]=Fields("sessionId","nodeId","value")
    };
}
