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
    // TEMPORARY (automation branch only): a minimal description so scenario runs proceed until the
    // owner of this placeholder lands the real class.
    public static object DescribeFrame(LogRecord frame) => new { frame.Id, frame.Timestamp, frame.Direction, frame.Protocol, frame.SessionId, frame.Endpoint, frame.Source, frame.Format, payloadHex = Convert.ToHexString(frame.PayloadBytes), frame.Status };
    public static object DescribeStateReport(JsonDeviceStateReportReceipt receipt) => new { receipt.SessionId, receipt.BatchId, receipt.CommandId, receipt.ReportId, receipt.ExecutionCount, receipt.ExecutedAt };
    public static Task WriteRuntimeShutdownVerificationAsync(string directory, int runtimeProcessId, CancellationToken token) => throw new NotImplementedException();
}
