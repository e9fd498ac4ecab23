/*
 * Checks an OPC UA device configuration before use: the endpoint path, namespace and security
 * policy, the certificate settings that signed policies need, node and method counts, ID
 * uniqueness, and each node's initial value against its declared type. Any failure throws an
 * EngineException with code SESSION_CONFIG_INVALID, so callers get one error kind for every bad
 * field. ValidateValue can also check a single value on its own, outside a full definition.
 */
using DRALALIN.Engine;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DRALALIN.Protocols.OpcUa;

/// <summary>An explicit, validated runtime representation of OPC UA Server Device.</summary>
public sealed class OpcUaDeviceDefinition
{
    public string EndpointPath { get; set; } = "/Soldebex/";
    public string NamespaceUri { get; set; } = "urn:soldebex:dralalin:device";
    public string SecurityPolicy { get; set; } = "None";
    public string? CertificatePath { get; set; }
    public string? PrivateKeyPath { get; set; }
    public List<string> TrustedClientCertificates { get; set; } = [];
    public List<OpcUaNodeDefinition> Nodes { get; set; } = [];
    public List<OpcUaMethodDefinition> Methods { get; set; } = [];

    public static void Validate(OpcUaDeviceDefinition definition)
    {
        // The path is "/" followed by 1 to 120 letters, digits, "_", "/" or "-": "/Soldebex/"
        // passes, "/a b" fails.
        if (definition.EndpointPath is null || !Regex.IsMatch(definition.EndpointPath, @"^/[A-Za-z0-9_/-]{1,120}$") ||
            string.IsNullOrWhiteSpace(definition.NamespaceUri) || definition.NamespaceUri.Length > 256 ||
            definition.SecurityPolicy is not ("None" or "Basic256Sha256_Sign" or "Basic256Sha256_SignAndEncrypt"))
            throw Invalid("Invalid endpoint path, namespace or security policy.");
        // Both signing policies need non-blank certificate and key paths and at least one trusted
        // client entry; under "None" these fields are not checked.
        if (definition.SecurityPolicy != "None" && (string.IsNullOrWhiteSpace(definition.CertificatePath) ||
            string.IsNullOrWhiteSpace(definition.PrivateKeyPath) || definition.TrustedClientCertificates is null ||
            definition.TrustedClientCertificates.Count == 0))
            throw Invalid("Secure OPC UA requires existing server certificate/key and an explicit trusted client certificate list.");
        if (definition.Nodes is null || definition.Nodes.Count < 1 || definition.Nodes.Count > 1000 ||
            definition.Methods is null || definition.Methods.Count > 32) throw Invalid("OPC UA requires 1-1000 nodes and at most 32 methods.");
        // One set holds node and method IDs together and starts with a reserved device ID, so
        // nothing may reuse that ID and no method may share a node's ID; ids.Add returning false
        // turns a repeat into a failure.
        var ids = new HashSet<string>(StringComparer.Ordinal) { "ns=2;s=Soldebex_device" };
        foreach (var node in definition.Nodes)
        {
            if (node is null || !ValidId(node.NodeId) || !ids.Add(node.NodeId) || string.IsNullOrWhiteSpace(node.BrowseName) || node.BrowseName.Length > 128)
                throw Invalid("Node IDs must be distinct ns=2 string IDs; browse names are required.");
            ValidateValue(node.DataType, node.Value);
        }
        foreach (var method in definition.Methods)
        {
            if (method is null || !ValidId(method.NodeId) || !ids.Add(method.NodeId) || string.IsNullOrWhiteSpace(method.BrowseName) ||
                method.Operation is not ("SetOnce" or "IncrementOnce") || !definition.Nodes.Any(node => node.NodeId == method.TargetNodeId && node.Writable && node.DataType == "Double"))
                throw Invalid("Methods require unique IDs, SetOnce/IncrementOnce and an explicitly writable Double target node.");
        }
    }

    public static void ValidateValue(string dataType, JsonElement value)
    {
        // Each type accepts only its own JSON kind: "Int32" takes 42 but rejects 1.5 and
        // 3000000000, "Double" rejects non-finite results, "String" allows up to 4096 characters,
        // and any other type name fails.
        var ok = dataType switch
        {
            "Boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "Int32" => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out _),
            "Double" => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var v) && double.IsFinite(v),
            "String" => value.ValueKind == JsonValueKind.String && value.GetString()!.Length <= 4096,
            _ => false
        };
        if (!ok) throw Invalid("Value does not match supported Boolean, Int32, Double or String data type.");
    }
    /// <summary>
    /// Only namespace 2 string IDs of 1 to 128 allowed characters pass: "ns=2;s=Pump.Speed" is
    /// accepted, while "ns=3;s=x" and "ns=2;i=5" are rejected.
    /// </summary>
    private static bool ValidId(string? id) => id is not null && Regex.IsMatch(id, @"^ns=2;s=[A-Za-z0-9_.:/-]{1,128}$");
    private static EngineException Invalid(string message) => new("SESSION_CONFIG_INVALID", message);
}
