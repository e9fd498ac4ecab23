/*
 * Runs device agents, each of which wraps one ephemeral engine session and records everything it
 * does into an evidence pack on disk. ExecuteAsync checks the operation name and deserializes the
 * request. A prepare goes through a per-requestId gate, a search for an earlier persisted prepare,
 * and the creation of the session and its agent record. Every other operation first gets the agent
 * from memory, or rebuilds it from its checkpoint through GetOrRecoverAgentAsync, and then runs
 * one command at a time under that agent's gate inside an evidence commit. Each result envelope is
 * persisted with a fresh checkpoint and cached by requestId, so a retransmitted request gets the
 * stored envelope back. A non-idempotent operation whose outcome is uncertain moves the agent to
 * Blocked instead of being retried.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

/// <summary>
/// Keeps all agent state in memory for this coordinator instance. The evidence writer and the agent
/// locators are the only state that outlives it, and recovery rebuilds agents from them.
/// </summary>
public sealed class DeviceAgentCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Every session, send, log query and state event goes through this engine. The coordinator
    /// subscribes to and unsubscribes from its EventRaised event for each wait.
    /// </summary>
    private readonly SessionEngine _engine;
    /// <summary>
    /// Live agents keyed by agentId with ordinal comparison. Prepare adds them, including agents
    /// whose prepare failed, and recovery adds rebuilt ones. A prepare whose persistence fails
    /// removes its agent, and DisposeAsync clears the whole map.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentRecord> _agents = new(StringComparer.Ordinal);
    /// <summary>
    /// Completed prepare envelopes by requestId. A retransmitted prepare with the same request hash
    /// gets the cached envelope without touching disk. A different hash under the same requestId is
    /// a conflict.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceAgentEnvelope> _prepareRequests = new(StringComparer.Ordinal);
    /// <summary>
    /// One single-slot semaphore per prepare requestId, created on first use. Entries are only
    /// removed in DisposeAsync, so the map grows with each distinct requestId.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _prepareGates = new(StringComparer.Ordinal);
    /// <summary>
    /// One single-slot semaphore per agentId. Two commands for an agent that is not in memory then
    /// trigger only one rebuild from disk.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _recoveryGates = new(StringComparer.Ordinal);
    /// <summary>
    /// A 0/1 flag swapped with Interlocked.Exchange, so the body of DisposeAsync runs at most once.
    /// </summary>
    private int _disposed;

    public DeviceAgentCoordinator(SessionEngine engine)
    {
        _engine = engine;
    }

    /// <summary>
    /// Entry point for every device agent method. Prepare is handled separately because it creates
    /// the agent. waitDownlink and publish have their own request types and validators, and every
    /// other operation uses only the base command fields.
    /// </summary>
    public async Task<object?> ExecuteAsync(string method, JsonElement parameters, CancellationToken token)
    {
        // The first 13 characters are cut off without being compared, so the method name is
        // assumed to begin with "device.agent."; for example "device.agent.publish" becomes
        // "publish".
        var operation = method["device.agent.".Length..];
        // An unknown operation is rejected before any deserialization, so a bad name never reaches
        // request validation or agent lookup.
        if (!DeviceAgentOperations.All.Contains(operation))
        {
            throw new EngineException("DEVICE_AGENT_METHOD_UNKNOWN", "Unknown device agent operation: " + operation);
        }
        if (operation == "prepare")
        {
            var prepareRequest = DeviceAgentJson.Deserialize<PrepareAgentRequest>(parameters);
            DeviceAgentRequestValidation.ValidatePrepare(prepareRequest);
            // The raw JSON parameters are passed along because the prepare hash is taken from
            // them, not from the deserialized object.
            return await PrepareAsync(prepareRequest, parameters, token);
        }
        if (operation == "waitDownlink")
        {
            var waitRequest = DeviceAgentJson.Deserialize<WaitDownlinkAgentRequest>(parameters);
            DeviceAgentRequestValidation.ValidateWaitDownlink(waitRequest);
            return await ExecuteCommandAsync(operation, waitRequest, token);
        }
        if (operation == "publish")
        {
            var publishRequest = DeviceAgentJson.Deserialize<PublishAgentRequest>(parameters);
            DeviceAgentRequestValidation.ValidatePublish(publishRequest);
            return await ExecuteCommandAsync(operation, publishRequest, token);
        }
        // Operations without a dedicated request type, such as connect, cleanup or get, carry only
        // agentId, requestId and stageId.
        return await ExecuteCommandAsync(operation, DeviceAgentJson.Deserialize<AgentCommandRequest>(parameters), token);
    }

    /// <summary>
    /// Checks the requestId and the run context, hashes the raw parameters, then serializes all
    /// prepares sharing one requestId. A second concurrent identical prepare waits, then finds the
    /// first result in the cache instead of creating another agent.
    /// </summary>
    private async Task<DeviceAgentEnvelope> PrepareAsync(PrepareAgentRequest request, JsonElement parameters, CancellationToken token)
    {
        ValidateRequestId(request.RequestId);
        request.RunContext.Validate();
        // The prepare request is hashed as sent: a parsed sessionDefinition gets a fresh id and
        // creation time, so its hash would differ on every retransmission.
        var requestSha256 = ComputeRequestSha256(parameters);
        // GetOrAdd may create a semaphore that loses the race and is discarded, but every caller
        // then waits on the stored instance.
        var prepareGate = _prepareGates.GetOrAdd(request.RequestId, _ => new SemaphoreSlim(1, 1));
        // If the token is cancelled while waiting, WaitAsync throws before the try block, so
        // Release is not called for a slot that was never taken.
        await prepareGate.WaitAsync(token);
        try
        {
            return await PrepareLockedAsync(request, requestSha256, token);
        }
        finally
        {
            prepareGate.Release();
        }
    }

    /// <summary>
    /// Returns an earlier result when one exists in memory or on disk. Otherwise it creates the
    /// agent, session and evidence pack. It then persists the envelope inside a prepare commit and
    /// rolls all of it back if that persistence fails. The caller must hold the prepare gate for
    /// this requestId.
    /// </summary>
    private async Task<DeviceAgentEnvelope> PrepareLockedAsync(PrepareAgentRequest request, string requestSha256, CancellationToken token)
    {
        // In-memory hit: the same requestId with the same raw-parameter hash is a retransmission
        // and returns the stored envelope; any other hash under that requestId throws
        // REQUEST_ID_CONFLICT.
        if (_prepareRequests.TryGetValue(request.RequestId, out var completedPrepare))
        {
            if (!string.Equals(completedPrepare.RequestSha256, requestSha256, StringComparison.Ordinal))
            {
                throw new EngineException("REQUEST_ID_CONFLICT", "requestId is already bound to a different prepare request.");
            }
            return completedPrepare;
        }

        // The start time and stopwatch feed the envelope's StartedAt, FinishedAt and DurationMs,
        // and the budget check against the stage.
        var startedAt = RuntimeClock.LocalNow;
        var stopwatch = Stopwatch.StartNew();
        var contextSha256 = request.RunContext.ComputeSha256();
        // The evidence root comes from the request, then from the evidence-root environment
        // setting, then from a default. For example, with neither set it resolves to
        // <DataDirectory>/automation/evidence, and a relative request value is made absolute with
        // GetFullPath.
        var requestedEvidenceRoot = string.IsNullOrWhiteSpace(request.EvidenceRoot)
            ? DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_EVIDENCE_ROOT")
            : request.EvidenceRoot;
        var evidenceRoot = string.IsNullOrWhiteSpace(requestedEvidenceRoot)
            ? Path.Combine(AppPaths.DataDirectory, "automation", "evidence")
            : Path.GetFullPath(requestedEvidenceRoot);
        // A prepare commit left half-written by an earlier attempt with this requestId is resolved
        // before the search below. That way a persisted prepare is read only from a settled pack.
        await DeviceEvidencePackWriter.RecoverInterruptedPrepareCommitsAsync(
            evidenceRoot, request.RequestId, requestSha256, token);
        // A prepare already persisted by an earlier process, with matching context and request
        // hashes, is reused and cached. No second agent or session is created.
        var completedEnvelope = await TryLoadPersistedPrepareAsync(evidenceRoot, request, contextSha256, requestSha256, token);
        if (completedEnvelope is not null)
        {
            _prepareRequests[request.RequestId] = completedEnvelope;
            return completedEnvelope;
        }

        // The contract load, stage lookup, writer creation and commit start all sit outside the
        // try block. A failure here reaches the caller as an exception, with no agent record and
        // no envelope.
        var (contract, contractPath, contractSha256) = await CaptureContractLoader.LoadAsync(request.CaptureContractPath, request.RunContext.ScenarioId, token);
        var stage = ResolveStage(contract, request.StageId, "prepare");
        // Produces "agent-" followed by 32 lowercase hex digits (38 characters), which is exactly
        // the shape ValidateAgentId accepts on later commands.
        var agentId = $"agent-{Guid.NewGuid():N}";
        var ownershipSnapshot = await AutomationCatalog.GetWithRuntimeProbeAsync(token);
        var writer = new DeviceEvidencePackWriter(evidenceRoot, agentId, request.RunContext, contextSha256, contractPath, contractSha256, ownershipSnapshot);
        // This commit must end in CompleteAsync or ReleaseForRecovery below; the recovery routines
        // resolve a commit left open by a crash.
        var prepareCommit = await writer.BeginCommitAsync("prepare", request.RequestId, requestSha256, token);
        AgentRecord? agentRecord = null;
        // This is the value the failure records below use if an exception comes before the
        // recomputation further down. In formal mode it starts false.
        var runtimeOwnershipConfirmed = !request.FormalMode && RuntimeOwnershipMatches(request.RunContext);
        DeviceAgentEnvelope envelope;

        try
        {
            // The locator is written before any check that can fail. A later command or recovery
            // can then find this agent's evidence root even when the prepare itself fails.
            await WriteAgentEvidenceLocatorAsync(agentId, evidenceRoot, token);

            // Formal mode needs the ephemeral-runtime environment variable set to exactly "1".
            // Every error code in this chain starts with "FORMAL_", which the catch below maps to
            // a Blocked agent instead of a Failed one.
            if (request.FormalMode && !string.Equals(Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_EPHEMERAL"), "1", StringComparison.Ordinal))
            {
                throw new EngineException("FORMAL_RUNTIME_NOT_ISOLATED", "Formal Soldebex requires an isolated ephemeral Runtime Host.");
            }
            // The runtime's owning batch id must equal the run context's BatchId with ordinal
            // comparison, so a runtime started for another batch is refused.
            if (request.FormalMode && !string.Equals(DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_RUNTIME_BATCH_ID"), request.RunContext.BatchId, StringComparison.Ordinal))
            {
                throw new EngineException("FORMAL_RUNTIME_OWNERSHIP_MISMATCH", "Formal Soldebex Runtime Host is not owned by this batchId.");
            }
            if (request.FormalMode)
            {
                // The runtime pipe must be set and must differ from the default pipe name that
                // CreateLease falls back to. A shared default pipe does not count as batch-owned.
                var runtimePipe = Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_PIPE");
                if (string.IsNullOrWhiteSpace(runtimePipe) || string.Equals(runtimePipe, "DRALALIN.Runtime.v1", StringComparison.Ordinal))
                {
                    throw new EngineException("FORMAL_RUNTIME_PIPE_NOT_ISOLATED", "Formal Soldebex requires a batch-owned non-default Runtime pipe.");
                }
            }
            if (request.FormalMode && string.IsNullOrWhiteSpace(DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_DATA_DIRECTORY")))
            {
                throw new EngineException("FORMAL_DATA_DIRECTORY_NOT_ISOLATED", "Formal Soldebex requires an explicit isolated data directory.");
            }
            if (request.FormalMode)
            {
                // Both paths are made absolute and compared case-insensitively, so the formal data
                // directory may not be the per-user LocalApplicationData\DRALALIN folder under any
                // spelling of its case.
                var formalDataDirectory = Path.GetFullPath(DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_DATA_DIRECTORY")!);
                var normalDataDirectory = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRALALIN"));
                if (string.Equals(formalDataDirectory, normalDataDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    throw new EngineException("FORMAL_DATA_DIRECTORY_NOT_ISOLATED", "Formal Soldebex data directory cannot be the desktop user's DRALALIN directory.");
                }
            }
            // In formal mode the checks above have already required the ephemeral flag, a
            // non-default pipe and a matching batch id. Those are exactly the conditions
            // RuntimeOwnershipMatches tests, so it returns true there.
            runtimeOwnershipConfirmed = RuntimeOwnershipMatches(request.RunContext);
            // ResolveSessionDefinition and ValidateDefinitionIdentity run before the session
            // exists. A bad source, credential or MQTT client id throws without creating any
            // engine session.
            var definition = ResolveSessionDefinition(request);
            ValidateDefinitionIdentity(definition, request.RunContext);
            var session = await _engine.CreateEphemeralSessionAsync(definition, token);
            var leaseSnapshot = CreateLease(agentId, request.RunContext, session);
            agentRecord = new AgentRecord
            {
                AgentId = agentId,
                Context = request.RunContext,
                ContextSha256 = contextSha256,
                Contract = contract,
                ContractPath = contractPath,
                ContractSha256 = contractSha256,
                State = DeviceAgentState.Prepared,
                SessionId = session.Id,
                Definition = definition,
                CloneSessionId = request.CloneSessionId,
                PasswordEnvironmentVariable = request.PasswordEnvironmentVariable,
                Writer = writer,
                Lease = leaseSnapshot,
                EvidenceRoot = evidenceRoot,
                RuntimeOwnershipConfirmed = runtimeOwnershipConfirmed
            };
            // agentId comes from a fresh Guid, so this branch only guards the map invariant that
            // each agentId owns one record.
            if (!_agents.TryAdd(agentId, agentRecord))
            {
                throw new EngineException("AGENT_DUPLICATE", "Generated agentId already exists.");
            }
            // The stopwatch stops before the envelope is built, so DurationMs covers the work but
            // not the persistence that follows.
            stopwatch.Stop();
            envelope = SuccessEnvelope(agentRecord, request.RequestId, requestSha256, "prepare", stage, startedAt, stopwatch.ElapsedMilliseconds, request, new
            {
                agentId,
                state = agentRecord.State.ToString().ToUpperInvariant(),
                session,
                lease = leaseSnapshot,
                evidenceRoot = writer.RootDirectory,
                contractSha256 = contractSha256
            });
            // Exceeding the budget does not undo the prepare. The agent stays registered in state
            // Failed with its session alive, and only the envelope status and error fields change.
            if (stopwatch.ElapsedMilliseconds > stage.BudgetMs)
            {
                envelope.Status = "FAILED";
                envelope.ErrorCode = "STAGE_BUDGET_EXCEEDED";
                envelope.ErrorMessage = "prepare exceeded the capture contract budget.";
                agentRecord.State = DeviceAgentState.Failed;
            }
        }
        catch (EngineException error)
        {
            stopwatch.Stop();
            var failedAgent = agentRecord ?? new AgentRecord
            {
                AgentId = agentId,
                Context = request.RunContext,
                ContextSha256 = contextSha256,
                Contract = contract,
                ContractPath = contractPath,
                ContractSha256 = contractSha256,
                State = error.Code.StartsWith("FORMAL_", StringComparison.Ordinal)
                    ? DeviceAgentState.Blocked
                    : DeviceAgentState.Failed,
                SessionId = string.Empty,
                Definition = new SessionDefinition(),
                CloneSessionId = request.CloneSessionId,
                PasswordEnvironmentVariable = request.PasswordEnvironmentVariable,
                Writer = writer,
                Lease = CreateEmptyLease(agentId, request.RunContext),
                EvidenceRoot = evidenceRoot,
                RuntimeOwnershipConfirmed = runtimeOwnershipConfirmed
            };
            // If the record was already registered, TryAdd returns false and the registered record
            // is kept.
            _agents.TryAdd(agentId, failedAgent);
            agentRecord = failedAgent;
            envelope = FailureEnvelope(failedAgent, request.RequestId, requestSha256, "prepare", stage, startedAt, stopwatch.ElapsedMilliseconds, request, error, failedAgent.State == DeviceAgentState.Blocked ? "BLOCKED" : "FAILED");
        }
        catch (Exception error)
        {
            stopwatch.Stop();
            // A cancellation is reported as PREPARE_CANCELLED and anything else as
            // DEVICE_AGENT_FAILURE. The original exception is kept as the inner exception.
            var exception = new EngineException(error is OperationCanceledException ? "PREPARE_CANCELLED" : "DEVICE_AGENT_FAILURE", error.Message, inner: error);
            var failedAgent = agentRecord ?? new AgentRecord
            {
                AgentId = agentId,
                Context = request.RunContext,
                ContextSha256 = contextSha256,
                Contract = contract,
                ContractPath = contractPath,
                ContractSha256 = contractSha256,
                State = DeviceAgentState.Failed,
                SessionId = string.Empty,
                Definition = new SessionDefinition(),
                CloneSessionId = request.CloneSessionId,
                PasswordEnvironmentVariable = request.PasswordEnvironmentVariable,
                Writer = writer,
                Lease = CreateEmptyLease(agentId, request.RunContext),
                EvidenceRoot = evidenceRoot,
                RuntimeOwnershipConfirmed = runtimeOwnershipConfirmed
            };
            _agents.TryAdd(agentId, failedAgent);
            agentRecord = failedAgent;
            envelope = FailureEnvelope(failedAgent, request.RequestId, requestSha256, "prepare", stage, startedAt, stopwatch.ElapsedMilliseconds, request, exception, "FAILED");
        }

        try
        {
            // PersistAsync writes the checkpoint and appends the command envelope. Only then is
            // the commit completed, so a commit that completes always has both files behind it.
            await PersistAsync(agentRecord, envelope, token);
            await prepareCommit.CompleteAsync();
        }
        catch (Exception persistenceFailure)
        {
            // Rollback order: release the commit, forget the agent and its locator, delete the
            // ephemeral session, resolve the open commit on disk, and remove the pack directory
            // when no manifest was written. Each step is protected so a failing step does not hide
            // the persistence failure.
            prepareCommit.ReleaseForRecovery();
            _agents.TryRemove(agentId, out _);
            DeleteAgentEvidenceLocator(agentId);
            if (!string.IsNullOrWhiteSpace(agentRecord.SessionId) && _engine.IsEphemeralSession(agentRecord.SessionId))
            {
                try { await _engine.DeleteEphemeralSessionAsync(agentRecord.SessionId, CancellationToken.None); }
                catch (Exception cleanupFailure) { AppDiagnostics.Write("DeviceAgentPrepareCleanup", cleanupFailure); }
            }
            try
            {
                await DeviceEvidencePackWriter.RecoverInterruptedCommitAsync(agentId, evidenceRoot, CancellationToken.None);
                // A pack that already has an artifact-manifest.json is kept; only a pack without
                // one is deleted.
                if (!File.Exists(Path.Combine(writer.RootDirectory, "artifact-manifest.json"))
                    && Directory.Exists(writer.RootDirectory))
                {
                    Directory.Delete(writer.RootDirectory, recursive: true);
                }
            }
            catch (Exception rollbackFailure) { AppDiagnostics.Write("EvidencePrepareRollback", rollbackFailure); }
            // ExceptionDispatchInfo rethrows the persistence failure with its original stack trace
            // instead of the rollback location.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(persistenceFailure).Throw();
        }
        // The envelope is cached only after the commit completes. A failed persistence therefore
        // leaves nothing cached, and a retransmission runs the prepare again.
        agentRecord.Results[request.RequestId] = envelope;
        _prepareRequests[request.RequestId] = envelope;
        return envelope;
    }

    /// <summary>
    /// Runs one non-prepare command for an agent. It validates, finds or recovers the agent, and
    /// takes the agent gate. A requestId already answered returns its stored envelope. Otherwise
    /// the operation runs under the stage budget inside an evidence commit, failures become FAILED
    /// or BLOCKED envelopes, and the envelope is persisted before being cached and returned.
    /// </summary>
    private async Task<DeviceAgentEnvelope> ExecuteCommandAsync(string operation, AgentCommandRequest request, CancellationToken outerToken)
    {
        ValidateCommandRequest(request);
        if (request is PublishAgentRequest publishPreflight)
        {
            DeviceAgentRequestValidation.ValidatePublish(publishPreflight);
        }
        // Unlike prepare, this hash comes from re-serializing the deserialized request with the
        // strict options, so its value depends on the request type's properties rather than the
        // sender's exact JSON.
        var requestSha256 = ComputeRequestSha256(request);
        var agent = await GetOrRecoverAgentAsync(request.AgentId, operation, request.RequestId, requestSha256, outerToken);
        // Cleanup cancels the agent's operation source before waiting for the gate. A command
        // holding the gate with a budget token linked to that source ends, and cleanup can then
        // enter.
        if (operation == "cleanup")
        {
            // The source is not reset, so after a cleanup any later command other than cleanup
            // starts with a budget token that is already cancelled.
            agent.OperationCancellation.Cancel();
        }
        await agent.Gate.WaitAsync(outerToken);
        try
        {
            // A requestId seen before must match both the operation and the request hash; a match
            // returns the stored envelope without running anything.
            if (agent.Results.TryGetValue(request.RequestId, out var completed))
            {
                if (!string.Equals(completed.Operation, operation, StringComparison.Ordinal)
                    || !string.Equals(completed.RequestSha256, requestSha256, StringComparison.Ordinal))
                {
                    throw new EngineException("REQUEST_ID_CONFLICT", "requestId is already bound to a different command request.");
                }
                return completed;
            }

            // The stage is resolved before the inner try, so a missing stage or a stage bound to
            // another command throws to the caller without an envelope or evidence commit.
            var stage = ResolveStage(agent.Contract, request.StageId, operation);
            var startedAt = RuntimeClock.LocalNow;
            var stopwatch = Stopwatch.StartNew();
            // The commit is opened under the requestId and hash, and is completed or released for
            // recovery after persistence below.
            var evidenceCommit = await agent.Writer.BeginCommitAsync(operation, request.RequestId, requestSha256, outerToken);
            object? output = null;
            var evidenceFiles = new List<string>();
            DeviceAgentEnvelope envelope;
            try
            {
                // Only a block that carries RecoveryBlockCode, set by recovery or by an ambiguous
                // persistence failure, is enforced here. Such an agent still accepts cleanup and
                // get.
                if (agent.State == DeviceAgentState.Blocked && agent.RecoveryBlockCode is not null
                    && operation is not "cleanup" and not "get")
                {
                    throw new EngineException(
                        agent.RecoveryBlockCode,
                        agent.RecoveryBlockCode == "INFRA_CRASH"
                            ? "The Runtime Host crashed twice for this agent; automatic restart is blocked."
                            : "The non-idempotent side effect is ambiguous after Runtime Host failure.");
                }
                // Cleanup must remain available after an original command hit its cancellation budget;
                // all other operations are also linked to the agent's operation cancellation.
                using var budget = operation == "cleanup"
                    ? CancellationTokenSource.CreateLinkedTokenSource(outerToken)
                    : CancellationTokenSource.CreateLinkedTokenSource(outerToken, agent.OperationCancellation.Token);
                // The budget timer and, except for cleanup, the agent's operation cancellation
                // both cancel budget.Token. The outer token alone is treated separately by the
                // catch filter below.
                budget.CancelAfter(stage.BudgetMs);
                var result = await ExecuteOperationAsync(agent, operation, request, startedAt, budget.Token);
                output = result.Output;
                // The single-argument OperationResult constructor supplies an empty array, and
                // every other result passes a list, so EvidenceFiles is not null here.
                evidenceFiles.AddRange(result.EvidenceFiles!);
                stopwatch.Stop();
                // An operation that finished but took longer than the budget still fails with
                // STAGE_BUDGET_EXCEEDED. That code has no RUNTIME, PIPE or DISCONNECT in it, so
                // the status is FAILED even when a side effect completed.
                if (stopwatch.ElapsedMilliseconds > stage.BudgetMs)
                {
                    throw new EngineException("STAGE_BUDGET_EXCEEDED", $"{operation} exceeded budgetMs={stage.BudgetMs}.");
                }
                envelope = SuccessEnvelope(agent, request.RequestId, requestSha256, operation, stage, startedAt, stopwatch.ElapsedMilliseconds, request, output);
            }
            catch (OperationCanceledException error) when (!outerToken.IsCancellationRequested)
            {
                stopwatch.Stop();
                // A timed-out non-idempotent operation may have acted already, so it becomes
                // AMBIGUOUS_SIDE_EFFECT, BLOCKED, with a failure diagnostic. An idempotent one
                // becomes STAGE_TIMEOUT, FAILED, with a timeout diagnostic listing recent logs.
                var nonIdempotent = !DeviceAgentOperations.IsIdempotent(operation);
                var cancellationError = nonIdempotent
                    ? new EngineException("AMBIGUOUS_SIDE_EFFECT", operation + " was cancelled after its side effect may have started.", inner: error)
                    : new EngineException("STAGE_TIMEOUT", $"{operation} did not satisfy its observable condition within budgetMs={stage.BudgetMs}.", inner: error);
                var timeoutReference = nonIdempotent
                    ? await WriteFailureDiagnosticAsync(agent, operation, stage, cancellationError, startedAt, stopwatch.ElapsedMilliseconds)
                    : await WriteTimeoutDiagnosticAsync(agent, operation, stage, startedAt, stopwatch.ElapsedMilliseconds);
                envelope = FailureEnvelope(agent, request.RequestId, requestSha256, operation, stage, startedAt, stopwatch.ElapsedMilliseconds, request, cancellationError,
                    nonIdempotent ? "BLOCKED" : "FAILED");
                if (nonIdempotent)
                {
                    agent.State = DeviceAgentState.Blocked;
                }
                envelope.DiagnosticRefs.Add(timeoutReference);
            }
            catch (EngineException error)
            {
                stopwatch.Stop();
                // PublishAsync puts the path of its partial-send record under the "evidenceRef"
                // key, so that file is listed in this envelope's evidence.
                var evidenceReference = error.Data["evidenceRef"] as string;
                if (evidenceReference is not null)
                {
                    evidenceFiles.Add(evidenceReference);
                }
                // BLOCKED comes from either an infrastructure-looking code on a non-idempotent
                // operation or one of three fixed codes. For example, a code containing "PIPE"
                // blocks a publish, while the same code on an idempotent get only gives FAILED.
                var status = (IsAmbiguousInfrastructureFailure(operation, error)
                    || error.Code is "INFRA_CRASH" or "AMBIGUOUS_SIDE_EFFECT" or "ORIGINAL_PAYLOAD_UNAVAILABLE")
                    ? "BLOCKED" : "FAILED";
                if (status == "BLOCKED")
                {
                    agent.State = DeviceAgentState.Blocked;
                }
                envelope = FailureEnvelope(agent, request.RequestId, requestSha256, operation, stage, startedAt, stopwatch.ElapsedMilliseconds, request, error, status);
                var diagnosticReference = await WriteFailureDiagnosticAsync(agent, operation, stage, error, startedAt, stopwatch.ElapsedMilliseconds);
                envelope.DiagnosticRefs.Add(diagnosticReference);
            }
            catch (Exception error)
            {
                // The wrapped code depends only on idempotency: DEVICE_AGENT_FAILURE with FAILED,
                // or AMBIGUOUS_SIDE_EFFECT with BLOCKED and the agent moved to Blocked.
                stopwatch.Stop();
                var exception = DeviceAgentOperations.IsIdempotent(operation)
                    ? new EngineException("DEVICE_AGENT_FAILURE", error.Message, inner: error)
                    : new EngineException("AMBIGUOUS_SIDE_EFFECT", operation + " ended without a certain side-effect result.", inner: error);
                envelope = FailureEnvelope(agent, request.RequestId, requestSha256, operation, stage, startedAt, stopwatch.ElapsedMilliseconds, request, exception,
                    DeviceAgentOperations.IsIdempotent(operation) ? "FAILED" : "BLOCKED");
                if (!DeviceAgentOperations.IsIdempotent(operation))
                {
                    agent.State = DeviceAgentState.Blocked;
                }
                envelope.DiagnosticRefs.Add(await WriteFailureDiagnosticAsync(agent, operation, stage, exception, startedAt, stopwatch.ElapsedMilliseconds));
            }

            envelope.EvidenceFiles.AddRange(evidenceFiles);
            // A diagnostic archived during recovery is attached to each later envelope, added only
            // once per envelope.
            if (!string.IsNullOrWhiteSpace(agent.RecoveryDiagnosticRef)
                && !envelope.DiagnosticRefs.Contains(agent.RecoveryDiagnosticRef, StringComparer.Ordinal))
            {
                envelope.DiagnosticRefs.Add(agent.RecoveryDiagnosticRef);
            }
            try
            {
                // Persistence uses CancellationToken.None because the operation's outcome has
                // already happened and must be recorded even if the caller has given up.
                await PersistAsync(agent, envelope, CancellationToken.None);
                await evidenceCommit.CompleteAsync();
            }
            catch (Exception persistenceFailure)
            {
                // The open commit is released and rolled back on disk, and the writer reloads its
                // state so its view matches the pack after the rollback.
                evidenceCommit.ReleaseForRecovery();
                EvidenceCommitRecovery? rollback = null;
                try
                {
                    rollback = await DeviceEvidencePackWriter.RecoverInterruptedCommitAsync(agent.AgentId, agent.EvidenceRoot, CancellationToken.None);
                    agent.Writer.ReloadAfterRollback();
                    if (!DeviceAgentOperations.IsIdempotent(operation))
                    {
                        // For a non-idempotent operation, the diagnostic archive from the rollback
                        // becomes the agent's recovery reference and is attached to later
                        // envelopes.
                        agent.RecoveryDiagnosticRef = rollback?.DiagnosticArchive;
                    }
                }
                catch (Exception rollbackFailure)
                {
                    AppDiagnostics.Write("EvidenceCommandRollback", rollbackFailure);
                }
                // When the side effect may have happened but its record was lost, the agent is
                // blocked with a stored code. Every later command except cleanup and get is then
                // refused by the check at the top of the try block.
                if (!DeviceAgentOperations.IsIdempotent(operation))
                {
                    agent.State = DeviceAgentState.Blocked;
                    agent.RecoveryBlockCode = "AMBIGUOUS_SIDE_EFFECT";
                    var ambiguity = new EngineException("AMBIGUOUS_SIDE_EFFECT", operation + " completed without a safely persisted side-effect result.", inner: persistenceFailure);
                    var blockedEnvelope = FailureEnvelope(agent, request.RequestId, requestSha256, operation, stage, startedAt, stopwatch.ElapsedMilliseconds, request, ambiguity, "BLOCKED");
                    if (!string.IsNullOrWhiteSpace(agent.RecoveryDiagnosticRef))
                    {
                        blockedEnvelope.DiagnosticRefs.Add(agent.RecoveryDiagnosticRef);
                    }
                    EvidencePackCommit? ambiguityCommit = null;
                    try
                    {
                        // The command outcome is already unknowable.  Refresh the durable
                        // agent snapshot through a new status commit rather than mutating the
                        // previous artifacts.
                        var ambiguityRequestId = request.RequestId + "-ambiguity-evidence";
                        var ambiguitySha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(requestSha256 + "\nAMBIGUOUS_SIDE_EFFECT"))).ToLowerInvariant();
                        // The commit is opened as a "get" so that it records the blocked state
                        // without claiming to repeat the command.
                        ambiguityCommit = await agent.Writer.BeginCommitAsync("get", ambiguityRequestId, ambiguitySha256, CancellationToken.None);
                        await PersistAsync(agent, blockedEnvelope, CancellationToken.None);
                        await ambiguityCommit.CompleteAsync();
                    }
                    catch (Exception blockedPersistenceFailure)
                    {
                        AppDiagnostics.Write("EvidenceAmbiguityPersistence", blockedPersistenceFailure);
                        if (ambiguityCommit is not null)
                        {
                            ambiguityCommit.ReleaseForRecovery();
                            try
                            {
                                await DeviceEvidencePackWriter.RecoverInterruptedCommitAsync(agent.AgentId, agent.EvidenceRoot, CancellationToken.None);
                                agent.Writer.ReloadAfterRollback();
                            }
                            catch (Exception rollbackFailure)
                            {
                                AppDiagnostics.Write("EvidenceAmbiguityRollback", rollbackFailure);
                            }
                        }
                    }
                    // The blocked envelope is cached and returned even when writing it failed. A
                    // retransmission then gets BLOCKED instead of running the side effect again.
                    agent.Results[request.RequestId] = blockedEnvelope;
                    return blockedEnvelope;
                }
                // For an idempotent operation the persistence failure propagates, and nothing is
                // cached, so a retry runs the operation again.
                throw;
            }
            agent.Results[request.RequestId] = envelope;
            return envelope;
        }
        finally
        {
            // The gate is released on every path, including the early returns for a cached result
            // and the blocked envelope.
            agent.Gate.Release();
        }
    }

    /// <summary>
    /// Applies only to non-idempotent operations and matches by case-insensitive substring; for
    /// example, a code containing "Disconnect" counts as an infrastructure failure.
    /// </summary>
    private static bool IsAmbiguousInfrastructureFailure(string operation, EngineException exception)
    {
        return !DeviceAgentOperations.IsIdempotent(operation)
               && (exception.Code.Contains("RUNTIME", StringComparison.OrdinalIgnoreCase)
                   || exception.Code.Contains("PIPE", StringComparison.OrdinalIgnoreCase)
                   || exception.Code.Contains("DISCONNECT", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The casts rely on ExecuteAsync having deserialized PublishAgentRequest for publish and
    /// WaitDownlinkAgentRequest for waitDownlink. publishAgain and replay build their own publish
    /// request from the stored original.
    /// </summary>
    private async Task<OperationResult> ExecuteOperationAsync(AgentRecord agent, string operation, AgentCommandRequest request, DateTimeOffset stageStartedAt, CancellationToken token)
    {
        return operation switch
        {
            "connect" => await ConnectAsync(agent, token),
            "publish" => await PublishAsync(agent, (PublishAgentRequest)request, operation, remember: true, token),
            "waitDownlink" => await WaitDownlinkAsync(agent, (WaitDownlinkAgentRequest)request, stageStartedAt, token),
            "forceClose" => await ForceCloseAsync(agent, token),
            "awaitReconnect" => await AwaitReconnectAsync(agent, token),
            "publishAgain" => await PublishAgainAsync(agent, operation, token),
            "pause" => Pause(agent),
            "resume" => Resume(agent),
            "replay" => await ReplayAsync(agent, operation, token),
            "cleanup" => await CleanupAsync(agent, token),
            "get" => Get(agent),
            _ => throw new EngineException("DEVICE_AGENT_METHOD_UNKNOWN", operation)
        };
    }

    /// <summary>
    /// Connecting an agent that is already connected returns the current snapshot marked
    /// idempotent. Otherwise it asks the engine to connect and waits for a session.updated snapshot
    /// whose state is "connected".
    /// </summary>
    private async Task<OperationResult> ConnectAsync(AgentRecord agent, CancellationToken token)
    {
        RequireState(agent, DeviceAgentState.Prepared, DeviceAgentState.Disconnected, DeviceAgentState.Reconnecting, DeviceAgentState.Connected);
        if (agent.State == DeviceAgentState.Connected)
        {
            return new OperationResult(new { state = "CONNECTED", session = _engine.GetSessionSnapshotForAgent(agent.SessionId), idempotent = true });
        }
        await _engine.ConnectSessionForAgentAsync(agent.SessionId, token);
        var snapshot = await WaitForSnapshotAsync(agent, value => value.State == "connected", token);
        agent.State = DeviceAgentState.Connected;
        // An agent owns one connection, so the lease count is set to 1 rather than incremented.
        agent.Lease.ConnectionCount = 1;
        agent.Lease.SubscriptionCount = snapshot.Subscriptions?.Count(x => x.Active) ?? 0;
        // The connection generation recorded here is saved in the checkpoint as
        // ConnectionGeneration.
        agent.LastConnectedGeneration = snapshot.ConnectionGeneration;
        return new OperationResult(new
        {
            state = agent.State.ToString().ToUpperInvariant(),
            session = snapshot,
            sessionEvent = "session.state == connected"
        });
    }

    /// <summary>
    /// Sends one payload, possibly in TCP chunks. It decodes every chunk before any send, records
    /// the planned send, then sends each chunk in order with the interval between them. A failure
    /// part-way is written as a partial record and raised as AMBIGUOUS_SIDE_EFFECT; success writes
    /// a final record and, for an original publish, remembers the bytes for publishAgain and
    /// replay.
    /// </summary>
    private async Task<OperationResult> PublishAsync(AgentRecord agent, PublishAgentRequest request, string operation, bool remember, CancellationToken token)
    {
        RequireState(agent, DeviceAgentState.Connected);
        ValidatePublishRequest(agent, request);
        var protocol = agent.Definition.Protocol;
        var receipts = new List<SendReceipt>();
        // A non-empty Chunks list wins; otherwise the single Payload is the only chunk.
        var payloadRequests = request.Chunks is { Count: > 0 } ? request.Chunks : [request.Payload];
        if (payloadRequests.Count > 1 && protocol != "TCP")
        {
            throw new EngineException("CHUNKS_PROTOCOL_INVALID", "Chunked send is only supported for TCP agents.");
        }
        // Decoding all chunks up front means a bad Text or Hex payload throws before any byte is
        // sent or any evidence file is written.
        var originalChunks = payloadRequests.Select(value => SessionRuntimeBase.DecodePayload(value, request.Format)).ToList();
        var allBytes = originalChunks.SelectMany(value => value).ToArray();

        // Record the planned chunk layout before the first transmission.
        var plannedChunks = new List<object>();
        // Byte offsets into the concatenated payload. For example, chunks of 3 and 5 bytes with
        // IntervalMs 100 plan ranges 0–3 and 3–8, with 0 ms before the first chunk and 100 ms
        // before the second.
        var originalOffset = 0;
        for (var index = 0; index < originalChunks.Count; index++)
        {
            var length = originalChunks[index].Length;
            plannedChunks.Add(new
            {
                chunk = index,
                originalTextOffset = originalOffset,
                originalTextEnd = originalOffset + length,
                intervalMsBeforeChunk = index == 0 ? 0 : request.IntervalMs
            });
            originalOffset += length;
        }
        // This record is written before the first send, so a crash during sending still leaves the
        // planned route, identity and chunk layout on disk.
        var attemptPath = await agent.Writer.WritePayloadAsync("send-attempt", operation, allBytes, request.Format, new
        {
            protocol,
            route = request.Route,
            qos = request.Qos,
            retain = request.Retain,
            messageId = agent.Context.MessageId,
            correlationId = agent.Context.CorrelationId,
            contextSha256 = agent.Context.Digest,
            chunks = plannedChunks,
            attemptedAt = RuntimeClock.LocalNow
        }, token);

        var chunkEvidence = new List<object>();
        var offset = 0;
        try
        {
            for (var index = 0; index < payloadRequests.Count; index++)
            {
                var originalPayload = originalChunks[index];
                // Each chunk is sent with its original string and format, and the engine returns a
                // receipt. A replay is tagged with source "Replay", and publish and publishAgain
                // with "Automation".
                var receipt = await _engine.SendWithReceiptForAgentAsync(new SendMessageRequest
                {
                    SessionId = agent.SessionId,
                    Route = request.Route,
                    Payload = payloadRequests[index],
                    Format = request.Format,
                    Qos = request.Qos,
                    Retain = request.Retain,
                    Source = operation == "replay" ? "Replay" : "Automation"
                }, token);
                receipts.Add(receipt);
                chunkEvidence.Add(new
                {
                    chunk = index,
                    originalTextOffset = offset,
                    originalTextEnd = offset + originalPayload.Length,
                    sentAt = receipt.SentAt,
                    intervalMsBeforeChunk = index == 0 ? 0 : request.IntervalMs
                });
                offset += originalPayload.Length;
                // The delay runs only between chunks. Three chunks with IntervalMs 100 wait twice,
                // 200 ms in total, and nothing follows the last chunk.
                if (request.IntervalMs > 0 && index < payloadRequests.Count - 1)
                {
                    await Task.Delay(request.IntervalMs, token);
                }
            }
        }
        catch (Exception error)
        {
            // If the partial record cannot be written, the attempt record becomes the evidence
            // reference.
            string partialEvidenceRef = attemptPath;
            try
            {
                partialEvidenceRef = await agent.Writer.WritePayloadAsync("send-partial", operation, allBytes, request.Format, new
                {
                    protocol,
                    route = request.Route,
                    qos = request.Qos,
                    retain = request.Retain,
                    messageId = agent.Context.MessageId,
                    correlationId = agent.Context.CorrelationId,
                    contextSha256 = agent.Context.Digest,
                    confirmedChunkCount = receipts.Count,
                    chunks = chunkEvidence,
                    confirmedReceipts = receipts,
                    failedAt = RuntimeClock.LocalNow,
                    reason = EvidenceRedactor.RedactString(error.Message),
                    attemptEvidenceRef = attemptPath
                }, CancellationToken.None);
            }
            catch
            {
                // A best-effort record must not hide the original delivery outcome.
            }
            throw new EngineException(
                "AMBIGUOUS_SIDE_EFFECT",
                $"{operation} did not complete with a certain send result after {receipts.Count} confirmed chunk(s).",
                inner: error) { Data = { ["evidenceRef"] = partialEvidenceRef } };
        }
        var reference = await agent.Writer.WritePayloadAsync("send", operation, allBytes, request.Format, new
        {
            protocol,
            route = request.Route,
            qos = request.Qos,
            retain = request.Retain,
            messageId = agent.Context.MessageId,
            correlationId = agent.Context.CorrelationId,
            contextSha256 = agent.Context.Digest,
            chunks = chunkEvidence
        }, token);
        // Only a direct publish stores the original. publishAgain and replay pass false, so they
        // resend the first payload instead of replacing it.
        if (remember)
        {
            agent.OriginalPublish = new OriginalPublish
            {
                Route = request.Route,
                Format = request.Format,
                Qos = request.Qos,
                Retain = request.Retain,
                Chunks = [.. payloadRequests],
                IntervalMs = request.IntervalMs,
                Bytes = allBytes,
                PayloadSha256 = Convert.ToHexString(SHA256.HashData(allBytes)).ToLowerInvariant()
            };
        }
        // uplinkAt is the last receipt's send time. A success here has sent at least one chunk, so
        // receipts is not empty.
        return new OperationResult(new
        {
            protocol,
            route = request.Route,
            format = request.Format,
            qos = request.Qos,
            retain = request.Retain,
            byteLength = allBytes.Length,
            sha256 = Convert.ToHexString(SHA256.HashData(allBytes)).ToLowerInvariant(),
            messageId = agent.Context.MessageId,
            correlationId = agent.Context.CorrelationId,
            uplinkAt = receipts[^1].SentAt,
            receipts,
            chunkEvidence
        }, [attemptPath, reference]);
    }

    /// <summary>
    /// Resends the stored original publish after a reconnect. It needs both a stored original and a
    /// completed awaitReconnect, which leaves LastReconnectGeneration above 0.
    /// </summary>
    private async Task<OperationResult> PublishAgainAsync(AgentRecord agent, string operation, CancellationToken token)
    {
        RequireState(agent, DeviceAgentState.Connected);
        if (agent.OriginalPublish is null || agent.LastReconnectGeneration <= 0)
        {
            // A recovered agent whose original payload was sensitive has no bytes to resend. Its
            // error code is one that ExecuteCommandAsync maps to BLOCKED.
            if (agent.OriginalPublishUnavailable)
            {
                throw new EngineException("ORIGINAL_PAYLOAD_UNAVAILABLE", "The original publish contained sensitive data and cannot be recovered for publishAgain.");
            }
            throw new EngineException("PUBLISH_AGAIN_NOT_READY", "publishAgain requires a successful publish followed by awaitReconnect.");
        }
        // The operation name stands in as the rebuilt request's RequestId.
        var publish = agent.OriginalPublish.ToRequest(agent.AgentId, operation);
        var result = await PublishAsync(agent, publish, operation, remember: false, token);
        return new OperationResult(new
        {
            verificationType = "RECONNECT_VERIFICATION",
            messageId = agent.Context.MessageId,
            contextSha256 = agent.Context.Digest,
            originalPayloadSha256 = agent.OriginalPublish.PayloadSha256,
            publish = result.Output
        }, result.EvidenceFiles);
    }

    /// <summary>
    /// Resends the stored original publish on the current connection. Unlike publishAgain, it does
    /// not require a reconnect first.
    /// </summary>
    private async Task<OperationResult> ReplayAsync(AgentRecord agent, string operation, CancellationToken token)
    {
        RequireState(agent, DeviceAgentState.Connected);
        if (agent.OriginalPublish is null)
        {
            if (agent.OriginalPublishUnavailable)
            {
                throw new EngineException("ORIGINAL_PAYLOAD_UNAVAILABLE", "The original publish contained sensitive data and cannot be recovered for replay.");
            }
            throw new EngineException("REPLAY_NOT_READY", "No successful original publish is available.");
        }
        var publish = agent.OriginalPublish.ToRequest(agent.AgentId, operation);
        var result = await PublishAsync(agent, publish, operation, remember: false, token);
        return new OperationResult(new
        {
            verificationType = "MQ_RECOVERY",
            messageId = agent.Context.MessageId,
            correlationId = agent.Context.CorrelationId,
            originalPayloadSha256 = agent.OriginalPublish.PayloadSha256,
            replay = result.Output
        }, result.EvidenceFiles);
    }

    /// <summary>
    /// Waits for an inbound log entry on the route that matches every given matcher. At least one
    /// equals matcher must pin the run's commandId or correlationId, so an unrelated message cannot
    /// satisfy the wait.
    /// </summary>
    private async Task<OperationResult> WaitDownlinkAsync(AgentRecord agent, WaitDownlinkAgentRequest request, DateTimeOffset stageStartedAt, CancellationToken token)
    {
        RequireState(agent, DeviceAgentState.Connected);
        if (string.IsNullOrWhiteSpace(request.Route))
        {
            throw new EngineException("DOWNLINK_ROUTE_REQUIRED", "waitDownlink requires route.");
        }
        DeviceAgentRequestValidation.ValidateWaitDownlink(request);
        // For example, a matcher with selector "payload.json:$.commandId", operator "equals" and a
        // string Expected equal to the context's CommandId meets the rule. A numeric Expected does
        // not, because JsonValueEquals accepts only JSON strings.
        if (!request.Matchers.Any(matcher => matcher.Operator == "equals"
                                              && ((IsCommandSelector(matcher.Selector) && JsonValueEquals(matcher.Expected, agent.Context.CommandId))
                                                  || (IsCorrelationSelector(matcher.Selector) && JsonValueEquals(matcher.Expected, agent.Context.CorrelationId)))))
        {
            throw new EngineException("DOWNLINK_IDENTITY_REQUIRED", "At least one exact matcher must bind commandId or correlationId.");
        }
        // Waiters are counted atomically, and the lease mirrors the count. Cleanup reads it and
        // refuses to mark the lease released while a waiter remains.
        Interlocked.Increment(ref agent.ActiveWaiters);
        agent.Lease.WaiterCount = Volatile.Read(ref agent.ActiveWaiters);
        try
        {
            // Only log entries stamped at or after the stage start count, so a downlink received
            // before this command began cannot satisfy it.
            var log = await WaitForLogAsync(agent, request, stageStartedAt, token);
            var bytes = log.PayloadBytes;
            // Sensitive bytes give the preview "***" and no hex. Only the length and SHA-256 are
            // reported for them.
            var sensitive = EvidenceRedactor.ContainsSensitive(bytes);
            var reference = await agent.Writer.WritePayloadAsync("receive", "waitDownlink", bytes, log.Format, new
            {
                endpoint = log.Endpoint,
                eventTimestamp = log.Timestamp,
                protocol = log.Protocol,
                commandId = agent.Context.CommandId,
                correlationId = agent.Context.CorrelationId
            }, token);
            return new OperationResult(new
            {
                matched = true,
                endpoint = log.Endpoint,
                preview = sensitive ? "***" : EvidenceRedactor.RedactString(log.Payload),
                payloadHex = log.Format == "Hex" && !sensitive ? Convert.ToHexString(bytes) : null,
                byteLength = bytes.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                downlinkAt = log.Timestamp,
                commandId = agent.Context.CommandId,
                correlationId = agent.Context.CorrelationId
            }, [reference]);
        }
        finally
        {
            Interlocked.Decrement(ref agent.ActiveWaiters);
            agent.Lease.WaiterCount = Volatile.Read(ref agent.ActiveWaiters);
        }
    }

    private async Task<OperationResult> ForceCloseAsync(AgentRecord agent, CancellationToken token)
    {
        RequireState(agent, DeviceAgentState.Connected);
        // The generation before the close becomes the baseline that awaitReconnect must exceed.
        var before = _engine.GetSessionSnapshotForAgent(agent.SessionId);
        // Only MQTT and TCP map to an engine force-close method; any other protocol fails with
        // CAPABILITY_NOT_SUPPORTED before the engine is called.
        var method = agent.Definition.Protocol switch
        {
            "MQTT" => "mqtt.forceClose",
            "TCP" => "tcp.forceClose",
            _ => throw new EngineException("CAPABILITY_NOT_SUPPORTED", "forceClose only supports MQTT and TCP agents.")
        };
        await _engine.ExecuteSessionForAgentAsync(agent.SessionId, method, JsonSerializer.SerializeToElement(new { sessionId = agent.SessionId }, DeviceAgentJson.StrictOptions), token);
        // The close counts as done when a session.updated snapshot reports any state other than
        // "connected".
        var snapshot = await WaitForSnapshotAsync(agent, value => value.State != "connected", token);
        agent.DisconnectedGeneration = before.ConnectionGeneration;
        agent.State = DeviceAgentState.Disconnected;
        agent.Lease.ConnectionCount = 0;
        return new OperationResult(new
        {
            protocol = agent.Definition.Protocol,
            oldGeneration = before.ConnectionGeneration,
            state = snapshot.State,
            disconnectReasonAt = snapshot.LastStateChangedAt,
            socketState = agent.Definition.Protocol == "TCP" ? "hard-closed" : null,
            downlinkPaused = agent.Definition.Protocol == "MQTT"
        });
    }

    /// <summary>
    /// Waits for a connection of a newer generation than the recorded disconnect. TCP reconnects
    /// explicitly, and MQTT waits for the engine's own reconnect. For MQTT the subscription
    /// generation must also have caught up with the connection generation.
    /// </summary>
    private async Task<OperationResult> AwaitReconnectAsync(AgentRecord agent, CancellationToken token)
    {
        RequireState(agent, DeviceAgentState.Disconnected, DeviceAgentState.Reconnecting);
        var oldGeneration = agent.DisconnectedGeneration;
        // A zero baseline is accepted only when recovery set ReconnectBaselineRestored; otherwise
        // forceClose must have recorded a generation first.
        if (oldGeneration <= 0 && !agent.ReconnectBaselineRestored)
        {
            throw new EngineException("RECONNECT_BASELINE_MISSING", "No disconnect generation was recorded.");
        }
        agent.State = DeviceAgentState.Reconnecting;
        if (agent.Definition.Protocol == "TCP")
        {
            await _engine.ConnectSessionForAgentAsync(agent.SessionId, token);
        }
        // For example, with oldGeneration 3 an MQTT snapshot at connection generation 4 but
        // subscription generation 3 keeps waiting, and one at 4 and 4 completes.
        var snapshot = await WaitForSnapshotAsync(agent, value => value.State == "connected"
                                                                && value.ConnectionGeneration > oldGeneration
                                                                && (agent.Definition.Protocol != "MQTT" || value.SubscriptionGeneration == value.ConnectionGeneration), token);
        agent.State = DeviceAgentState.Connected;
        agent.LastReconnectGeneration = snapshot.ConnectionGeneration;
        agent.Lease.ConnectionCount = 1;
        agent.Lease.SubscriptionCount = snapshot.Subscriptions?.Count(x => x.Active) ?? 0;
        return new OperationResult(new
        {
            state = agent.State.ToString().ToUpperInvariant(),
            oldGeneration,
            newGeneration = snapshot.ConnectionGeneration,
            subscriptionGeneration = snapshot.SubscriptionGeneration,
            subscriptionsReactivated = agent.Definition.Protocol != "MQTT" || snapshot.SubscriptionGeneration == snapshot.ConnectionGeneration
        });
    }

    /// <summary>
    /// Pause only changes the agent state; no engine call is made. Publish, waitDownlink and the
    /// other commands that require Connected are refused until resume.
    /// </summary>
    private static OperationResult Pause(AgentRecord agent)
    {
        RequireState(agent, DeviceAgentState.Connected, DeviceAgentState.Paused);
        if (agent.State == DeviceAgentState.Paused)
        {
            return new OperationResult(new { state = "PAUSED", paused = true, idempotent = true });
        }
        agent.State = DeviceAgentState.Paused;
        return new OperationResult(new { state = "PAUSED", paused = true });
    }

    /// <summary>
    /// Resume on a connected agent is an idempotent no-op; only a paused agent changes state.
    /// </summary>
    private static OperationResult Resume(AgentRecord agent)
    {
        RequireState(agent, DeviceAgentState.Paused, DeviceAgentState.Connected);
        if (agent.State == DeviceAgentState.Connected)
        {
            return new OperationResult(new { state = "CONNECTED", paused = false, idempotent = true });
        }
        agent.State = DeviceAgentState.Connected;
        return new OperationResult(new { state = "CONNECTED", paused = false });
    }

    /// <summary>
    /// Allowed from any state. It disconnects and deletes the agent's ephemeral session and zeroes
    /// the lease counts, and marks the agent Cleaned only when nothing remains. A repeated cleanup
    /// on a Cleaned agent returns the stored lease as idempotent.
    /// </summary>
    private async Task<OperationResult> CleanupAsync(AgentRecord agent, CancellationToken token)
    {
        if (agent.State == DeviceAgentState.Cleaned)
        {
            return new OperationResult(new { state = "CLEANED", result = "SUCCESS", idempotent = true, lease = agent.Lease });
        }
        agent.State = DeviceAgentState.Cleaning;
        var errors = new List<string>();
        DRALALIN.Engine.SessionSnapshot? before = null;
        // Only a session the engine reports as ephemeral is touched. Each step's error is
        // collected so the delete is still tried after a failed disconnect.
        if (!string.IsNullOrWhiteSpace(agent.SessionId) && _engine.IsEphemeralSession(agent.SessionId))
        {
            before = _engine.GetSessionSnapshotForAgent(agent.SessionId);
            try { await _engine.DisconnectSessionForAgentAsync(agent.SessionId, token); }
            catch (Exception error) { errors.Add("disconnect: " + error.Message); }
            try { await _engine.DeleteEphemeralSessionAsync(agent.SessionId, token); }
            catch (Exception error) { errors.Add("session release: " + error.Message); }
        }
        agent.Lease.ConnectionCount = 0;
        agent.Lease.SubscriptionCount = 0;
        agent.Lease.WaiterCount = Volatile.Read(ref agent.ActiveWaiters);
        agent.Lease.SchedulerCount = 0;
        agent.Lease.LastVerifiedAt = RuntimeClock.LocalNow;
        // Released requires no errors, no active waiters, and the session no longer reported as
        // ephemeral. A failed cleanup leaves the agent in Failed, and since only Cleaned
        // short-circuits, cleanup can be called again.
        agent.Lease.Released = errors.Count == 0
                                && agent.Lease.WaiterCount == 0
                                && (string.IsNullOrWhiteSpace(agent.SessionId) || !_engine.IsEphemeralSession(agent.SessionId));
        if (agent.Lease.Released)
        {
            agent.Lease.ReleasedAt = RuntimeClock.LocalNow;
            agent.State = DeviceAgentState.Cleaned;
        }
        else
        {
            agent.State = DeviceAgentState.Failed;
        }
        if (errors.Count > 0)
        {
            throw new EngineException("CLEANUP_FAILED", string.Join("; ", errors));
        }
        if (!agent.Lease.Released)
        {
            throw new EngineException("CLEANUP_RESOURCES_REMAIN", "Agent resources did not reach zero.");
        }
        return new OperationResult(new
        {
            state = "CLEANED",
            result = "SUCCESS",
            before,
            after = new { connections = 0, subscriptions = 0, schedulers = 0, waiters = agent.Lease.WaiterCount, publishTasks = 0, pipeHandles = 0 },
            lease = agent.Lease,
            evidenceRoot = agent.Writer.RootDirectory,
            runtimeOwnershipConfirmed = agent.RuntimeOwnershipConfirmed,
            // A batch-owned runtime stops once its last agent is cleaned; the host then starts the
            // exit verifier, and the CLI/MCP wait for the exit and its verification.
            runtimeShutdownRequired = agent.RuntimeOwnershipConfirmed
                                      && _agents.Values.All(other => other.State == DeviceAgentState.Cleaned)
        });
    }

    /// <summary>
    /// Read-only status. The session snapshot is included only while the ephemeral session exists,
    /// and the original publish is reported by length and digest without its bytes.
    /// </summary>
    private OperationResult Get(AgentRecord agent)
    {
        DRALALIN.Engine.SessionSnapshot? snapshot = null;
        if (!string.IsNullOrWhiteSpace(agent.SessionId) && _engine.IsEphemeralSession(agent.SessionId))
        {
            snapshot = _engine.GetSessionSnapshotForAgent(agent.SessionId);
        }
        return new OperationResult(new
        {
            agentId = agent.AgentId,
            state = agent.State.ToString().ToUpperInvariant(),
            context = agent.Context,
            contextSha256 = agent.ContextSha256,
            session = snapshot,
            lease = agent.Lease,
            evidenceRoot = agent.Writer.RootDirectory,
            originalPublish = agent.OriginalPublish is null ? null : new
            {
                agent.OriginalPublish.Route,
                agent.OriginalPublish.Format,
                agent.OriginalPublish.Qos,
                agent.OriginalPublish.Retain,
                agent.OriginalPublish.Bytes.Length,
                agent.OriginalPublish.PayloadSha256
            }
        });
    }

    /// <summary>
    /// Finds the earliest matching inbound log. It queries the recent logs, subscribes to log
    /// events, then queries again before awaiting. The second query covers an entry appended
    /// between the first query and the subscription. Each query inspects at most the last 2000
    /// entries.
    /// </summary>
    private async Task<LogRecord> WaitForLogAsync(AgentRecord agent, WaitDownlinkAgentRequest request, DateTimeOffset stageStartedAt, CancellationToken token)
    {
        LogRecord? Find(IReadOnlyList<LogRecord> logs) => logs
            .Where(log => log.Timestamp >= stageStartedAt
                          && log.Direction == "in"
                          && RouteMatches(request.Route, log.Endpoint)
                          && MatchLog(log, request.Matchers))
            .OrderBy(log => log.Timestamp)
            .FirstOrDefault();

        var existing = Find(await _engine.QueryLogsForAgentAsync(agent.SessionId, limit: 2000, token));
        if (existing is not null)
        {
            return existing;
        }
        // RunContinuationsAsynchronously keeps the awaiting code off the thread that raises the
        // engine event inside TrySetResult.
        var completion = new TaskCompletionSource<LogRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? sender, DRALALIN.Engine.EngineEvent e)
        {
            if (e.Event == "log.appended" && e.SessionId == agent.SessionId && e.Data is LogRecord log
                && log.Timestamp >= stageStartedAt && log.Direction == "in"
                && RouteMatches(request.Route, log.Endpoint) && MatchLog(log, request.Matchers))
            {
                completion.TrySetResult(log);
            }
        }
        _engine.EventRaised += Handler;
        try
        {
            existing = Find(await _engine.QueryLogsForAgentAsync(agent.SessionId, limit: 2000, token));
            if (existing is not null)
            {
                return existing;
            }
            // WaitAsync ends the wait when the token is cancelled. The finally block then detaches
            // the handler, so no event keeps it alive.
            return await completion.Task.WaitAsync(token);
        }
        finally
        {
            _engine.EventRaised -= Handler;
        }
    }

    /// <summary>
    /// Returns the first session snapshot that satisfies the predicate. It uses the same check,
    /// subscribe, check-again sequence as WaitForLogAsync, so a state change between the first
    /// check and the subscription is not missed.
    /// </summary>
    private async Task<DRALALIN.Engine.SessionSnapshot> WaitForSnapshotAsync(AgentRecord agent, Func<DRALALIN.Engine.SessionSnapshot, bool> predicate, CancellationToken token)
    {
        var current = _engine.GetSessionSnapshotForAgent(agent.SessionId);
        if (predicate(current))
        {
            return current;
        }
        var completion = new TaskCompletionSource<DRALALIN.Engine.SessionSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? sender, DRALALIN.Engine.EngineEvent e)
        {
            if (e.Event == "session.updated" && e.SessionId == agent.SessionId && e.Data is DRALALIN.Engine.SessionSnapshot snapshot && predicate(snapshot))
            {
                completion.TrySetResult(snapshot);
            }
        }
        _engine.EventRaised += Handler;
        try
        {
            current = _engine.GetSessionSnapshotForAgent(agent.SessionId);
            if (predicate(current))
            {
                return current;
            }
            return await completion.Task.WaitAsync(token);
        }
        finally
        {
            _engine.EventRaised -= Handler;
        }
    }

    /// <summary>
    /// Writes a timeout record with the five most recent logs, their previews redacted, and the
    /// current subscriptions. It uses CancellationToken.None because the operation's own token has
    /// usually been cancelled by then.
    /// </summary>
    private async Task<string> WriteTimeoutDiagnosticAsync(AgentRecord agent, string operation, CaptureStage stage, DateTimeOffset startedAt, long durationMs)
    {
        var logs = string.IsNullOrWhiteSpace(agent.SessionId)
            ? Array.Empty<LogRecord>()
            : await _engine.QueryLogsForAgentAsync(agent.SessionId, 5, CancellationToken.None);
        var snapshot = !string.IsNullOrWhiteSpace(agent.SessionId) && _engine.IsEphemeralSession(agent.SessionId) ? _engine.GetSessionSnapshotForAgent(agent.SessionId) : null;
        return await agent.Writer.WriteDiagnosticAsync("timeout", new
        {
            operation,
            startedAt,
            durationMs,
            budgetMs = stage.BudgetMs,
            state = agent.State.ToString().ToUpperInvariant(),
            session = snapshot,
            subscriptions = snapshot?.Subscriptions,
            recentLogs = logs.Select(log => new
            {
                log.Timestamp,
                log.Endpoint,
                log.Length,
                preview = EvidenceRedactor.RedactString(log.Preview)
            }),
            lease = agent.Lease
        }, CancellationToken.None);
    }

    /// <summary>
    /// Writes the error code and message with the agent state, session snapshot and lease. It uses
    /// CancellationToken.None so the record is written even after the budget token fired.
    /// </summary>
    private async Task<string> WriteFailureDiagnosticAsync(AgentRecord agent, string operation, CaptureStage stage, EngineException exception, DateTimeOffset startedAt, long durationMs)
    {
        var snapshot = !string.IsNullOrWhiteSpace(agent.SessionId) && _engine.IsEphemeralSession(agent.SessionId) ? _engine.GetSessionSnapshotForAgent(agent.SessionId) : null;
        return await agent.Writer.WriteDiagnosticAsync("failure", new
        {
            operation,
            startedAt,
            durationMs,
            budgetMs = stage.BudgetMs,
            errorCode = exception.Code,
            errorMessage = exception.Message,
            state = agent.State.ToString().ToUpperInvariant(),
            session = snapshot,
            lease = agent.Lease
        }, CancellationToken.None);
    }

    /// <summary>
    /// Writes the checkpoint before appending the envelope. Recovery rebuilds the agent from the
    /// checkpoint and fills its result cache from the appended commands.
    /// </summary>
    private async Task PersistAsync(AgentRecord agent, DeviceAgentEnvelope envelope, CancellationToken token)
    {
        var checkpoint = new DeviceAgentCheckpoint
        {
            AgentId = agent.AgentId,
            State = agent.State,
            RunContext = agent.Context,
            ContextSha256 = agent.ContextSha256,
            CaptureContractSha256 = agent.ContractSha256,
            CaptureContractPath = "capture-contract.json",
            CloneSessionId = agent.CloneSessionId,
            SessionDefinition = agent.CloneSessionId is null ? agent.Definition : null,
            PasswordEnvironmentVariable = agent.PasswordEnvironmentVariable,
            SessionId = agent.SessionId,
            LeaseId = agent.Lease.LeaseId,
            ConnectionGeneration = agent.LastConnectedGeneration,
            DisconnectedGeneration = agent.DisconnectedGeneration,
            LastReconnectGeneration = agent.LastReconnectGeneration,
            OriginalPublish = agent.OriginalPublish?.ToCheckpoint(),
            RuntimeOwnershipConfirmed = agent.RuntimeOwnershipConfirmed,
            RuntimeCrashCount = agent.RuntimeCrashCount,
            RecoveryBlockCode = agent.RecoveryBlockCode,
            RecoveryDiagnosticRef = agent.RecoveryDiagnosticRef,
            UpdatedAt = RuntimeClock.LocalNow
        };
        await agent.Writer.WriteCheckpointAsync(checkpoint, token);
        await agent.Writer.AppendCommandAsync(envelope, agent.Lease, token);
    }

    /// <summary>
    /// Builds the session definition for a new agent from exactly one source, a stored session to
    /// clone or an inline definition. It handles credentials, then gives the copy a fresh id and
    /// name and empty scheduler and auto-reply settings.
    /// </summary>
    private SessionDefinition ResolveSessionDefinition(PrepareAgentRequest request)
    {
        // Both sides are booleans. A clone id together with a definition gives false == false, and
        // neither gives true == true; both throw, and only one source set passes.
        if (string.IsNullOrWhiteSpace(request.CloneSessionId) == (request.SessionDefinition is null))
        {
            throw new EngineException("SESSION_SOURCE_INVALID", "Exactly one of cloneSessionId or sessionDefinition is required.");
        }
        var isStoredClone = !string.IsNullOrWhiteSpace(request.CloneSessionId);
        // The inline definition is serialized and deserialized again, which yields a separate
        // object. The id, name and password changes below therefore leave
        // request.SessionDefinition, which SanitizeCommandInput later reads, unchanged.
        var definition = isStoredClone
            ? _engine.CloneSessionDefinitionInternal(request.CloneSessionId!)
            : JsonSerializer.Deserialize<SessionDefinition>(
                JsonSerializer.Serialize(request.SessionDefinition!, DeviceAgentJson.StrictOptions),
                DeviceAgentJson.StrictOptions) ?? throw new EngineException("SESSION_CONFIG_INVALID", "sessionDefinition is invalid.");
        if (isStoredClone)
        {
            // Stored sessions may contain legacy placeholders; normalize the clone
            // instead of validating it strictly.
            SessionDefinitionValidation.NormalizeLegacy(definition);
        }
        else
        {
            SessionDefinitionValidation.ValidateExternal(definition);
        }
        // An inline password is accepted only together with an environment variable reference, and
        // is then dropped so the value from the environment replaces it.
        if (!isStoredClone && !string.IsNullOrEmpty(definition.Password))
        {
            if (string.IsNullOrWhiteSpace(request.PasswordEnvironmentVariable))
            {
                throw new EngineException("PLAINTEXT_CREDENTIAL_FORBIDDEN", "Inline sessionDefinition cannot contain a plaintext password.");
            }
            // Drop the inline password; it is resolved from the environment reference below.
            definition.Password = null;
        }
        // The environment reference also applies to a cloned stored session and overrides its
        // password. An unset variable throws SECRET_REFERENCE_MISSING.
        if (!string.IsNullOrWhiteSpace(request.PasswordEnvironmentVariable))
        {
            definition.Password = Environment.GetEnvironmentVariable(request.PasswordEnvironmentVariable)
                                  ?? throw new EngineException("SECRET_REFERENCE_MISSING", "Environment secret reference is not available: " + request.PasswordEnvironmentVariable);
        }
        // Every prepare gets a new id. The name adds the first 8 of its 32 hex characters, for
        // example "DRALALIN-agent-<scenario>-1a2b3c4d".
        definition.Id = Guid.NewGuid().ToString("N");
        definition.Name = "DRALALIN-agent-" + request.RunContext.ScenarioId + "-" + definition.Id[..8];
        // Agents do not participate in the desktop scheduler/autoreply feature.
        definition.ScheduledSend = new ScheduledSendDefinition();
        definition.AutoReply = new AutoReplyDefinition();
        return definition;
    }

    /// <summary>
    /// Double-checked lookup. The fast path needs no lock, and the second lookup under the
    /// per-agent recovery gate lets only the first of several concurrent callers rebuild the agent
    /// from disk.
    /// </summary>
    private async Task<AgentRecord> GetOrRecoverAgentAsync(string agentId, string operation, string requestId, string requestSha256, CancellationToken token)
    {
        if (_agents.TryGetValue(agentId, out var existing))
        {
            return existing;
        }
        var recoveryGate = _recoveryGates.GetOrAdd(agentId, _ => new SemaphoreSlim(1, 1));
        await recoveryGate.WaitAsync(token);
        try
        {
            if (_agents.TryGetValue(agentId, out existing))
            {
                return existing;
            }
            var recovered = await TryRecoverAsync(agentId, operation, requestId, requestSha256, token);
            // No checkpoint on disk means the agent is unknown, and the caller gets
            // AGENT_NOT_FOUND.
            return recovered ?? throw new EngineException("AGENT_NOT_FOUND", "Device agent does not exist: " + agentId);
        }
        finally
        {
            recoveryGate.Release();
        }
    }

    /// <summary>
    /// Rebuilds an agent from its evidence pack. It resolves an interrupted commit, finds and
    /// verifies the checkpoint, and checks its identity and contract hashes. It then asks the
    /// recovery policy whether a new session may be started, optionally recreates and reconnects
    /// it, and writes an updated checkpoint in a recovery commit before registering the agent.
    /// </summary>
    private async Task<AgentRecord?> TryRecoverAsync(string agentId, string operation, string requestId, string requestSha256, CancellationToken token)
    {
        // Prefer the evidence root recorded by the agent locator; fall back to the configured root.
        var requestedRoot = await ReadAgentEvidenceLocatorAsync(agentId, token)
                            ?? DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_EVIDENCE_ROOT");
        var evidenceRoot = string.IsNullOrWhiteSpace(requestedRoot)
            ? Path.Combine(AppPaths.DataDirectory, "automation", "evidence")
            : Path.GetFullPath(requestedRoot);
        // The rollback result records whether the interrupted command was idempotent. A
        // non-idempotent one decides which operation the recovery policy judges.
        var recovery = await DeviceEvidencePackWriter.RecoverInterruptedCommitAsync(agentId, evidenceRoot, token);
        if (!Directory.Exists(evidenceRoot)) return null;
        string? checkpointPath = null;
        // Only accept a checkpoint whose pack directory sits directly under the agent's directory.
        foreach (var file in Directory.EnumerateFiles(evidenceRoot, "checkpoint.json", SearchOption.AllDirectories))
        {
            var packDirectory = Path.GetDirectoryName(file);
            var parentDirectory = packDirectory is null ? null : Directory.GetParent(packDirectory);
            if (parentDirectory is not null && string.Equals(parentDirectory.Name, agentId, StringComparison.Ordinal))
            {
                checkpointPath = file;
                break;
            }
        }
        if (checkpointPath is null) return null;
        // The agent directory holds every pack, so integrity is verified over the whole directory
        // and not just the pack holding the checkpoint.
        var agentParentDirectory = Directory.GetParent(Path.GetDirectoryName(checkpointPath)!)!.FullName;
        var integrityErrors = await DeviceEvidencePackWriter.VerifyIntegrityAsync(agentParentDirectory, token);
        if (integrityErrors.Count > 0)
        {
            throw new EngineException("ARTIFACT_INTEGRITY_FAILURE", "Device agent recovery is blocked because its Evidence Pack failed integrity verification: " + string.Join("; ", integrityErrors));
        }
        DeviceAgentCheckpoint checkpoint;
        try
        {
            checkpoint = JsonSerializer.Deserialize<DeviceAgentCheckpoint>(await File.ReadAllTextAsync(checkpointPath, token), DeviceAgentJson.StrictOptions)
                         ?? throw new JsonException("checkpoint document is null.");
        }
        catch (JsonException error)
        {
            throw new EngineException("ARTIFACT_INTEGRITY_FAILURE", "Device agent recovery checkpoint is malformed.", inner: error);
        }
        // The checkpoint must name this agent, and its stored context hash must equal the hash
        // recomputed from its run context.
        if (!string.Equals(checkpoint.AgentId, agentId, StringComparison.Ordinal))
        {
            throw new EngineException("CHECKPOINT_IDENTITY_MISMATCH", "Recovered checkpoint agentId does not match the requested agent.");
        }
        checkpoint.RunContext.Validate();
        if (!string.Equals(checkpoint.ContextSha256, checkpoint.RunContext.ComputeSha256(), StringComparison.Ordinal))
        {
            throw new EngineException("CHECKPOINT_IDENTITY_MISMATCH", "Recovered checkpoint RunContext hash does not match.");
        }
        // The contract is loaded from the copy kept in the agent directory, and its hash must
        // equal the one recorded in the checkpoint.
        var (contract, contractPath, contractSha256) = await CaptureContractLoader.LoadAsync(System.IO.Path.Combine(agentParentDirectory, "capture-contract.json"), checkpoint.RunContext.ScenarioId, token);
        if (!string.Equals(contractSha256, checkpoint.CaptureContractSha256, StringComparison.Ordinal))
        {
            throw new EngineException("CHECKPOINT_CONTRACT_MISMATCH", "Recovered capture contract hash does not match checkpoint.");
        }
        var ownershipSnapshot = await AutomationCatalog.GetWithRuntimeProbeAsync(token);
        var writer = new DeviceEvidencePackWriter(evidenceRoot, agentId, checkpoint.RunContext, checkpoint.ContextSha256, contractPath, contractSha256, ownershipSnapshot);
        var matchingCommand = writer.ExistingCommands
            .FirstOrDefault(value => string.Equals(value.RequestId, requestId, StringComparison.Ordinal));
        // A requestId already persisted for this agent must match both the operation and the
        // request hash, so it cannot be reused for another command.
        if (matchingCommand is not null
            && (!string.Equals(matchingCommand.Operation, operation, StringComparison.Ordinal)
                || !string.Equals(matchingCommand.RequestSha256, requestSha256, StringComparison.Ordinal)))
        {
            throw new EngineException(
                "REQUEST_ID_CONFLICT",
                "requestId is already bound to a different persisted command request.");
        }

        // An interrupted non-idempotent command is the operation judged. Otherwise an already
        // persisted request counts as "get", a plain read, and any other request counts as itself;
        // for example, an interrupted publish makes "publish" the operation judged.
        var relevantOperation = recovery is { Idempotent: false }
            ? recovery.Operation
            : matchingCommand is null ? operation : "get";
        var recoveryDecision = DeviceAgentRecoveryPolicy.Evaluate(
            checkpoint.RuntimeCrashCount,
            relevantOperation);
        DRALALIN.Engine.SessionSnapshot? restored = null;
        // The recovery writes go into a commit under the incoming operation and requestId, so an
        // interruption here is itself rolled back by the next recovery.
        var recoveryCommit = await writer.BeginCommitAsync(operation, requestId, requestSha256, token);
        try
        {
            var terminalState = checkpoint.State is DeviceAgentState.Cleaned
                or DeviceAgentState.Failed
                or DeviceAgentState.Blocked;
            var definition = checkpoint.SessionDefinition ?? new SessionDefinition();
            // A new session is created only when the policy allows a restart and the saved state
            // is not Cleaned, Failed or Blocked. Otherwise the agent gets no session, an empty
            // SessionId and an empty lease.
            if (recoveryDecision.RestartAllowed && !terminalState)
            {
                definition = string.IsNullOrWhiteSpace(checkpoint.CloneSessionId)
                    ? checkpoint.SessionDefinition ?? new SessionDefinition()
                    : _engine.CloneSessionDefinitionInternal(checkpoint.CloneSessionId);
                if (!string.IsNullOrWhiteSpace(checkpoint.PasswordEnvironmentVariable))
                {
                    // Restore the environment material into a fresh isolated runtime definition.
                    definition.Password = Environment.GetEnvironmentVariable(
                            checkpoint.PasswordEnvironmentVariable)
                                          ?? throw new EngineException(
                                              "SECRET_REFERENCE_MISSING",
                                              "Environment secret reference is not available: "
                                              + checkpoint.PasswordEnvironmentVariable);
                }
                ValidateDefinitionIdentity(definition, checkpoint.RunContext);
                restored = await _engine.CreateEphemeralSessionAsync(definition, token);
            }
            else
            {
                SessionDefinitionValidation.NormalizeLegacy(definition);
            }
            var originalPublish = OriginalPublish.FromCheckpoint(checkpoint.OriginalPublish);
            var lease = restored is null
                ? CreateEmptyLease(agentId, checkpoint.RunContext)
                : CreateLease(agentId, checkpoint.RunContext, restored);
            var recovered = new AgentRecord
            {
                AgentId = agentId,
                Context = checkpoint.RunContext,
                ContextSha256 = checkpoint.ContextSha256,
                Contract = contract,
                ContractPath = contractPath,
                ContractSha256 = contractSha256,
                State = !recoveryDecision.RestartAllowed
                    ? DeviceAgentState.Blocked
                    : terminalState ? checkpoint.State : DeviceAgentState.Prepared,
                SessionId = restored?.Id ?? string.Empty,
                Definition = definition,
                CloneSessionId = checkpoint.CloneSessionId,
                PasswordEnvironmentVariable = checkpoint.PasswordEnvironmentVariable,
                Writer = writer,
                Lease = lease,
                EvidenceRoot = evidenceRoot,
                RuntimeCrashCount = recoveryDecision.CrashCount,
                RecoveryBlockCode = checkpoint.RecoveryBlockCode
                    ?? (recoveryDecision.RestartAllowed ? null : recoveryDecision.Code),
                RecoveryDiagnosticRef = checkpoint.RecoveryDiagnosticRef ?? recovery?.DiagnosticArchive,
                OriginalPublish = originalPublish,
                OriginalPublishUnavailable = checkpoint.OriginalPublish is not null && !checkpoint.OriginalPublish.BytesAvailable,
                RuntimeOwnershipConfirmed = checkpoint.RuntimeOwnershipConfirmed && RuntimeOwnershipMatches(checkpoint.RunContext),
                LastConnectedGeneration = checkpoint.ConnectionGeneration,
                DisconnectedGeneration = checkpoint.DisconnectedGeneration,
                LastReconnectGeneration = checkpoint.LastReconnectGeneration
            };
            // Every persisted envelope goes into the result cache. A retransmitted request,
            // including the one that triggered this recovery, then returns its stored envelope.
            foreach (var saved in writer.ExistingCommands)
            {
                recovered.Results[saved.RequestId] = saved;
            }
            // Crash diagnostics are archived on each recovery and the decision is recorded by the
            // writer, whether or not a restart was allowed.
            var runtimeCrashReference = await ArchiveRuntimeCrashDiagnosticsAsync(
                writer, recoveryDecision, token);
            writer.RecordRuntimeCrash(recoveryDecision.Code, runtimeCrashReference, recoveryDecision.CrashCount);

            // The "is ... or" pattern binds tighter than &&, so this is the restart decision
            // AND-ed with a saved state from Connected, Paused, Disconnected or Reconnecting. A
            // saved Prepared state is not reconnected.
            var requiresConnectionRestore = recoveryDecision.RestartAllowed
                && checkpoint.State is DeviceAgentState.Connected
                    or DeviceAgentState.Paused
                    or DeviceAgentState.Disconnected
                    or DeviceAgentState.Reconnecting;
            if (requiresConnectionRestore)
            {
                await _engine.ConnectSessionForAgentAsync(recovered.SessionId, token);
                var restoredSnapshot = _engine.GetSessionSnapshotForAgent(recovered.SessionId);
                recovered.LastConnectedGeneration = restoredSnapshot.ConnectionGeneration;
                recovered.Lease.ConnectionCount = 1;
                recovered.Lease.SubscriptionCount = restoredSnapshot.Subscriptions?.Count(x => x.Active) ?? 0;
                if (checkpoint.State == DeviceAgentState.Paused)
                {
                    recovered.State = DeviceAgentState.Paused;
                }
                else if (operation is "awaitReconnect")
                {
                    // This fresh host has created the new generation.  Keep a disconnected
                    // baseline so the retried call requires the restored generation.
                    recovered.State = DeviceAgentState.Disconnected;
                    // For example, a fresh session at generation 1 gives a baseline of 0. The
                    // restored-baseline flag lets the retried awaitReconnect accept that 0 and
                    // finish on generation 1.
                    recovered.DisconnectedGeneration = Math.Max(0, restoredSnapshot.ConnectionGeneration - 1);
                    recovered.ReconnectBaselineRestored = true;
                }
                else
                {
                    // Any other state that needs a connection, Disconnected included, is restored
                    // as Connected when the incoming operation is not awaitReconnect.
                    recovered.State = DeviceAgentState.Connected;
                }
            }
            // The checkpoint is updated with the crash count, state, session and lease produced by
            // this recovery before it is rewritten.
            checkpoint.RuntimeCrashCount = recoveryDecision.CrashCount;
            checkpoint.State = recovered.State;
            checkpoint.SessionId = recovered.SessionId;
            checkpoint.LeaseId = recovered.Lease.LeaseId;
            checkpoint.UpdatedAt = RuntimeClock.LocalNow;
            await writer.WriteCheckpointAsync(checkpoint, token);
            await writer.RefreshAsync(recovered.Lease, token);
            await recoveryCommit.CompleteAsync();
            // The agent becomes visible to other commands only after the recovery commit
            // completed.
            _agents[agentId] = recovered;
            return recovered;
        }
        catch (Exception recoveryFailure)
        {
            // Interrupted recovery must not leave a partial clone behind. Preserve the
            // original failure and delete only the confirmed DRALALIN-created ephemeral session.
            recoveryCommit.ReleaseForRecovery();
            if (restored is not null && _engine.IsEphemeralSession(restored.Id))
            {
                try { await _engine.DeleteEphemeralSessionAsync(restored.Id, CancellationToken.None); }
                catch (Exception cleanupFailure) { AppDiagnostics.Write("DeviceAgentRecoveryCleanup", cleanupFailure); }
            }
            try
            {
                await DeviceEvidencePackWriter.RecoverInterruptedCommitAsync(agentId, evidenceRoot, CancellationToken.None);
                // Deliberately retain the preceding committed generation rather than
                // deleting evidence and destroying the audit chain.
            }
            catch (Exception rollbackFailure) { AppDiagnostics.Write("EvidenceRecoveryRollback", rollbackFailure); }
            // Rethrows the recovery failure with its original stack trace after the cleanup above.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(recoveryFailure).Throw();
            throw;
        }
    }

    /// <summary>
    /// Records where an agent's evidence root is, in a JSON file named after the agentId under the
    /// data directory. It writes to a uniquely named temporary file and moves it over the target so
    /// a reader sees either the old file or the whole new one.
    /// </summary>
    private static async Task WriteAgentEvidenceLocatorAsync(
        string agentId,
        string evidenceRoot,
        CancellationToken token)
    {
        ValidateAgentId(agentId);
        // The locator is kept outside every evidence root so replacing it cannot
        // alter an agent's pack hash or manifest.
        var locatorRoot = Path.Combine(AppPaths.DataDirectory, "automation", "agent-locators");
        Directory.CreateDirectory(locatorRoot);
        var locatorPath = Path.Combine(locatorRoot, agentId + ".json");
        var temporaryPath = locatorPath + ".tmp-" + Guid.NewGuid().ToString("N");
        var document = JsonSerializer.Serialize(
            new
            {
                evidenceContractVersion = "3.0",
                agentId,
                evidenceRoot = Path.GetFullPath(evidenceRoot),
                createdAt = RuntimeClock.LocalNow
            },
            new JsonSerializerOptions(DeviceAgentJson.StrictOptions) { WriteIndented = true });
        try
        {
            await File.WriteAllTextAsync(temporaryPath, document, new UTF8Encoding(false), token);
            File.Move(temporaryPath, locatorPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete does
            // not throw for a missing file, so this only removes a leftover after a failed write.
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Removes the agent's locator and any temporary locator files left for the same agentId.
    /// Errors are only logged, since this runs during a rollback.
    /// </summary>
    private static void DeleteAgentEvidenceLocator(string agentId)
    {
        ValidateAgentId(agentId);
        var locatorPath = Path.Combine(AppPaths.DataDirectory, "automation", "agent-locators", agentId + ".json");
        try
        {
            File.Delete(locatorPath);
            var directory = Path.GetDirectoryName(locatorPath);
            if (directory is not null && Directory.Exists(directory))
            {
                foreach (var temporary in Directory.EnumerateFiles(directory, agentId + ".json.tmp-*", SearchOption.TopDirectoryOnly))
                {
                    File.Delete(temporary);
                }
            }
        }
        catch (Exception error)
        {
            AppDiagnostics.Write("DeviceAgentLocatorCleanup", error);
        }
    }

    /// <summary>
    /// Returns the evidence root recorded for an agent, or null when there is no locator, which
    /// makes recovery fall back to the configured root. A locator that exists but is malformed,
    /// names another agent or has no root throws instead.
    /// </summary>
    private static async Task<string?> ReadAgentEvidenceLocatorAsync(string agentId, CancellationToken token)
    {
        ValidateAgentId(agentId);
        var locatorPath = Path.Combine(AppPaths.DataDirectory, "automation", "agent-locators", agentId + ".json");
        if (!File.Exists(locatorPath))
        {
            return null;
        }
        try
        {
            await using var stream = File.OpenRead(locatorPath);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
            // The locator is checked as an object with the four properties written by
            // WriteAgentEvidenceLocatorAsync.
            RpcParameterValidator.ValidateObject(
                document.RootElement,
                "device agent evidence locator",
                "evidenceContractVersion",
                "agentId",
                "evidenceRoot",
                "createdAt");
            if (!string.Equals(document.RootElement.GetProperty("agentId").GetString(), agentId, StringComparison.Ordinal))
            {
                throw new EngineException("AGENT_LOCATOR_IDENTITY_MISMATCH", "Device agent evidence locator agentId does not match.");
            }
            var root = document.RootElement.GetProperty("evidenceRoot").GetString();
            return string.IsNullOrWhiteSpace(root)
                ? throw new EngineException("AGENT_LOCATOR_INVALID", "Device agent evidence locator has no evidenceRoot.")
                : Path.GetFullPath(root);
        }
        catch (EngineException)
        {
            throw;
        }
        catch (Exception error) when (error is JsonException or IOException)
        {
            // Only JSON and I/O errors become AGENT_LOCATOR_INVALID; EngineExceptions pass through
            // unchanged and any other exception propagates as is.
            throw new EngineException("AGENT_LOCATOR_INVALID", "Device agent evidence locator is invalid.", false, error);
        }
    }

    /// <summary>
    /// Collects crash files from the current directory and the application base directory into one
    /// runtime-crash diagnostic. Crash logs up to 1 MiB (1,048,576 bytes) are included redacted and
    /// larger ones only by size and hash; dump files are listed without content.
    /// </summary>
    private static async Task<string> ArchiveRuntimeCrashDiagnosticsAsync(
        DeviceEvidencePackWriter writer, RuntimeRecoveryDecision decision, CancellationToken token)
    {
        // Distinct with a case-insensitive comparer keeps a directory that is both current and
        // base from being scanned twice.
        var candidateDirectories = new[]
        {
            Environment.CurrentDirectory,
            AppContext.BaseDirectory
        }.Distinct(StringComparer.OrdinalIgnoreCase);
        var hsErrors = new List<object>();
        var dumps = new List<object>();
        foreach (var directory in candidateDirectories)
        {
            if (!Directory.Exists(directory)) continue;
            // EnumerateFiles without a search option looks only at the top directory, so crash
            // files in subdirectories are not collected.
            foreach (var file in Directory.EnumerateFiles(directory, "hs_err_pid*.log"))
            {
                var info = new FileInfo(file);
                var content = info.Length <= 1024 * 1024
                    ? EvidenceRedactor.RedactString(await File.ReadAllTextAsync(file, token))
                    : "<omitted: crash log exceeds 1 MiB>";
                hsErrors.Add(new
                {
                    fileName = info.Name,
                    byteLength = info.Length,
                    sha256 = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(file, token))).ToLowerInvariant(),
                    content
                });
            }
            foreach (var file in Directory.EnumerateFiles(directory, "*.dmp"))
            {
                var info = new FileInfo(file);
                dumps.Add(new
                {
                    fileName = info.Name,
                    byteLength = info.Length,
                    included = false,
                    reason = "Binary dumps are not persisted into Evidence Pack without a separate secure dump store."
                });
            }
        }
        return await writer.WriteDiagnosticAsync("runtime-crash", new
        {
            detectedAt = RuntimeClock.LocalNow,
            decision.Code,
            decision.CrashCount,
            decision.RestartAllowed,
            hsErrors,
            dumps
        }, token);
    }

    /// <summary>
    /// Agents accept only MQTT and TCP. An MQTT definition without a client id takes the run
    /// context's, and one with a different client id is refused.
    /// </summary>
    private static void ValidateDefinitionIdentity(SessionDefinition definition, DeviceRunContext context)
    {
        if (definition.Protocol is not ("MQTT" or "TCP"))
        {
            throw new EngineException("AGENT_PROTOCOL_UNSUPPORTED", "Device agents support MQTT and TCP only.");
        }
        if (definition.Protocol == "MQTT")
        {
            if (string.IsNullOrWhiteSpace(definition.ClientId))
            {
                definition.ClientId = context.ClientId;
            }
            else if (!string.Equals(definition.ClientId, context.ClientId, StringComparison.Ordinal))
            {
                throw new EngineException("RUN_CONTEXT_IDENTITY_MISMATCH", "sessionDefinition.clientId does not match RunContext.clientId.");
            }
        }
    }

    /// <summary>
    /// Looks for an earlier persisted prepare under
    /// &lt;evidenceRoot&gt;/&lt;batchId&gt;/&lt;scenarioId&gt;. Each agent directory holding a
    /// prepare file is verified once, and the first envelope with this requestId must match both
    /// the context and the request hash.
    /// </summary>
    private static async Task<DeviceAgentEnvelope?> TryLoadPersistedPrepareAsync(
        string evidenceRoot,
        PrepareAgentRequest request,
        string contextSha256,
        string requestSha256,
        CancellationToken token)
    {
        var searchRoot = Path.Combine(evidenceRoot, request.RunContext.BatchId, request.RunContext.ScenarioId);
        if (!Directory.Exists(searchRoot))
        {
            return null;
        }
        var verifiedEvidenceDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(searchRoot, "*-prepare.json", SearchOption.AllDirectories))
        {
            try
            {
                var agentDirectory = Directory.GetParent(Path.GetDirectoryName(file)!)!.FullName;
                // HashSet.Add returns false for a directory already seen, so a directory holding
                // several prepare files is verified once.
                if (verifiedEvidenceDirectories.Add(agentDirectory))
                {
                    var errors = await DeviceEvidencePackWriter.VerifyIntegrityAsync(agentDirectory, token);
                    if (errors.Count > 0)
                    {
                        // A persisted prepare is authoritative recovery state. If its pack
                        // fails verification, do not create a second agent.
                        throw new EngineException("ARTIFACT_INTEGRITY_FAILURE", "Persisted prepare Evidence Pack failed integrity verification: " + string.Join("; ", errors));
                    }
                }
                var json = await File.ReadAllTextAsync(file, token);
                var envelope = JsonSerializer.Deserialize<DeviceAgentEnvelope>(json, DeviceAgentJson.StrictOptions);
                // Other prepares in the same scenario are skipped; only an envelope for this
                // requestId is compared.
                if (envelope is not null
                    && envelope.Operation == "prepare"
                    && envelope.RequestId == request.RequestId)
                {
                    if (!string.Equals(envelope.ContextSha256, contextSha256, StringComparison.Ordinal))
                    {
                        throw new EngineException("REQUEST_ID_CONFLICT", "Persisted prepare requestId belongs to another RunContext.");
                    }
                    if (!string.Equals(envelope.RequestSha256, requestSha256, StringComparison.Ordinal))
                    {
                        throw new EngineException("REQUEST_ID_CONFLICT", "Persisted requestId belongs to a different prepare request.");
                    }
                    return envelope;
                }
            }
            catch (EngineException)
            {
                throw;
            }
            catch
            {
                // A corrupt historical file should not block a valid prepare retransmission.
            }
        }
        return null;
    }

    /// <summary>
    /// Publish limits: qos 0–2, intervalMs 0–60000, format Text or Hex, an MQTT route required, and
    /// a Chunks list that may be absent but not empty.
    /// </summary>
    private static void ValidatePublishRequest(AgentRecord agent, PublishAgentRequest request)
    {
        DeviceAgentRequestValidation.ValidatePublish(request);
        if (request.Qos is < 0 or > 2) throw new EngineException("QOS_INVALID", "qos must be 0, 1 or 2.");
        if (request.IntervalMs is < 0 or > 60000) throw new EngineException("INTERVAL_INVALID", "intervalMs must be between 0 and 60000.");
        if (request.Format is not ("Text" or "Hex")) throw new EngineException("FORMAT_INVALID", "format must be Text or Hex.");
        if (agent.Definition.Protocol == "MQTT" && string.IsNullOrWhiteSpace(request.Route))
        {
            throw new EngineException("MQTT_TOPIC_REQUIRED", "MQTT publish requires route/topic.");
        }
        if (request.Chunks is { Count: 0 })
        {
            throw new EngineException("CHUNKS_INVALID", "chunks cannot be empty.");
        }
    }

    /// <summary>
    /// The stage id must name exactly one stage bound to this operation. Duplicate stage ids make
    /// SingleOrDefault throw InvalidOperationException rather than an engine error.
    /// </summary>
    private static CaptureStage ResolveStage(CaptureContract contract, string stageId, string operation)
    {
        if (string.IsNullOrWhiteSpace(stageId))
        {
            throw new EngineException("STAGE_ID_REQUIRED", "stageId is required.");
        }
        var stage = contract.Stages.SingleOrDefault(value => string.Equals(value.StageId, stageId, StringComparison.Ordinal))
                    ?? throw new EngineException("CAPTURE_STAGE_NOT_FOUND", "Capture stage does not exist: " + stageId);
        if (!string.Equals(stage.Command, operation, StringComparison.Ordinal))
        {
            throw new EngineException("CAPTURE_STAGE_COMMAND_MISMATCH", $"Stage {stageId} is assigned to {stage.Command}, not {operation}.");
        }
        return stage;
    }

    /// <summary>
    /// FinishedAt is derived, not measured: for example a start at 10:00:00.000 with 250 ms gives
    /// 10:00:00.250.
    /// </summary>
    private static DeviceAgentEnvelope SuccessEnvelope(AgentRecord agent, string requestId, string requestSha256, string operation, CaptureStage stage, DateTimeOffset startedAt, long durationMs, object input, object? output)
    {
        return new DeviceAgentEnvelope
        {
            AgentId = agent.AgentId,
            RequestId = requestId,
            RequestSha256 = requestSha256,
            Operation = operation,
            Status = "SUCCESS",
            RunContext = agent.Context,
            ContextSha256 = agent.ContextSha256,
            Stage = CloneStage(stage),
            StartedAt = startedAt,
            FinishedAt = startedAt.AddMilliseconds(durationMs),
            DurationMs = durationMs,
            Input = SanitizeCommandInput(input),
            Output = output,
            CorrelationId = agent.Context.CorrelationId
        };
    }

    /// <summary>
    /// A failure envelope carries no output, only the error code and message with the sanitized
    /// input.
    /// </summary>
    private static DeviceAgentEnvelope FailureEnvelope(AgentRecord agent, string requestId, string requestSha256, string operation, CaptureStage stage, DateTimeOffset startedAt, long durationMs, object input, EngineException error, string status)
    {
        return new DeviceAgentEnvelope
        {
            AgentId = agent.AgentId,
            RequestId = requestId,
            RequestSha256 = requestSha256,
            Operation = operation,
            Status = status,
            RunContext = agent.Context,
            ContextSha256 = agent.ContextSha256,
            Stage = CloneStage(stage),
            StartedAt = startedAt,
            FinishedAt = startedAt.AddMilliseconds(durationMs),
            DurationMs = durationMs,
            Input = SanitizeCommandInput(input),
            Output = null,
            CorrelationId = agent.Context.CorrelationId,
            ErrorCode = error.Code,
            ErrorMessage = error.Message
        };
    }

    /// <summary>
    /// Copies the stage, including a new FeatureIds list, so an envelope does not share a list with
    /// the loaded contract.
    /// </summary>
    private static CaptureStage CloneStage(CaptureStage stage)
    {
        return new CaptureStage
        {
            StageId = stage.StageId,
            Command = stage.Command,
            Station = stage.Station,
            Phase = stage.Phase,
            BudgetMs = stage.BudgetMs,
            FeatureIds = stage.FeatureIds.ToList()
        };
    }

    /// <summary>
    /// Hashes the strict JSON of the runtime type, so a derived request type such as
    /// PublishAgentRequest includes its own properties; the result is 64 lowercase hex characters.
    /// </summary>
    private static string ComputeRequestSha256(object request)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(request, request.GetType(), DeviceAgentJson.StrictOptions);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Shapes the input recorded in an envelope. A publish keeps chunk lengths, total length and
    /// digest but no payload, and a prepare keeps only the contract file name and a redacted
    /// definition. Any other input is stored as given.
    /// </summary>
    private static object? SanitizeCommandInput(object? input)
    {
        if (input is PublishAgentRequest publish)
        {
            try
            {
                var chunks = publish.Chunks is { Count: > 0 } ? publish.Chunks : [publish.Payload];
                var originalChunks = chunks.Select(value => SessionRuntimeBase.DecodePayload(value, publish.Format)).ToList();
                var all = originalChunks.SelectMany(value => value).ToArray();
                return new
                {
                    agentId = publish.AgentId,
                    requestId = publish.RequestId,
                    stageId = publish.StageId,
                    route = publish.Route,
                    format = publish.Format,
                    qos = publish.Qos,
                    retain = publish.Retain,
                    intervalMs = publish.IntervalMs,
                    chunkByteLengths = originalChunks.Select(value => value.Length).ToArray(),
                    byteLength = all.Length,
                    sha256 = Convert.ToHexString(SHA256.HashData(all)).ToLowerInvariant(),
                    payloadEvidenceFile = "payloads/"
                };
            }
            catch { return new { publish.AgentId, publish.RequestId, publish.StageId, publish.Route, publish.Format, payloadIsSensitive = true, reason = "payload validation failed" }; }
        }
        if (input is PrepareAgentRequest prepare)
        {
            // Persist only the contract file name and a redacted session definition.
            return new
            {
                requestId = prepare.RequestId,
                stageId = prepare.StageId,
                prepare.RunContext,
                captureContractFile = Path.GetFileName(prepare.CaptureContractPath),
                cloneSessionId = prepare.CloneSessionId,
                sessionDefinition = prepare.SessionDefinition is null ? null : new
                {
                    prepare.SessionDefinition.Protocol,
                    prepare.SessionDefinition.Transport,
                    prepare.SessionDefinition.Host,
                    prepare.SessionDefinition.Port,
                    prepare.SessionDefinition.ClientId,
                    username = EvidenceRedactor.RedactString(prepare.SessionDefinition.Username ?? string.Empty),
                    prepare.SessionDefinition.UseTls,
                    prepare.SessionDefinition.MqttProtocolVersion,
                    prepare.SessionDefinition.MqttWillTopic,
                    mqttWillPayload = prepare.SessionDefinition.MqttWillPayload is null ? null : "***",
                    prepare.SessionDefinition.MqttWillQos,
                    prepare.SessionDefinition.MqttWillRetain,
                    prepare.SessionDefinition.TcpLineMode
                },
                passwordEnvironmentVariable = prepare.PasswordEnvironmentVariable,
                evidenceRootName = prepare.EvidenceRoot is null ? null : Path.GetFileName(Path.TrimEndingDirectorySeparator(prepare.EvidenceRoot)),
                formalMode = prepare.FormalMode
            };
        }
        return input;
    }

    /// <summary>
    /// The owner process id comes from the environment; a missing, unparseable, zero or negative
    /// value leaves OwnerPid null.
    /// </summary>
    private static AgentLeaseSnapshot CreateLease(string agentId, DeviceRunContext context, DRALALIN.Engine.SessionSnapshot snapshot)
    {
        _ = int.TryParse(DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_RUNTIME_OWNER_PID"), out var ownerPid);
        return new AgentLeaseSnapshot
        {
            LeaseId = "lease-" + Guid.NewGuid().ToString("N"),
            AgentId = agentId,
            BatchId = context.BatchId,
            ScenarioId = context.ScenarioId,
            RuntimePid = Environment.ProcessId,
            OwnerPid = ownerPid > 0 ? ownerPid : null,
            RuntimePipe = Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_PIPE") ?? "DRALALIN.Runtime.v1",
            SessionId = snapshot.Id,
            CreatedAt = RuntimeClock.LocalNow
        };
    }

    /// <summary>
    /// Lease for an agent without a session, used for failed prepares and for recoveries that start
    /// no session.
    /// </summary>
    private static AgentLeaseSnapshot CreateEmptyLease(string agentId, DeviceRunContext context)
    {
        return new AgentLeaseSnapshot
        {
            LeaseId = "lease-" + Guid.NewGuid().ToString("N"),
            AgentId = agentId,
            BatchId = context.BatchId,
            ScenarioId = context.ScenarioId,
            RuntimePid = Environment.ProcessId,
            RuntimePipe = Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_PIPE") ?? "DRALALIN.Runtime.v1",
            SessionId = string.Empty,
            CreatedAt = RuntimeClock.LocalNow
        };
    }

    /// <summary>
    /// True only for an ephemeral runtime on a set, non-default pipe whose owning batch id equals
    /// the context's BatchId.
    /// </summary>
    private static bool RuntimeOwnershipMatches(DeviceRunContext context)
    {
        var expectedPipe = Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_PIPE");
        var owner = DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_RUNTIME_BATCH_ID");
        return string.Equals(Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_EPHEMERAL"), "1", StringComparison.Ordinal)
               && !string.IsNullOrWhiteSpace(expectedPipe)
               && !string.Equals(expectedPipe, "DRALALIN.Runtime.v1", StringComparison.Ordinal)
               && string.Equals(owner, context.BatchId, StringComparison.Ordinal);
    }

    /// <summary>
    /// requestIds become parts of file names, so they are capped at 200 characters and may not
    /// contain any character Path.GetInvalidFileNameChars rejects.
    /// </summary>
    private static void ValidateRequestId(string requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 200 || requestId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new EngineException("REQUEST_ID_INVALID", "requestId is required and must be path-safe.");
        }
    }

    private static void ValidateCommandRequest(AgentCommandRequest request)
    {
        ValidateRequestId(request.RequestId);
        ValidateAgentId(request.AgentId);
        if (string.IsNullOrWhiteSpace(request.StageId))
        {
            throw new EngineException("STAGE_ID_REQUIRED", "stageId is required.");
        }
    }

    /// <summary>
    /// Accepts only what PrepareLockedAsync generates: 38 characters, "agent-" and then 32
    /// lowercase hex digits. Uppercase hex or any other prefix is refused, since the value ends up
    /// in locator and evidence paths.
    /// </summary>
    private static void ValidateAgentId(string agentId)
    {
        if (string.IsNullOrWhiteSpace(agentId))
        {
            throw new EngineException("AGENT_ID_REQUIRED", "agentId is required.");
        }
        const int prefixLength = 6;
        const int identifierLength = 32;
        const int totalLength = prefixLength + identifierLength;
        // Keep this deliberately narrower than regex matching so the value remains a
        // canonical, path-safe identifier before it is embedded in an evidence path.
        if (agentId.Length != totalLength
            || !agentId.StartsWith("agent-", StringComparison.Ordinal)
            || agentId.AsSpan(prefixLength).ContainsAnyExcept("0123456789abcdef"))
        {
            throw new EngineException("AGENT_ID_INVALID", "agentId must be a DRALALIN-generated agent identifier.");
        }
    }

    /// <summary>
    /// Refuses the operation when the current state is not in the allowed list, naming the state in
    /// upper case.
    /// </summary>
    private static void RequireState(AgentRecord agent, params DeviceAgentState[] allowed)
    {
        if (!allowed.Contains(agent.State))
        {
            throw new EngineException("AGENT_STATE_INVALID", "Operation is not allowed in state " + agent.State.ToString().ToUpperInvariant() + ".");
        }
    }

    /// <summary>
    /// Inspects the log entry through the protocol observation registry and evaluates all matchers
    /// as assertions against that observation. Each Expected value is converted to a plain object
    /// first.
    /// </summary>
    private static bool MatchLog(LogRecord log, IReadOnlyList<DownlinkMatcher> matchers)
    {
        var observation = new ProtocolObservationRegistry().Inspect(
            log.SessionId,
            log.Protocol,
            new RuntimeMessage
            {
                Payload = log.PayloadBytes,
                Direction = log.Direction,
                Source = log.Source,
                Route = log.Endpoint,
                Timestamp = log.Timestamp,
                Metadata = log.Metadata
            });
        var assertions = matchers.Select(matcher => new AssertionSpec(
            matcher.Selector,
            matcher.Operator,
            JsonSerializer.Deserialize<object>(matcher.Expected.GetRawText(), DRALALINJson.Options), null, null)).ToList();
        return new AssertionEngine().Evaluate(observation, assertions).Passed;
    }

    private static bool RouteMatches(string expected, string actual)
    {
        if (string.Equals(expected, actual, StringComparison.Ordinal)) return true;
        if (IPEndPoint.TryParse(expected, out var expectedEndpoint)
            && IPEndPoint.TryParse(actual, out var actualEndpoint)
            && expectedEndpoint.Port == actualEndpoint.Port
            && expectedEndpoint.Address.MapToIPv4().Equals(actualEndpoint.Address.MapToIPv4()))
        {
            return true;
        }
        var expectedParts = expected.Split('/');
        var actualParts = actual.Split('/');
        for (var index = 0; index < expectedParts.Length; index++)
        {
            // A "#" is accepted before the length check, so "dev/#" also matches "dev" with
            // nothing after it.
            if (expectedParts[index] == "#") return true;
            if (index >= actualParts.Length || (expectedParts[index] != "+" && !string.Equals(expectedParts[index], actualParts[index], StringComparison.Ordinal)))
            {
                return false;
            }
        }
        return expectedParts.Length == actualParts.Length;
    }

    /// <summary>
    /// A selector counts as commandId by suffix or by one of two exact forms, for example
    /// "payload.json:$.commandId".
    /// </summary>
    private static bool IsCommandSelector(string selector)
    {
        return selector.EndsWith(".commandId", StringComparison.Ordinal)
               || selector == "payload.json:$.commandId"
               || selector == "commandId";
    }

    private static bool IsCorrelationSelector(string selector)
    {
        return selector.EndsWith(".correlationId", StringComparison.Ordinal)
               || selector == "payload.json:$.correlationId"
               || selector == "correlationId";
    }

    /// <summary>
    /// Only a JSON string counts; a number 42 does not equal "42".
    /// </summary>
    private static bool JsonValueEquals(JsonElement value, string expected)
    {
        return value.ValueKind == JsonValueKind.String && string.Equals(value.GetString(), expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Cancels and waits for each agent's current command, disconnects and deletes every session
    /// that is not cleaned, then disposes gates and cancellation sources. Evidence packs and
    /// locators stay on disk for later recovery.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        foreach (var agent in _agents.Values)
        {
            agent.OperationCancellation.Cancel();
            // No token is passed, so disposal waits for a running command to give up its gate
            // after the cancellation.
            await agent.Gate.WaitAsync();
            try
            {
                if (agent.State != DeviceAgentState.Cleaned && !string.IsNullOrWhiteSpace(agent.SessionId)
                    && _engine.IsEphemeralSession(agent.SessionId))
                {
                    try { await _engine.DisconnectSessionForAgentAsync(agent.SessionId, CancellationToken.None); }
                    catch { }
                    try { await _engine.DeleteEphemeralSessionAsync(agent.SessionId, CancellationToken.None); }
                    catch (Exception error) { AppDiagnostics.Write("DeviceAgentDispose", error); }
                }
            }
            finally
            {
                agent.Gate.Release();
                agent.Gate.Dispose();
                agent.OperationCancellation.Dispose();
            }
        }
        _agents.Clear();
        foreach (var gate in _prepareGates.Values)
        {
            gate.Dispose();
        }
        _prepareGates.Clear();
        foreach (var gate in _recoveryGates.Values)
        {
            gate.Dispose();
        }
        _recoveryGates.Clear();
    }

    /// <summary>
    /// Mutable state of one agent. Commands change it while holding Gate; prepare and recovery fill
    /// it before it is registered in the agent map.
    /// </summary>
    private sealed class AgentRecord
    {
        public required string AgentId { get; init; }
        public required DeviceRunContext Context { get; init; }
        public required string ContextSha256 { get; init; }
        public required CaptureContract Contract { get; init; }
        public required string ContractPath { get; init; }
        public required string ContractSha256 { get; init; }
        public required DeviceAgentState State { get; set; }
        public required string SessionId { get; init; }
        public required SessionDefinition Definition { get; init; }
        public string? CloneSessionId { get; init; }
        public string? PasswordEnvironmentVariable { get; init; }
        public required DeviceEvidencePackWriter Writer { get; init; }
        public required AgentLeaseSnapshot Lease { get; init; }
        public required string EvidenceRoot { get; init; }
        public OriginalPublish? OriginalPublish { get; set; }
        public bool OriginalPublishUnavailable { get; set; }
        /// <summary>
        /// A public field so Interlocked and Volatile can work on it by reference.
        /// </summary>
        public int ActiveWaiters;
        public long LastConnectedGeneration { get; set; }
        public long DisconnectedGeneration { get; set; }
        public bool ReconnectBaselineRestored { get; set; }
        public long LastReconnectGeneration { get; set; }
        public int RuntimeCrashCount { get; set; }
        public string? RecoveryBlockCode { get; set; }
        public string? RecoveryDiagnosticRef { get; set; }
        public bool RuntimeOwnershipConfirmed { get; set; }
        /// <summary>
        /// Single-slot gate that lets one command at a time run for this agent.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
        /// <summary>
        /// Cancelled by cleanup and by disposal; every command except cleanup links its budget
        /// token to it.
        /// </summary>
        public CancellationTokenSource OperationCancellation { get; } = new();
        /// <summary>
        /// Envelopes by requestId. A plain dictionary that commands read and write only while
        /// holding Gate.
        /// </summary>
        public Dictionary<string, DeviceAgentEnvelope> Results { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// The first successful publish, kept with its decoded bytes so publishAgain and replay can
    /// send it again.
    /// </summary>
    private sealed class OriginalPublish
    {
        public required string Route { get; init; }
        public required string Format { get; init; }
        public required int Qos { get; init; }
        public required bool Retain { get; init; }
        public required List<string> Chunks { get; init; }
        public required int IntervalMs { get; init; }
        public required byte[] Bytes { get; init; }
        public required string PayloadSha256 { get; init; }

        /// <summary>
        /// Writes the route, settings and digest, plus each chunk as Base64 of its decoded bytes.
        /// When the payload or the route is sensitive, the route becomes "***", no chunk bytes are
        /// stored, and BytesAvailable is false.
        /// </summary>
        public OriginalPublishCheckpoint ToCheckpoint()
        {
            var sensitive = EvidenceRedactor.ContainsSensitive(Bytes)
                            || EvidenceRedactor.ContainsSensitive(Encoding.UTF8.GetBytes(Route));
            return new OriginalPublishCheckpoint
            {
                // A sensitive route or payload is never persisted; only its digest remains.
                Route = sensitive ? "***" : Route,
                Format = Format,
                Qos = Qos,
                Retain = Retain,
                IntervalMs = IntervalMs,
                PayloadSha256 = PayloadSha256,
                ByteLength = Bytes.Length,
                BytesAvailable = !sensitive,
                ChunkBase64 = sensitive ? [] : Chunks.Select(value => Convert.ToBase64String(SessionRuntimeBase.DecodePayload(value, Format))).ToList()
            };
        }

        /// <summary>
        /// Returns null when there is nothing to resend. Otherwise the decoded bytes must match the
        /// stored length and SHA-256, and each chunk is encoded back in its format.
        /// </summary>
        public static OriginalPublish? FromCheckpoint(OriginalPublishCheckpoint? checkpoint)
        {
            if (checkpoint is null || !checkpoint.BytesAvailable)
            {
                return null;
            }
            if (checkpoint.ChunkBase64 is not { Count: > 0 })
            {
                throw new EngineException("CHECKPOINT_PUBLISH_INVALID", "Recovered publish checkpoint has no chunk bytes.");
            }
            byte[][] rawChunks;
            try
            {
                rawChunks = checkpoint.ChunkBase64.Select(Convert.FromBase64String).ToArray();
            }
            catch (FormatException error)
            {
                throw new EngineException("CHECKPOINT_PUBLISH_INVALID", "Recovered publish checkpoint contains invalid Base64.", inner: error);
            }
            var bytes = rawChunks.SelectMany(value => value).ToArray();
            var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (bytes.Length != checkpoint.ByteLength
                || !string.Equals(digest, checkpoint.PayloadSha256, StringComparison.Ordinal))
            {
                throw new EngineException("CHECKPOINT_PUBLISH_INVALID", "Recovered publish bytes do not match their checkpoint digest.");
            }
            // Decode with the original payload format so binary frames keep their bytes.
            var chunks = rawChunks
                .Select(value => string.Equals(checkpoint.Format, "Hex", StringComparison.Ordinal)
                    ? Convert.ToHexString(value)
                    : Encoding.UTF8.GetString(value))
                .ToList();
            return new OriginalPublish
            {
                Route = checkpoint.Route,
                Format = checkpoint.Format,
                Qos = checkpoint.Qos,
                Retain = checkpoint.Retain,
                Chunks = chunks,
                IntervalMs = checkpoint.IntervalMs,
                Bytes = bytes,
                PayloadSha256 = digest
            };
        }

        /// <summary>
        /// One chunk goes in Payload and several go in a copied Chunks list; for example two stored
        /// chunks give a null Payload and a two-entry Chunks.
        /// </summary>
        public PublishAgentRequest ToRequest(string agentId, string requestId)
        {
            return new PublishAgentRequest
            {
                AgentId = agentId,
                RequestId = requestId,
                Route = Route,
                Payload = Chunks.Count == 1 ? Chunks[0] : null,
                Format = Format,
                Qos = Qos,
                Retain = Retain,
                Chunks = Chunks.Count > 1 ? [.. Chunks] : null,
                IntervalMs = IntervalMs
            };
        }
    }

    /// <summary>
    /// The one-argument constructor supplies an empty evidence list, so EvidenceFiles is non-null
    /// for every result built by this class.
    /// </summary>
    private sealed record OperationResult(object? Output, IReadOnlyList<string>? EvidenceFiles)
    {
        public OperationResult(object? output) : this(output, Array.Empty<string>())
        {
        }
    }
}
