/*
 * Decides which automation actions are not idempotent by checking a fixed, case-sensitive list of
 * action names.
 */
namespace DRALALIN.Automation;

public static class AutomationActionPolicy
{
    /// <summary>
    /// Returns true for every name not in the set, including unknown or misspelled actions.
    /// Matching is exact, so "Message.send" counts as idempotent.
    /// </summary>
    public static bool IsIdempotent(string action) => !NonIdempotent.Contains(action);

    /// <summary>
    /// Uses an ordinal comparer, so lookups are case- and culture-sensitive byte-wise matches
    /// against these literal action ids.
    /// </summary>
    private static readonly HashSet<string> NonIdempotent = new(new[]
    {
        "message.send",
        "device.state.report",
        "mqtt.publish",
        "mqtt.forceClose",
        "tcp.sendChunks",
        "modbus.writeRegisters",
        "jt808.register",
        "jt808.authenticate",
        "jt808.heartbeat",
        "jt808.sendLocation",
        "jt808.send",
        "dlt645.data.set",
        "dlt645.data.reset",
        "dlt645.emitReport",
        "dlt645.fault.arm",
        "dlt645.writeAuthorization.set",
        "dlt645.writeAuthorization.clear",
        "iec104.points.set",
        "iec104.points.reset",
        "iec104.emitTelemetry",
        "iec104.fault.arm",
        "iec103.emitEvent",
        "opcua.node.set",
        "device.state.restore",
        "registration.default.send",
        "schedule.executeOnce"
    }, StringComparer.Ordinal);
}
