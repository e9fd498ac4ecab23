/*
 * Describes a device state report and the receipt returned once it is sent. The receipt repeats
 * the report's fields, adds session, batch, command, report and connection identifiers, and holds
 * the payload as a string instead of bytes.
 */
namespace DRALALIN.Engine;

public sealed record JsonDeviceStateReport(
    string DeviceFormat,
    string CommandSha256,
    long ExecutionCount,
    DateTimeOffset ExecutedAt,
    DateTimeOffset StateCapturedAt,
    byte[] Payload);

public sealed record JsonDeviceStateReportReceipt(
    string SessionId,
    string BatchId,
    string CommandId,
    string ReportId,
    string DeviceFormat,
    string CommandSha256,
    long ExecutionCount,
    long ConnectionGeneration,
    DateTimeOffset ExecutedAt,
    DateTimeOffset StateCapturedAt,
    string Payload,
    SendReceipt SendReceipt)
{
    /// <summary>
    /// These values are fixed, so every receipt reports Sent as true whatever its SendReceipt
    /// holds.
    /// </summary>
    public bool Sent => true;
    public string ContractVersion => "2026.10.06-1";
    public string ValueSource => "DEVICE_STATE_MACHINE";
    public string LogId => SendReceipt.LogId;
    public LogRecord? Frame { get; init; }
    public string? DeviceClientId { get; init; }
}
