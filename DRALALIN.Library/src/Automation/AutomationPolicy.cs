/*
 * Holds the automation allow-list and limits, read once from a JSON file in the data directory.
 * EnsureAllowed gates each target host and throws when it is not permitted, and UpdateAsync
 * replaces the whole document, clamps its limits and saves it.
 */
using System.Net;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

public sealed class AutomationPolicy
{
    private readonly string _path = Path.Combine(AppPaths.DataDirectory, "automation-policy.json");
    private PolicyDocument _document = new();

    public PolicyDocument Snapshot => _document;

    public AutomationPolicy()
    {
        // A missing, unreadable or invalid file leaves the defaults instead of failing
        // construction.
        try
        {
            if (File.Exists(_path))
            {
                _document = JsonSerializer.Deserialize<PolicyDocument>(File.ReadAllText(_path), DRALALINJson.Options) ?? new();
            }
        }
        catch
        {
            _document = new();
        }
    }

    public void EnsureAllowed(string host, int port, string operation)
    {
        if (_document.AllowedHosts.Any(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase))) return;
        if (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address)) return;
        throw new EngineException("POLICY_APPROVAL_REQUIRED", $"自动化策略未允许目标 {host}:{port}，请先加入白名单：{operation}");
    }

    public async Task<PolicyDocument> UpdateAsync(JsonElement parameters, CancellationToken token)
    {
        var document = DRALALINJson.DeserializeStrict<PolicyDocument>(parameters, "automation policy") ?? throw new EngineException("POLICY_INVALID", "自动化策略无效");
        // Example: 0 becomes 1 and 5000 becomes 1000, and payload limits stay between 1 KiB and 10
        // MiB.
        document.MaxMessagesPerSecond = Math.Clamp(document.MaxMessagesPerSecond, 1, 1000);
        document.MaxPayloadBytes = Math.Clamp(document.MaxPayloadBytes, 1024, 10485760);
        // The new policy takes effect before the write, so it stays active even if saving fails.
        _document = document;
        Directory.CreateDirectory(AppPaths.DataDirectory);
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(document, new JsonSerializerOptions(DRALALINJson.Options) { WriteIndented = true }), token);
        return document;
    }
}

public sealed class PolicyDocument
{
    public List<string> AllowedHosts { get; set; } = new();
    public int MaxMessagesPerSecond { get; set; } = 100;
    public int MaxPayloadBytes { get; set; } = 1024 * 1024;
    public bool AllowUdpBroadcast { get; set; }
    public int MaxJt808TerminalsWithoutApproval { get; set; } = 1000;
}
