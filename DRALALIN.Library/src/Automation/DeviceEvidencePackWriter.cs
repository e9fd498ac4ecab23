/*
 * Keeps one agent's evidence directory on disk and can undo an interrupted change to it. An
 * instance loads the manifest, command envelopes and crash records when it is built.
 * BeginCommitAsync then takes the directory lock, rolls back any leftovers, backs up the
 * rewritable files and passes lock and transaction to an EvidencePackCommit. The write methods
 * take no lock of their own, and each one ends in WriteFileAsync, which writes atomically and
 * saves the manifest again, so the in-memory manifest, counter and command list follow the disk.
 * Static members recover or verify a pack from its directory alone and build redacted report views
 * of frames and state reports.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

/// <summary>
/// Evidence pack of one device agent, under evidenceRoot/batchId/scenarioId/agentId:
/// capture-contract.json (the contract bytes), runtime-ownership.json, state/checkpoint.json,
/// commands/NNNN-operation.json (one envelope per command), command-log.jsonl (one line per
/// command with its lease snapshot), lease.json, payloads/, diagnostics/ and
/// artifact-manifest.json, which lists the SHA-256 of every other file. Every change happens
/// inside a commit: the commit lock is held in .commit/commit.lock, and .commit/tx-*/ keeps a
/// copy of the files a commit rewrites, so an interrupted commit can be rolled back to the last
/// completed generation. Everything written passes through EvidenceRedactor; only the run context
/// and a checkpoint's session definition are kept verbatim, because recovery re-hashes the one and
/// rebuilds the session from the other.
/// </summary>
public sealed class DeviceEvidencePackWriter
{
    private const string ManifestFile = "artifact-manifest.json";
    private const string CheckpointFile = "state/checkpoint.json";
    private const string CommandLogFile = "command-log.jsonl";
    private const string LeaseFile = "lease.json";
    private const string OwnershipFile = "runtime-ownership.json";
    private const string ContractFile = "capture-contract.json";
    private const string ShutdownVerificationFile = "runtime-shutdown-verification.json";
    private const string CommitDirectory = ".commit";
    private const string TransactionFile = "transaction.json";
    /// <summary>
    /// Only these five files are rewritten in place, so only they are backed up and restored.
    /// Commands, payloads and diagnostics each get a new numbered name, and the contract is written
    /// only while it is absent. A rollback removes any of those that the restored manifest does not
    /// list.
    /// </summary>
    private static readonly string[] MutableFiles = [ManifestFile, CheckpointFile, CommandLogFile, LeaseFile, OwnershipFile];
    /// <summary>
    /// Copy of the strict options with indentation. It is used for whole files but not for
    /// command-log lines, which must stay on one line each.
    /// </summary>
    private static readonly JsonSerializerOptions FileOptions = new(DeviceAgentJson.StrictOptions) { WriteIndented = true };

    private readonly string _agentId;
    private readonly DeviceRunContext _runContext;
    /// <summary>
    /// Copied into every manifest save, together with the contract digest, by WriteFileAsync.
    /// </summary>
    private readonly string _contextSha256;
    private readonly string _contractPath;
    private readonly string _contractSha256;
    private readonly JsonObject _ownershipSnapshot;
    /// <summary>
    /// Envelopes as they were written to disk: redacted, with the run context kept. Filled by Load
    /// and by AppendCommandAsync.
    /// </summary>
    private readonly List<DeviceAgentEnvelope> _commands = new();
    /// <summary>
    /// Crash records, either anonymous objects from RecordRuntimeCrash or JsonElement clones read
    /// back from lease.json. The whole list is rewritten with every lease write.
    /// </summary>
    private readonly List<object> _runtimeCrashes = new();
    /// <summary>
    /// In-memory copy of artifact-manifest.json. It is saved after every file write, so its
    /// Generation bump in BeginCommitAsync reaches disk with the first write of the commit.
    /// </summary>
    private PackManifest _manifest;
    /// <summary>
    /// Last number used for commands, payloads and diagnostics. Load rebuilds it from file names
    /// rather than storing it.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// Makes the ownership record be written once per loaded state. Load resets it, so the first
    /// commit after a reload writes it again.
    /// </summary>
    private bool _ownershipWritten;

    public DeviceEvidencePackWriter(string evidenceRoot, string agentId, DeviceRunContext runContext, string contextSha256, string contractPath, string contractSha256, JsonObject ownershipSnapshot)
    {
        _agentId = agentId;
        _runContext = runContext;
        _contextSha256 = contextSha256;
        _contractPath = contractPath;
        _contractSha256 = contractSha256;
        _ownershipSnapshot = ownershipSnapshot;
        // For example evidenceRoot/B1/S1/agent-1. The root is made absolute once here, and Resolve
        // then keeps every relative path below it.
        RootDirectory = Path.Combine(Path.GetFullPath(evidenceRoot), runContext.BatchId, runContext.ScenarioId, agentId);
        _manifest = new PackManifest();
        // Takes no lock. It reads whatever state is on disk so numbering and the command list
        // continue from an existing pack. An interrupted commit is handled by the rollback in
        // BeginCommitAsync.
        Load();
    }

    public string RootDirectory { get; }

    /// <summary>
    /// Returns an array copy, so a caller that is enumerating is not affected by later appends.
    /// </summary>
    public IEnumerable<DeviceAgentEnvelope> ExistingCommands => _commands.ToArray();

    public async Task<EvidencePackCommit> BeginCommitAsync(string operation, string requestId, string requestSha256, CancellationToken token)
    {
        // The directory must exist before AcquireLockAsync can create .commit inside it.
        Directory.CreateDirectory(RootDirectory);
        var commitLock = await AcquireLockAsync(RootDirectory, token);
        try
        {
            // A transaction left behind by an earlier failure is rolled back before a new one
            // starts, so each commit begins from a completed generation.
            if (await RollBackTransactionsAsync(RootDirectory, token) is not null)
            {
                // The rollback changed files on disk, so the cached manifest, counter, commands
                // and crash records are read again before the backup is taken.
                Load();
            }
            // The name is "tx-" followed by 32 hex digits of a GUID. Rollback walks these
            // directories in ordinal name order.
            var transaction = Path.Combine(RootDirectory, CommitDirectory, "tx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(transaction, "backup"));
            foreach (var relative in MutableFiles)
            {
                var source = Resolve(RootDirectory, relative);
                // A file that does not exist yet is left out of the backup. Rollback reads that
                // absence as "delete the file", so files created by a first commit also disappear.
                if (!File.Exists(source)) continue;
                var backup = Resolve(Path.Combine(transaction, "backup"), relative);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Copy(source, backup, overwrite: true);
            }
            // The descriptor is written last: a transaction directory without it was never
            // started, and recovery simply removes it.
            await WriteAtomicAsync(Path.Combine(transaction, TransactionFile), JsonSerializer.SerializeToUtf8Bytes(new TransactionRecord
            {
                AgentId = _agentId,
                Operation = operation,
                RequestId = requestId,
                RequestSha256 = requestSha256,
                Idempotent = DeviceAgentOperations.IsIdempotent(operation),
                StartedAt = RuntimeClock.LocalNow
            }, FileOptions), token);
            // Counts one generation per commit, whether or not the commit writes anything later.
            _manifest.Generation++;
            // The contract is copied only into a pack that has none yet, and it is not backed up.
            // If the first commit rolls back, the unlisted contract file is deleted and the next
            // commit copies it again.
            if (!File.Exists(Resolve(RootDirectory, ContractFile)))
            {
                var contractBytes = await File.ReadAllBytesAsync(_contractPath, token);
                await WriteFileAsync(ContractFile, contractBytes, token);
            }
            if (!_ownershipWritten)
            {
                await WriteJsonAsync(OwnershipFile, new
                {
                    evidenceContractVersion = "3.0",
                    agentId = _agentId,
                    runtimePid = Environment.ProcessId,
                    runtimePipe = Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_PIPE") ?? "DRALALIN.Runtime.v1",
                    recordedAt = RuntimeClock.LocalNow,
                    runtime = EvidenceRedactor.RedactElement(JsonSerializer.SerializeToElement(_ownershipSnapshot))
                }, token);
                _ownershipWritten = true;
            }
            // From here the returned commit holds the lock. The catch below releases it only when
            // setup fails, so a failed start never leaves the pack locked.
            return new EvidencePackCommit(transaction, commitLock);
        }
        catch
        {
            commitLock.Dispose();
            throw;
        }
    }

    public async Task<string> WritePayloadAsync(string kind, string operation, byte[] payload, string? format, object metadata, CancellationToken token)
    {
        // A payload that looks sensitive keeps only its digest, length and a redacted text form.
        var sensitive = EvidenceRedactor.ContainsSensitive(payload);
        // One counter numbers commands, payloads and diagnostics. Example: sequence 7, kind
        // "response" and operation "read.state" give "payloads/0007-response-read_state.json".
        var relative = $"payloads/{NextSequence():D4}-{SafeName(kind)}-{SafeName(operation)}.json";
        await WriteJsonAsync(relative, new
        {
            evidenceContractVersion = "3.0",
            agentId = _agentId,
            kind,
            operation,
            format = format ?? "Text",
            byteLength = payload.Length,
            sha256 = Sha256(payload),
            sensitive,
            payloadBase64 = sensitive ? null : Convert.ToBase64String(payload),
            redactedText = sensitive ? EvidenceRedactor.RedactString(Encoding.UTF8.GetString(payload)) : null,
            recordedAt = RuntimeClock.LocalNow,
            metadata = EvidenceRedactor.RedactObject(metadata)
        }, token);
        // The relative path is returned so the caller can refer to this file from other evidence.
        return relative;
    }

    public async Task<string> WriteDiagnosticAsync(string kind, object diagnostic, CancellationToken token)
    {
        // Example: sequence 9 and kind "socket error" give "diagnostics/0009-socket_error.json".
        var relative = $"diagnostics/{NextSequence():D4}-{SafeName(kind)}.json";
        await WriteJsonAsync(relative, new
        {
            evidenceContractVersion = "3.0",
            agentId = _agentId,
            kind,
            recordedAt = RuntimeClock.LocalNow,
            diagnostic = EvidenceRedactor.RedactObject(diagnostic)
        }, token);
        return relative;
    }

    public async Task WriteCheckpointAsync(DeviceAgentCheckpoint checkpoint, CancellationToken token)
    {
        // Overwrites the single checkpoint file. The run context and session definition are kept
        // unredacted so recovery can rebuild the session.
        await WriteFileAsync(CheckpointFile, SerializeKeepingContext(checkpoint, checkpoint.RunContext, checkpoint.SessionDefinition), token);
    }

    public async Task AppendCommandAsync(DeviceAgentEnvelope envelope, AgentLeaseSnapshot lease, CancellationToken token)
    {
        // The envelope, its log line and its file name all share this one number, so the log's
        // sequence matches the file's prefix.
        var sequence = NextSequence();
        var relative = $"commands/{sequence:D4}-{SafeName(envelope.Operation)}.json";
        // These exact bytes are hashed into the log line below and then parsed back into
        // _commands, so all three agree.
        var bytes = SerializeKeepingContext(envelope, envelope.RunContext);
        await WriteFileAsync(relative, bytes, token);
        // StrictOptions (not indented) keep each record on a single line of the JSONL log.
        var line = JsonSerializer.Serialize(new
        {
            sequence,
            requestId = envelope.RequestId,
            requestSha256 = envelope.RequestSha256,
            operation = envelope.Operation,
            status = envelope.Status,
            errorCode = envelope.ErrorCode,
            envelopeFile = relative,
            envelopeSha256 = Sha256(bytes),
            lease = EvidenceRedactor.RedactObject(lease),
            recordedAt = RuntimeClock.LocalNow
        }, DeviceAgentJson.StrictOptions);
        var logPath = Resolve(RootDirectory, CommandLogFile);
        // The log is read and written again as a whole through the atomic write, so the manifest
        // digest covers the full log after each append. Each append therefore costs time in
        // proportion to the log size.
        var existing = File.Exists(logPath) ? await File.ReadAllTextAsync(logPath, token) : string.Empty;
        await WriteFileAsync(CommandLogFile, Encoding.UTF8.GetBytes(existing + line + "\n"), token);
        // Each WriteFileAsync call saves the manifest, so one append saves it three times: after
        // the envelope, the log and the lease.
        await WriteLeaseAsync(lease, token);
        // The in-memory list holds the redacted form read back from disk, the same thing Load
        // would rebuild, rather than the caller's envelope.
        _commands.Add(JsonSerializer.Deserialize<DeviceAgentEnvelope>(bytes, DeviceAgentJson.StrictOptions)!);
    }

    /// <summary>
    /// Rewrites only lease.json, which also carries any crashes recorded since the last lease
    /// write.
    /// </summary>
    public Task RefreshAsync(AgentLeaseSnapshot lease, CancellationToken token) => WriteLeaseAsync(lease, token);

    public void RecordRuntimeCrash(string? code, string reference, int count)
    {
        // Kept in lease.json, which the recovery commit writes next through RefreshAsync.
        _runtimeCrashes.Add(new { code, diagnosticRef = reference, crashCount = count, recordedAt = RuntimeClock.LocalNow });
    }

    /// <summary>
    /// Rebuilds cached state from disk after one of the static recovery methods has rolled this
    /// pack back.
    /// </summary>
    public void ReloadAfterRollback() => Load();

    public static async Task RecoverInterruptedPrepareCommitsAsync(string evidenceRoot, string requestId, string requestSha256, CancellationToken token)
    {
        // Without an agent id, every agent-* directory under every batch and scenario is scanned.
        foreach (var agentDirectory in FindAgentDirectories(evidenceRoot, null))
        {
            var transactions = Path.Combine(agentDirectory, CommitDirectory);
            // Only an open transaction whose descriptor reads as operation "prepare" with this
            // request id counts. An unreadable descriptor reads as null and never matches.
            var pendingPrepare = Directory.Exists(transactions) && Directory.EnumerateFiles(transactions, TransactionFile, SearchOption.AllDirectories)
                .Select(ReadTransaction)
                .Any(record => record is { Operation: "prepare" } && string.Equals(record.RequestId, requestId, StringComparison.Ordinal));
            // Directories without such a transaction are not locked or touched.
            if (!pendingPrepare) continue;
            var commitLock = await AcquireLockAsync(agentDirectory, token);
            try
            {
                // Rolls back every open transaction in the directory, not only the matching
                // prepare.
                await RollBackTransactionsAsync(agentDirectory, token);
            }
            finally
            {
                commitLock.Dispose();
            }
            // A prepare that never completed leaves no committed generation, so its pack goes.
            if (!File.Exists(Path.Combine(agentDirectory, ManifestFile)) && Directory.Exists(agentDirectory))
            {
                // The directory list was built in full before the loop, so deleting a directory
                // here does not disturb the enumeration.
                Directory.Delete(agentDirectory, recursive: true);
            }
        }
    }

    public static async Task<EvidenceCommitRecovery?> RecoverInterruptedCommitAsync(string agentId, string evidenceRoot, CancellationToken token)
    {
        EvidenceCommitRecovery? recovery = null;
        foreach (var agentDirectory in FindAgentDirectories(evidenceRoot, agentId))
        {
            // A directory without .commit has no open or leftover transaction, so it is skipped
            // without taking its lock.
            if (!Directory.Exists(Path.Combine(agentDirectory, CommitDirectory))) continue;
            var commitLock = await AcquireLockAsync(agentDirectory, token);
            try
            {
                // The result from the last directory that rolled something back wins. The "??
                // recovery" keeps an earlier result when a later directory had nothing to undo.
                recovery = await RollBackTransactionsAsync(agentDirectory, token) ?? recovery;
            }
            finally
            {
                commitLock.Dispose();
            }
        }
        return recovery;
    }

    /// <summary>
    /// Checks the last completed generation of a pack: every file the manifest lists is present
    /// with its digest, and no other file is. While a commit is open, that generation is the one
    /// its transaction saved, so files of the open commit are not counted against the pack.
    /// </summary>
    public static async Task<IReadOnlyList<string>> VerifyIntegrityAsync(string directory, CancellationToken token)
    {
        var errors = new List<string>();
        var transactionsRoot = Path.Combine(directory, CommitDirectory);
        // An open commit is a transaction that has its descriptor but no commit.complete marker.
        // Only the first one found is used.
        var openBackup = Directory.Exists(transactionsRoot)
            ? Directory.EnumerateDirectories(transactionsRoot, "tx-*")
                .Where(transaction => File.Exists(Path.Combine(transaction, TransactionFile)) && !File.Exists(Path.Combine(transaction, "commit.complete")))
                .Select(transaction => Path.Combine(transaction, "backup"))
                .FirstOrDefault()
            : null;
        // A pack whose first commit is still open has no completed generation to check yet.
        if (openBackup is not null && !File.Exists(Path.Combine(openBackup, ManifestFile)))
        {
            // An empty error list means the check passed.
            return errors;
        }
        // While a commit is open, the five mutable files are read from its backup and all other
        // files from the pack itself. Example: lease.json is read from tx-…/backup/lease.json,
        // while commands/0003-prepare.json is read from the pack.
        string Current(string relative) => openBackup is not null && MutableFiles.Contains(relative)
            ? Resolve(openBackup, relative)
            : Resolve(directory, relative);
        var manifestPath = Current(ManifestFile);
        if (!File.Exists(manifestPath))
        {
            errors.Add(ManifestFile + " is missing.");
            return errors;
        }
        PackManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<PackManifest>(await File.ReadAllBytesAsync(manifestPath, token), DeviceAgentJson.StrictOptions);
        }
        catch (JsonException error)
        {
            errors.Add(ManifestFile + " is malformed: " + error.Message);
            return errors;
        }
        if (manifest is null)
        {
            errors.Add(ManifestFile + " is empty.");
            return errors;
        }
        // The pack digest covers only the file entries, so changes to identity fields or the
        // generation are not caught here. A mismatch is reported, and the files are still checked
        // one by one.
        if (!string.Equals(manifest.PackSha256, manifest.ComputePackSha256(), StringComparison.Ordinal))
        {
            errors.Add(ManifestFile + " packSha256 does not match its entries.");
        }
        // The manifest never lists itself, so it is added here to keep it from being reported as
        // unlisted.
        var listed = new HashSet<string>(StringComparer.Ordinal) { ManifestFile };
        foreach (var entry in manifest.Files)
        {
            listed.Add(entry.Path);
            string path;
            // Resolve throws for an entry whose path leaves the pack. Such an entry is reported as
            // an error and the check moves on.
            try { path = Current(entry.Path); }
            catch (EngineException error) { errors.Add(error.Message); continue; }
            if (!File.Exists(path))
            {
                errors.Add("Missing evidence file: " + entry.Path + ".");
                continue;
            }
            var bytes = await File.ReadAllBytesAsync(path, token);
            if (bytes.Length != entry.ByteLength || !string.Equals(Sha256(bytes), entry.Sha256, StringComparison.Ordinal))
            {
                errors.Add("Evidence file was modified: " + entry.Path + ".");
            }
        }
        // During an open commit its new files are not yet listed, so the unlisted-file check runs
        // only when no commit is open.
        if (openBackup is null)
        {
            foreach (var file in EnumeratePackFiles(directory))
            {
                if (!listed.Contains(file)) errors.Add("Unlisted evidence file: " + file + ".");
            }
        }
        return errors;
    }

    /// <summary>
    /// Report view of one logged frame: identity, length and digest of the raw bytes, and a
    /// redacted preview. A frame that looks sensitive keeps only its length and digest.
    /// </summary>
    public static object DescribeFrame(LogRecord frame)
    {
        // A frame without a payload is described as zero bytes, with the digest of empty input.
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
            sha256 = Sha256(bytes),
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
        // The length and digest are computed from the unredacted payload, so they match what was
        // sent even though only the redacted text is shown.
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
            payloadSha256 = Sha256(payload),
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
    /// <summary>
    /// Records, after the Runtime Host has exited, that its process is gone. The record joins the
    /// pack's manifest when the directory is an evidence pack.
    /// </summary>
    public static async Task WriteRuntimeShutdownVerificationAsync(string directory, int runtimeProcessId, CancellationToken token)
    {
        // Starts as true, so a PID that cannot be found or looked up counts as exited. Only a
        // process that is found and still running fails the check.
        var exited = true;
        try
        {
            using var process = Process.GetProcessById(runtimeProcessId);
            exited = process.HasExited;
        }
        catch (ArgumentException)
        {
            // No process has this PID any more.
        }
        catch (InvalidOperationException)
        {
        }
        if (!exited)
        {
            // Nothing is written when the check fails.
            throw new EngineException("RUNTIME_SHUTDOWN_NOT_VERIFIED", $"Runtime Host PID {runtimeProcessId} is still running.");
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            evidenceContractVersion = "3.0",
            runtimePid = runtimeProcessId,
            exited = true,
            verifierPid = Environment.ProcessId,
            verifiedAt = RuntimeClock.LocalNow
        }, FileOptions);
        var manifestPath = Path.Combine(directory, ManifestFile);
        // Without a manifest the directory is not treated as a pack. The record is written alone,
        // with no lock and no manifest entry.
        if (!File.Exists(manifestPath))
        {
            await WriteAtomicAsync(Path.Combine(directory, ShutdownVerificationFile), bytes, token);
            return;
        }
        var commitLock = await AcquireLockAsync(directory, token);
        try
        {
            // The manifest is read inside the lock, so a commit that finished while waiting is not
            // overwritten with stale entries.
            var manifest = JsonSerializer.Deserialize<PackManifest>(await File.ReadAllBytesAsync(manifestPath, token), DeviceAgentJson.StrictOptions)
                           ?? throw new EngineException("ARTIFACT_INTEGRITY_FAILURE", ManifestFile + " is empty.");
            await WriteAtomicAsync(Path.Combine(directory, ShutdownVerificationFile), bytes, token);
            // The record joins the manifest without a generation bump or transaction backup, so a
            // later rollback would treat it as unlisted if it was not already in the backed-up
            // manifest.
            manifest.Set(ShutdownVerificationFile, bytes);
            await SaveManifestAsync(directory, manifest, token);
        }
        finally
        {
            commitLock.Dispose();
        }
    }

    private async Task WriteLeaseAsync(AgentLeaseSnapshot lease, CancellationToken token)
    {
        // Each lease write repeats every crash recorded so far. This is how RecordRuntimeCrash
        // entries reach the disk.
        await WriteJsonAsync(LeaseFile, new
        {
            evidenceContractVersion = "3.0",
            agentId = _agentId,
            lease = EvidenceRedactor.RedactObject(lease),
            runtimeCrashes = _runtimeCrashes,
            updatedAt = RuntimeClock.LocalNow
        }, token);
    }

    private Task WriteJsonAsync(string relative, object value, CancellationToken token)
        => WriteFileAsync(relative, JsonSerializer.SerializeToUtf8Bytes(value, FileOptions), token);

    private async Task WriteFileAsync(string relative, byte[] bytes, CancellationToken token)
    {
        // Resolve rejects a relative path that would leave the pack root before anything is
        // written.
        var path = Resolve(RootDirectory, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is written first and listed second. If a crash falls between them, an unlisted
        // file is left behind, which rollback deletes and verification reports.
        await WriteAtomicAsync(path, bytes, token);
        _manifest.AgentId = _agentId;
        _manifest.BatchId = _runContext.BatchId;
        _manifest.ScenarioId = _runContext.ScenarioId;
        _manifest.ContextSha256 = _contextSha256;
        _manifest.CaptureContractSha256 = _contractSha256;
        // Replaces any earlier entry for the same path, so rewriting lease.json keeps one entry
        // with the latest digest.
        _manifest.Set(relative, bytes);
        await SaveManifestAsync(RootDirectory, _manifest, token);
    }

    private static byte[] SerializeKeepingContext(object value, DeviceRunContext context, SessionDefinition? definition = null)
    {
        // The whole value is redacted first. The context and definition are then put back
        // unredacted under the keys runContext and sessionDefinition.
        var node = JsonSerializer.SerializeToNode(EvidenceRedactor.RedactObject(value), DeviceAgentJson.StrictOptions)!.AsObject();
        node["runContext"] = JsonSerializer.SerializeToNode(context, DeviceAgentJson.StrictOptions);
        if (definition is not null)
        {
            // Recovery reads the password again from passwordEnvironmentVariable.
            var kept = JsonSerializer.SerializeToNode(definition, DeviceAgentJson.StrictOptions)!.AsObject();
            // Only the property named "password" is dropped. Every other field of the definition
            // is kept as it is.
            kept.Remove("password");
            node["sessionDefinition"] = kept;
        }
        return JsonSerializer.SerializeToUtf8Bytes(node, FileOptions);
    }

    private void Load()
    {
        _commands.Clear();
        _runtimeCrashes.Clear();
        var manifestPath = Path.Combine(RootDirectory, ManifestFile);
        // A pack without a manifest starts empty, at sequence 0 and generation 0.
        _manifest = File.Exists(manifestPath)
            ? JsonSerializer.Deserialize<PackManifest>(File.ReadAllBytes(manifestPath), DeviceAgentJson.StrictOptions) ?? new PackManifest()
            : new PackManifest();
        _sequence = LastSequence(_manifest);
        // A rolled-back commit may have taken the ownership record with it.
        _ownershipWritten = false;
        // The four-digit zero padding makes ordinal path order follow the sequence, for example
        // 0009 before 0010. Listed command files that are missing on disk are skipped.
        foreach (var entry in _manifest.Files
                     .Where(entry => entry.Path.StartsWith("commands/", StringComparison.Ordinal))
                     .OrderBy(entry => entry.Path, StringComparer.Ordinal))
        {
            var path = Resolve(RootDirectory, entry.Path);
            if (File.Exists(path))
            {
                _commands.Add(JsonSerializer.Deserialize<DeviceAgentEnvelope>(File.ReadAllBytes(path), DeviceAgentJson.StrictOptions)!);
            }
        }
        var leasePath = Path.Combine(RootDirectory, LeaseFile);
        if (File.Exists(leasePath))
        {
            // Each element is cloned because the JsonDocument is disposed at the end of this
            // block.
            using var lease = JsonDocument.Parse(File.ReadAllBytes(leasePath));
            if (lease.RootElement.TryGetProperty("runtimeCrashes", out var crashes) && crashes.ValueKind == JsonValueKind.Array)
            {
                _runtimeCrashes.AddRange(crashes.EnumerateArray().Select(item => (object)item.Clone()));
            }
        }
    }

    /// <summary>
    /// Pre-increment: after a load whose highest prefix is 12, the next file is numbered 13.
    /// </summary>
    private int NextSequence() => ++_sequence;

    /// <summary>
    /// Commands, payloads and diagnostics are numbered in one sequence, written as the file
    /// name's leading digits.
    /// </summary>
    private static int LastSequence(PackManifest manifest)
        => manifest.Files
            .Select(entry => Path.GetFileName(entry.Path).Split('-')[0])
            .Select(prefix => int.TryParse(prefix, out var value) ? value : 0)
            .DefaultIfEmpty(0)
            .Max();

    private static async Task<EvidenceCommitRecovery?> RollBackTransactionsAsync(string agentDirectory, CancellationToken token)
    {
        var transactionsRoot = Path.Combine(agentDirectory, CommitDirectory);
        if (!Directory.Exists(transactionsRoot)) return null;
        EvidenceCommitRecovery? recovery = null;
        // The list is built in full up front because transaction directories are deleted inside
        // the loop.
        foreach (var transaction in Directory.EnumerateDirectories(transactionsRoot, "tx-*").OrderBy(value => value, StringComparer.Ordinal).ToList())
        {
            // A descriptor that is missing, unreadable or malformed reads as null.
            var record = ReadTransaction(Path.Combine(transaction, TransactionFile));
            // Never started, or finished with only its cleanup interrupted: nothing to undo.
            if (record is null || File.Exists(Path.Combine(transaction, "commit.complete")))
            {
                Directory.Delete(transaction, recursive: true);
                continue;
            }
            var backupRoot = Path.Combine(transaction, "backup");
            // Restoring the backup sets the manifest back to the last completed generation.
            // Mutable files with no backup did not exist before the commit and are deleted.
            foreach (var relative in MutableFiles)
            {
                var target = Resolve(agentDirectory, relative);
                var backup = Resolve(backupRoot, relative);
                if (File.Exists(backup))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await WriteAtomicAsync(target, await File.ReadAllBytesAsync(backup, token), token);
                }
                else if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
            var manifestPath = Path.Combine(agentDirectory, ManifestFile);
            var manifest = File.Exists(manifestPath)
                ? JsonSerializer.Deserialize<PackManifest>(await File.ReadAllBytesAsync(manifestPath, token), DeviceAgentJson.StrictOptions)
                : null;
            // After the restore, any pack file outside .commit that the restored manifest does not
            // list was created by the interrupted commit. With no manifest left, every file except
            // the manifest path is treated that way.
            var listed = new HashSet<string>(manifest?.Files.Select(entry => entry.Path) ?? [], StringComparer.Ordinal) { ManifestFile };
            var rolledBack = new List<object>();
            foreach (var file in EnumeratePackFiles(agentDirectory).Where(file => !listed.Contains(file)).ToList())
            {
                var path = Resolve(agentDirectory, file);
                var bytes = await File.ReadAllBytesAsync(path, token);
                rolledBack.Add(new { path = file, byteLength = bytes.Length, sha256 = Sha256(bytes) });
                // The file is deleted after its length and digest are recorded.
                File.Delete(path);
            }
            // Only direct children of the pack are checked. For example, an emptied payloads or
            // state directory is removed, but .commit is never removed here.
            foreach (var directory in Directory.EnumerateDirectories(agentDirectory)
                         .Where(value => Path.GetFileName(value) != CommitDirectory && !Directory.EnumerateFileSystemEntries(value).Any()).ToList())
            {
                Directory.Delete(directory);
            }
            string? archive = null;
            // With no manifest, as after an interrupted first commit, no recovery diagnostic is
            // written and the archive path stays null.
            if (manifest is not null)
            {
                // The rolled-back files are listed by digest only; their content is not kept.
                var next = LastSequence(manifest) + 1;
                archive = $"diagnostics/{next:D4}-commit-recovery.json";
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    evidenceContractVersion = "3.0",
                    agentId = record.AgentId,
                    kind = "commit-recovery",
                    recordedAt = RuntimeClock.LocalNow,
                    diagnostic = new
                    {
                        record.Operation,
                        record.RequestId,
                        record.RequestSha256,
                        record.Idempotent,
                        record.StartedAt,
                        restoredGeneration = manifest.Generation,
                        rolledBack
                    }
                }, FileOptions);
                var archivePath = Resolve(agentDirectory, archive);
                Directory.CreateDirectory(Path.GetDirectoryName(archivePath)!);
                await WriteAtomicAsync(archivePath, bytes, token);
                manifest.Set(archive, bytes);
                // The record is added to the restored manifest without raising the generation.
                await SaveManifestAsync(agentDirectory, manifest, token);
            }
            // The transaction directory is deleted last. A crash anywhere above leaves it in
            // place, and the next rollback repeats the restore.
            Directory.Delete(transaction, recursive: true);
            // When several transactions were open, the returned value describes the last one in
            // name order.
            recovery = new EvidenceCommitRecovery(record.Operation, record.RequestId, record.RequestSha256, record.Idempotent, agentDirectory, archive);
        }
        return recovery;
    }

    private static TransactionRecord? ReadTransaction(string path)
    {
        try
        {
            // A missing file and I/O or JSON errors all give null, which callers read as "never
            // started".
            return File.Exists(path) ? JsonSerializer.Deserialize<TransactionRecord>(File.ReadAllBytes(path), DeviceAgentJson.StrictOptions) : null;
        }
        catch (Exception error) when (error is JsonException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Agent directories sit at evidenceRoot/batchId/scenarioId/agentId.
    /// </summary>
    private static IEnumerable<string> FindAgentDirectories(string evidenceRoot, string? agentId)
    {
        // A missing evidence root yields no directories instead of an exception.
        if (!Directory.Exists(evidenceRoot)) return [];
        return Directory.EnumerateDirectories(evidenceRoot)
            .SelectMany(batch => Directory.EnumerateDirectories(batch))
            .SelectMany(scenario => Directory.EnumerateDirectories(scenario, agentId ?? "agent-*"))
            .ToList();
    }

    /// <summary>
    /// Paths are returned relative to the pack with forward slashes, so they compare with manifest
    /// entries on any platform. Everything under .commit/ is excluded.
    /// </summary>
    private static IEnumerable<string> EnumeratePackFiles(string directory)
        => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(directory, file).Replace('\\', '/'))
            .Where(file => !file.StartsWith(CommitDirectory + "/", StringComparison.Ordinal))
            .OrderBy(file => file, StringComparer.Ordinal);

    private static async Task<EvidenceCommitFileLock> AcquireLockAsync(string agentDirectory, CancellationToken token)
    {
        var lockDirectory = Path.Combine(agentDirectory, CommitDirectory);
        var deadline = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                Directory.CreateDirectory(lockDirectory);
                // The lock file disappears when the lock is released, so EvidenceCommitFileLock can
                // remove the emptied .commit directory.
                return new EvidenceCommitFileLock(new FileStream(Path.Combine(lockDirectory, "commit.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, System.IO.FileOptions.DeleteOnClose));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Retries every 25 ms for up to about 30 seconds, then gives up with
                // EVIDENCE_COMMIT_LOCKED. Cancelling the token ends the wait during a delay.
                if (deadline.Elapsed > TimeSpan.FromSeconds(30))
                {
                    throw new EngineException("EVIDENCE_COMMIT_LOCKED", "Evidence pack is locked by another commit: " + agentDirectory, true, error);
                }
                await Task.Delay(25, token);
            }
        }
    }

    private static async Task SaveManifestAsync(string directory, PackManifest manifest, CancellationToken token)
    {
        manifest.UpdatedAt = RuntimeClock.LocalNow;
        // The digest is taken after every Set call for this save, so it matches the entries
        // written with it.
        manifest.PackSha256 = manifest.ComputePackSha256();
        await WriteAtomicAsync(Path.Combine(directory, ManifestFile), JsonSerializer.SerializeToUtf8Bytes(manifest, FileOptions), token);
    }

    private static async Task WriteAtomicAsync(string path, byte[] bytes, CancellationToken token)
    {
        // The temporary file sits next to the target, so the move is a rename within one directory
        // and readers see either the old bytes or the new ones.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, token);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file when the write or the move failed. After a successful
            // move the file is gone, and File.Delete does nothing for a missing path.
            File.Delete(temporary);
        }
    }

    private static string Resolve(string directory, string relative)
    {
        var root = Path.GetFullPath(directory);
        var path = Path.GetFullPath(Path.Combine(root, relative));
        // The separator is appended so a sibling such as "agent-10" is not accepted as being
        // inside "agent-1". A path equal to the root itself, or "../x", is rejected as well.
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new EngineException("ARTIFACT_PATH_INVALID", "Evidence path leaves its pack: " + relative + ".");
        }
        return path;
    }

    private static string SafeName(string value)
        => new(value.Select(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' ? character : '_').ToArray());

    /// <summary>
    /// Lower-case hex, 64 characters. Both manifest entries and verification compare these strings
    /// ordinally.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Stored as transaction.json. Its presence marks a transaction as started and tells recovery
    /// which request was interrupted.
    /// </summary>
    private sealed class TransactionRecord
    {
        public string AgentId { get; set; } = string.Empty;
        public string Operation { get; set; } = string.Empty;
        public string RequestId { get; set; } = string.Empty;
        public string RequestSha256 { get; set; } = string.Empty;
        public bool Idempotent { get; set; }
        public DateTimeOffset StartedAt { get; set; }
    }

    private sealed class PackManifest
    {
        public string EvidenceContractVersion { get; set; } = "3.0";
        public string AgentId { get; set; } = string.Empty;
        public string BatchId { get; set; } = string.Empty;
        public string ScenarioId { get; set; } = string.Empty;
        public string ContextSha256 { get; set; } = string.Empty;
        public string CaptureContractSha256 { get; set; } = string.Empty;
        public long Generation { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public List<ManifestEntry> Files { get; set; } = new();
        public string PackSha256 { get; set; } = string.Empty;

        /// <summary>
        /// Keeps one entry per path and the list in ordinal path order, so a rewrite replaces its
        /// entry rather than adding another.
        /// </summary>
        public void Set(string path, byte[] bytes)
        {
            Files.RemoveAll(entry => string.Equals(entry.Path, path, StringComparison.Ordinal));
            Files.Add(new ManifestEntry { Path = path, ByteLength = bytes.Length, Sha256 = Sha256(bytes) });
            Files.Sort((left, right) => string.CompareOrdinal(left.Path, right.Path));
        }

        /// <summary>
        /// Sorts again on its own, so the digest does not depend on the stored order. Example: a
        /// 120-byte lease.json with digest d contributes the line "lease.json\td\t120\n".
        /// </summary>
        public string ComputePackSha256()
            => Sha256(Encoding.UTF8.GetBytes(string.Concat(Files
                .OrderBy(entry => entry.Path, StringComparer.Ordinal)
                .Select(entry => $"{entry.Path}\t{entry.Sha256}\t{entry.ByteLength}\n"))));
    }

    private sealed class ManifestEntry
    {
        public string Path { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public long ByteLength { get; set; }
    }
}
