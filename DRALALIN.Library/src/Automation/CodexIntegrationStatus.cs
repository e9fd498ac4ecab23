/*
 * Groups seven yes/no integration checks with six descriptive strings into one immutable status
 * value.
 */
namespace DRALALIN.Automation;

/// <summary>
/// Being a positional record, two instances are equal when all thirteen values match.
/// </summary>
public sealed record CodexIntegrationStatus(
    bool Available,
    bool Installed,
    bool CliReachable,
    bool LoggedIn,
    bool McpRegistered,
    bool McpPathCurrent,
    bool AppServerHealthy,
    string Code,
    string Message,
    string Mode,
    string Executable,
    string Version,
    string McpExecutable);
