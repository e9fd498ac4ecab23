/*
 * Drives the engine's scenario, run, report, policy, template and message-wait calls end to end,
 * asserting on the JSON each call returns. Most tests build a scenario from TcpEchoYaml through
 * Echo and start it with scenario.run. RunToEndAsync then polls run.get through WaitForEndAsync
 * until the run reaches a terminal status and has a finishedAt. EchoPeer provides a loopback TCP
 * port, which each run receives as the peerPort environment value. One test sets three process
 * environment variables before starting its engine and clears them in finally, so that engine
 * writes progress and event files into a folder the test chooses.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DRALALIN.Engine;
using Microsoft.Data.Sqlite;

namespace DRALALIN.Tests;

/// <summary>
/// Each test starts its own engine with await using, so the engine is disposed when the test
/// returns, even after a failed assertion.
/// </summary>
public sealed class AutomationTests
{
    // The scenario a new user writes by hand: a temporary TCP session from a definition, against
    // the echo peer whose port comes from the run environment.
    private const string TcpEchoYaml = """
        schemaVersion: 2
        id: Soldebex_tcp_echo
        name: Soldebex_tcp_echo
        variables:
          peerHost: 127.0.0.1
        requiredEnvironment: [peerPort]
        sessions:
          dev:
            isolation: temporary
            portVariable: peerPort
            definition:
              protocol: TCP
              transport: TCP
              host: "${peerHost}"
              autoReconnect: false
        steps:
          - id: connect
            action: session.connect
            session: dev
          - id: send_hello
            action: message.send
            session: dev
            format: Text
            payload: "hello"
          - id: wait_reply
            action: message.wait
            session: dev
            timeoutMs: 3000
            assertions:
              - selector: payload.text
                operator: contains
                expected: EXPECTED
        finally:
          - id: disconnect
            action: session.disconnect
            session: dev
        """;

    /// <summary>
    /// Replaces the single EXPECTED marker in the wait_reply assertion. The peer echoes "hello", so
    /// Echo("hello") gives a passing scenario and Echo("goodbye") gives one whose contains
    /// assertion fails.
    /// </summary>
    private static string Echo(string expected) => TcpEchoYaml.Replace("EXPECTED", expected);

    [Fact]
    public async Task ValidateAcceptsV1AndV2AndListsTheErrors()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // Validation succeeds here without any environment, even though the scenario lists
        // peerPort as required.
        Assert.True((await engine.CallAsync("scenario.validate", new { yaml = Echo("hello") })).GetProperty("valid").GetBoolean());
        // A v1 scenario with a parallel block and a legacy assertion type is upgraded to v2.
        var v1 = await engine.CallAsync("scenario.validate", new
        {
            yaml = """
                schemaVersion: 1
                id: legacy
                name: legacy
                manualReady: true
                steps:
                  - id: both
                    parallel:
                      - { id: a, action: delay, durationMs: 10 }
                      - { id: b, action: delay, durationMs: 10, assertions: [{ type: textContains, expected: x }] }
                """
        });
        // The message carries the whole response, so a failed upgrade shows its error list.
        Assert.True(v1.GetProperty("valid").GetBoolean(), v1.ToString());
        var upgraded = v1.GetProperty("scenario");
        Assert.Equal(2, upgraded.GetProperty("schemaVersion").GetInt32());
        // The upgraded form drops the v1-only manualReady key, and the v1 parallel block becomes a
        // first step whose kind is parallel.
        Assert.False(upgraded.TryGetProperty("manualReady", out _));
        Assert.Equal("parallel", upgraded.GetProperty("steps")[0].GetProperty("kind").GetString());

        // This document contains several faults, and validation returns all of them in errors
        // rather than failing the call. The ids x and X are reported as a duplicate, so step ids
        // are compared without regard to case, and the error names the later spelling.
        var invalid = await engine.CallAsync("scenario.validate", new
        {
            yaml = """
                schemaVersion: 2
                name: broken
                steps: []
                finally:
                  - { id: x, action: delay }
                  - { id: X, action: message.send, session: s, retries: 2 }
                """
        });
        // valid is false, but the call itself succeeds. This differs from the unreadable YAML
        // cases below, which come back as call errors with a code.
        Assert.False(invalid.GetProperty("valid").GetBoolean());
        var errors = invalid.GetProperty("errors").EnumerateArray().Select(x => x.GetString()!).ToArray();
        Assert.Contains(errors, x => x.Contains("至少需要一个步骤"));
        Assert.Contains(errors, x => x.Contains("步骤 ID 重复：X"));
        Assert.Contains(errors, x => x.Contains("message.send 不允许配置 retries"));

        // Unreadable YAML is refused as a whole rather than listed.
        Assert.Equal("SCENARIO_YAML_INVALID", (await engine.CallFailsAsync("scenario.validate", new { yaml = "steps: [ {id: a" })).Code);
        // An unknown top-level key is also refused as unreadable YAML, not listed as a validation
        // error.
        Assert.Equal("SCENARIO_YAML_INVALID", (await engine.CallFailsAsync("scenario.validate", new { yaml = "name: a\nunknownKey: 1\nsteps: []" })).Code);
    }

    [Fact]
    public async Task CompileSaveListAndGetKeepVersionsAndMaskLiteralPasswords()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // compile turns the steps into a flow tree whose root is a sequence of the three main
        // steps in order. The finally step disconnect is not among those children.
        var compiled = await engine.CallAsync("scenario.compile", new { yaml = Echo("hello") });
        var flow = compiled.GetProperty("flow");
        Assert.Equal("sequence", flow.GetProperty("kind").GetString());
        Assert.Equal(["connect", "send_hello", "wait_reply"], flow.GetProperty("children").EnumerateArray().Select(x => x.GetProperty("id").GetString()));
        Assert.Equal("message.send", flow.GetProperty("children")[1].GetProperty("step").GetProperty("action").GetString());
        // canonicalYaml is the scenario written back out as text, so it still holds the step ids.
        Assert.Contains("send_hello", compiled.GetProperty("canonicalYaml").GetString());

        // Adds a literal password to the session definition by anchoring on the indented
        // autoReconnect line, so the new key sits at the same depth.
        var withPassword = Echo("hello").Replace("      autoReconnect: false", "      autoReconnect: false\n      password: Soldebex_s3cret");
        var saved = await engine.CallAsync("scenario.save", new { yaml = withPassword });
        Assert.True(saved.GetProperty("valid").GetBoolean());
        // saved.ToString() covers the whole reply, so the literal must not appear anywhere in what
        // scenario.save returns.
        Assert.DoesNotContain("Soldebex_s3cret", saved.ToString());
        // Only the name changes and the id stays the same, so this save adds a second version of
        // the same scenario rather than a second scenario.
        await engine.CallAsync("scenario.save", new { yaml = withPassword.Replace("name: Soldebex_tcp_echo", "name: Soldebex_tcp_echo_v2") });

        var list = await engine.CallAsync("scenario.list");
        // list returns one entry per scenario id, and that entry shows the latest version's name.
        var entry = Assert.Single(list.EnumerateArray());
        Assert.Equal("Soldebex_tcp_echo_v2", entry.GetProperty("name").GetString());
        var yaml = (await engine.CallAsync("scenario.get", new { scenarioId = "Soldebex_tcp_echo" })).GetProperty("yaml").GetString()!;
        // get returns the masked YAML, in which the password value is a quoted run of asterisks.
        Assert.Contains("password: '******'", yaml);
        Assert.DoesNotContain("Soldebex_s3cret", yaml);
        Assert.Equal("SCENARIO_NOT_FOUND", (await engine.CallFailsAsync("scenario.get", new { scenarioId = "missing" })).Code);

        // Reads the store directly. Both versions are in scenario_versions, and neither holds the
        // literal, so masking happens before storage and not only in replies.
        await using (var connection = new SqliteConnection("Data Source=" + AppPaths.DatabasePath))
        {
            await connection.OpenAsync();
            var count = connection.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM scenario_versions WHERE scenario_id='Soldebex_tcp_echo' AND yaml NOT LIKE '%Soldebex_s3cret%'";
            Assert.Equal(2L, (long)(await count.ExecuteScalarAsync())!);
        }
        // The masked password cannot be run; a value must come from the run environment.
        Assert.Equal("SCENARIO_SECRET_REQUIRED", (await engine.CallFailsAsync("scenario.run", new { scenarioId = "Soldebex_tcp_echo", environment = new { peerPort = "1" } })).Code);
    }

    [Fact]
    public async Task TcpRunPassesFailsAndCancelsAndRunsAreListed()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // The peer lives for the whole test, and each run creates a fresh temporary session that
        // connects to it.
        using var peer = EchoPeer.Start();
        var environment = new { peerPort = peer.Port.ToString() };

        // A saved scenario runs by id: its definition's blank fields must survive masking.
        await engine.CallAsync("scenario.save", new { yaml = Echo("hello") });
        var passed = await RunToEndAsync(engine, new { scenarioId = "Soldebex_tcp_echo", environment });
        Assert.Equal("passed", passed.GetProperty("status").GetString());
        // The finally step disconnect is reported after the three main steps, which gives four
        // step results in this order.
        Assert.Equal(["connect", "send_hello", "wait_reply", "disconnect"], passed.GetProperty("steps").EnumerateArray().Select(x => x.GetProperty("stepId").GetString()));
        Assert.All(passed.GetProperty("steps").EnumerateArray(), x => Assert.Equal("passed", x.GetProperty("status").GetString()));
        var assertion = Assert.Single(passed.GetProperty("steps")[2].GetProperty("assertions").EnumerateArray());
        Assert.True(assertion.GetProperty("passed").GetBoolean());
        // actual is the text that the payload.text selector read from the echoed message.
        Assert.Equal("hello", assertion.GetProperty("actual").GetString());
        // The temporary session is gone after the run.
        Assert.Empty((await engine.CallAsync("session.list")).EnumerateArray());

        // Passing yaml instead of scenarioId runs an unsaved scenario. The changed expectation
        // fails only wait_reply, which makes the whole run failed.
        var failed = await RunToEndAsync(engine, new { yaml = Echo("goodbye"), environment });
        Assert.Equal("failed", failed.GetProperty("status").GetString());
        var wait = failed.GetProperty("steps")[2];
        Assert.Equal("failed", wait.GetProperty("status").GetString());
        Assert.False(wait.GetProperty("assertions")[0].GetProperty("passed").GetBoolean());
        // The finally step still runs and passes after the earlier step failed.
        Assert.Equal("passed", failed.GetProperty("steps")[3].GetProperty("status").GetString());

        // The step's 120000 ms timeout is longer than its 60000 ms delay, so only run.cancel can
        // end it within WaitForEndAsync's 10-second limit.
        var longRun = await engine.CallAsync("scenario.run", new
        {
            yaml = "name: Soldebex_long\nid: Soldebex_long\nsteps:\n  - { id: sleep, action: delay, durationMs: 60000, timeoutMs: 120000 }\n"
        });
        var longId = longRun.GetProperty("runId").GetString();
        // Gives the run time to start the delay step before it is cancelled.
        await Task.Delay(200);
        await engine.CallAsync("run.cancel", new { runId = longId });
        Assert.Equal("cancelled", (await WaitForEndAsync(engine, longId!)).GetProperty("status").GetString());

        // run.list reads the runs back from the store, assertion results included.
        var runs = (await engine.CallAsync("run.list", new { limit = 10 })).EnumerateArray().ToArray();
        // run.list returns runs newest first, so the three runs of this test come back as
        // cancelled, failed, passed.
        Assert.Equal(["cancelled", "failed", "passed"], runs.Select(x => x.GetProperty("status").GetString()));
        // runs[1] is the failed run. Its stored wait_reply assertion still records passed as false
        // after being read back from the store.
        Assert.False(runs[1].GetProperty("steps")[2].GetProperty("assertions")[0].GetProperty("passed").GetBoolean());
        Assert.Equal("RUN_NOT_FOUND", (await engine.CallFailsAsync("run.get", new { runId = "missing" })).Code);

        // A step that names neither kind nor action holds a sequence of steps.
        var nested = await RunToEndAsync(engine, new { yaml = "name: Soldebex_nested\nid: Soldebex_nested\nsteps:\n  - id: group\n    steps:\n      - { id: wait, action: delay, durationMs: 10, timeoutMs: 1000 }\n" });
        Assert.Equal("passed", nested.GetProperty("status").GetString());
        // The group step adds no result of its own; only its child wait appears among the steps.
        Assert.Equal(["wait"], nested.GetProperty("steps").EnumerateArray().Select(x => x.GetProperty("stepId").GetString()));
    }

    [Fact]
    public async Task ReportExportWritesHtmlJsonAndJunitAndArtifactGetReadsOne()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        using var peer = EchoPeer.Start();
        // The echoed text is a secret key=value pair, which the reports mask in place.
        var run = await RunToEndAsync(engine, new { yaml = Echo("goodbye").Replace("payload: \"hello\"", "payload: \"token=abc\""), environment = new { peerPort = peer.Port.ToString() } });
        var runId = run.GetProperty("runId").GetString()!;
        var target = TestSupport.NewDirectory();
        var exported = await engine.CallAsync("run.report.export", new { runId, path = target, formats = new[] { "html", "json", "junit" } });
        // Maps each artifact's format to its path. Besides the three requested formats, export
        // also produces raw and device-frames files.
        var files = exported.GetProperty("artifacts").EnumerateArray().ToDictionary(x => x.GetProperty("format").GetString()!, x => x.GetProperty("path").GetString()!);
        Assert.All(new[] { "html", "json", "junit", "raw", "device-frames" }, format => Assert.True(File.Exists(files[format]), format));
        // The HTML path begins with the target folder joined with the run id.
        Assert.StartsWith(Path.Combine(target, runId), files["html"]);
        var html = await File.ReadAllTextAsync(files["html"]);
        Assert.Contains("wait_reply", html);
        // In the HTML, the key of the key=value pair stays visible and only the value inside the
        // table cell becomes three asterisks.
        Assert.Contains("<td>token=***</td>", html);
        var json = await File.ReadAllTextAsync(files["json"]);
        Assert.DoesNotContain("token=abc", json);
        // The run failed because the expectation is goodbye while the peer echoed token=abc. The
        // JSON report records that status under report.status.
        Assert.Equal("failed", JsonDocument.Parse(json).RootElement.GetProperty("report").GetProperty("status").GetString());
        Assert.Contains("<failure", await File.ReadAllTextAsync(files["junit"]));

        // Artifacts are looked up by their format name. The junit one comes back inline as base64,
        // and its test case is named stepId:action.
        var artifact = await engine.CallAsync("artifact.get", new { runId, artifactId = "junit" });
        Assert.True(artifact.GetProperty("inline").GetBoolean());
        Assert.Contains("wait_reply:message.wait", Encoding.UTF8.GetString(Convert.FromBase64String(artifact.GetProperty("base64").GetString()!)));
        Assert.Equal("ARTIFACT_NOT_FOUND", (await engine.CallFailsAsync("artifact.get", new { runId, artifactId = "nothing" })).Code);
    }

    [Fact]
    public async Task PolicyRefusesHostsOutsideTheAllowListAndPassesLoopback()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        using var peer = EchoPeer.Start();
        // A fresh engine starts with an empty allow list.
        Assert.Empty((await engine.CallAsync("automation.policy.get")).GetProperty("allowedHosts").EnumerateArray());
        // "localhost" is a name, not a loopback address, so it needs the allow list.
        var yaml = Echo("hello").Replace("peerHost: 127.0.0.1", "peerHost: localhost");
        var environment = new { peerPort = peer.Port.ToString() };
        var refused = await RunToEndAsync(engine, new { yaml, environment });
        Assert.Equal("failed", refused.GetProperty("status").GetString());
        // The refused host shows up as a failed run, with localhost named in the connect step's
        // error, not as a failed call.
        Assert.Contains("localhost", refused.GetProperty("steps")[0].GetProperty("error").GetString());

        var policy = await engine.CallAsync("automation.policy.update", new { allowedHosts = new[] { "localhost" }, maxMessagesPerSecond = 0 });
        // A maxMessagesPerSecond of 0 is stored as 1, which shows that update raises the rate to
        // at least one.
        Assert.Equal(1, policy.GetProperty("maxMessagesPerSecond").GetInt32());
        Assert.Equal("localhost", (await engine.CallAsync("automation.policy.get")).GetProperty("allowedHosts")[0].GetString());
        Assert.Equal("passed", (await RunToEndAsync(engine, new { yaml, environment })).GetProperty("status").GetString());
        Assert.Equal("passed", (await RunToEndAsync(engine, new { yaml = Echo("hello"), environment })).GetProperty("status").GetString());
        // allowedHosts must be an array; a bare string is refused as an invalid request.
        Assert.Equal("REQUEST_INVALID", (await engine.CallFailsAsync("automation.policy.update", new { allowedHosts = "localhost" })).Code);
    }

    [Fact]
    public async Task TemplatesAreListedAndEachValidates()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        var templates = (await engine.CallAsync("scenario.templates.list")).EnumerateArray().ToArray();
        // The template count is fixed at 24, so adding or removing a template means changing this
        // number.
        Assert.Equal(24, templates.Length);
        foreach (var id in templates.Select(x => x.GetProperty("id").GetString()))
        {
            var template = await engine.CallAsync("scenario.templates.get", new { templateId = id });
            var validation = await engine.CallAsync("scenario.validate", new { yaml = template.GetProperty("scenario").GetString() });
            // The message joins the template id and the validation result, so a failing template
            // is named.
            Assert.True(validation.GetProperty("valid").GetBoolean(), id + validation);
        }
        Assert.Equal("SCENARIO_TEMPLATE_NOT_FOUND", (await engine.CallFailsAsync("scenario.templates.get", new { templateId = "nope" })).Code);
    }

    [Fact]
    public async Task MessageWaitOnALiveSessionOutsideARun()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint for the
        // session definition.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var created = await engine.CallAsync("session.create", new
        {
            persist = false,
            definition = new { name = "Soldebex_wait", protocol = "TCP", transport = "TCP", host = "127.0.0.1", port = ((IPEndPoint)listener.LocalEndpoint).Port, autoReconnect = false }
        });
        var sessionId = created.GetProperty("session").GetProperty("id").GetString();
        // The accept is started before session.connect and awaited after it with a 5-second bound,
        // so the client obtained is the engine's own connection.
        var accept = listener.AcceptTcpClientAsync();
        await engine.CallAsync("session.connect", new { sessionId });
        using var client = await accept.WaitAsync(TimeSpan.FromSeconds(5));

        // With nothing received yet, an unfiltered wait of 200 ms ends with the timeout code.
        Assert.Equal("MESSAGE_WAIT_TIMEOUT", (await engine.CallFailsAsync("message.wait", new { sessionId, timeoutMs = 200 })).Code);
        // Not awaited, so the wait is already pending when data arrives. The match on payload.text
        // must skip ping and return only pong.
        var wait = engine.CallAsync("message.wait", new { sessionId, direction = "in", timeoutMs = 5000, match = new Dictionary<string, string> { ["payload.text"] = "pong" } });
        await Task.Delay(200);
        // The pauses write ping first and apart from pong, which gives the match a non-matching
        // message to pass over.
        await client.GetStream().WriteAsync("ping"u8.ToArray());
        await Task.Delay(100);
        await client.GetStream().WriteAsync("pong"u8.ToArray());
        var log = await wait.WaitAsync(TimeSpan.FromSeconds(5));
        // The result is the matched message log: payload holds the text and sessionId names the
        // session.
        Assert.Equal("pong", log.GetProperty("payload").GetString());
        Assert.Equal(sessionId, log.GetProperty("sessionId").GetString());
    }

    [Fact]
    public async Task RunWritesItsStepsToTheProgressAndEventFiles()
    {
        // The batch folder serves as the artifact root, and the progress and event files are
        // placed inside it.
        var batch = Directory.CreateDirectory(Path.Combine(TestSupport.NewDirectory(), "Soldebex_batch1")).FullName;
        var progress = Path.Combine(batch, "progress.json");
        var events = Path.Combine(batch, "events", "automation.jsonl");
        // The engine started below reads these variables, so they are set before StartEngineAsync
        // and cleared in finally to keep other tests unaffected.
        Environment.SetEnvironmentVariable("SOLDEBEX_ARTIFACT_ROOT", batch);
        Environment.SetEnvironmentVariable("SOLDEBEX_PROGRESS_FILE", progress);
        Environment.SetEnvironmentVariable("SOLDEBEX_EVENT_FILE", events);
        try
        {
            await using var engine = await TestSupport.StartEngineAsync();
            using var peer = EchoPeer.Start();
            var run = await RunToEndAsync(engine, new { yaml = Echo("hello"), environment = new { peerPort = peer.Port.ToString() } });
            Assert.Equal("passed", run.GetProperty("status").GetString());
            // With the artifact root set, automatic run reports go under a
            // dralalin-runtime-reports folder inside it.
            Assert.StartsWith(Path.Combine(batch, "dralalin-runtime-reports"), run.GetProperty("artifacts").GetProperty("html").GetString());

            // progress.json is a JSON array with one entry per step, including the finally step,
            // each with its action.
            var written = JsonDocument.Parse(await File.ReadAllTextAsync(progress)).RootElement.EnumerateArray().ToArray();
            Assert.Equal(["connect", "send_hello", "wait_reply", "disconnect"], written.Select(x => x.GetProperty("stepId").GetString()));
            Assert.All(written, x => Assert.Equal("passed", x.GetProperty("status").GetString()));
            Assert.Equal("message.send", written[1].GetProperty("action").GetString());

            var lines = (await File.ReadAllLinesAsync(events)).Select(x => JsonDocument.Parse(x).RootElement).ToArray();
            // Each line is one JSON event. The count of eight is fixed here, and wait_reply
            // contributes exactly a started and a completed event.
            Assert.Equal(8, lines.Length);
            Assert.Equal(["run.step.started", "run.step.completed"], lines.Where(x => x.GetProperty("stepId").GetString() == "wait_reply").Select(x => x.GetProperty("event").GetString()));
            // Every event line carries the run id of this run, and the last line has status
            // passed.
            Assert.All(lines, x => Assert.Equal(run.GetProperty("runId").GetString(), x.GetProperty("runId").GetString()));
            Assert.Equal("passed", lines[^1].GetProperty("status").GetString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("SOLDEBEX_ARTIFACT_ROOT", null);
            Environment.SetEnvironmentVariable("SOLDEBEX_PROGRESS_FILE", null);
            Environment.SetEnvironmentVariable("SOLDEBEX_EVENT_FILE", null);
        }
    }

    /// <summary>
    /// scenario.run returns a runId without waiting for the run to finish, so the outcome is read
    /// by polling.
    /// </summary>
    private static async Task<JsonElement> RunToEndAsync(SessionEngine engine, object parameters)
    {
        var started = await engine.CallAsync("scenario.run", parameters);
        return await WaitForEndAsync(engine, started.GetProperty("runId").GetString()!);
    }

    /// <summary>
    /// Polls run.get every 50 ms for up to 10 seconds and returns the first record that has ended.
    /// </summary>
    private static async Task<JsonElement> WaitForEndAsync(SessionEngine engine, string runId)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            var run = await engine.CallAsync("run.get", new { runId });
            // The or-pattern binds tighter than &&, so the condition reads: status is terminal and
            // finishedAt is present. A terminal status without finishedAt keeps polling.
            if (run.GetProperty("status").GetString() is "passed" or "failed" or "cancelled" && run.TryGetProperty("finishedAt", out _)) return run;
            // Past the deadline, the assertion fails and shows the last run record.
            Assert.True(DateTime.UtcNow < deadline, "run did not end: " + run);
            await Task.Delay(50);
        }
    }

    /// <summary>A loopback TCP peer that sends back what it receives.</summary>
    private sealed class EchoPeer : IDisposable
    {
        /// <summary>
        /// Bound to port 0, so the system picks the port and Port reads the real one once Start has
        /// run.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource _stop = new();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static EchoPeer Start()
        {
            var peer = new EchoPeer();
            // Listening starts before Start returns, so Port is valid and connections queue before
            // the accept loop reaches them.
            peer._listener.Start();
            // The accept loop runs without being awaited; Dispose ends it through _stop.
            _ = peer.AcceptAsync();
            return peer;
        }

        /// <summary>
        /// Accepts clients until _stop is cancelled. Each client gets its own task that writes
        /// every chunk it reads back unchanged, until the client closes or the token is cancelled.
        /// The swallowed exceptions are the ones cancellation and closed sockets raise when the
        /// peer is disposed.
        /// </summary>
        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                    _ = Task.Run(async () =>
                    {
                        // Disposes the client when its echo loop ends for any reason.
                        using var connection = client;
                        var stream = connection.GetStream();
                        // A single read returns at most 4096 bytes and the same count is written
                        // back, so a longer message is echoed in several writes.
                        var buffer = new byte[4096];
                        try { int read; while ((read = await stream.ReadAsync(buffer, _stop.Token)) > 0) await stream.WriteAsync(buffer.AsMemory(0, read), _stop.Token); }
                        catch (Exception) { }
                    });
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Cancelling first ends the pending accept and reads; Stop then closes the listening
        /// socket.
        /// </summary>
        public void Dispose() { _stop.Cancel(); _listener.Stop(); }
    }
}
