/*
 * Parses the command line and dispatches it either to offline commands or, for everything else, to
 * a runtime host reached through RuntimeRpcClient. The offline commands are capability listing,
 * contract and scenario validation, batch start and cleanup verification. Branches are tested in a
 * fixed order, so the first match wins, and unmatched input prints help after the runtime has been
 * contacted. The run and execute path first validates batch options, which may set process
 * environment variables. It then submits each resolved scenario, polls it to a final status,
 * exports reports and records batch evidence. Exit codes are 2 for usage, 4 for policy or
 * forbidden, 5 for blocked or integrity failures, 3 for other failures and 130 for cancellation.
 */
using System.Text.Json;
using DRALALIN.Engine;
using DRALALIN.Host;

static class Program
{
/// <summary>
/// Every branch returns directly; exceptions from any branch are turned into exit codes by the two
/// catch blocks at the end.
/// </summary>
static async Task<int> Main(string[] args)
{
// With no arguments nothing is contacted; help is printed and the run counts as a usage error.
if (args.Length == 0)
{
PrintHelp();
return 2;
}

try
{
    // 离线命令
    if (args.Length >= 2 && args[0] == "stop" && args.Contains("--verify-cleanup", StringComparer.Ordinal))
    {
        // stop runs without contacting the runtime; a missing --batch-dir is passed on as an empty
        // string and left to VerifyCleanupAsync to reject or accept.
        Console.WriteLine(JsonSerializer.Serialize(
            await DRALALIN.Automation.BatchArtifacts.VerifyCleanupAsync(
                Arg(args, "--batch-dir") ?? string.Empty), DRALALINJson.Options));
        return 0;
    }

    if (args.Length >= 2 && args[0] == "start")
    {
        string? startBatchDirectory = Arg(args, "--batch-dir");
        // The scenario is validated only when the second token names an existing file, so any
        // other value skips validation here.
        if (File.Exists(args[1]))
        {
            var validation = DRALALIN.Automation.ScenarioV2.Validate(await File.ReadAllTextAsync(args[1]));
            if (!validation.Valid)
            {
                // Errors are joined with "; " on standard error, and the command exits 2 before
                // InitializeAsync creates anything.
                await Console.Error.WriteLineAsync(string.Join("; ", validation.Errors));
                return 2;
            }
        }

        var capabilities = await DRALALIN.Automation.AutomationCatalog.GetWithRuntimeProbeAsync();
        // The probed capabilities are passed to InitializeAsync as a JSON element, serialized with
        // the shared options; a missing --batch-dir becomes an empty string.
        var manifest = await DRALALIN.Automation.BatchArtifacts.InitializeAsync(
            startBatchDirectory ?? string.Empty,
            JsonSerializer.SerializeToElement(capabilities, DRALALINJson.Options));

        Console.WriteLine(JsonSerializer.Serialize(new
        {
            status = "READY",
            manifest.BatchId,
            manifest.BatchDirectory,
            manifest.DriverVersion,
            manifest.CapabilitySetHash
        }, DRALALINJson.Options));
        return 0;
    }

    // List patterns need exactly these tokens; any extra token makes the input fall through to the
    // runtime-backed branches and, if unmatched, to help.
    if (args is ["capabilities", "--json"])
    {
        Console.WriteLine(JsonSerializer.Serialize(
            await DRALALIN.Automation.AutomationCatalog.GetWithRuntimeProbeAsync(),
            DRALALINJson.Options));
        return 0;
    }

    // The pattern { } binds any non-null third token as the path; the exit code is 0 for a valid
    // contract and 2 otherwise.
    if (args is ["contract", "validate", { } contractPath, "--json"])
    {
        var contractResult = await DRALALIN.Automation.CaptureContractLoader.ValidateFileAsync(contractPath);
        Console.WriteLine(JsonSerializer.Serialize(contractResult, DRALALINJson.Options));
        return contractResult.Valid ? 0 : 2;
    }

    // Needs at least five tokens ending in --json, for example agent cleanup --request r.json
    // --json; the second token is the command.
    if (args.Length >= 5 && args[0] == "agent" && args[^1] == "--json")
    {
        string command = args[1];
        if (!DRALALIN.Automation.DeviceAgentOperations.All.Contains(command))
        {
            await Console.Error.WriteLineAsync($"Unknown agent command: {command}");
            return 2;
        }

        string? requestPath = Arg(args, "--request");
        if (string.IsNullOrWhiteSpace(requestPath))
        {
            await Console.Error.WriteLineAsync("--request <request.json> is required.");
            return 2;
        }

        string requestText = await File.ReadAllTextAsync(requestPath);
        // Clone yields an element that does not depend on requestDocument, which is disposed when
        // the branch ends.
        using var requestDocument = JsonDocument.Parse(requestText);
        var responseElement = await RequestAgentAsync(
            await RuntimeRpcClient.ConnectOrStartAsync(), command, requestDocument.RootElement.Clone());
        var response = responseElement;
        // A response without a status gives null, which takes the non-success path below.
        string? status = response.TryGetProperty("status", out var statusElement) ? statusElement.GetString() : null;
        bool runtimeShutdownFailed = false;
        if (status == "SUCCESS")
        {
            // Only a successful cleanup in an ephemeral runtime whose output sets
            // runtimeShutdownRequired waits here; a missing output property throws and is mapped
            // by the outer catch.
            if (command == "cleanup" &&
                Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_EPHEMERAL") == "1" &&
                response.GetProperty("output").TryGetProperty("runtimeShutdownRequired", out var runtimeShutdown) &&
                runtimeShutdown.GetBoolean())
            {
                try
                {
                    // A missing runtimePid or evidenceRoot throws inside this try, so any shutdown
                    // wait or verification problem becomes exit 3 instead of an exception exit.
                    int runtimePid = response.GetProperty("output").GetProperty("lease").GetProperty("runtimePid").GetInt32();
                    await RuntimeHostLifecycle.WaitForExitAsync(runtimePid);
                    await RuntimeHostLifecycle.WaitForShutdownVerificationAsync(
                        response.GetProperty("output").GetProperty("evidenceRoot").GetString()
                            ?? throw new InvalidOperationException("cleanup response did not include evidenceRoot."),
                        runtimePid);
                }
                catch (Exception ex)
                {
                    runtimeShutdownFailed = true;
                    await Console.Error.WriteLineAsync(ex.Message);
                }
            }

            // The response is printed even when shutdown verification failed, so the caller still
            // receives the cleanup result.
            Console.WriteLine(response.GetRawText());
            return runtimeShutdownFailed ? 3 : 0;
        }

        Console.WriteLine(response.GetRawText());
        // Non-success replies are mapped in this order: status BLOCKED 5,
        // ARTIFACT_INTEGRITY_FAILURE 5, codes containing POLICY or FORBIDDEN 4, usage codes 2,
        // anything else 1. For example, REQUEST_MISSING gives 2.
        if (status == "BLOCKED") return 5;
        string errorCode = response.TryGetProperty("errorCode", out var codeElement)
            ? codeElement.GetString() ?? string.Empty
            : string.Empty;
        if (errorCode == "ARTIFACT_INTEGRITY_FAILURE") return 5;
        if (errorCode.Contains("POLICY", StringComparison.OrdinalIgnoreCase) ||
            errorCode.Contains("FORBIDDEN", StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        return IsUsageError(errorCode) ? 2 : 1;
    }

    if (args is ["scenario", "validate", _])
    {
        // Unlike start, the file must exist here; a missing file throws and the outer catch
        // returns 3.
        string path = args[2];
        var validation = DRALALIN.Automation.ScenarioV2.Validate(await File.ReadAllTextAsync(path));
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            valid = validation.Valid,
            errors = validation.Errors,
            warnings = validation.Warnings
        }, DRALALINJson.Options));
        return validation.Valid ? 0 : 2;
    }

    // Every command below needs the runtime, so batch options are checked and their environment
    // variables set before the client connects.
    ValidateBatchOptions(args);
    var client = await RuntimeRpcClient.ConnectOrStartAsync();
    if (args.Length >= 2 && (args[0] == "run" || args[0] == "execute"))
    {
        // These are declared outside the try so the finally block can see them.
        // runtimeShutdownFailed is set to true after each successful ShutdownOwnedAsync call, and
        // the finally block only shuts down while it is still false, so the host is not shut down
        // twice.
        bool runtimeShutdownFailed = false;
        string? cleanupBatchDirectory = null;
        DRALALIN.Automation.BatchManifest? cleanupManifest = null;
        try
        {
        var environment = new Dictionary<string, string>();
        var environmentPath = Arg(args, "--environment");
        // The value - reads the environment JSON from standard input instead of a file.
        if (environmentPath is not null) environment = await LoadEnvironmentAsync(environmentPath);
        var policyPath = Arg(args, "--policy");
        if (policyPath is not null)
        {
            var policyText = await File.ReadAllTextAsync(policyPath);
            using var policyDocument = JsonDocument.Parse(policyText);
            var policy = policyDocument.RootElement;
            // The policy root is sent unchanged before any scenario is submitted.
            await client.RequestAsync("automation.policy.update", policy.Clone());
        }
        string? batchDirectory = Arg(args, "--batch-dir");
        // Precedence is --batch-dir, then --report-dir, then ./artifacts. With no flags, reports
        // go to ./artifacts/dralalin-reports.
        cleanupBatchDirectory = batchDirectory
            ?? Arg(args, "--report-dir")
            ?? Path.Combine(Environment.CurrentDirectory, "artifacts");
        // The scenario root falls back to SOLDEBEX_DRALALIN_SCENARIO_ROOT when --scenario-root is
        // absent.
        string? scenarioRoot = Arg(args, "--scenario-root") ?? DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_SCENARIO_ROOT");
        // Full paths: the runtime host resolves a relative path against its own folder.
        string reportDir = Path.GetFullPath(Path.Combine(cleanupBatchDirectory, "dralalin-reports"));
        string[] formats = ExportFormats(args);
        // A manifest is only initialized with --batch-dir; with --report-dir or the default
        // directory, no device evidence is written after the runs.
        if (batchDirectory is not null)
        {
            var capabilities = await DRALALIN.Automation.AutomationCatalog.GetWithRuntimeProbeAsync();
            cleanupManifest = await DRALALIN.Automation.BatchArtifacts.InitializeAsync(
                cleanupBatchDirectory,
                JsonSerializer.SerializeToElement(capabilities, DRALALINJson.Options));
        }

        var scenarios = await DRALALIN.Automation.ScenarioSuiteResolver.ResolveAsync(args[1], scenarioRoot);

        // exit keeps the worst code seen; runs that end passed, blocked and failed give max(0, 5,
        // 3) = 5.
        int exit = 0;
        var batchResults = new List<DRALALIN.Automation.BatchScenarioResult>();
        foreach (string scenarioFile in scenarios)
        {
            var scenario = await File.ReadAllTextAsync(scenarioFile);
            // Each scenario is submitted with the same environment map and polled to a final
            // status before the next one starts, so scenarios run one after another.
            var responseElement = await client.RequestAsync("scenario.run", new { yaml = scenario, environment });
            var run = responseElement;
            string activeRunId = responseElement.GetProperty("runId").GetString()!;
            responseElement = await AwaitRunAsync(client, activeRunId);
            run = responseElement;
            var exportElement = await client.RequestAsync("run.report.export", new { runId = activeRunId, path = reportDir, formats });
            // One JSON line is written per scenario, serialized without DRALALINJson.Options.
            Console.WriteLine(JsonSerializer.Serialize(new { scenario = scenarioFile, result = JsonSerializer.Deserialize<object>(run.GetRawText()), exportedArtifacts = JsonSerializer.Deserialize<object>(exportElement.GetRawText()) }));

            // A null snapshot raises RUN_RESULT_INVALID, which is not a special code, so Main
            // returns 3.
            var snapshot = JsonSerializer.Deserialize<DRALALIN.Automation.TestRunSnapshot>(run.GetRawText(), DRALALINJson.Options)
                ?? throw new EngineException("RUN_RESULT_INVALID", "DRALALIN run result is invalid.");
            exit = Math.Max(exit, ExitCodeFor(snapshot));
            // Keys ignore case, a later artifact with the same format replaces an earlier one, and
            // a null format is stored under "artifact".
            var artifacts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (exportElement.TryGetProperty("artifacts", out var exportedArtifactElements) &&
                exportedArtifactElements.ValueKind == JsonValueKind.Array)
            {
                foreach (var artifact in exportedArtifactElements.EnumerateArray())
                {
                    if (artifact.TryGetProperty("format", out var formatElement) &&
                        artifact.TryGetProperty("path", out var pathElement))
                    {
                        artifacts[formatElement.GetString() ?? "artifact"] = pathElement.GetString() ?? string.Empty;
                    }
                }
            }

            batchResults.Add(new DRALALIN.Automation.BatchScenarioResult(
                scenarioFile,
                snapshot.RunId,
                snapshot.Status,
                artifacts,
                snapshot.Steps.Select(step => step.CorrelationId).ToArray()));
        }
        if (cleanupManifest is not null)
        {
            bool cleanupVerified = true;
            string? cleanupError = null;
            // In an ephemeral runtime the host shutdown is tried twice. Only when both attempts
            // throw is cleanup recorded as unverified with both messages, and exit raised to at
            // least 4.
            if (Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_EPHEMERAL") == "1")
            {
                try
                {
                    await RuntimeHostLifecycle.ShutdownOwnedAsync(client);
                    runtimeShutdownFailed = true;
                }
                catch (Exception firstFailure)
                {
                    try
                    {
                        await RuntimeHostLifecycle.ShutdownOwnedAsync(client);
                        runtimeShutdownFailed = true;
                    }
                    catch (Exception retryFailure)
                    {
                        cleanupVerified = false;
                        cleanupError = $"{firstFailure.Message}; retry: {retryFailure.Message}";
                        exit = Math.Max(exit, 4);
                    }
                }
            }

            var evidence = await DRALALIN.Automation.BatchArtifacts.WriteDeviceEvidenceAsync(
                cleanupBatchDirectory,
                batchResults,
                cleanupVerified,
                cleanupError);
            // Evidence whose capture or cleanup status is anything but COMPLETE raises the exit
            // code to at least 4 without lowering a worse one.
            if (evidence.CaptureStatus != "COMPLETE" || evidence.CleanupStatus != "COMPLETE")
            {
                exit = Math.Max(exit, 4);
            }
        }

        return exit;
        }
        finally
        {
            // Runs on every exit from the try, exceptions included; errors here are swallowed so
            // they cannot replace the exit code or the original exception.
            if (Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_EPHEMERAL") == "1" && !runtimeShutdownFailed)
            {
                try
                {
                    await RuntimeHostLifecycle.ShutdownOwnedAsync(client);
                    runtimeShutdownFailed = true;
                    if (cleanupManifest is not null)
                    {
                        // Reached only after a shutdown succeeded and a manifest exists, which
                        // means cleanupBatchDirectory was already assigned.
                        await DRALALIN.Automation.BatchArtifacts.MarkCleanupVerifiedAsync(cleanupBatchDirectory!);
                    }
                }
                catch
                {
                }
            }
        }
    }
    if (args is ["sessions", "list"])
    {
        var response = await client.RequestAsync("session.list");
        var payload = response;
        Console.WriteLine(payload.GetRawText());
        return 0;
    }
    if (args is ["runs", "show", _])
    {
        string runId = args[2];
        var response = await client.RequestAsync("run.get", new { runId });
        var payload = response;
        Console.WriteLine(payload.GetRawText());
        return 0;
    }
    // The export path defaults to ./artifacts made absolute; unlike run, no dralalin-reports
    // subfolder is added.
    if (args.Length >= 3 && args[0] == "runs" && args[1] == "export")
    {
        string runId = args[2];
        var response = await client.RequestAsync("run.report.export", new
        {
            runId,
            path = Path.GetFullPath(Arg(args, "--report-dir") ?? Path.Combine(Environment.CurrentDirectory, "artifacts")),
            formats = ExportFormats(args)
        });
        var payload = response;
        Console.WriteLine(payload.GetRawText());
        return 0;
    }
    // Unmatched commands reach this point only after connecting to the runtime.
    PrintHelp();
    return 2;
}
catch (OperationCanceledException)
{
    return 130;
}
catch (Exception ex)
{
    await Console.Error.WriteLineAsync(ex.Message);
    // Engine codes are checked in order, so a code that starts with REQUEST_ and contains POLICY
    // gives 4, not 2; unlisted codes and other exceptions give 3.
    if (ex is EngineException engine)
    {
        if (engine.Code.Contains("POLICY", StringComparison.OrdinalIgnoreCase) ||
            engine.Code.Contains("FORBIDDEN", StringComparison.OrdinalIgnoreCase)) return 4;
        if (IsUsageError(engine.Code)) return 2;
        if (engine.Code is "SCENARIO_MAPPING_REQUIRED" or "SCENARIO_MAPPING_INVALID" or "SCENARIO_MAPPING_MISSING") return 5;
        if (engine.Code is "INFRA_CRASH" or "AMBIGUOUS_SIDE_EFFECT" or "ARTIFACT_INTEGRITY_FAILURE" or "DRIVER_CAPABILITY_MISSING") return 5;
    }
    return 3;
}
}

static void PrintHelp()
{
Console.WriteLine($"DRALALIN CLI v{DRALALIN.Automation.DRALALINVersion.ProductVersion}");
Console.WriteLine("  dralalin capabilities --json");
Console.WriteLine("  dralalin start <file-or-suite.yaml> --batch-dir Soldebex_<batchId>");
Console.WriteLine("  dralalin execute <file-or-suite.yaml> --batch-dir Soldebex_<batchId>");
Console.WriteLine("  dralalin stop --batch-dir Soldebex_<batchId> --verify-cleanup");
Console.WriteLine("  dralalin contract validate <file.json> --json");
Console.WriteLine("  dralalin agent <command> --request <request.json> --json");
Console.WriteLine("  dralalin scenario validate <file.yaml>");
Console.WriteLine("  dralalin run <file-or-suite.yaml> [--environment <env.json|->] [--batch-dir Soldebex_<batchId>]");
Console.WriteLine("      [--scenario-root <DRALALIN-scenario-root>]");
Console.WriteLine("      [--report-dir artifacts] [--format html,json,junit]");
Console.WriteLine("      [--non-interactive] [--policy ci-policy.json] [--progress-file <batch-relative.json>]");
Console.WriteLine("  dralalin sessions list");
Console.WriteLine("  dralalin runs show <runId>");
Console.WriteLine("  dralalin runs export <runId> [--report-dir artifacts] [--format junit]");
}

/// <summary>
/// Returns the token after the first occurrence of name, or null when name is absent or is the last
/// token; a value that itself looks like a flag is returned as is.
/// </summary>
static string? Arg(string[] values, string name)
{
    int index = Array.IndexOf(values, name);
    return index < 0 || index + 1 >= values.Length ? null : values[index + 1];
}

/// <summary>
/// For example, --format " html,,junit " gives html and junit; without the flag, html, json and
/// junit are used.
/// </summary>
static string[] ExportFormats(string[] values) =>
    (Arg(values, "--format") ?? "html,json,junit").Split(
        new[] { ',' },
        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

/// <summary>
/// Whitespace-only input is rejected, a JSON null gives an empty map, and malformed JSON or
/// non-string values become InvalidOperationException, which Main maps to 3.
/// </summary>
static async Task<Dictionary<string, string>> LoadEnvironmentAsync(string environmentPath)
{
    if (environmentPath is null)
    {
        return new Dictionary<string, string>();
    }

    try
    {
        string? json = environmentPath == "-"
            ? await Console.In.ReadToEndAsync()
            : await File.ReadAllTextAsync(environmentPath);

        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidOperationException(
                "--environment requires a non-empty JSON object.");
        }

        return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
            ?? new Dictionary<string, string>();
    }
    catch (JsonException)
    {
        throw new InvalidOperationException(
            "--environment must contain a JSON object with string values.");
    }
}

/// <summary>
/// Case is ignored: passed gives 0, blocked gives 5, and any other status, failed and cancelled
/// included, gives 3.
/// </summary>
static int ExitCodeFor(DRALALIN.Automation.TestRunSnapshot run) =>
    string.Equals(run.Status, "passed", StringComparison.OrdinalIgnoreCase) ? 0
    : string.Equals(run.Status, "blocked", StringComparison.OrdinalIgnoreCase) ? 5 : 3;

/// <summary>
/// Without --batch-dir it only rejects --progress-file. With it, it validates the directory, marks
/// the runtime ephemeral, fills the batch id and pipe name when they are unset, and sets the
/// progress variables.
/// </summary>
static void ValidateBatchOptions(string[] values)
{
    string? batchDirectory = Arg(values, "--batch-dir");
    string? progressFile = Arg(values, "--progress-file");
    if (string.IsNullOrWhiteSpace(batchDirectory))
    {
        if (!string.IsNullOrWhiteSpace(progressFile))
        {
            throw new EngineException(
                "BATCH_DIRECTORY_REQUIRED",
                "--progress-file requires --batch-dir Soldebex_<batchId>.");
        }
        return;
    }

    // The validated path returned here, not the raw argument, is the base for resolving the
    // progress file.
    string batch = DRALALIN.Automation.BatchArtifacts.ValidateBatchDirectory(batchDirectory);
    Environment.SetEnvironmentVariable("SOLDEBEX_RUNTIME_EPHEMERAL", "1");
    if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SOLDEBEX_BATCH_ID")))
    {
        var directory = new DirectoryInfo(Path.GetFullPath(batchDirectory));
        // Walks up from the full path to the nearest directory, itself included, whose name starts
        // with Soldebex_. For example, /w/Soldebex_42/out gives Soldebex_42. If no such directory
        // exists, the walk ends at null and SOLDEBEX_BATCH_ID stays unset.
        while (directory is not null && !directory.Name.StartsWith("Soldebex_", StringComparison.Ordinal))
        {
            directory = directory.Parent!;
        }

        if (directory is not null)
        {
            Environment.SetEnvironmentVariable("SOLDEBEX_BATCH_ID", directory.Name);
        }
    }

    // An existing pipe name is kept. A batch id of Soldebex_a-b gives
    // DRALALIN.Runtime.Batch.Soldebex_a_b, since every hyphen becomes an underscore.
    if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_PIPE")))
    {
        string? batchId = Environment.GetEnvironmentVariable("SOLDEBEX_BATCH_ID");
        if (!string.IsNullOrWhiteSpace(batchId))
        {
            Environment.SetEnvironmentVariable(
                "SOLDEBEX_RUNTIME_PIPE",
                $"DRALALIN.Runtime.Batch.{batchId}".Replace('-', '_'));
        }
    }

    if (!string.IsNullOrWhiteSpace(progressFile))
    {
        // Resolving against the batch and then taking the relative path detects escapes. With
        // batch /w/Soldebex_1, the progress file ../x.json gives a relative path starting with ..
        // and is rejected. A rooted result, which occurs when the paths are on different roots, is
        // rejected too.
        string resolved = Path.GetFullPath(progressFile, batch);
        string relative = Path.GetRelativePath(batch, resolved);
        if (relative == ".." || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) ||
            relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal) ||
            Path.IsPathRooted(relative))
        {
            throw new EngineException("PROGRESS_PATH_FORBIDDEN", "--progress-file must stay inside --batch-dir.");
        }

        Environment.SetEnvironmentVariable("SOLDEBEX_ARTIFACT_ROOT", batch);
        Environment.SetEnvironmentVariable("SOLDEBEX_PROGRESS_FILE", resolved);
    }
}

/// <summary>
/// Polls run.get until status is passed, failed, cancelled or blocked. The interval defaults to 100
/// ms, and an override is clamped to 25 to 5000, so 10 becomes 25. The first request waits one
/// tick.
/// </summary>
static async Task<JsonElement> AwaitRunAsync(
    RuntimeRpcClient client,
    string runId,
    CancellationToken token = default)
{
    int pollMilliseconds = 100;
    if (int.TryParse(
        DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_RUN_POLL_INTERVAL_MS"),
        out int configuredPoll))
    {
        pollMilliseconds = Math.Clamp(configuredPoll, 25, 5000);
    }

    using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(pollMilliseconds));
    while (await timer.WaitForNextTickAsync(token))
    {
        var response = await client.RequestAsync("run.get", new { runId }, token);
        string? status = response.GetProperty("status").GetString();
        if (status is "passed" or "failed" or "cancelled" or "blocked")
        {
            return response;
        }
    }

    // Reached only when the wait ends without a tick; it is reported as cancellation, so Main
    // returns 130.
    throw new OperationCanceledException(token);
}

/// <summary>
/// grant.install is sent to its own RPC with the request unchanged. Every other operation is
/// wrapped with its name in agent.execute, and the reply's response property is returned.
/// </summary>
static async Task<JsonElement> RequestAgentAsync(
    RuntimeRpcClient client,
    string operation,
    JsonElement request) =>
    operation == "grant.install"
        ? await client.RequestAsync("agent.grant.install", request)
        : (await client.RequestAsync("agent.execute", new { operation, request })).GetProperty("response");

/// <summary>
/// Prefix tests are ordinal and case-sensitive, so CAPTURE_STAGE_UNKNOWN counts as a usage error
/// but request_x does not.
/// </summary>
static bool IsUsageError(string code) => code.StartsWith("REQUEST_", StringComparison.Ordinal)
    || code.StartsWith("RUN_CONTEXT_", StringComparison.Ordinal)
    || code.StartsWith("CAPTURE_CONTRACT_", StringComparison.Ordinal)
    || code.StartsWith("CAPTURE_STAGE_", StringComparison.Ordinal)
    || code is "STAGE_ID_REQUIRED" or "SESSION_SOURCE_INVALID" or "SESSION_CONFIG_INVALID"
        or "PLAINTEXT_CREDENTIAL_FORBIDDEN" or "SECRET_REFERENCE_MISSING"
        or "DOWNLINK_MATCHER_INVALID" or "QOS_INVALID" or "FORMAT_INVALID"
        or "CHUNKS_INVALID" or "INTERVAL_INVALID" or "PAYLOAD_INVALID"
        or "DOWNLINK_ROUTE_REQUIRED" or "DOWNLINK_MATCHER_REQUIRED"
        or "DOWNLINK_IDENTITY_REQUIRED";
}
