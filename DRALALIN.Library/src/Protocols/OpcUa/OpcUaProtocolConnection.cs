/*
 * Settings shapes for OPC UA content: a variable node whose value is kept as JSON, and a method
 * node that applies a named operation to a target node.
 */
using System.Text.Json;

namespace DRALALIN.Protocols.OpcUa;

public sealed class OpcUaNodeDefinition
{
    public string NodeId { get; set; } = "ns=2;s=Soldebex_setpoint";
    public string BrowseName { get; set; } = "Soldebex_setpoint";
    public string DataType { get; set; } = "Double";
    /// <summary>
    /// Kept as a JsonElement so any JSON value can be stored; it defaults to the number 0.0.
    /// </summary>
    public JsonElement Value { get; set; } = JsonSerializer.SerializeToElement(0.0);
    public bool Writable { get; set; }
}

public sealed class OpcUaMethodDefinition
{
    public string NodeId { get; set; } = "ns=2;s=Soldebex_setOnce";
    public string BrowseName { get; set; } = "Soldebex_setOnce";
    public string TargetNodeId { get; set; } = "ns=2;s=Soldebex_setpoint";
    public string Operation { get; set; } = "SetOnce";
}
