using System.Net.Sockets;
using System.Collections.Concurrent;

namespace DRALALIN.Engine;

/// <summary>Engine 环境变量，兼容旧版前缀。</summary>
public static class DRALALINEnvironment
{
    private const string SoldebexPrefix = "SOLDEBEX_DRALALIN_";
    private const string ProductPrefix = "DRALALIN_";
    private static readonly string LegacySoldebexPrefix = "SOLDEBEX_LINKPILOT_";
    private static readonly string LegacyProductPrefix = "LINKPILOT_";

    public static string? Get(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (!string.IsNullOrWhiteSpace(value)) return value;
        // SOLDEBEX_DRALALIN_X falls back to SOLDEBEX_LINKPILOT_X, and DRALALIN_X falls back to
        // LINKPILOT_X. Other names have no fallback. The legacy value is returned even if blank.
        var legacyName = name.StartsWith(SoldebexPrefix, StringComparison.Ordinal) ? LegacySoldebexPrefix + name[SoldebexPrefix.Length..] :
            name.StartsWith(ProductPrefix, StringComparison.Ordinal) ? LegacyProductPrefix + name[ProductPrefix.Length..] : null;
        return legacyName is null ? null : Environment.GetEnvironmentVariable(legacyName);
    }
}
