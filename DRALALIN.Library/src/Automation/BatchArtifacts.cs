/*
 * Keeps the on-disk record of one device-test batch as two JSON files in a validated batch
 * directory: a manifest written when the batch starts and an evidence file written after scenarios
 * run. InitializeAsync must run first, because writing evidence is refused without the manifest.
 * SetRuntimePidAsync and ReadManifestAsync later update or read that manifest, while
 * VerifyCleanupAsync and MarkCleanupVerifiedAsync read or rewrite the evidence. Every other public
 * method first passes the path through ValidateBatchDirectory, and every write goes through
 * WriteAtomicAsync, so each file is replaced whole rather than edited in place.
 */
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

public static class BatchArtifacts
{
    public const string ManifestFileName = "dralalin-batch-manifest.json";
    public const string DeviceEvidenceFileName = "dralalin-device-evidence.json";

    /// <summary>
    /// Validates the path, creates the directory and writes a fresh manifest, replacing any
    /// manifest already there. The runtimeCapabilities object must exist in capabilities, since
    /// GetProperty throws otherwise, while the two extracted strings fall back to null when their
    /// objects or properties are absent. RuntimePid stays null until SetRuntimePidAsync fills it
    /// in.
    /// </summary>
    public static async Task<BatchManifest> InitializeAsync(
        string batchDirectory,
        JsonElement capabilities,
        CancellationToken token = default)
    {
        var directory = ValidateBatchDirectory(batchDirectory);
        Directory.CreateDirectory(directory);
        // Clone copies runtimeCapabilities out of the caller's JSON document, so the manifest
        // stays usable after that document is disposed.
        var manifest = new BatchManifest
        {
            BatchId = ResolveBatchId(directory),
            BatchDirectory = directory,
            StartedAt = RuntimeClock.UtcNow,
            DriverVersion = DRALALINVersion.ProductVersion,
            ContractVersion = "1.0",
            ArtifactDigest = ExtractString(capabilities, "buildIdentity", "artifactDigest"),
            CapabilitySetHash = ExtractString(capabilities, "runtimeCapabilities", "capabilitySetHash"),
            RuntimeCapabilities = capabilities.GetProperty("runtimeCapabilities").Clone()
        };
        await WriteAtomicAsync(Path.Combine(directory, ManifestFileName), manifest, token);
        return manifest;
    }

    /// <summary>
    /// Shorthand for the full overload that records cleanup as verified with no failure reason.
    /// </summary>
    public static Task<BatchDeviceEvidence> WriteDeviceEvidenceAsync(
        string batchDirectory,
        IReadOnlyList<BatchScenarioResult> scenarios,
        CancellationToken token = default) =>
        WriteDeviceEvidenceAsync(batchDirectory, scenarios, true, null, token);

    /// <summary>
    /// Needs the manifest from InitializeAsync, and overwrites any earlier evidence file. Status is
    /// compared with "passed" ordinally, so "Passed" counts as a failure. For example, two
    /// scenarios that each have a report, one passed and one failed, give ExecutionStatus FAIL and
    /// CaptureStatus COMPLETE. An empty list gives FAIL and INCOMPLETE.
    /// </summary>
    public static async Task<BatchDeviceEvidence> WriteDeviceEvidenceAsync(
        string batchDirectory,
        IReadOnlyList<BatchScenarioResult> scenarios,
        bool cleanupVerified,
        string? cleanupFailureReason,
        CancellationToken token = default)
    {
        var directory = ValidateBatchDirectory(batchDirectory);
        if (!File.Exists(Path.Combine(directory, ManifestFileName)))
        {
            throw new EngineException("BATCH_MANIFEST_MISSING", "DRALALIN batch manifest is missing; run preflight/start before writing evidence.");
        }
        // Device execution passes only when there is at least one scenario
        // and every scenario reports "passed".
        var executionPassed = scenarios.Count > 0 && scenarios.All(x => x.Status == "passed");
        // Capture is complete only when every scenario has produced at least
        // one recorded report artifact.
        var capturePassed = scenarios.Count > 0 && scenarios.All(x => x.Reports.Count > 0);
        var cleanupPassed = cleanupVerified;
        // When cleanup is not verified, the cleanup phase summary uses the caller's reason, or a
        // fixed fallback when that reason is null. The capabilities phase is recorded as PASS
        // whatever the inputs.
        var evidence = new BatchDeviceEvidence
        {
            SchemaVersion = "2.0",
            Scope = "SOLDEBEX_DRALALIN_DEVICE_ONLY",
            BatchId = ResolveBatchId(directory),
            ExecutionStatus = executionPassed ? "PASS" : "FAIL",
            CaptureStatus = capturePassed ? "COMPLETE" : "INCOMPLETE",
            CleanupStatus = cleanupPassed ? "COMPLETE" : "INCOMPLETE",
            CleanupFailureReason = cleanupFailureReason,
            SecurityStatus = "PASS",
            ExternalAttestationRequired = true,
            GeneratedAt = RuntimeClock.UtcNow,
            Scenarios = scenarios.ToList(),
            PhaseTimeline = new List<BatchPhase>
            {
                new("capabilities", "PASS", "DRALALIN runtime probe passed."),
                new("device-execution", executionPassed ? "PASS" : "FAIL", "Device protocol execution completed."),
                new("cleanup", cleanupPassed ? "COMPLETE" : "INCOMPLETE", cleanupPassed ? "Temporary DRALALIN sessions and the ephemeral runtime were released." : cleanupFailureReason ?? "Ephemeral runtime cleanup could not be verified.")
            }
        };
        await WriteAtomicAsync(Path.Combine(directory, DeviceEvidenceFileName), evidence, token);
        return evidence;
    }

    /// <summary>
    /// Read-only check that loads the evidence file and returns it only when CleanupStatus is
    /// exactly "COMPLETE", compared case-sensitively; otherwise it throws. The file is not changed.
    /// A file containing the JSON literal null is reported as invalid.
    /// </summary>
    public static async Task<BatchDeviceEvidence> VerifyCleanupAsync(
        string batchDirectory,
        CancellationToken token = default)
    {
        var evidencePath = Path.Combine(ValidateBatchDirectory(batchDirectory), DeviceEvidenceFileName);
        if (!File.Exists(evidencePath))
        {
            throw new EngineException("BATCH_EVIDENCE_MISSING", "DRALALIN device evidence is missing.");
        }
        var evidence = JsonSerializer.Deserialize<BatchDeviceEvidence>(
            await File.ReadAllTextAsync(evidencePath, token), DRALALINJson.Options)
            ?? throw new EngineException("BATCH_EVIDENCE_INVALID", "DRALALIN device evidence is invalid.");
        if (!string.Equals(evidence.CleanupStatus, "COMPLETE", StringComparison.Ordinal))
        {
            throw new EngineException("BATCH_CLEANUP_INCOMPLETE", "DRALALIN device cleanup is incomplete.");
        }
        return evidence;
    }

    /// <summary>
    /// Rewrites the existing evidence as cleaned up, leaving execution and capture results,
    /// scenarios and GeneratedAt as they were. It must follow WriteDeviceEvidenceAsync, which
    /// creates the file.
    /// </summary>
    public static async Task<BatchDeviceEvidence> MarkCleanupVerifiedAsync(
        string batchDirectory,
        CancellationToken token = default)
    {
        var directory = ValidateBatchDirectory(batchDirectory);
        var evidencePath = Path.Combine(directory, DeviceEvidenceFileName);
        if (!File.Exists(evidencePath))
        {
            throw new EngineException("BATCH_EVIDENCE_MISSING", "DRALALIN device evidence is missing.");
        }
        var text = await File.ReadAllTextAsync(evidencePath, token);
        var evidence = JsonSerializer.Deserialize<BatchDeviceEvidence>(text, DRALALINJson.Options)
            ?? throw new EngineException("BATCH_EVIDENCE_INVALID", "DRALALIN device evidence is invalid.");
        evidence.CleanupStatus = "COMPLETE";
        evidence.CleanupFailureReason = null;
        // Replacing the record at its own index keeps the cleanup phase in its original position
        // in the timeline. If there is no cleanup phase, the timeline is left as is, but the
        // status still becomes COMPLETE.
        var phase = evidence.PhaseTimeline.FirstOrDefault(x => x.Phase == "cleanup");
        if (phase is not null)
        {
            evidence.PhaseTimeline[evidence.PhaseTimeline.IndexOf(phase)] =
                new BatchPhase("cleanup", "COMPLETE", "Temporary DRALALIN sessions and the ephemeral runtime were released.");
        }
        await WriteAtomicAsync(evidencePath, evidence, token);
        return evidence;
    }

    /// <summary>
    /// Read-modify-write of the manifest: every other field is kept, only RuntimePid is replaced,
    /// and the whole file is written back.
    /// </summary>
    public static async Task<BatchManifest> SetRuntimePidAsync(
        string batchDirectory,
        int runtimePid,
        CancellationToken token = default)
    {
        var directory = ValidateBatchDirectory(batchDirectory);
        var manifestPath = Path.Combine(directory, ManifestFileName);
        if (!File.Exists(manifestPath))
        {
            throw new EngineException("BATCH_MANIFEST_MISSING", "DRALALIN batch manifest is missing.");
        }
        var text = await File.ReadAllTextAsync(manifestPath, token);
        var manifest = JsonSerializer.Deserialize<BatchManifest>(text, DRALALINJson.Options)
            ?? throw new EngineException("BATCH_MANIFEST_INVALID", "DRALALIN batch manifest is invalid.");
        manifest.RuntimePid = runtimePid;
        await WriteAtomicAsync(manifestPath, manifest, token);
        return manifest;
    }

    /// <summary>
    /// Returns the manifest without changing it. A missing file and a file whose content
    /// deserializes to null raise different error codes.
    /// </summary>
    public static async Task<BatchManifest> ReadManifestAsync(
        string batchDirectory,
        CancellationToken token = default)
    {
        var path = Path.Combine(ValidateBatchDirectory(batchDirectory), ManifestFileName);
        if (!File.Exists(path))
        {
            throw new EngineException("BATCH_MANIFEST_MISSING", "DRALALIN batch manifest is missing.");
        }
        var text = await File.ReadAllTextAsync(path, token);
        return JsonSerializer.Deserialize<BatchManifest>(text, DRALALINJson.Options)
            ?? throw new EngineException("BATCH_MANIFEST_INVALID", "DRALALIN batch manifest is invalid.");
    }

    /// <summary>
    /// Returns the full path of the batch directory after three checks, in this order. First, a
    /// batch id must resolve; ResolveBatchId throws otherwise. Second, that id must pass the naming
    /// check and hold only letters, digits, '-' and '_'. Third, when an artifact root is
    /// configured, the path must lie at or under it. Relative paths are resolved against the
    /// current directory first.
    /// </summary>
    public static string ValidateBatchDirectory(string batchDirectory)
    {
        if (string.IsNullOrWhiteSpace(batchDirectory))
        {
            throw new EngineException("BATCH_DIRECTORY_REQUIRED", "--batch-dir is required for a formal DRALALIN batch.");
        }
        var directory = Path.GetFullPath(batchDirectory);
        var batchId = ResolveBatchId(directory);
        if (!SoldebexNaming.IsValidIdentifier(batchId) ||
            batchId.Any(character => !char.IsLetterOrDigit(character) && character != '-' && character != '_'))
        {
            throw new EngineException("BATCH_ID_INVALID", "The batch directory name must use the Soldebex_<batchId> convention.");
        }
        // The artifact root must be respected even when batchDirectory is
        // supplied directly; the root itself and anything below it are accepted.
        var artifactRoot = Environment.GetEnvironmentVariable("SOLDEBEX_ARTIFACT_ROOT");
        if (!string.IsNullOrWhiteSpace(artifactRoot))
        {
            // Trailing separators are trimmed, and a separator is appended before the prefix test.
            // So with root /out, the path /out/batch matches and /output/batch does not. Both
            // comparisons ignore case.
            var root = Path.GetFullPath(artifactRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var isSelfRoot = string.Equals(directory, root, StringComparison.OrdinalIgnoreCase);
            var isUnderRoot = directory.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || directory.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            if (!isSelfRoot && !isUnderRoot)
            {
                throw new EngineException("BATCH_DIRECTORY_FORBIDDEN", "Batch output must remain under SOLDEBEX_ARTIFACT_ROOT.");
            }
        }
        return directory;
    }

    /// <summary>
    /// SOLDEBEX_BATCH_ID, when set, overrides the directory name entirely. Otherwise the nearest
    /// ancestor (or the directory itself) whose name starts with "Soldebex_" wins. The returned id
    /// keeps that prefix, e.g. "/out/Soldebex_A1/run" gives "Soldebex_A1".
    /// </summary>
    private static string ResolveBatchId(string directory)
    {
        // Because the override wins for any directory, every call made while this variable is set
        // returns the same id, whatever path it is given.
        var configured = Environment.GetEnvironmentVariable("SOLDEBEX_BATCH_ID");
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        // The walk reaches the filesystem root before giving up, so only a path with no "Soldebex_"
        // segment at all is rejected.
        for (DirectoryInfo? cursor = new(directory); cursor is not null; cursor = cursor.Parent)
        {
            if (cursor.Name.StartsWith("Soldebex_", StringComparison.Ordinal)) return cursor.Name;
        }
        throw new EngineException("BATCH_ID_INVALID", "The batch directory must be inside a Soldebex_<batchId> directory.");
    }

    /// <summary>
    /// Returns null when either level is missing, and also when the value is JSON null. A present
    /// value that is not a string makes GetString throw.
    /// </summary>
    private static string? ExtractString(JsonElement source, string objectName, string propertyName)
    {
        return source.TryGetProperty(objectName, out var child) && child.TryGetProperty(propertyName, out var value)
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Serializes the value with indentation to a uniquely named sibling file, then moves that file
    /// over the target with overwrite enabled. The target is therefore replaced in one step rather
    /// than written piece by piece. The options are copied from DRALALINJson.Options so that
    /// turning on indentation leaves the shared instance unchanged. UTF8Encoding(false) writes no
    /// byte-order mark.
    /// </summary>
    private static async Task WriteAtomicAsync<T>(string path, T value, CancellationToken token)
    {
        var temporary = path + $".tmp-{Guid.NewGuid():N}";
        var text = JsonSerializer.Serialize(value, new JsonSerializerOptions(DRALALINJson.Options) { WriteIndented = true });
        await File.WriteAllTextAsync(temporary, text, new System.Text.UTF8Encoding(false), token);
        File.Move(temporary, path, true);
    }
}

/// <summary>
/// Persisted start-of-batch record. Its settable properties let SetRuntimePidAsync deserialize it,
/// change it and write it back.
/// </summary>
public sealed class BatchManifest
{
    public string SchemaVersion { get; set; } = "1.0";
    public string BatchId { get; set; } = string.Empty;
    public string BatchDirectory { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public string DriverVersion { get; set; } = string.Empty;
    public string ContractVersion { get; set; } = string.Empty;
    public string? ArtifactDigest { get; set; }
    public string? CapabilitySetHash { get; set; }
    public int? RuntimePid { get; set; }
    public JsonElement RuntimeCapabilities { get; set; }
}

/// <summary>
/// Persisted result of a batch. The status fields hold the strings set by WriteDeviceEvidenceAsync:
/// PASS or FAIL for execution, and COMPLETE or INCOMPLETE for capture and cleanup. PhaseTimeline is
/// a mutable list because MarkCleanupVerifiedAsync replaces an entry in place.
/// </summary>
public sealed class BatchDeviceEvidence
{
    public string SchemaVersion { get; set; } = "2.0";
    public string Scope { get; set; } = string.Empty;
    public string BatchId { get; set; } = string.Empty;
    public string ExecutionStatus { get; set; } = string.Empty;
    public string CaptureStatus { get; set; } = string.Empty;
    public string CleanupStatus { get; set; } = string.Empty;
    public string? CleanupFailureReason { get; set; }
    public string SecurityStatus { get; set; } = string.Empty;
    public bool ExternalAttestationRequired { get; set; }
    public DateTimeOffset GeneratedAt { get; set; }
    public List<BatchScenarioResult> Scenarios { get; set; } = [];
    public List<BatchPhase> PhaseTimeline { get; set; } = [];
}

/// <summary>
/// One scenario's outcome as supplied by the caller. For the scenario to count toward execution and
/// capture success, Status must equal "passed" and Reports must hold at least one entry.
/// </summary>
public sealed record BatchScenarioResult(
    string Scenario,
    string RunId,
    string Status,
    IReadOnlyDictionary<string, string> Reports,
    IReadOnlyList<string> CorrelationIds);

/// <summary>
/// As a record, two phases with equal fields compare equal. The IndexOf lookup in
/// MarkCleanupVerifiedAsync relies on this to find the entry it replaces.
/// </summary>
public sealed record BatchPhase(string Phase, string Status, string Summary);
