// PLACEHOLDER: signatures only, to be written (issue 6).
using System.Text.Json.Nodes;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

public sealed class DeviceEvidencePackWriter
{
    public DeviceEvidencePackWriter(string evidenceRoot, string agentId, DeviceRunContext runContext, string contextSha256, string contractPath, string contractSha256, JsonObject ownershipSnapshot)
        => throw new NotImplementedException();
    public string RootDirectory => throw new NotImplementedException();
    public IEnumerable<DeviceAgentEnvelope> ExistingCommands => throw new NotImplementedException();
    public Task<EvidencePackCommit> BeginCommitAsync(string operation, string requestId, string requestSha256, CancellationToken token) => throw new NotImplementedException();
    public Task<string> WritePayloadAsync(string kind, string operation, byte[] payload, string? format, object metadata, CancellationToken token) => throw new NotImplementedException();
    public Task<string> WriteDiagnosticAsync(string kind, object diagnostic, CancellationToken token) => throw new NotImplementedException();
    public Task WriteCheckpointAsync(DeviceAgentCheckpoint checkpoint, CancellationToken token) => throw new NotImplementedException();
    public Task AppendCommandAsync(DeviceAgentEnvelope envelope, AgentLeaseSnapshot lease, CancellationToken token) => throw new NotImplementedException();
    public Task RefreshAsync(AgentLeaseSnapshot lease, CancellationToken token) => throw new NotImplementedException();
    public void RecordRuntimeCrash(string? code, string reference, int count) => throw new NotImplementedException();
    public void ReloadAfterRollback() => throw new NotImplementedException();
    public static Task RecoverInterruptedPrepareCommitsAsync(string evidenceRoot, string requestId, string requestSha256, CancellationToken token) => throw new NotImplementedException();
    public static Task<EvidenceCommitRecovery?> RecoverInterruptedCommitAsync(string agentId, string evidenceRoot, CancellationToken token) => throw new NotImplementedException();
    public static Task<IReadOnlyList<string>> VerifyIntegrityAsync(string directory, CancellationToken token) => throw new NotImplementedException();
    /// <summary>
    /// Report view of one logged frame: identity, length and digest of the raw bytes, and a
    /// redacted preview. A frame that looks sensitive keeps only its length and digest.
    /// </summary>
    public static object DescribeFrame(LogRecord frame)
    {
        var bytes = frame.PayloadBytes ?? Array.Empty<byte>();
        var sensitive = EvidenceRedactor.ContainsSensitive(bytes);
        return new
        {
            id = frame.Id,
            timestamp = frame.Timestamp,
            direction = frame.Direction,
            protocol = frame.Protocol,
            sessionId = frame.SessionId,
            source = frame.Source,
            endpoint = EvidenceRedactor.RedactString(frame.Endpoint),
            format = frame.Format,
            status = frame.Status,
            error = frame.Error is null ? null : EvidenceRedactor.RedactString(frame.Error),
            byteLength = bytes.Length,
            sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant(),
            payloadHex = sensitive ? null : Convert.ToHexString(bytes),
            preview = sensitive ? "***" : EvidenceRedactor.RedactString(frame.Preview),
            payloadIsSensitive = sensitive,
            metadata = frame.Metadata is { Count: > 0 } ? EvidenceRedactor.RedactObject(frame.Metadata) : null
        };
    }

    /// <summary>
    /// Report view of a device state report receipt. The state payload is redacted, and the
    /// underlying frame is described like any other frame.
    /// </summary>
    public static object DescribeStateReport(JsonDeviceStateReportReceipt receipt)
    {
        var payload = System.Text.Encoding.UTF8.GetBytes(receipt.Payload ?? string.Empty);
        return new
        {
            sent = receipt.Sent,
            contractVersion = receipt.ContractVersion,
            valueSource = receipt.ValueSource,
            sessionId = receipt.SessionId,
            batchId = receipt.BatchId,
            commandId = receipt.CommandId,
            reportId = receipt.ReportId,
            deviceClientId = receipt.DeviceClientId,
            deviceFormat = receipt.DeviceFormat,
            commandSha256 = receipt.CommandSha256,
            executionCount = receipt.ExecutionCount,
            connectionGeneration = receipt.ConnectionGeneration,
            executedAt = receipt.ExecutedAt,
            stateCapturedAt = receipt.StateCapturedAt,
            logId = receipt.LogId,
            payloadByteLength = payload.Length,
            payloadSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload)).ToLowerInvariant(),
            payload = EvidenceRedactor.RedactString(receipt.Payload),
            sendReceipt = new
            {
                receipt.SendReceipt.Protocol,
                route = EvidenceRedactor.RedactString(receipt.SendReceipt.Route),
                receipt.SendReceipt.Format,
                receipt.SendReceipt.Qos,
                receipt.SendReceipt.Retain,
                receipt.SendReceipt.ByteLength,
                receipt.SendReceipt.PayloadSha256,
                receipt.SendReceipt.SentAt,
                receipt.SendReceipt.ProtocolConfirmation
            },
            frame = receipt.Frame is null ? null : DescribeFrame(receipt.Frame)
        };
    }
    public static Task WriteRuntimeShutdownVerificationAsync(string directory, int runtimeProcessId, CancellationToken token) => throw new NotImplementedException();
}
