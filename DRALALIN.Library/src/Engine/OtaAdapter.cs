/*
 * Holds the OTA device settings, checks them, and declares the shape of a parsed upgrade command.
 * Validate first normalises the settings in place: it trims strings, lower-cases the digest and
 * hosts, drops empty and duplicate hosts, and removes duplicate ports and sorts them. It then
 * checks each rule in turn and throws an EngineException with a specific code at the first
 * failure. Topic checks are passed to OtaUpgradeCommandParser.IsConcreteTopic.
 */
using System.Text.RegularExpressions;

namespace DRALALIN.Engine;

public sealed class OtaDeviceConfiguration
{
    public string? SessionId { get; set; }
    public string ExpectedSha256 { get; set; } = string.Empty;
    public string CurrentVersion { get; set; } = string.Empty;
    public string DeviceKey { get; set; } = string.Empty;
    public string CommandTopic { get; set; } = string.Empty;
    public string ReplyTopic { get; set; } = string.Empty;
    public List<string> AllowedHosts { get; set; } = [];
    public List<int> AllowedPorts { get; set; } = [];
    public int MaxDownloadBytes { get; set; } = 10485760;
    public int DownloadTimeoutMs { get; set; } = 30000;

    /// <summary>
    /// Call this before reading the settings, because normalisation happens here. Running it again
    /// gives the same result, since each step leaves normalised input unchanged.
    /// </summary>
    public void Validate()
    {
        ExpectedSha256 = (ExpectedSha256 ?? string.Empty).Trim().ToLowerInvariant();
        CurrentVersion = (CurrentVersion ?? string.Empty).Trim();
        DeviceKey = (DeviceKey ?? string.Empty).Trim();
        CommandTopic = (CommandTopic ?? string.Empty).Trim();
        ReplyTopic = (ReplyTopic ?? string.Empty).Trim();
        AllowedHosts ??= [];
        AllowedPorts ??= [];
        // Trimming comes before the empty check, so whitespace-only hosts are dropped, and
        // "Example.com" and "example.com" merge into one entry.
        AllowedHosts = AllowedHosts.Select(host => host.Trim().ToLowerInvariant())
            .Where(host => host.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        AllowedPorts = AllowedPorts.Distinct().Order().ToList();

        // The digest was lower-cased above, so upper-case hex input still passes; exactly 64 hex
        // characters are needed.
        if (!Regex.IsMatch(ExpectedSha256, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant))
            throw new EngineException("OTA_EXPECTED_SHA256_INVALID", "expectedSha256 must be a lowercase SHA-256 digest.", false);
        if (string.IsNullOrWhiteSpace(CurrentVersion))
            throw new EngineException("OTA_CURRENT_VERSION_REQUIRED", "currentVersion is required.", false);
        // Whitespace, the MQTT wildcards + and #, and NUL are refused because the key is matched
        // below as a literal topic segment.
        if (string.IsNullOrWhiteSpace(DeviceKey) || DeviceKey.Any(char.IsWhiteSpace) ||
            DeviceKey.IndexOfAny(['+', '#', '\0']) >= 0)
            throw new EngineException("OTA_DEVICE_KEY_INVALID", "deviceKey must be the concrete platform device serial number.", false);
        if (!OtaUpgradeCommandParser.IsConcreteTopic(CommandTopic) || !OtaUpgradeCommandParser.IsConcreteTopic(ReplyTopic))
            throw new EngineException("OTA_TOPIC_INVALID", "commandTopic and replyTopic must be concrete MQTT topics.", false);
        // For example, "devices/ABC/ota" with key "ABC" passes, but "devices/ABC1/ota" fails,
        // because only whole segments are compared, case-sensitively.
        if (!CommandTopic.Split('/', StringSplitOptions.RemoveEmptyEntries).Contains(DeviceKey, StringComparer.Ordinal))
            throw new EngineException("OTA_COMMAND_TOPIC_DEVICE_KEY_MISMATCH",
                "commandTopic must bind the configured deviceKey as an exact topic segment.", false);
        // Hosts are already trimmed and lower-cased, so " LocalHost" is rejected too.
        if (AllowedHosts.Count == 0 || AllowedHosts.Any(host => host is "*" or "localhost" || host.Contains('*')))
            throw new EngineException("OTA_ALLOWED_HOSTS_INVALID", "allowedHosts must contain exact non-local hosts.", false);
        if (AllowedPorts.Count == 0 || AllowedPorts.Any(port => port is < 1 or > 65535))
            throw new EngineException("OTA_ALLOWED_PORTS_INVALID", "allowedPorts must contain valid explicit ports.", false);
        // 67108864 is 64 × 1024 × 1024 bytes, and the default of 10485760 (10 × 1024 × 1024) falls
        // inside that range.
        if (MaxDownloadBytes is < 1 or > 67108864)
            throw new EngineException("OTA_MAX_DOWNLOAD_INVALID", "maxDownloadBytes must be between 1 byte and 64 MB.", false);
        // The range is 1 to 120 seconds, and the default of 30000 passes.
        if (DownloadTimeoutMs is < 1000 or > 120000)
            throw new EngineException("OTA_DOWNLOAD_TIMEOUT_INVALID", "downloadTimeoutMs must be between 1000 and 120000.", false);
    }
}

/// <summary>
/// Because this is a record, two commands with equal field values compare equal.
/// </summary>
public sealed record OtaUpgradeCommand(
    string CommandId,
    long TaskId,
    string Version,
    Uri Url,
    string CommandTopic,
    string DeviceKey);
