/*
 * Exposes the fixed contract version strings and a build identity for the running assembly, made
 * from assembly attributes, environment overrides and a SHA-256 of the assembly file.
 */
using System.Reflection;
using System.Security.Cryptography;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

public static class DRALALINVersion
{
    public const string EvidenceContractVersion = "3.0";
    public const string CaptureContractVersion = "1.0";
    public const string IntegrationContractVersion = "2026.08.20-1";
    public const string DriverContractVersion = "1.0";

    /// <summary>
    /// Anything after '+' is dropped, so "1.4.0+abc123" yields "1.4.0"; a missing attribute yields
    /// "0.0.0".
    /// </summary>
    public static string ProductVersion =>
        typeof(DRALALINVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";
}

public static class DRALALINBuildIdentity
{
    public static object Get()
    {
        var assembly = typeof(DRALALINBuildIdentity).Assembly;
        // ToDictionary throws if two metadata attributes share a key.
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        return new
        {
            productVersion = DRALALINVersion.ProductVersion,
            contractVersion = "1.0",
            informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            assemblyVersion = assembly.GetName().Version?.ToString(),
            sourceBackupManifestSha256 = metadata.GetValueOrDefault("SourceBackupManifestSha256") ?? "unavailable",
            repository = DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_REPOSITORY") ?? "DRALALIN",
            artifactDigest = ResolveArtifactDigest(assembly)
        };
    }

    /// <summary>
    /// An environment value wins; otherwise the assembly file is hashed, and "unavailable" is
    /// returned when Location is empty (as for assemblies loaded from memory) or the file is gone.
    /// </summary>
    private static string ResolveArtifactDigest(Assembly assembly)
    {
        var configured = DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_ARTIFACT_DIGEST");
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        var location = assembly.Location;
        if (string.IsNullOrWhiteSpace(location) || !File.Exists(location)) return "unavailable";
        using var stream = File.OpenRead(location);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
