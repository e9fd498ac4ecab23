/*
 * Holds per-session OTA state behind a single lock: the active configuration, the installed
 * version and hash, and the set of command ids already accepted. RequireConfiguration throws until
 * Configure has succeeded. Begin records each command id once, rejects repeats and stops accepting
 * new ids after MaxHandledCommands. MarkInstalled records the version and hash of a completed
 * download. Snapshot returns an anonymous object for status output.
 */
namespace DRALALIN.Engine;

public sealed class OtaDeviceState
{
    /// <summary>
    /// Ids are only removed by Configure. After 4096 distinct commands, Begin throws until the
    /// session is configured again.
    /// </summary>
    public const int MaxHandledCommands = 4096;
    private readonly object _gate = new();
    private readonly HashSet<string> _handledCommands = new(StringComparer.Ordinal);
    private OtaDeviceConfiguration? _configuration;
    private string? _installedVersion;
    private string? _installedSha256;

    /// <summary>
    /// Validate runs before the lock is taken, so an invalid configuration throws and leaves the
    /// previous state as it was. Configuring again resets the installed version to CurrentVersion,
    /// clears the hash and forgets every handled id.
    /// </summary>
    public void Configure(OtaDeviceConfiguration configuration)
    {
        configuration.Validate();
        lock (_gate)
        {
            _configuration = configuration;
            _installedVersion = configuration.CurrentVersion;
            _installedSha256 = null;
            _handledCommands.Clear();
        }
    }

    public OtaDeviceConfiguration RequireConfiguration()
    {
        lock (_gate)
        {
            return _configuration
                ?? throw new EngineException(
                    "OTA_NOT_CONFIGURED",
                    "Configure OTA expectedSha256 and endpoint allowlist before accepting a command.");
        }
    }

    /// <summary>
    /// All three checks must pass. The route must equal the configured topic exactly. The command's
    /// own topic and device key, where present and not blank, must each equal the configured
    /// values. A command without sys therefore passes whenever the route matches.
    /// </summary>
    internal static bool MatchesBoundCommand(
        OtaDeviceConfiguration configuration,
        OtaUpgradeCommand command,
        string receivedRoute)
    {
        if (!string.Equals(receivedRoute, configuration.CommandTopic, StringComparison.Ordinal)) return false;
        if (!string.IsNullOrWhiteSpace(command.CommandTopic) &&
            !string.Equals(command.CommandTopic, configuration.CommandTopic, StringComparison.Ordinal)) return false;
        return string.IsNullOrWhiteSpace(command.DeviceKey) ||
            string.Equals(command.DeviceKey, configuration.DeviceKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// The check and the add happen under one lock, so when two calls race with the same id,
    /// exactly one succeeds. The duplicate test comes first, so a repeated id still reports
    /// OTA_COMMAND_DUPLICATE when the set is full.
    /// </summary>
    public void Begin(OtaUpgradeCommand command)
    {
        lock (_gate)
        {
            if (_handledCommands.Contains(command.CommandId))
                throw new EngineException("OTA_COMMAND_DUPLICATE", "OTA command id was already handled by this session.");
            if (_handledCommands.Count >= MaxHandledCommands)
                throw new EngineException(
                    "OTA_COMMAND_CAPACITY",
                    "OTA command history capacity was reached; reconnect or reconfigure before accepting more commands.");
            _handledCommands.Add(command.CommandId);
        }
    }

    /// <summary>
    /// Overwrites both values together under the lock, so Snapshot never sees a version without its
    /// matching hash. The last call wins.
    /// </summary>
    public void MarkInstalled(OtaUpgradeCommand command, OtaDownloadResult download)
    {
        lock (_gate)
        {
            _installedVersion = command.Version;
            _installedSha256 = download.Sha256;
        }
    }

    /// <summary>
    /// The values are copied while the lock is held, giving a consistent view at one moment.
    /// </summary>
    public object Snapshot()
    {
        lock (_gate)
            return new
            {
                configured = _configuration is not null,
                installedVersion = _installedVersion,
                installedSha256 = _installedSha256,
                handledCommands = _handledCommands.Count,
                commandCapacity = MaxHandledCommands
            };
    }
}
