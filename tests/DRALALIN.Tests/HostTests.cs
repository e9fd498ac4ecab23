/*
 * Drives the built runtime host, the dralalin CLI and the MCP server as child processes and checks
 * their exit codes, JSON output and lifetimes. Every child gets its start info from Start, which
 * strips inherited SOLDEBEX_ variables and points the child at this test's own pipe, data
 * directory and scratch work directory; RunAsync runs one CLI call to completion on top of it.
 * InitializeAsync sets the same pipe name on this test process, so that in-process
 * RuntimeRpcClient calls reach the host the children use. DisposeAsync then shuts down any host
 * still left on that pipe and clears the variable again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using DRALALIN.Engine;
using DRALALIN.Host;

namespace DRALALIN.Tests;

/// <summary>
/// The runtime host, the CLI and the MCP server as a user runs them from bin/&lt;Configuration&gt;/,
/// each test on its own pipe and data directory.
/// </summary>
public sealed class HostTests : IAsyncLifetime
{
    /// <summary>
    /// A single-step scenario that only waits 10 ms, well inside its 1000 ms timeout, with no
    /// assertions, so every run of it is expected to pass.
    /// </summary>
    private const string PassYaml = """
        schemaVersion: 2
        id: Soldebex_pass
        name: Soldebex_pass
        steps:
          - id: wait
            action: delay
            durationMs: 10
            timeoutMs: 1000
        """;

    // Needs a "token" from the environment and fails its assertion.
    private const string FailYaml = """
        schemaVersion: 2
        id: Soldebex_fail
        name: Soldebex_fail
        requiredEnvironment: [token]
        steps:
          - id: wait
            action: delay
            durationMs: 10
            timeoutMs: 1000
            assertions:
              - selector: payload.text
                operator: equals
                expected: "${token}"
        """;

    /// <summary>
    /// A fresh name per test instance, a prefix plus the first 12 hex digits of a new GUID, keeps
    /// hosts started by different tests from sharing a pipe.
    /// </summary>
    private readonly string _pipe = "DRALALIN.Test." + Guid.NewGuid().ToString("N")[..12];
    private readonly string _work = TestSupport.NewDirectory();
    private readonly string _data = TestSupport.NewDirectory();
    // Set on top of the programs' environment; null removes a variable.
    private readonly Dictionary<string, string?> _environment = new();

    public Task InitializeAsync()
    {
        // Only this process's environment is changed; child processes get the pipe from Start
        // instead.
        Environment.SetEnvironmentVariable("SOLDEBEX_RUNTIME_PIPE", _pipe);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Connection failures surface as EngineException, for example when no host is listening, and
    /// are swallowed so cleanup never fails a test; the variable is cleared afterwards so it does
    /// not leak into later code in this process.
    /// </summary>
    public async Task DisposeAsync()
    {
        // A host a program left running on this test's pipe is stopped.
        try { await RuntimeHostLifecycle.ShutdownOwnedAsync(await RuntimeRpcClient.ConnectOrStartAsync()); }
        catch (EngineException) { }
        Environment.SetEnvironmentVariable("SOLDEBEX_RUNTIME_PIPE", null);
    }

    [Fact]
    public async Task RuntimeHostStartsForTheCliServesTwoClientsAndStopsOnShutdownOrSigint()
    {
        // `sessions list` starts the host, which keeps running for the next clients.
        var list = await RunAsync("dralalin.exe", "sessions", "list");
        // The data directory is new for this test, so the host starts with no sessions and the
        // listing is an empty JSON array.
        Assert.Equal(0, list.Exit);
        Assert.Equal("[]", list.Output.Trim());
        var first = await RuntimeRpcClient.ConnectOrStartAsync();
        var second = await RuntimeRpcClient.ConnectOrStartAsync();
        Assert.Equal(JsonValueKind.Array, (await second.RequestAsync("session.list")).ValueKind);
        Assert.Equal(JsonValueKind.Array, (await first.RequestAsync("session.list")).ValueKind);
        // agent.execute reaches device.agent.<operation>.
        var unknown = await Assert.ThrowsAsync<EngineException>(() => first.RequestAsync("agent.execute", new { operation = "nope", request = new { } }));
        Assert.Equal("DEVICE_AGENT_METHOD_UNKNOWN", unknown.Code);
        var pid = await RuntimeHostLifecycle.ShutdownOwnedAsync(first);
        // Process.GetProcessById throws ArgumentException when no process has that id, so this
        // proves the host process has exited.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));

        // Ctrl+C, unless this test process runs with SIGINT ignored (a background job), which its
        // children inherit.
        if (OperatingSystem.IsWindows() || SigintIgnored()) return;
        // The host is started directly, without the CLI, so this test holds its Process handle and
        // can read its exit code.
        using var host = Process.Start(Start("DRALALIN.RuntimeHost.exe"))!;
        // The host handles Ctrl+C from just after it starts listening.
        await (await ConnectWhenListeningAsync()).RequestAsync("session.list");
        await Task.Delay(200);
        // Signal 2 is SIGINT on Linux; kill returns 0 when the signal was delivered, and the host
        // must then exit on its own within 10 seconds with code 0.
        Assert.Equal(0, kill(host.Id, 2));
        await host.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, host.ExitCode);
    }

    [Fact]
    public async Task CliRunsFilesAndSuitesAndMapsResultsToExitCodes()
    {
        // Layout: pass.yaml in the work folder, scenarios/single.yaml, an empty scenarios/empty
        // folder, and scenarios/mixed holding two scenarios and a .txt file that the run of the
        // suite does not pick up.
        var root = Directory.CreateDirectory(Path.Combine(_work, "scenarios")).FullName;
        var suite = Directory.CreateDirectory(Path.Combine(root, "mixed")).FullName;
        await File.WriteAllTextAsync(Path.Combine(_work, "pass.yaml"), PassYaml);
        await File.WriteAllTextAsync(Path.Combine(suite, "1-pass.yml"), PassYaml);
        await File.WriteAllTextAsync(Path.Combine(suite, "2-fail.yaml"), FailYaml);
        await File.WriteAllTextAsync(Path.Combine(suite, "notes.txt"), "");
        await File.WriteAllTextAsync(Path.Combine(root, "single.yaml"), PassYaml);
        Directory.CreateDirectory(Path.Combine(root, "empty"));
        // env.json provides the token that FailYaml requires; its assertion still fails, which is
        // what turns the suite's exit code into 3.
        await File.WriteAllTextAsync(Path.Combine(_work, "env.json"), """{"token":"abc"}""");
        await File.WriteAllTextAsync(Path.Combine(_work, "policy.json"), """{"allowedHosts":["127.0.0.1"]}""");

        // Relative paths such as pass.yaml and out resolve against _work, the working directory
        // Start gives every child.
        var passed = await RunAsync("dralalin.exe", "run", "pass.yaml", "--report-dir", "out", "--format", "junit");
        Assert.Equal(0, passed.Exit);
        var line = JsonDocument.Parse(passed.Output).RootElement;
        Assert.Equal("passed", line.GetProperty("result").GetProperty("status").GetString());
        // Reports land under the caller's folder, not the host's.
        var junit = line.GetProperty("exportedArtifacts").GetProperty("artifacts").EnumerateArray()
            .Single(artifact => artifact.GetProperty("format").GetString() == "junit").GetProperty("path").GetString()!;
        Assert.StartsWith(Path.Combine(_work, "out", "dralalin-reports"), junit);
        Assert.True(File.Exists(junit));

        var failed = await RunAsync("dralalin.exe", "execute", "mixed", "--scenario-root", root,
            "--environment", "env.json", "--policy", "policy.json", "--report-dir", "out", "--format", "json");
        // Exit code 3 marks a suite with a failed scenario; the output has one JSON line per
        // scenario, in file-name order, so 1-pass.yml comes before 2-fail.yaml.
        Assert.Equal(3, failed.Exit);
        var runs = failed.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(text => JsonDocument.Parse(text).RootElement.GetProperty("result")).ToArray();
        Assert.Equal(["passed", "failed"], runs.Select(run => run.GetProperty("status").GetString()));
        // The failed run's id is reused to check that runs show and runs export can find a
        // finished run through the host.
        var runId = runs[1].GetProperty("runId").GetString()!;

        var shown = await RunAsync("dralalin.exe", "runs", "show", runId);
        Assert.Equal((0, "failed"), (shown.Exit, JsonDocument.Parse(shown.Output).RootElement.GetProperty("status").GetString()));
        var exported = await RunAsync("dralalin.exe", "runs", "export", runId, "--report-dir", "export", "--format", "html");
        Assert.Equal(0, exported.Exit);
        // An HTML export goes to <report-dir>/<runId>/report.html under the caller's working
        // directory.
        Assert.True(File.Exists(Path.Combine(_work, "export", runId, "report.html")));

        await File.WriteAllTextAsync(Path.Combine(_work, "contract.json"), "{}");
        Assert.Equal(0, (await RunAsync("dralalin.exe", "scenario", "validate", "pass.yaml")).Exit);
        var contract = await RunAsync("dralalin.exe", "contract", "validate", "contract.json", "--json");
        // An empty JSON object is not a valid contract: the command prints valid false and exits
        // with 2.
        Assert.Equal((2, false), (contract.Exit, JsonDocument.Parse(contract.Output).RootElement.GetProperty("valid").GetBoolean()));
        // Without --scenario-root, the name mixed cannot be resolved, so the CLI refuses with exit
        // code 5.
        Assert.Equal(5, (await RunAsync("dralalin.exe", "run", "mixed")).Exit);
        // A suite name may name a file under the root without its extension.
        Assert.Equal(0, (await RunAsync("dralalin.exe", "run", "single", "--scenario-root", root)).Exit);
        // Each case must be refused with exit code 5 and a message on stderr: a scenario root that
        // does not exist, a suite folder with no scenario files, and a name with no matching
        // folder or file.
        foreach (var (name, scenarioRoot, message) in new[]
                 {
                     ("mixed", Path.Combine(_work, "absent"), "does not exist"),
                     ("empty", root, "has no scenario files"),
                     ("other", root, "was not found")
                 })
        {
            var refused = await RunAsync("dralalin.exe", "run", name, "--scenario-root", scenarioRoot);
            Assert.Equal(5, refused.Exit);
            Assert.Contains(message, refused.Error);
        }
        // Exit code 2 covers bad command lines, here a repeated --json flag and an unknown
        // command.
        Assert.Equal(2, (await RunAsync("dralalin.exe", "agent", "get", "--json", "x", "--json")).Exit);
        Assert.Equal(2, (await RunAsync("dralalin.exe", "frobnicate")).Exit);
    }

    [Fact]
    public async Task McpServerListsItsToolsAndCallsThemThroughTheRuntime()
    {
        // The MCP server speaks newline-delimited JSON-RPC over its standard input and output.
        using var mcp = Process.Start(Start("DRALALIN.McpServer.exe"))!;
        var id = 0;
        // Sends one request with the next id and reads exactly one line back within 20 seconds;
        // the id check ensures the answer belongs to this request, since the calls run strictly
        // one after another.
        async Task<JsonElement> Call(string method, object? parameters = null)
        {
            await mcp.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = ++id, method, @params = parameters }));
            await mcp.StandardInput.FlushAsync();
            var answer = await mcp.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
            var root = JsonDocument.Parse(answer!).RootElement;
            Assert.Equal(id, root.GetProperty("id").GetInt32());
            return root;
        }
        // A successful tool result carries its JSON payload as text in the first content item,
        // which is parsed here and returned.
        async Task<JsonElement> Tool(string name, object arguments)
        {
            var answer = await Call("tools/call", new { name, arguments });
            Assert.True(answer.TryGetProperty("result", out var result), answer.GetRawText());
            return JsonDocument.Parse(result.GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;
        }
        // Tool failures come back as JSON-RPC errors; only their message text is returned for
        // matching.
        async Task<string> ToolError(string name, object arguments) =>
            (await Call("tools/call", new { name, arguments })).GetProperty("error").GetProperty("message").GetString()!;

        try
        {
            Assert.Equal("DRALALIN", (await Call("initialize", new { })).GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
            var tools = (await Call("tools/list")).GetProperty("result").GetProperty("tools").EnumerateArray()
                .Select(tool => tool.GetProperty("name").GetString()).ToArray();
            Assert.Contains("device_agent_cleanup", tools);
            Assert.Contains("jt808_fleet_start", tools);

            Assert.Equal(JsonValueKind.Array, (await Tool("sessions_list", new { })).ValueKind);
            // Each call's pipe client is disposed, so the server's open descriptors stay flat.
            var descriptors = Directory.GetFiles($"/proc/{mcp.Id}/fd").Length;
            for (var call = 0; call < 40; call++) await Tool("sessions_list", new { });
            Assert.InRange(Directory.GetFiles($"/proc/{mcp.Id}/fd").Length, 0, descriptors + 10);
            // A device agent call reaches the coordinator, whose own rules answer.
            Assert.Contains("agentId", await ToolError("device_agent_get", new { agentId = "agent-x", requestId = "r1", stageId = "s1" }), StringComparison.OrdinalIgnoreCase);

            // Arguments are checked against each tool's schema: an unknown field and a missing
            // required one are both rejected by name.
            Assert.Contains("unknown field 'x'", await ToolError("sessions_list", new { x = 1 }));
            Assert.Contains("missing required field 'runId'", await ToolError("run_get", new { }));
        }
        finally
        {
            // Closing standard input signals end of input, after which the server must exit within
            // 10 seconds.
            mcp.StandardInput.Close();
            await mcp.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        }
    }


    [Fact]
    public async Task BatchRunUsesItsOwnRuntimeAndStopVerifiesTheCleanup()
    {
        // A fresh batch id per test run, with an 8-hex-digit suffix, keeps batch folders and pipe
        // names from colliding.
        var batch = "Soldebex_" + Guid.NewGuid().ToString("N")[..8];
        await File.WriteAllTextAsync(Path.Combine(_work, "pass.yaml"), PassYaml);
        // Without a pipe of its own, the CLI derives the batch's pipe.
        _environment["SOLDEBEX_RUNTIME_PIPE"] = null;

        var started = await RunAsync("dralalin.exe", "start", "pass.yaml", "--batch-dir", batch);
        Assert.True(started.Exit == 0, started.Error);
        Assert.Equal(batch, JsonDocument.Parse(started.Output).RootElement.GetProperty("batchId").GetString());
        var run = await RunAsync("dralalin.exe", "run", "pass.yaml", "--batch-dir", batch, "--format", "json");
        Assert.True(run.Exit == 0, run.Error);
        Assert.Equal("passed", JsonDocument.Parse(run.Output).RootElement.GetProperty("result").GetProperty("status").GetString());
        // The ephemeral runtime was shut down at the end of the run.
        Environment.SetEnvironmentVariable("SOLDEBEX_RUNTIME_PIPE", $"DRALALIN.Runtime.Batch.{batch}");
        Assert.Equal("RUNTIME_HOST_NOT_FOUND", (await Assert.ThrowsAsync<EngineException>(() => RuntimeRpcClient.ConnectOrStartAsync())).Code);

        // --verify-cleanup makes stop report a cleanupStatus, which must be COMPLETE.
        var stopped = await RunAsync("dralalin.exe", "stop", "--batch-dir", batch, "--verify-cleanup");
        Assert.True(stopped.Exit == 0, stopped.Error);
        Assert.Equal("COMPLETE", JsonDocument.Parse(stopped.Output).RootElement.GetProperty("cleanupStatus").GetString());
    }

    [Fact]
    public async Task AgentCleanupStopsTheBatchRuntimeAndItsExitIsVerified()
    {
        // A loopback listener on port 0 gets a free port from the OS; a single pending accept
        // gives the connect stage a peer to reach.
        using var peer = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        peer.Start();
        var port = ((System.Net.IPEndPoint)peer.LocalEndpoint).Port;
        _ = peer.AcceptTcpClientAsync();
        const string batch = "Soldebex_agents";
        // These variables are added to every CLI call in this test, so the runtime the agent
        // commands use is ephemeral and bound to this batch.
        _environment["SOLDEBEX_RUNTIME_EPHEMERAL"] = "1";
        _environment["SOLDEBEX_BATCH_ID"] = batch;
        var contract = Path.Combine(_work, "contract.json");
        // The capture contract lists the three stages the test drives, each with stage id
        // s-<command>, a 60 s budget and one feature id.
        await File.WriteAllTextAsync(contract, JsonSerializer.Serialize(new
        {
            captureContractVersion = "1.0",
            evidenceContractVersion = "3.0",
            scenarioId = "Soldebex_agent",
            stages = new[] { "prepare", "connect", "cleanup" }.Select(command => new
            {
                stageId = "s-" + command, command, station = "S1", phase = "P1", budgetMs = 60_000, featureIds = new[] { "F-" + command }
            })
        }));
        // Writes the request to <command>.json in the work folder, runs agent <command> with it,
        // asserts exit 0 (showing both streams on failure) and returns the parsed JSON output.
        async Task<JsonElement> Agent(string command, object request)
        {
            await File.WriteAllTextAsync(Path.Combine(_work, command + ".json"), JsonSerializer.Serialize(request));
            var result = await RunAsync("dralalin.exe", "agent", command, "--request", command + ".json", "--json");
            Assert.True(result.Exit == 0, result.Output + result.Error);
            return JsonDocument.Parse(result.Output).RootElement;
        }

        var prepared = await Agent("prepare", new
        {
            requestId = "r-prepare",
            stageId = "s-prepare",
            runContext = new
            {
                batchId = batch, scenarioId = "Soldebex_agent", productId = "Soldebex_product", deviceKey = "Soldebex_device",
                clientId = "Soldebex_client", revision = "r1", digest = "d1", messageId = "m-1", correlationId = "c-1", commandId = "cmd-1"
            },
            captureContractPath = contract,
            sessionDefinition = new { protocol = "TCP", host = "127.0.0.1", port, autoReconnect = false },
            evidenceRoot = Path.Combine(_work, "evidence")
        });
        // The agent id handed out by prepare is what connect and cleanup use to address the same
        // agent.
        var agentId = prepared.GetProperty("agentId").GetString();
        await Agent("connect", new { agentId, requestId = "r-connect", stageId = "s-connect" });
        // The CLI answers only after the runtime has exited and the verifier has recorded it.
        var output = (await Agent("cleanup", new { agentId, requestId = "r-cleanup", stageId = "s-cleanup" })).GetProperty("output");
        Assert.True(output.GetProperty("runtimeShutdownRequired").GetBoolean());
        var runtimePid = output.GetProperty("lease").GetProperty("runtimePid").GetInt32();
        // The runtime process named in the lease must be gone by the time cleanup returns.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(runtimePid));
        var verification = JsonDocument.Parse(await File.ReadAllTextAsync(
            Path.Combine(output.GetProperty("evidenceRoot").GetString()!, "runtime-shutdown-verification.json"))).RootElement;
        // The verification file written under the evidence root must name the same runtime
        // process.
        Assert.Equal(runtimePid, verification.GetProperty("runtimePid").GetInt32());
    }

    /// <summary>
    /// Builds the start info for a program in the built bin folder, redirecting all three standard
    /// streams and running in the test's work folder.
    /// </summary>
    private ProcessStartInfo Start(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Programs, program))
        {
            WorkingDirectory = _work,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // Inherited SOLDEBEX_ variables are removed first so the developer's or CI environment
        // cannot steer a child to another pipe or data folder.
        foreach (var name in start.Environment.Keys.Where(key => key.StartsWith("SOLDEBEX_", StringComparison.Ordinal)).ToArray())
            start.Environment.Remove(name);
        start.Environment["SOLDEBEX_RUNTIME_PIPE"] = _pipe;
        start.Environment["SOLDEBEX_DRALALIN_DATA_DIRECTORY"] = _data;
        // XDG_DATA_HOME is redirected as well, so anything a program stores under the user data
        // folder stays inside the test's data directory.
        start.Environment["XDG_DATA_HOME"] = Path.Combine(_data, "user");
        // Per-test overrides come last so they can replace or remove any of the defaults above,
        // including the pipe.
        foreach (var (name, value) in _environment)
        {
            if (value is null) start.Environment.Remove(name);
            else start.Environment[name] = value;
        }
        return start;
    }

    /// <summary>
    /// Runs one program to completion and returns its exit code, standard output and standard
    /// error.
    /// </summary>
    private async Task<(int Exit, string Output, string Error)> RunAsync(string program, params string[] arguments)
    {
        using var process = Process.Start(Start(program, arguments))!;
        // Standard input is closed at once, so a program that reads it sees end of input instead
        // of waiting.
        process.StandardInput.Close();
        // Both output streams are drained before waiting for exit; otherwise a child that fills a
        // pipe buffer would block and never exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        }
        catch (TimeoutException)
        {
            // On timeout the whole process tree is killed before the TimeoutException is rethrown,
            // so no child outlives the test.
            process.Kill(true);
            throw;
        }
        return (process.ExitCode, await output, await error);
    }

    /// <summary>
    /// Retries until the freshly started host accepts connections; once 50 attempts have failed
    /// with RUNTIME_HOST_NOT_FOUND, the filter no longer matches and the error propagates.
    /// </summary>
    private static async Task<RuntimeRpcClient> ConnectWhenListeningAsync()
    {
        for (var tries = 0; ; tries++)
        {
            try { return await RuntimeRpcClient.ConnectOrStartAsync(); }
            catch (EngineException error) when (error.Code == "RUNTIME_HOST_NOT_FOUND" && tries < 50) { }
        }
    }

    /// <summary>
    /// The configuration name is the parent folder of the test's output folder: for a base
    /// directory ending in bin/Debug/&lt;framework&gt;/, this yields &lt;repository&gt;/bin/Debug.
    /// </summary>
    private static string Programs => Path.Combine(
        TestSupport.RepositoryRoot, "bin",
        Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!);

    /// <summary>
    /// Reads the SigIgn hex mask from /proc/self/status, in which signal n maps to bit n-1, so the
    /// value 2 tests SIGINT; a missing line counts as not ignored.
    /// </summary>
    private static bool SigintIgnored()
    {
        var mask = File.ReadLines("/proc/self/status").FirstOrDefault(line => line.StartsWith("SigIgn:", StringComparison.Ordinal));
        return mask is not null && (Convert.ToUInt64(mask["SigIgn:".Length..].Trim(), 16) & 2) != 0;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);
}
