namespace DRALALIN.Automation;

/// <summary>
/// 已提交证据包的可独立验证恢复回执。回执只包含关联键和
/// 证据路径，不回显原始 artifact 路径、设备密钥或受保护的
/// 修复响应内容。
/// </summary>
public sealed record EvidenceCommitRecovery(
    string Operation,
    string RequestId,
    string RequestSha256,
    bool Idempotent,
    string EvidenceDirectory,
    string? DiagnosticArchive);
