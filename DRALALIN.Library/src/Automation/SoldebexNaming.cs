/*
 * Enforces the Soldebex_ identifier contract and lists the actions that produce evidence.
 * IsValidIdentifier combines a regex with a case-insensitive E2E ban, and RequireIdentifier turns
 * a failure into an EngineException with code NAMING_CONTRACT_INVALID.
 */
using System.Text.RegularExpressions;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

/// <summary>
/// Soldebex 命名契约。测试标识必须以 Soldebex_ 开头、只含字母数字、
/// 下划线和连字符，且不得包含 E2E；同时列出产生证据的动作。
/// </summary>
public static partial class SoldebexNaming
{
    public const string Prefix = "Soldebex_";
    public const string EnvironmentPrefix = "SOLDEBEX_";
    public const string ArtifactRootEnvironment = "SOLDEBEX_ARTIFACT_ROOT";
    public const string BatchIdEnvironment = "SOLDEBEX_BATCH_ID";
    public const string EventFileEnvironment = "SOLDEBEX_EVENT_FILE";
    public const string ProgressFileEnvironment = "SOLDEBEX_PROGRESS_FILE";

    [GeneratedRegex("^Soldebex_[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierPattern();

    public static bool IsValidIdentifier(string? value)
    {
        // Soldebex_Run-1 passes. Soldebex_a.b fails the pattern, and Soldebex_e2e_x fails the E2E
        // check even though the pattern accepts it.
        return !string.IsNullOrWhiteSpace(value)
            && IdentifierPattern().IsMatch(value)
            && !value.Contains("E2E", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsEvidenceAction(string? action)
    {
        return !string.IsNullOrWhiteSpace(action)
            && EvidenceActions.Contains(action);
    }

    public static string RequireIdentifier(string? value, string fieldName)
    {
        if (!IsValidIdentifier(value))
        {
            throw new EngineException("NAMING_CONTRACT_INVALID", fieldName + " must use the Soldebex_ naming contract.");
        }
        // Non-null here because IsValidIdentifier rejects null and whitespace.
        return value!;
    }

    /// <summary>
    /// Lookups ignore case, so MQTT.Publish counts as mqtt.publish; null or blank actions are
    /// rejected before the lookup.
    /// </summary>
    private static readonly HashSet<string> EvidenceActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "session.connect", "message.send", "device.state.report", "registration.default.send",
        "iec103.emitEvent", "opcua.node.set", "tcp.sendChunks", "mqtt.publish", "mqtt.subscribe",
        "mqtt.unsubscribe", "mqtt.forceClose", "message.wait", "session.disconnect"
    };
}
