/*
 * Runs YAML-defined test scenarios against sessions of a SessionEngine and answers automation
 * commands through a method-name dispatch. Starting a run validates the scenario, registers a
 * RunState in memory, saves a pending record and hands execution to a background task. That task
 * prepares sessions, walks the step tree, runs finally steps, deletes temporary sessions and
 * writes reports plus a device-frame evidence file. While the run is active, engine log events for
 * the run's own sessions are collected into a per-run inbox, and message waits and captures read
 * from that inbox. The background task and callers share each RunState through its Gate lock, and
 * secret values gathered from the scenario, the environment and step parameters are redacted from
 * snapshots, events and error text.
 */
using DRALALIN.Core;
using DRALALIN.Engine;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DRALALIN.Automation;

/// <summary>
/// Runs are keyed by RunId in _runs and this class never removes them, so GetAsync and Cancel can
/// reach a run until the runner is disposed. The store, policy, assertion and report services are
/// created per runner instance.
/// </summary>
public sealed class ScenarioRunner(SessionEngine engine) : IAsyncDisposable
{
    private readonly SessionEngine _engine = engine;
    private readonly RunReportService _reportService = new();
    private readonly AutomationStore _store = new();
    private readonly AutomationPolicy _policy = new();
    private readonly AssertionEngine _assertions = new();
    /// <summary>
    /// Concurrent because StartAsync adds entries from request calls while GetAsync, Cancel and
    /// DisposeAsync read them from other threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, RunState> _runs = new();
    /// <summary>
    /// Raised synchronously from the run's background task with data passed through
    /// ScenarioSecrets.Describe, so a slow handler delays step execution.
    /// </summary>
    public event EventHandler<AutomationEvent>? EventRaised;
    public Task InitializeAsync(CancellationToken token) => _store.InitializeAsync(token);
    public object Capabilities => AutomationCatalog.Get();
    /// <summary>
    /// Dispatches on the exact method name, and any other name throws AUTOMATION_METHOD_UNKNOWN.
    /// Validate and compile only see YAML that has been through ScenarioSecrets.RedactYaml.
    /// scenario.run takes inline YAML or a stored scenario and an optional environment object that
    /// is deserialized into a string map (an empty map when absent or null). run.list defaults to
    /// 50 entries, and run.report.export passes optional path and formats through as nulls when
    /// they are absent.
    /// </summary>
    public async Task<object?> ExecuteAsync(string method, JsonElement parameters, CancellationToken token) => method switch
    {
        "automation.catalog.get" or "automation.capabilities" => await AutomationCatalog.GetWithRuntimeProbeAsync(token),
        "automation.policy.get" => _policy.Snapshot,
        "automation.policy.update" => await _policy.UpdateAsync(parameters, token),
        "scenario.validate" => ScenarioV2.Validate(ScenarioSecrets.RedactYaml(RequiredString(parameters, "yaml"))),
        "scenario.compile" => ScenarioV2.Compile(ScenarioSecrets.RedactYaml(RequiredString(parameters, "yaml"))),
        "scenario.save" => await SaveScenarioAsync(parameters, token),
        "scenario.list" => await _store.ListScenariosAsync(token),
        "scenario.get" => new
        {
            scenarioId = RequiredString(parameters, "scenarioId"),
            yaml = await _store.GetScenarioYamlAsync(RequiredString(parameters, "scenarioId"), token)
                ?? throw new EngineException("SCENARIO_NOT_FOUND", "测试用例不存在：" + RequiredString(parameters, "scenarioId"))
        },
        "scenario.templates.list" => ProtocolSmokeScenarios.List(),
        "scenario.templates.get" => ProtocolSmokeScenarios.Get(RequiredString(parameters, "templateId")),
        "scenario.run" => await StartAsync(await ResolveYamlAsync(parameters, token), parameters.TryGetProperty("environment", out var environment)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(environment, DRALALINJson.Options) ?? [] : [], token),
        "run.list" => await _store.ListRunsAsync(parameters.TryGetProperty("limit", out var limit) ? limit.GetInt32() : 50, token),
        "run.get" => await GetAsync(RequiredString(parameters, "runId"), token),
        "run.cancel" => Cancel(RequiredString(parameters, "runId")),
        "run.report.export" => await ExportReportsV2Async(RequiredString(parameters, "runId"),
            parameters.TryGetProperty("path", out var exportPath) ? exportPath.GetString() : null,
            parameters.TryGetProperty("formats", out var formats)
                ? JsonSerializer.Deserialize<List<string>>(formats, DRALALINJson.Options) : null, token),
        "artifact.get" => await GetArtifactAsync(parameters, token),
        _ => throw new EngineException("AUTOMATION_METHOD_UNKNOWN", "不支持的自动化命令：" + method)
    };

    /// <summary>
    /// The YAML is redacted first and then upgraded, and the result is validated. An invalid result
    /// is returned as-is and nothing is saved. On success the stored YAML and the returned YAML are
    /// this redacted, upgraded text, not the caller's original.
    /// </summary>
    private async Task<object> SaveScenarioAsync(JsonElement parameters, CancellationToken token)
    {
        var yaml = ScenarioV2.UpgradeYaml(ScenarioSecrets.RedactYaml(RequiredString(parameters, "yaml")));
        var validation = ScenarioV2.Validate(yaml);
        if (!validation.Valid || validation.Scenario is null) return validation;
        await _store.SaveScenarioAsync(validation.Scenario, yaml, token);
        return new { valid = true, validation.Scenario, yaml };
    }

    /// <summary>
    /// A wait outside any run: no inbox is passed, so WaitForLogAsync uses its event path and only
    /// sees frames logged after it subscribes. Direction defaults to "in" and the timeout defaults
    /// to 5000 ms. A supplied timeout is clamped to 100..3,600,000, so timeoutMs 20 becomes 100.
    /// </summary>
    public async Task<object?> WaitMessageAsync(JsonElement parameters, CancellationToken token)
    {
        var sessionId = RequiredString(parameters, "sessionId");
        var route = parameters.TryGetProperty("route", out var item) ? item.GetString() : null;
        var direction = parameters.TryGetProperty("direction", out item) ? item.GetString() ?? "in" : "in";
        var timeout = parameters.TryGetProperty("timeoutMs", out item) ? Math.Clamp(item.GetInt32(), 100, 3_600_000) : 5000;
        return await WaitForLogAsync(sessionId, route, direction, timeout, token, match: parameters.TryGetProperty("match", out item) ? item : null);
    }

    /// <summary>
    /// Returns as soon as the run is registered and saved. The caller's token covers only the
    /// initial save, and the run itself is cancelled only through its own CancellationTokenSource.
    /// </summary>
    private async Task<TestRunSnapshot> StartAsync(string yaml, Dictionary<string, string> environment, CancellationToken outerToken)
    {
        var validation = ScenarioV2.Validate(yaml);
        // The reported errors come from validating the redacted YAML, so the exception message is
        // built from redacted text and not from the raw input.
        if (!validation.Valid || validation.Scenario is null)
            throw new EngineException("SCENARIO_INVALID", string.Join("; ", ScenarioV2.Validate(ScenarioSecrets.RedactYaml(yaml)).Errors));
        var scenario = validation.Scenario;
        ScenarioSecrets.EnsureExecutable(scenario, environment);
        // A required name counts as missing when it is absent or only whitespace. For example,
        // with required [host, port] and port = "", this reports "port".
        var missingEnvironment = scenario.RequiredEnvironment.Where(name => !environment.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value)).ToArray();
        if (missingEnvironment.Length > 0) throw new EngineException("SCENARIO_ENVIRONMENT_REQUIRED", "Missing scenario environment: " + string.Join(", ", missingEnvironment) + ".");
        // When targetIdentity is required, it must parse as a JSON object with a non-empty
        // deploymentSource string and with endpoint, versionOrDigest and dependencies present
        // (their values are not checked).
        if (scenario.RequiredEnvironment.Contains("targetIdentity"))
        {
            try
            {
                // A parse failure surfaces as JsonException and is rethrown by the catch below as
                // ENVIRONMENT_SUBSTITUTION, with the parse error kept as the inner exception.
                using var identity = JsonDocument.Parse(environment["targetIdentity"]);
                if (identity.RootElement.ValueKind != JsonValueKind.Object
                    || !identity.RootElement.TryGetProperty("deploymentSource", out var source) || string.IsNullOrWhiteSpace(source.GetString())
                    || !identity.RootElement.TryGetProperty("endpoint", out _) || !identity.RootElement.TryGetProperty("versionOrDigest", out _) || !identity.RootElement.TryGetProperty("dependencies", out _))
                    throw new EngineException("ENVIRONMENT_SUBSTITUTION", "Target identity must include deploymentSource, endpoint, versionOrDigest and dependencies; the platform owner must attest the existing deployment.");
            }
            catch (JsonException ex) { throw new EngineException("ENVIRONMENT_SUBSTITUTION", "targetIdentity must be a JSON object describing the deployment.", inner: ex); }
        }
        // TotalSteps comes from CountSteps, so it is an estimate of leaf executions and not a
        // count of StepResult records.
        var run = new TestRunSnapshot { StartedAt = _engine.Clock.GetLocalNow(), ScenarioId = scenario.Id, ScenarioName = scenario.Name, Status = "pending", TotalSteps = CountSteps(scenario.Steps) };
        var state = new RunState(run, scenario, yaml, environment, _engine.Clock);
        // TryAdd fails only if a run with the same RunId is already registered in this runner.
        if (!_runs.TryAdd(run.RunId, state)) throw new EngineException("RUN_DUPLICATE", "测试运行 ID 重复");
        // Saved before the background task starts, so the store holds a pending record even if
        // execution fails at once.
        await _store.SaveRunAsync(run, yaml, outerToken);
        // Started with CancellationToken.None so the run outlives the request. Only run.cancel and
        // DisposeAsync cancel it, through state.Cancellation.
        state.Task = Task.Run(() => ExecuteRunAsync(state), CancellationToken.None);
        // Cloned under Gate because the background task may already be changing Run. The clone
        // carries redacted copies of secret values.
        lock (state.Gate) return ScenarioSecrets.Clone(run, SecretValues(state))!;
    }

    /// <summary>
    /// Has two phases. The main phase turns any exception into a failed or cancelled status instead
    /// of rethrowing it. The cleanup phase then runs with CancellationToken.None, so finally steps,
    /// temporary-session deletion, reports and the final save still happen after cancellation.
    /// </summary>
    private async Task ExecuteRunAsync(RunState state)
    {
        // A token from the run's own source: cancelling it stops the main phase, but the cleanup
        // phase does not use it.
        var token = state.Cancellation.Token;
        state.Run.Status = "running";
        Emit(state, "run.started", null, new { runId = state.Run.RunId, state.Run.ScenarioName });
        await SafeSaveRunAsync(state);
        // Keeps only log.appended events whose session is in OwnedSessions. PrepareSessionsAsync
        // fills OwnedSessions after this handler is attached, so frames from prepared sessions are
        // collected from the moment those sessions are registered.
        EventHandler<EngineEvent> inboxCollector = (_, engineEvent) => { if (engineEvent.Event is "log.appended" && engineEvent.Data is LogRecord log && engineEvent.SessionId is not null && state.OwnedSessions.ContainsKey(engineEvent.SessionId)) state.Inbox.Append(log); };
        _engine.EventRaised += inboxCollector;
        try
        {
            // Emitted with defaults when the variables are absent: evidenceScope
            // "DEVICE_ONLY_UNATTESTED" and targetIdentity "{}", both run through EvidenceRedactor.
            Emit(state, "run.target.identity", null, new
            {
                runId = state.Run.RunId,
                evidenceScope = state.Variables.GetValueOrDefault("evidenceScope", "DEVICE_ONLY_UNATTESTED"),
                targetIdentity = EvidenceRedactor.RedactString(state.Variables.GetValueOrDefault("targetIdentity", "{}")),
                platformSubstitution = true
            });
            await PrepareSessionsAsync(state, token);
            var stepFailed = false;
            // A failing top-level step ends the loop unless it has ContinueOnFailure. stepFailed
            // remembers every failure, so a tolerated failure still yields a "failed" status.
            foreach (var step in state.Scenario.Steps)
            {
                var succeeded = await ExecuteExpandedStepAsync(state, step, token);
                stepFailed |= !succeeded;
                if (!succeeded && !step.ContinueOnFailure) break;
            }
            // An EngineException thrown here reaches the generic catch below and marks the run
            // failed with its message.
            state.Inbox.VerifyComplete();
            state.Run.Status = stepFailed ? "failed" : "passed";
        }
        catch (OperationCanceledException)
        {
            // Step-level timeouts are caught and retried inside ExecuteStepAsync, so this catch
            // handles cancellations that escape the steps, for example a run.cancel that cancels
            // the run token.
            state.Run.Status = "cancelled";
            state.Run.Error = "测试运行已取消";
        }
        catch (Exception ex)
        {
            state.Run.Status = "failed";
            // Exception text can contain interpolated secrets, so it is redacted before it is
            // stored.
            state.Run.Error = RedactRuntimeValue(state, ex.Message);
        }
        try
        {
            // Each finally step and each session deletion is tried independently. Failures are
            // collected as text and do not stop the remaining cleanup.
            var cleanupFailed = false;
            var cleanupErrors = new List<string>();
            foreach (var step in state.Scenario.Finally)
            {
                // cleanup = true makes a failing finally step record the status cleanup_failed
                // instead of failed.
                try { var succeeded = await ExecuteExpandedStepAsync(state, step, CancellationToken.None, true); cleanupFailed |= !succeeded; if (!succeeded) cleanupErrors.Add("finally step failed: " + step.Id); }
                catch (Exception ex) { cleanupFailed = true; cleanupErrors.Add("finally step " + step.Id + ": " + ex.Message); }
            }
            // Only sessions created without persistent isolation are in TemporarySessions.
            // Sessions bound through sessionId and persistent ones are left in place.
            foreach (var alias in state.TemporarySessions.Distinct())
                try { await _engine.ExecuteAsync("session.delete", AutomationJson.Element(new { sessionId = alias }), CancellationToken.None); }
                catch (Exception ex) { cleanupFailed = true; cleanupErrors.Add("temporary session " + alias + ": " + ex.Message); }
            // A cleanup failure marks even a passed or cancelled run as failed and appends to any
            // existing error. For example, Error "timeout" becomes "timeout; Cleanup failed:
            // finally step failed: s1".
            if (cleanupFailed)
            {
                state.Run.Status = "failed";
                var cleanupError = "Cleanup failed: " + string.Join("; ", cleanupErrors);
                state.Run.Error = string.IsNullOrWhiteSpace(state.Run.Error) ? cleanupError : state.Run.Error + "; " + cleanupError;
            }
            // Redacted again because the cleanup messages were built from raw exception text.
            state.Run.Error = state.Run.Error is null ? null : RedactRuntimeValue(state, state.Run.Error);
            state.Run.FinishedAt = _engine.Clock.GetLocalNow();
            // Variables named in SensitiveVariables, or whose names match the credential pattern,
            // are replaced by "******". The clone then redacts known secret values that remain in
            // other values.
            state.Run.Variables = ScenarioSecrets.Clone(RedactVariables(state.Variables, state.SensitiveVariables), SecretValues(state))!;
            // Detached before the second VerifyComplete and before the report, so no new frames
            // enter the inbox while evidence is written. The outer finally detaches again for
            // paths that throw before this line, and removing a handler that is no longer attached
            // does nothing.
            _engine.EventRaised -= inboxCollector;
            // A failure found here is appended as "Code: Message" and keeps any earlier error
            // text.
            try { state.Inbox.VerifyComplete(); }
            catch (EngineException ex) { state.Run.Status = "failed"; state.Run.Error = $"{state.Run.Error} {ex.Code}: {ex.Message}".Trim(); }
            // Reports use CancellationToken.None so they are written for cancelled runs too. The
            // inbox is disposed only after GenerateReportsV2Async has taken its frame snapshot.
            try { await GenerateReportsV2Async(state, CancellationToken.None); }
            catch (Exception ex) { state.Run.Status = "failed"; state.Run.Error = RedactRuntimeValue(state, $"{state.Run.Error} Evidence capture failed: {ex.Message}".Trim()); }
            finally { state.Inbox.Dispose(); }
            // The final save includes the artifact paths and the final status set above.
            await SafeSaveRunAsync(state);
            // The completed event carries a redacted clone taken under Gate, not the live
            // snapshot.
            TestRunSnapshot completed; lock (state.Gate) completed = ScenarioSecrets.Clone(state.Run, SecretValues(state))!;
            Emit(state, "run.completed", null, completed);
        }
        finally { _engine.EventRaised -= inboxCollector; }
    }

    /// <summary>
    /// Binds each scenario alias to an engine session id. An alias with sessionId reuses that
    /// existing session, interpolated, and only marks it owned. Any other alias gets a new session
    /// built from an inline definition or copied from an existing session found by cloneFrom.
    /// </summary>
    private async Task PrepareSessionsAsync(RunState state, CancellationToken token)
    {
        foreach (var pair in state.Scenario.Sessions)
        {
            var alias = pair.Key; var spec = pair.Value;
            // Existing sessions are added to OwnedSessions so their frames reach the inbox, but
            // not to TemporarySessions, so cleanup never deletes them.
            if (!string.IsNullOrWhiteSpace(spec.SessionId)) { state.SessionMap[alias] = Interpolate(spec.SessionId, state.Variables); state.OwnedSessions[state.SessionMap[alias]] = 0; continue; }
            // The inline definition is deep-copied through JSON so the interpolation and renaming
            // below do not change the parsed scenario.
            var definition = spec.Definition is not null ? Clone(spec.Definition) : _engine.CloneSessionDefinitionInternal(await ResolveSessionIdAsync(Interpolate(spec.CloneFrom!, state.Variables), token));
            // PortVariable is first looked up as a variable name and otherwise interpolated as
            // text, and the result must parse to 1..65535. For example, "mqttPort" with mqttPort =
            // "1883" gives 1883, and "${p}" with p = "70000" throws SCENARIO_PORT_INVALID.
            if (!string.IsNullOrWhiteSpace(spec.PortVariable)) { if (!int.TryParse(state.Variables.TryGetValue(spec.PortVariable, out var value) ? value : Interpolate(spec.PortVariable, state.Variables), out var port) || port is < 1 or > 65535) throw new EngineException("SCENARIO_PORT_INVALID", $"Session {alias} has an invalid port variable '{spec.PortVariable}'."); definition.Port = port; }
            // Each run gets a fresh Soldebex_-prefixed id from a 32-character GUID. The name
            // combines the scenario name, the alias and the first six characters of RunId, and is
            // cut to 80 characters.
            definition.Id = $"Soldebex_{Guid.NewGuid():N}"; definition.Name = $"Soldebex_{state.Scenario.Name}-{alias}-{state.Run.RunId[..6]}"; if (definition.Name.Length > 80) definition.Name = definition.Name[..80];
            // Optional string fields that are null become empty strings after interpolation, and
            // ${name} references that cannot be resolved stay as written.
            definition.Host = Interpolate(definition.Host, state.Variables); definition.ClientId = Interpolate(definition.ClientId ?? string.Empty, state.Variables); definition.Username = Interpolate(definition.Username ?? string.Empty, state.Variables); definition.Password = Interpolate(definition.Password ?? string.Empty, state.Variables);
            definition.MqttWillTopic = Interpolate(definition.MqttWillTopic ?? string.Empty, state.Variables); definition.MqttWillPayload = Interpolate(definition.MqttWillPayload ?? string.Empty, state.Variables); definition.MqttWebSocketPath = Interpolate(definition.MqttWebSocketPath, state.Variables); definition.RequestTopic = Interpolate(definition.RequestTopic, state.Variables); definition.ResponseTopic = Interpolate(definition.ResponseTopic, state.Variables); definition.UdpTargetAddress = Interpolate(definition.UdpTargetAddress, state.Variables); definition.TerminalPhone = Interpolate(definition.TerminalPhone, state.Variables); definition.TerminalId = Interpolate(definition.TerminalId, state.Variables); definition.Dlt645MeterAddress = Interpolate(definition.Dlt645MeterAddress, state.Variables);
            foreach (var subscription in definition.Subscriptions) subscription.Topic = Interpolate(subscription.Topic, state.Variables);
            if (definition.JsonDevice is not null) definition.JsonDevice.ResponseRoute = Interpolate(definition.JsonDevice.ResponseRoute, state.Variables);
            // For UDP sessions a port variable also sets the target port, so sends go to the same
            // port the definition uses.
            if (string.Equals(definition.Protocol, "UDP", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(spec.PortVariable)) definition.UdpTargetPort = definition.Port;
            // Created without connecting. persist is true only for isolation "persistent" (any
            // letter case). The engine result is round-tripped through JSON so session.id can be
            // read whatever CLR type it returns.
            using var created = JsonDocument.Parse(JsonSerializer.Serialize(await _engine.ExecuteAsync("session.create", AutomationJson.Element(new { definition.Name, definition.Protocol, connect = false, persist = string.Equals(spec.Isolation, "persistent", StringComparison.OrdinalIgnoreCase), definition }), token), DRALALINJson.Options));
            // Later steps resolve the alias to this id through SessionMap.
            var id = created.RootElement.GetProperty("session").GetProperty("id").GetString()!; state.SessionMap[alias] = id; state.OwnedSessions[id] = 0; if (!string.Equals(spec.Isolation, "persistent", StringComparison.OrdinalIgnoreCase)) state.TemporarySessions.Add(id);
        }
    }
    /// <summary>
    /// Expands composite steps recursively and sends leaves to ExecuteStepAsync. A disabled step
    /// counts as success and leaves no StepResult. An empty kind means "action".
    /// </summary>
    private async Task<bool> ExecuteExpandedStepAsync(RunState state, TestStep step, CancellationToken token, bool cleanup = false)
    {
        if (!step.Enabled) return true;
        var kind = string.IsNullOrWhiteSpace(step.Kind) ? "action" : step.Kind;
        // Children run in order, and the first failing child without ContinueOnFailure makes the
        // sequence return false. A tolerated child failure does not change the result, and the
        // sequence still returns true.
        if (kind == "sequence") { foreach (var child in step.Steps) if (!await ExecuteExpandedStepAsync(state, child, token, cleanup) && !child.ContinueOnFailure) return false; return true; }
        // The condition is evaluated once against the current variables. The chosen branch (Steps
        // or Else) runs with the same stop rule as a sequence.
        if (kind == "condition") { var branch = ScenarioExpression.Evaluate(step.Condition, state.Variables) ? step.Steps : step.Else; foreach (var child in branch) if (!await ExecuteExpandedStepAsync(state, child, token, cleanup) && !child.ContinueOnFailure) return false; return true; }
        // Iterations are clamped to 1..1000, and repeat.index holds the zero-based index as a
        // string, shared with any nested repeat. ok accumulates across all iterations, so one
        // failure makes the whole repeat return false.
        if (kind == "repeat" && step.Steps.Count > 0) { var ok = true; for (var index = 0; index < Math.Clamp(step.Repeat, 1, 1000); index++) { state.Variables["repeat.index"] = index.ToString(); foreach (var child in step.Steps) { ok &= await ExecuteExpandedStepAsync(state, child, token, cleanup); if (!ok && !child.ContinueOnFailure) return false; } } return ok; }
        // All children start at once, and the semaphore lets at most MaxConcurrency (clamped
        // 1..32) run together. Every child is awaited, and the result is true only if all succeed.
        // Children share Variables, which is a ConcurrentDictionary.
        if (kind == "parallel" && step.Steps.Count > 0) { var degree = Math.Clamp(step.MaxConcurrency, 1, 32); using var limiter = new SemaphoreSlim(degree, degree); return (await Task.WhenAll(step.Steps.Select(async child => { await limiter.WaitAsync(token); try { return await ExecuteExpandedStepAsync(state, child, token, cleanup); } finally { limiter.Release(); } }))).All(x => x); }
        // The older Parallel list uses the same scheme with a fixed limit of 4 concurrent
        // children.
        if (step.Parallel.Count > 0) { using var limiter = new SemaphoreSlim(4, 4); return (await Task.WhenAll(step.Parallel.Select(async child => { await limiter.WaitAsync(token); try { return await ExecuteExpandedStepAsync(state, child, token, cleanup); } finally { limiter.Release(); } }))).All(x => x); }
        var succeeded = true;
        // A leaf runs Max(1, Repeat) times with no upper cap. It stops after the first failing
        // execution unless ContinueOnFailure is set.
        for (var repeat = 0; repeat < Math.Max(1, step.Repeat); repeat++) { succeeded &= await ExecuteStepAsync(state, step, token, cleanup); if (!succeeded && !step.ContinueOnFailure) break; }
        return succeeded;
    }

    /// <summary>
    /// Produces one StepResult per call and retries within that same result. It returns whether the
    /// last attempt succeeded. The result is added to Run.Steps before execution so snapshots taken
    /// meanwhile show the step in progress.
    /// </summary>
    private async Task<bool> ExecuteStepAsync(RunState state, TestStep step, CancellationToken token, bool cleanup)
    {
        // A configured correlation id is interpolated, and otherwise a fresh 32-character GUID is
        // used.
        var result = new StepResult { StartedAt = _engine.Clock.GetLocalNow(), StepId = step.Id, Action = step.Action, CorrelationId = string.IsNullOrWhiteSpace(step.CorrelationId) ? Guid.NewGuid().ToString("N") : Interpolate(step.CorrelationId, state.Variables) };
        lock (state.Gate) state.Run.Steps.Add(result);
        // Exposed both as correlationId, which later steps overwrite, and as correlation.<stepId>,
        // which stays available to later interpolation.
        state.Variables["correlationId"] = result.CorrelationId; state.Variables["correlation." + step.Id] = result.CorrelationId;
        Emit(state, "run.step.started", null, new { state.Run.RunId, stepId = step.Id, step.Action, result.CorrelationId });
        var stopwatch = Stopwatch.StartNew(); Exception? finalError = null; object? output = null;
        // device.state.report is never retried, whatever Retries says.
        var retries = Interpolate(step.Action, state.Variables) == "device.state.report" ? 0 : step.Retries;
        for (var attempt = 0; attempt <= retries; attempt++)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The per-attempt timeout is Max(TimeoutMs, internal), clamped to 100..3,600,000.
                // For delay, internal is DurationMs + 1000, so DurationMs 5000 with TimeoutMs 0
                // gives 6000 ms and the wait is not cut short. Other actions with TimeoutMs 0 get
                // 100 ms.
                var internalTimeout = string.Equals(step.Action, "delay", StringComparison.OrdinalIgnoreCase) ? Math.Min(3_600_000, Math.Max(100, step.DurationMs + 1_000)) : 100;
                timeout.CancelAfter(Math.Clamp(Math.Max(step.TimeoutMs, internalTimeout), 100, 3_600_000));
                output = await ExecuteActionAsync(state, step, timeout.Token);
                // For a state-report receipt the assertions look at its Frame, and for any other
                // output they look at the output itself.
                var observation = ProtocolObservationFactory.FromOutput(output is JsonDeviceStateReportReceipt receiptReport ? receiptReport.Frame : output);
                result.Assertions = _assertions.Evaluate(observation, step.Assertions.Select(AssertionSpecMapper.Map).ToList()).Results.ToList();
                foreach (var assertion in result.Assertions) Emit(state, "run.assertion.completed", step.Session, new { state.Run.RunId, step.Id, result.CorrelationId, assertion });
                // A failed assertion is thrown so it goes through the same retry path as an action
                // error.
                if (result.Assertions.Any(x => !x.Passed)) throw new EngineException("ASSERTION_FAILED", string.Join("; ", result.Assertions.Where(x => !x.Passed).Select(x => x.Message)));
                finalError = null; break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                // Waits 250 ms × attempt number between attempts, capped at 2000, so 250, 500, 750
                // and so on. An OperationCanceledException while the run token is cancelled skips
                // this catch and leaves the loop, while an attempt timeout is caught and retried.
                finalError = ex; if (attempt < retries) await Task.Delay(Math.Min(2000, 250 * (attempt + 1)), token);
            }
        }
        // Frames and state receipts are stored through the evidence describers and other outputs
        // as JSON. Both output and error are redacted with the secrets known at this point.
        stopwatch.Stop(); result.ElapsedMs = stopwatch.ElapsedMilliseconds; result.FinishedAt = _engine.Clock.GetLocalNow(); result.OutputJson = output is null ? null : RedactRuntimeValue(state, JsonSerializer.Serialize(output is LogRecord frame ? DeviceEvidencePackWriter.DescribeFrame(frame) : output is JsonDeviceStateReportReceipt stateReport ? DeviceEvidencePackWriter.DescribeStateReport(stateReport) : output, DRALALINJson.Options)); result.Error = finalError?.Message is null ? null : RedactRuntimeValue(state, finalError.Message);
        // StepId, Action and CorrelationId can contain interpolated values, so they are redacted
        // as well.
        result.Assertions = ScenarioSecrets.Clone(result.Assertions, SecretValues(state))!; result.Action = RedactRuntimeValue(state, result.Action); result.StepId = RedactRuntimeValue(state, result.StepId); result.CorrelationId = RedactRuntimeValue(state, result.CorrelationId);
        result.Status = finalError is null ? "passed" : cleanup ? "cleanup_failed" : "failed";
        // Counters are updated under Gate so that clones taken by GetAsync or SafeSaveRunAsync see
        // consistent numbers.
        lock (state.Gate) { if (finalError is null) state.Run.PassedSteps++; else state.Run.FailedSteps++; }
        // Saved with CancellationToken.None so a cancelled run still records the step.
        await _store.SaveStepAsync(state.Run.RunId, result, CancellationToken.None);
        await SafeSaveRunAsync(state);
        Emit(state, "run.step.completed", null, new { state.Run.RunId, result });
        return finalError is null;
    }

    /// <summary>
    /// delay, variable.set, device.compute and variable.composeHex are handled here without a
    /// session. Every other action needs the step's session and ends in an engine command, or in an
    /// inbox wait for message.capture and message.wait.
    /// </summary>
    private async Task<object?> ExecuteActionAsync(RunState state, TestStep step, CancellationToken token)
    {
        var action = Interpolate(step.Action, state.Variables);
        // A negative DurationMs waits 0 ms, but the output reports the configured value.
        if (action == "delay") { await Task.Delay(Math.Max(0, step.DurationMs), token); return new { waitedMs = step.DurationMs }; }
        if (action == "variable.set")
        {
            // The variable name is taken literally and only the value is interpolated.
            var name = Convert.ToString(step.Parameters.GetValueOrDefault("name")) ?? string.Empty;
            var value = Interpolate(Convert.ToString(step.Parameters.GetValueOrDefault("value")) ?? string.Empty, state.Variables);
            ScenarioDeviceOperations.ValidateVariable(name, value);
            // Marked sensitive so its value is masked in the final Variables, and the output hides
            // it as well.
            state.Variables[name] = value; lock (state.SensitiveVariables) state.SensitiveVariables.Add(name);
            return new { name, value = "[runtime value]" };
        }
        if (action == "device.compute")
        {
            var store = Convert.ToString(step.Parameters.GetValueOrDefault("storeAs")) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(store)) throw new EngineException("DEVICE_COMPUTE_STORE", "device.compute 必须填写 storeAs。");
            // Every parameter is interpolated, including nested maps and lists, before
            // ScenarioDeviceOperations.Compute reads them.
            var computeParameters = step.Parameters.ToDictionary(pair => pair.Key, pair => InterpolateParameterValue(pair.Value, state.Variables), StringComparer.OrdinalIgnoreCase);
            // A keyRef of the form "env.NAME" registers the value of variable NAME as a secret.
            // For example, "env.deviceKey" adds Variables["deviceKey"] to the redaction set.
            var keyReference = Convert.ToString(computeParameters.GetValueOrDefault("keyRef"));
            if (keyReference?.StartsWith("env.", StringComparison.Ordinal) == true &&
                state.Variables.TryGetValue(keyReference[4..], out var secret))
                lock (state.SecretValues) state.SecretValues.Add(secret);
            var value = ScenarioDeviceOperations.Compute(computeParameters, state.Variables);
            ScenarioDeviceOperations.ValidateVariable(store, value); state.Variables[store] = value; lock (state.SensitiveVariables) state.SensitiveVariables.Add(store);
            return new { variable = store, value = "[computed]" };
        }
        if (action == "variable.composeHex")
        {
            var store = Convert.ToString(step.Parameters.GetValueOrDefault("storeAs")) ?? string.Empty;
            var template = Convert.ToString(step.Parameters.GetValueOrDefault("template")) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(store)) throw new EngineException("SCENARIO_HEX_STORE", "variable.composeHex 必须填写 storeAs。");
            // The template is interpolated first and then passed to StrictHex, so ${…}
            // placeholders can supply hex fragments.
            var value = ScenarioDeviceOperations.StrictHex(Interpolate(template, state.Variables));
            ScenarioDeviceOperations.ValidateVariable(store, value);
            state.Variables[store] = value; lock (state.SensitiveVariables) state.SensitiveVariables.Add(store);
            return new { variable = store, value = "[composed frame]" };
        }
        // Resolved only after the local actions, so those never need a session. Any later action
        // throws if the step names no session.
        var sessionId = ResolveStepSession(state, step);
        if (action == "message.capture")
        {
            var store = Convert.ToString(step.Parameters.GetValueOrDefault("storeAs")) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(store)) throw new EngineException("MESSAGE_CAPTURE_STORE", "message.capture 必须填写 storeAs。");
            var direction = Convert.ToString(step.Parameters.GetValueOrDefault("direction") ?? "in");
            var captureRoute = Interpolate(step.Route ?? step.Topic ?? string.Empty, state.Variables);
            // Only values that parse as a boolean true enable futureOnly and unique. For example,
            // "yes" leaves them false.
            var futureOnly = step.Parameters.TryGetValue("futureOnly", out var future) &&
                bool.TryParse(Convert.ToString(future), out var parsedFuture) && parsedFuture;
            var unique = step.Parameters.TryGetValue("unique", out var uniqueValue) &&
                bool.TryParse(Convert.ToString(uniqueValue), out var parsedUnique) && parsedUnique;
            // Waits on the run's inbox, so frames that arrived before this step can be matched
            // unless futureOnly is set.
            var log = await WaitForLogAsync(sessionId, captureRoute, direction, step.TimeoutMs, token, state.Inbox, futureOnly,
                step.Parameters.TryGetValue("match", out var match)
                    ? AutomationJson.Element(InterpolateParameterValue(match, state.Variables) ?? new { }) : null,
                unique);
            var fields = step.Parameters.ToDictionary(pair => pair.Key, pair => InterpolateParameterValue(pair.Value, state.Variables), StringComparer.OrdinalIgnoreCase);
            // The fields are the interpolated step parameters. ScenarioDeviceOperations.Capture
            // extracts the value from the matched frame, and the value is stored under storeAs.
            var value = ScenarioDeviceOperations.Capture(log, fields);
            ScenarioDeviceOperations.ValidateVariable(store, value); state.Variables[store] = value;
            // The output reports the length of the value instead of the value, with source
            // defaulting to "hex", plus the session's command baseline and a description of the
            // frame.
            return new { variable = store, source = fields.GetValueOrDefault("source") ?? "hex", length = value.Length, path = fields.GetValueOrDefault("path"), baseline = state.Inbox.CommandBaseline(sessionId), unique, observation = DeviceEvidencePackWriter.DescribeFrame(log), protocolAssertions = true };
        }
        if (action == "message.wait")
        {
            // The flag is set when any assertion is notReceivedWithin. It is passed in the
            // futureOnly position of WaitForLogAsync, and a timeout then becomes an ordinary
            // output for the assertions instead of an error.
            var unique = step.Assertions.Any(x => string.Equals(x.Operator, "notReceivedWithin", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.Type, "notReceivedWithin", StringComparison.OrdinalIgnoreCase));
            try
            {
                return await WaitForLogAsync(sessionId, Interpolate(step.Route ?? step.Topic ?? string.Empty, state.Variables), Convert.ToString(step.Parameters.GetValueOrDefault("direction") ?? "in"),
                    step.TimeoutMs, token, state.Inbox, unique,
                    match: step.Parameters.TryGetValue("match", out var match) ? AutomationJson.Element(InterpolateParameterValue(match, state.Variables) ?? new { }) : null);
            }
            catch (OperationCanceledException) when (unique)
            {
                // Cancellation of the step token, including its own deadline, gives the same
                // passed = false result as a wait timeout.
                return new { passed = false, sessionId, route = step.Route };
            }
            catch (EngineException ex) when (unique && ex.Code == "MESSAGE_WAIT_TIMEOUT")
            {
                return new { passed = false, sessionId, route = step.Route };
            }
        }
        // These actions first pass the policy check on the session's host and port.
        if (action is "session.connect" or "message.send" or "mqtt.publish" or "device.state.report" or "registration.default.send" or "iec103.emitEvent" or "opcua.node.set") await EnsureAllowedAsync(sessionId, action, token);
        // sessionId is set first, so a step parameter named sessionId replaces it. Keys are
        // case-insensitive.
        var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["sessionId"] = sessionId };
        foreach (var pair in step.Parameters) parameters[pair.Key] = InterpolateParameterValue(pair.Value, state.Variables);
        NormalizeLegacyActionParameters(action, parameters);
        // Secret-looking parameters are added to the run's secret values before the engine call,
        // so later redaction covers them.
        lock (state.SecretValues) ScenarioSecrets.RegisterParameters(parameters, state.Variables, state.SecretValues);
        // For actions that emit traffic, a command start is recorded on the session's inbox before
        // the engine call. message.capture later reports that baseline through CommandBaseline.
        if (action is "message.send" or "mqtt.publish" or "device.state.report" or "tcp.sendChunks" or "jt808.register" or "opcua.node.set" or "jt808.authenticate" or "jt808.sendLocation" or "jt808.heartbeat" or "jt808.send" or "dlt645.emitReport" or "iec104.emitTelemetry" or "device.state.restore" or "schedule.executeOnce" or "iec103.emitEvent" or "registration.default.send") state.Inbox.BeginCommand(sessionId);
        var route = Interpolate(step.Route ?? step.Topic ?? string.Empty, state.Variables);
        // mqtt.publish is folded into message.send. A string payload is interpolated, while an
        // object payload is serialized to JSON without interpolation.
        if (action == "device.state.report") { parameters["route"] = route; parameters["qos"] = step.Qos; }
        else if (action is "message.send" or "mqtt.publish") { if (!string.IsNullOrWhiteSpace(route)) parameters["route"] = route; parameters["qos"] = step.Qos; parameters["retain"] = step.Retain; parameters["format"] = step.Format; if (step.Payload is not null) parameters["payload"] = step.Payload is string p ? Interpolate(p, state.Variables) : JsonSerializer.Serialize(step.Payload, DRALALINJson.Options); action = "message.send"; }
        else if (action is "mqtt.subscribe" or "mqtt.unsubscribe") { if (!string.IsNullOrWhiteSpace(route)) parameters["topic"] = route; parameters["qos"] = step.Qos; }
        else if (action == "tcp.sendChunks") { parameters["format"] = step.Format; }
        // message.send runs as message.sendWithReceipt, and the receipt is reshaped below.
        var result = await _engine.ExecuteAsync(action == "message.send" ? "message.sendWithReceipt" : action, AutomationJson.Element(parameters), token);
        // A result that is not a SendReceipt leaves receipt and session null in the output.
        if (action == "message.send") { var receipt = result as SendReceipt; return new { passed = true, sessionId, route, payload = parameters.GetValueOrDefault("payload"), qos = parameters.GetValueOrDefault("qos"), retain = parameters.GetValueOrDefault("retain"), correlationId = parameters.GetValueOrDefault("correlationId"), receipt = receipt?.ProtocolConfirmation, session = receipt?.Session }; }
        return result;
    }

    /// <summary>
    /// Rewrites older parameter names in place. For Modbus, address becomes start, and quantity
    /// becomes count for reads only. For jt808.sendLocation, flat location fields are folded into a
    /// location map.
    /// </summary>
    private static void NormalizeLegacyActionParameters(string action, Dictionary<string, object?> parameters)
    {
        if (action is "modbus.readRegisters" or "modbus.writeRegisters")
        {
            MoveAlias(parameters, "address", "start");
            if (action == "modbus.readRegisters") MoveAlias(parameters, "quantity", "count");
        }
        if (action != "jt808.sendLocation") return;
        var location = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Only a dictionary-valued location is kept as the starting map. Its keys become strings
        // and match case-insensitively.
        if (parameters.TryGetValue("location", out var existing) && existing is System.Collections.IDictionary values)
            foreach (System.Collections.DictionaryEntry entry in values)
                location[Convert.ToString(entry.Key) ?? string.Empty] = entry.Value;
        // Maps each flat parameter name to its key inside location. Only speedKph is renamed, to
        // speed.
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["latitude"] = "latitude", ["longitude"] = "longitude", ["altitude"] = "altitude",
            ["speedKph"] = "speed", ["direction"] = "direction", ["alarm"] = "alarm", ["status"] = "status"
        };
        // Flat keys are always removed, but an existing location entry wins. For example,
        // {speedKph: 40, location: {speed: 50}} ends with speed = 50.
        foreach (var alias in aliases)
            if (parameters.Remove(alias.Key, out var value) && !location.ContainsKey(alias.Value)) location[alias.Value] = value;
        // location is replaced only when the folded map has entries, so a step without location
        // fields keeps its parameters unchanged.
        if (location.Count > 0) parameters["location"] = location;
    }

    /// <summary>
    /// The legacy key is always removed. If the current key is already present, it keeps its value
    /// and the legacy value is dropped.
    /// </summary>
    private static void MoveAlias(Dictionary<string, object?> parameters, string legacyName, string currentName)
    { if (!parameters.Remove(legacyName, out var value)) return; parameters.TryAdd(currentName, value); }

    /// <summary>
    /// Returns the first log matching direction, optional route pattern and optional field match.
    /// It uses the run inbox when one is given and otherwise the engine's live events. A timeout
    /// becomes MESSAGE_WAIT_TIMEOUT, while cancellation of the caller's token propagates as
    /// OperationCanceledException.
    /// </summary>
    private async Task<LogRecord> WaitForLogAsync(string sessionId, string? route, string direction, int timeoutMs, CancellationToken token, ScenarioMessageInbox? inbox = null, bool futureOnly = false, JsonElement? match = null, bool unique = false)
    {
        // Direction compares case-insensitively, and an empty route matches any endpoint.
        bool Matches(LogRecord log) => string.Equals(log.Direction, direction, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(route) || RouteMatches(route, log.Endpoint)) && MatchesFields(log, match);
        // Rejected before any waiting so a malformed match fails at once and not at the deadline.
        // A null match means no field filter.
        if (match is { ValueKind: not JsonValueKind.Object }) throw new EngineException("MESSAGE_MATCH_INVALID", "message.wait match must map selectors to expected values.");
        if (inbox is not null)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(Math.Clamp(timeoutMs, 100, 3_600_000));
            try { return await inbox.WaitAsync(sessionId, Matches, futureOnly, timeout.Token, unique); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new EngineException("MESSAGE_WAIT_TIMEOUT", $"No matching frame within {timeoutMs}ms.", true); }
        }
        // Continuations run asynchronously so the awaiting code does not run on the engine thread
        // that raised the event.
        var completion = new TaskCompletionSource<LogRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<EngineEvent> handler = (_, engineEvent) =>
        {
            // The session id must match exactly, and only log.appended events with a LogRecord
            // count.
            if (engineEvent.Event != "log.appended" || engineEvent.SessionId != sessionId || engineEvent.Data is not LogRecord log) return;
            if (!Matches(log)) return;
            completion.TrySetResult(log);
        };
        _engine.EventRaised += handler;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(Math.Clamp(timeoutMs, 100, 3_600_000));
            // When the timeout fires, the completion is cancelled, which the catch below turns
            // into MESSAGE_WAIT_TIMEOUT.
            using var registration = timeout.Token.Register(() => completion.TrySetCanceled(timeout.Token));
            return await completion.Task;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new EngineException("MESSAGE_WAIT_TIMEOUT", $"等待消息超时：{timeoutMs}ms", true); }
        finally { _engine.EventRaised -= handler; }
    }

    /// <summary>
    /// Each property of match becomes an "equals" assertion with the property name as selector.
    /// Every one must pass in the AssertionEngine against the frame's observation.
    /// </summary>
    private bool MatchesFields(LogRecord log, JsonElement? match)
    {
        if (match is not { } matcher) return true;
        if (matcher.ValueKind != JsonValueKind.Object)
            throw new EngineException("MESSAGE_MATCH_INVALID", "message.wait match must map selectors to expected values.");
        var expectations = matcher.EnumerateObject().Select(pair => new AssertionSpec(pair.Name, "equals", pair.Value.Clone(), null, null, false)).ToArray();
        return _assertions.Evaluate(ProtocolObservationFactory.FromOutput(log), expectations).Passed;
    }

    private static List<AssertionResult> EvaluateAssertions(IEnumerable<TestAssertion> assertions, object? output)
    {
        var results = new List<AssertionResult>();
        var log = output as LogRecord;
        var actual = log?.Payload ?? (output is null ? string.Empty : JsonSerializer.Serialize(output, DRALALINJson.Options));
        foreach (var assertion in assertions)
        {
            var expected = Convert.ToString(assertion.Expected) ?? string.Empty;
            var passed = assertion.Type switch
            {
                "textContains" => actual.Contains(expected, StringComparison.Ordinal),
                "regex" => Regex.IsMatch(actual, expected, RegexOptions.None, TimeSpan.FromMilliseconds(250)),
                "hexEquals" => NormalizeHex(actual) == NormalizeHex(expected),
                "lengthEquals" => log?.Length == Convert.ToInt32(assertion.Expected),
                "routeEquals" => string.Equals(log?.Endpoint, expected, StringComparison.OrdinalIgnoreCase),
                "directionEquals" => string.Equals(log?.Direction, expected, StringComparison.OrdinalIgnoreCase),
                "statusEquals" => string.Equals(log?.Status, expected, StringComparison.OrdinalIgnoreCase),
                "jsonPathEquals" => JsonPathEquals(actual, assertion.Path, assertion.Expected),
                _ => false
            };
            results.Add(new AssertionResult(assertion.Type, passed, passed ? "断言通过" : $"{assertion.Type} 期望 {expected}，实际 {actual}"));
        }
        return results;
    }

    /// <summary>
    /// The session definition is fetched from the engine and round-tripped through JSON into
    /// SessionDefinition. The policy then decides on its host, port and the action.
    /// </summary>
    private async Task EnsureAllowedAsync(string sessionId, string action, CancellationToken token)
    {
        var session = JsonSerializer.Deserialize<SessionDefinition>(JsonSerializer.Serialize(await _engine.ExecuteAsync("session.getDefinition", AutomationJson.Element(new { sessionId }), token), DRALALINJson.Options), DRALALINJson.Options) ?? throw new EngineException("SESSION_CONFIG_INVALID", "会话配置无效");
        _policy.EnsureAllowed(session.Host, session.Port, action);
    }
    /// <summary>
    /// The first listed session whose id matches exactly, or whose name matches ignoring case,
    /// wins. An empty value throws before the list is fetched.
    /// </summary>
    private async Task<string> ResolveSessionIdAsync(string value, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new EngineException("SCENARIO_SESSION_REQUIRED", "临时会话缺少 cloneFrom 或 sessionId");
        using var sessions = JsonDocument.Parse(JsonSerializer.Serialize(await _engine.ExecuteAsync("session.list", AutomationJson.Element(new { }), token), DRALALINJson.Options));
        foreach (var candidate in sessions.RootElement.EnumerateArray()) if (candidate.GetProperty("id").GetString() == value || string.Equals(candidate.GetProperty("name").GetString(), value, StringComparison.OrdinalIgnoreCase)) return candidate.GetProperty("id").GetString()!;
        throw new EngineException("SESSION_NOT_FOUND", "找不到会话：" + value);
    }
    private static string ResolveStepSession(RunState state, TestStep step)
    {
        // The step's session is interpolated and looked up as an alias (case-insensitive). A value
        // that is not an alias is used as a raw engine session id.
        if (string.IsNullOrWhiteSpace(step.Session)) throw new EngineException("SCENARIO_SESSION_REQUIRED", "步骤 " + step.Id + " 缺少 session");
        var value = Interpolate(step.Session, state.Variables);
        return state.SessionMap.TryGetValue(value, out var sessionId) ? sessionId : value;
    }
    /// <summary>
    /// In-memory runs are answered from live state and others from the store.
    /// </summary>
    private async Task<TestRunSnapshot> GetAsync(string runId, CancellationToken token)
    {
        if (_runs.TryGetValue(runId, out var state))
        {
            // The status becomes terminal before cleanup and reports finish. Waiting for the task
            // here makes a finished run return its final snapshot with artifacts.
            if (state.Run.Status is "passed" or "failed" or "cancelled" && state.Task is { IsCompleted: false } task) await task.WaitAsync(token);
            lock (state.Gate) return ScenarioSecrets.Clone(state.Run, SecretValues(state))!;
        }
        return await _store.GetRunAsync(runId, token) ?? throw new EngineException("RUN_NOT_FOUND", "测试运行不存在：" + runId);
    }
    /// <summary>
    /// Only runs held by this runner can be cancelled. The call only signals the run and returns
    /// before cleanup completes.
    /// </summary>
    private object Cancel(string runId)
    {
        if (!_runs.TryGetValue(runId, out var state)) throw new EngineException("RUN_NOT_FOUND", "测试运行不存在：" + runId);
        state.Cancellation.Cancel(); return new { success = true, runId };
    }
    private async Task<object> ExportReportsAsync(string runId, string? targetPath, CancellationToken token)
    {
        var run = await GetAsync(runId, token);
        if (run.Artifacts.Count == 0) throw new EngineException("REPORT_NOT_READY", "测试报告尚未生成", true);
        if (string.IsNullOrWhiteSpace(targetPath)) return new { runId, run.Artifacts };
        Directory.CreateDirectory(targetPath);
        var copied = new Dictionary<string, string>();
        foreach (var pair in run.Artifacts) { var destination = Path.Combine(targetPath, Path.GetFileName(pair.Value)); File.Copy(pair.Value, destination, true); copied[pair.Key] = destination; }
        return new { runId, artifacts = copied };
    }

    /// <summary>
    /// Writes fresh report files from the run snapshot. They go under the given path, or under the
    /// data directory's automation/exports by default, in html, json and junit unless formats are
    /// given.
    /// </summary>
    private async Task<object> ExportReportsV2Async(string runId, string? path, IReadOnlyList<string>? formats, CancellationToken token)
    {
        var run = await GetAsync(runId, token);
        var root = string.IsNullOrWhiteSpace(path) ? Path.Combine(AppPaths.DataDirectory, "automation", "exports") : Path.GetFullPath(path);
        IReadOnlyList<string> selectedFormats = formats is { Count: > 0 } ? formats : ["html", "json", "junit"];
        var artifacts = await _reportService.WriteAsync(run, new ReportWriteOptions(root, selectedFormats, true), token);
        if (run.Artifacts.TryGetValue("device-frames", out var framesPath) && File.Exists(framesPath))
        {
            // The frame evidence is copied into a raw folder beside the first written artifact. It
            // is not copied onto itself when both paths resolve to the same file, compared
            // case-insensitively.
            var destination = Path.Combine(Path.GetDirectoryName(artifacts[0].Path)!, "raw", "device-frames.json");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            if (!string.Equals(Path.GetFullPath(framesPath), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                File.Copy(framesPath, destination, true);
            return new { runId, artifacts = artifacts.Append(new ReportArtifact("device-frames", "device-frames", destination, new FileInfo(destination).Length)) };
        }
        return new { runId, artifacts };
    }

    /// <summary>
    /// Without SOLDEBEX_ARTIFACT_ROOT, reports go under the data directory's automation/artifacts.
    /// A configured root must end in a directory whose name starts with Soldebex_. Trailing
    /// separators are trimmed so DirectoryInfo.Name returns that last segment. For example,
    /// /tmp/Soldebex_42/ gives /tmp/Soldebex_42/dralalin-runtime-reports.
    /// </summary>
    private static string ResolveRuntimeArtifactRoot()
    {
        var configured = Environment.GetEnvironmentVariable("SOLDEBEX_ARTIFACT_ROOT");
        if (string.IsNullOrWhiteSpace(configured)) return Path.Combine(AppPaths.DataDirectory, "automation", "artifacts");
        var root = Path.GetFullPath(configured).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!new DirectoryInfo(root).Name.StartsWith("Soldebex_", StringComparison.OrdinalIgnoreCase))
            throw new EngineException("SOLDEBEX_ARTIFACT_ROOT_INVALID", "SOLDEBEX_ARTIFACT_ROOT must name a Soldebex_<batchId> directory.");
        return Path.Combine(root, "dralalin-runtime-reports");
    }

    /// <summary>
    /// Writes html, json and junit reports through the report service and records their paths by
    /// format. It then writes device-frames.json from the inbox snapshot, which is why
    /// ExecuteRunAsync disposes the inbox only after this call.
    /// </summary>
    private async Task GenerateReportsV2Async(RunState state, CancellationToken token)
    {
        var root = ResolveRuntimeArtifactRoot();
        var artifacts = await _reportService.WriteAsync(state.Run, new ReportWriteOptions(root, ["html", "json", "junit"], true), token);
        foreach (var artifact in artifacts)
            lock (state.Gate) state.Run.Artifacts[artifact.Format] = artifact.Path;
        // The raw folder sits beside the first returned artifact, the same layout
        // ExportReportsV2Async looks for when copying.
        var framesPath = Path.Combine(Path.GetDirectoryName(artifacts[0].Path)!, "raw", "device-frames.json");
        await File.WriteAllTextAsync(framesPath, JsonSerializer.Serialize(new
        {
            schemaVersion = "3.0",
            evidenceKind = "SOLDEBEX_DRALALIN_DEVICE_ONLY",
            evidenceScope = state.Variables.GetValueOrDefault("evidenceScope", "DEVICE_ONLY_UNATTESTED"),
            targetIdentity = EvidenceRedactor.RedactString(state.Variables.GetValueOrDefault("targetIdentity", "{}")),
            runId = state.Run.RunId,
            scenarioId = state.Run.ScenarioId,
            platformSubstitution = true,
            frames = state.Inbox.Snapshot().Select<LogRecord, object>(DeviceEvidencePackWriter.DescribeFrame)
        }, new JsonSerializerOptions(DRALALINJson.Options) { WriteIndented = true }), Encoding.UTF8, token);
        // Recorded under Gate like the report paths, so concurrent snapshots see the artifact map
        // consistently.
        lock (state.Gate) state.Run.Artifacts["device-frames"] = framesPath;
    }

    private async Task GenerateReportsAsync(RunState state, CancellationToken token)
    {
        var directory = Path.Combine(AppPaths.DataDirectory, "reports", state.Run.RunId);
        Directory.CreateDirectory(directory);
        var jsonPath = Path.Combine(directory, "report.json"); var htmlPath = Path.Combine(directory, "report.html"); var junitPath = Path.Combine(directory, "junit.xml");
        await File.WriteAllTextAsync(jsonPath, JsonSerializer.Serialize(state.Run, new JsonSerializerOptions(DRALALINJson.Options) { WriteIndented = true }), token);
        var rows = string.Join("", state.Run.Steps.Select(step => $"<tr><td>{HtmlEncoder.Default.Encode(step.StepId)}</td><td>{HtmlEncoder.Default.Encode(step.Action)}</td><td>{HtmlEncoder.Default.Encode(step.Status)}</td><td>{step.ElapsedMs}ms</td><td>{HtmlEncoder.Default.Encode(step.Error ?? string.Empty)}</td></tr>"));
        var html = "<!doctype html><meta charset=\"utf-8\"><title>" + HtmlEncoder.Default.Encode(state.Run.ScenarioName) + "</title><style>body{font:14px Segoe UI;margin:32px;color:#172033}table{border-collapse:collapse;width:100%}th,td{border:1px solid #d8dee9;padding:8px;text-align:left}th{background:#f4f7fb}</style>" +
                   $"<h1>{HtmlEncoder.Default.Encode(state.Run.ScenarioName)}</h1><p>状态：{state.Run.Status}</p><p>通过：{state.Run.PassedSteps}，失败：{state.Run.FailedSteps}</p>" +
                   "<table><thead><tr><th>步骤</th><th>动作</th><th>状态</th><th>耗时</th><th>错误</th></tr></thead><tbody>" + rows + "</tbody></table>";
        await File.WriteAllTextAsync(htmlPath, html, Encoding.UTF8, token);
        var xml = new XElement("testsuite", new XAttribute("name", state.Run.ScenarioName), new XAttribute("tests", state.Run.Steps.Count), new XAttribute("failures", state.Run.FailedSteps),
            state.Run.Steps.Select(step => { var node = new XElement("testcase", new XAttribute("name", step.StepId), new XAttribute("time", step.ElapsedMs / 1000.0)); if (step.Status != "passed") node.Add(new XElement("failure", step.Error ?? step.Status)); return node; }));
        await File.WriteAllTextAsync(junitPath, new XDocument(xml).ToString(), Encoding.UTF8, token);
        state.Run.Artifacts["json"] = jsonPath; state.Run.Artifacts["html"] = htmlPath; state.Run.Artifacts["junit"] = junitPath;
    }
    /// <summary>
    /// Per-run state shared by the background task, request handlers and engine event callbacks.
    /// Gate guards Run for mutation and cloning, and SecretValues and SensitiveVariables are locked
    /// on themselves. Variables and OwnedSessions are concurrent because parallel steps and engine
    /// callbacks use them.
    /// </summary>
    private sealed class RunState
    {
        public object Gate { get; } = new();
        public HashSet<string> SensitiveVariables { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> SecretValues { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Written only during PrepareSessionsAsync, before any step runs, and only read
        /// afterwards.
        /// </summary>
        public Dictionary<string, string> SessionMap { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Read from engine event callbacks by the inbox collector, hence concurrent. The byte
        /// value is unused and only the keys matter.
        /// </summary>
        public ConcurrentDictionary<string, byte> OwnedSessions { get; } = new(StringComparer.Ordinal);
        public List<string> TemporarySessions { get; } = [];
        public CancellationTokenSource Cancellation { get; } = new();
        public TestRunSnapshot Run { get; } public TestScenario Scenario { get; } public string Yaml { get; }
        public ConcurrentDictionary<string, string> Variables { get; } public ScenarioMessageInbox Inbox { get; } public Task? Task { get; set; }
        public RunState(TestRunSnapshot run, TestScenario scenario, string yaml, Dictionary<string, string> environment, TimeProvider clock)
        {
            // Variables start from the scenario's defaults, with keys matched ignoring case.
            Inbox = new ScenarioMessageInbox(clock); Run = run; Scenario = scenario; Yaml = yaml; Variables = new ConcurrentDictionary<string, string>(scenario.Variables, StringComparer.OrdinalIgnoreCase);
            // Environment values override scenario variables and are all marked sensitive. Values
            // whose key matches the credential pattern also become secrets, so "apiToken" matches
            // "token". The scenario name is redacted once here.
            SecretValues.UnionWith(ScenarioSecrets.Collect(scenario, environment)); Run.ScenarioName = ScenarioSecrets.RedactText(Run.ScenarioName, SecretValues); foreach (var pair in environment) { Variables[pair.Key] = pair.Value; SensitiveVariables.Add(pair.Key); if (Regex.IsMatch(pair.Key, "password|passwd|secret|token|credential|key", RegexOptions.IgnoreCase)) SecretValues.Add(pair.Value); }
        }
    }

    /// <summary>
    /// A variable is masked as "******" when it is marked sensitive or its name matches the
    /// credential pattern. For example, {host: a, dbPassword: x} becomes {host: a, dbPassword:
    /// ******}.
    /// </summary>
    private static Dictionary<string, string> RedactVariables(IReadOnlyDictionary<string, string> variables, ISet<string>? sensitive = null) => variables.ToDictionary(pair => pair.Key, pair => (sensitive?.Contains(pair.Key) ?? false) || Regex.IsMatch(pair.Key, "password|passwd|secret|token|credential|key", RegexOptions.IgnoreCase) ? "******" : pair.Value, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Uses a snapshot of the secret values, so secrets registered later are not covered by this
    /// call.
    /// </summary>
    private static string RedactRuntimeValue(RunState state, string value) => ScenarioSecrets.RedactText(value, SecretValues(state));

    private async Task<object> GetArtifactAsync(JsonElement parameters, CancellationToken token)
    {
        var run = await GetAsync(RequiredString(parameters, "runId"), token);
        var artifactId = RequiredString(parameters, "artifactId");
        // artifactId is tried as a format key first, such as "html", and then as the file name of
        // any recorded path, ignoring case.
        var path = run.Artifacts.GetValueOrDefault(artifactId)
            ?? run.Artifacts.Values.FirstOrDefault(value => string.Equals(Path.GetFileName(value), artifactId, StringComparison.OrdinalIgnoreCase))
            ?? throw new EngineException("ARTIFACT_NOT_FOUND", "Artifact does not exist.");
        var file = new FileInfo(path);
        if (!file.Exists) throw new EngineException("ARTIFACT_NOT_FOUND", "Artifact file does not exist.");
        // Files over 4 MiB (4,194,304 bytes) are described without content. A file of exactly that
        // size is still returned inline as base64.
        if (file.Length > 4096L * 1024) return new { id = artifactId, path, length = file.Length, inline = false };
        var bytes = await File.ReadAllBytesAsync(path, token);
        return new { id = artifactId, path, length = file.Length, inline = true, base64 = Convert.ToBase64String(bytes) };
    }

    private async Task<string> ResolveYamlAsync(JsonElement parameters, CancellationToken token)
    {
        // Non-empty inline YAML wins, and scenarioId is read only when yaml is absent or blank.
        if (parameters.TryGetProperty("yaml", out var yaml) && !string.IsNullOrWhiteSpace(yaml.GetString())) return yaml.GetString()!;
        var scenarioId = RequiredString(parameters, "scenarioId"); return await _store.GetScenarioYamlAsync(scenarioId, token) ?? throw new EngineException("SCENARIO_NOT_FOUND", "测试用例不存在：" + scenarioId);
    }
    /// <summary>
    /// Store failures are logged with redacted text and never thrown, so persistence problems do
    /// not change a run's outcome.
    /// </summary>
    private async Task SafeSaveRunAsync(RunState state)
    {
        try { TestRunSnapshot snapshot; lock (state.Gate) snapshot = ScenarioSecrets.Clone(state.Run, SecretValues(state))!; await _store.SaveRunAsync(snapshot, state.Yaml, CancellationToken.None); }
        catch (Exception ex) { AppDiagnostics.Write("AutomationStore", new InvalidOperationException(RedactRuntimeValue(state, ex.Message))); }
    }
    private void Emit(RunState state, string name, string? sessionId, object data) => EventRaised?.Invoke(this, new AutomationEvent(name, sessionId, ScenarioSecrets.Describe(data, SecretValues(state))));
    /// <summary>
    /// Copied under the set's own lock because steps can add secrets while other threads redact.
    /// </summary>
    private static string[] SecretValues(RunState state) { lock (state.SecretValues) return state.SecretValues.ToArray(); }
    /// <summary>
    /// A property that is present but neither a JSON string nor null makes GetString throw before
    /// this check completes.
    /// </summary>
    private static string RequiredString(JsonElement element, string name) => element.TryGetProperty(name, out var value) && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString()! : throw new EngineException("REQUEST_INVALID", "缺少参数：" + name);
    /// <summary>
    /// Replaces ${name}, where name uses letters, digits, _, . or -, in a single pass. Unknown
    /// names stay as written and substituted text is not expanded again. For example,
    /// "${host}:${port}" with only host = a gives "a:${port}". Null becomes an empty string.
    /// </summary>
    private static string Interpolate(string value, IReadOnlyDictionary<string, string> variables) => Regex.Replace(value ?? string.Empty, "\\$\\{(?<name>[A-Za-z0-9_.-]+)\\}", match => variables.TryGetValue(match.Groups["name"].Value, out var item) ? item : match.Value);
    /// <summary>
    /// Strings are checked before IEnumerable because a string is itself enumerable. Maps become
    /// case-insensitive dictionaries with string keys, other sequences become lists, and all other
    /// values pass through unchanged.
    /// </summary>
    private static object? InterpolateParameterValue(object? value, IReadOnlyDictionary<string, string> variables)
    {
        if (value is string text) return Interpolate(text, variables);
        if (value is System.Collections.IDictionary map)
        {
            var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Collections.DictionaryEntry entry in map)
                result[Convert.ToString(entry.Key) ?? string.Empty] = InterpolateParameterValue(entry.Value, variables);
            return result;
        }
        if (value is System.Collections.IEnumerable sequence)
            return sequence.Cast<object?>().Select(item => InterpolateParameterValue(item, variables)).ToList();
        return value;
    }
    /// <summary>
    /// MQTT-style matching: + matches one non-empty level and # matches the rest. The match ignores
    /// case and has a 100 ms regex timeout. For example, "dev/+/up" matches "dev/7/up" but not
    /// "dev/7/x/up".
    /// </summary>
    private static bool RouteMatches(string expected, string? actual) { if (expected == actual) return true; var pattern = "^" + Regex.Escape(expected).Replace("\\+", "[^/]+").Replace("\\#", ".*") + "$"; return Regex.IsMatch(actual ?? string.Empty, pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100)); }
    private static bool JsonPathEquals(string json, string path, object? expected) { try { using var document = JsonDocument.Parse(json); var current = document.RootElement; foreach (var segment in (path ?? string.Empty).TrimStart('$', '.').Split('.', StringSplitOptions.RemoveEmptyEntries)) if (!current.TryGetProperty(segment, out current)) return false; return string.Equals(current.ValueKind == JsonValueKind.String ? current.GetString() : current.GetRawText(), Convert.ToString(expected), StringComparison.Ordinal); } catch { return false; } }
    private static string NormalizeHex(string value) => Regex.Replace(value ?? string.Empty, "[^0-9A-Fa-f]", string.Empty).ToUpperInvariant();
    /// <summary>
    /// Only the older Parallel lists are descended into, and every other step counts Max(1,
    /// Repeat). For example, a step with Repeat 3 plus a step with two Parallel children gives 5.
    /// </summary>
    private static int CountSteps(IEnumerable<TestStep> steps) => steps.Sum(x => x.Parallel.Count > 0 ? CountSteps(x.Parallel) : Math.Max(1, x.Repeat));
    /// <summary>
    /// A deep copy by JSON round-trip with the shared serializer options, so only serialized
    /// members survive.
    /// </summary>
    private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, DRALALINJson.Options), DRALALINJson.Options)!;
    /// <summary>
    /// Cancels every run, then waits for their tasks and ignores their failures. Each task's
    /// cleanup phase runs with CancellationToken.None, so finally steps, session deletion and
    /// reports still run before the token sources and the store are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var state in _runs.Values) state.Cancellation.Cancel();
        var tasks = _runs.Values.Select(x => x.Task).Where(x => x is not null).Cast<Task>();
        try { await Task.WhenAll(tasks); } catch { }
        foreach (var state in _runs.Values) state.Cancellation.Dispose(); await _store.DisposeAsync();
    }
}
