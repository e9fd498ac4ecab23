/*
 * Drives the device.agent.* and device.contract.validate calls through the engine, checking each
 * command's reply and the evidence pack it leaves on disk. WriteContract writes a capture contract
 * with one stage per operation, s-<operation>. AgentFlow prepares an agent with that contract, the
 * shared RunContext and its own evidence root, then sends each command with matching requestId and
 * stageId. Several tests stop one engine and start another on the same data folder to check that
 * agents, commit recovery and pack integrity survive a restart. AssertPackHoldsAsync checks
 * command-log.jsonl and runs DeviceEvidencePackWriter.VerifyIntegrityAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DRALALIN.Automation;
using DRALALIN.Engine;
using MQTTnet;
using MQTTnet.Server;

namespace DRALALIN.Tests;

public sealed class DeviceAgentTests
{
    private const string ScenarioId = "Soldebex_agent_flow";
    /// <summary>
    /// The order in which the MQTT test sends every command; AssertPackHoldsAsync compares the
    /// command log against this order.
    /// </summary>
    private static readonly string[] Operations =
        ["prepare", "connect", "publish", "waitDownlink", "forceClose", "awaitReconnect", "publishAgain", "pause", "resume", "replay", "get", "cleanup"];

    /// <summary>
    /// Serialised into every prepare request. batchId and scenarioId form the first two folder
    /// levels of PackDirectory, and commandId and correlationId are the values the waitDownlink
    /// matchers expect.
    /// </summary>
    private static readonly object RunContext = new
    {
        batchId = "Soldebex_batch_1",
        scenarioId = ScenarioId,
        productId = "Soldebex_product",
        deviceKey = "Soldebex_device_1",
        clientId = "Soldebex_client_1",
        revision = "r1",
        digest = "d1",
        messageId = "m-1",
        correlationId = "corr-1",
        commandId = "cmd-1"
    };

    [Fact]
    public async Task ContractValidateAcceptsAValidContractAndListsTheFaultsOfABadOne()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        var valid = WriteContract(Operations);
        var result = await engine.CallAsync("device.contract.validate", new { path = valid });
        Assert.True(result.GetProperty("valid").GetBoolean());
        // The reported sha256 is the lowercase hex SHA-256 of the contract file's bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(valid))).ToLowerInvariant(), result.GetProperty("sha256").GetString());

        // bad.json has three faults: an unsupported command, the featureId F-1 on both stages, and
        // a budgetMs on stage b that is reported.
        var invalid = Path.Combine(TestSupport.NewDirectory(), "bad.json");
        File.WriteAllText(invalid, """
            {"captureContractVersion":"1.0","evidenceContractVersion":"3.0","scenarioId":"Soldebex_x","stages":[
              {"stageId":"a","command":"teleport","station":"S1","phase":"P1","budgetMs":1000,"featureIds":["F-1"]},
              {"stageId":"b","command":"connect","station":"S1","phase":"P1","budgetMs":50,"featureIds":["F-1"]}]}
            """);
        // A bad contract does not fail the call; valid is false and every fault is listed in
        // errors.
        var refused = await engine.CallAsync("device.contract.validate", new { path = invalid });
        Assert.False(refused.GetProperty("valid").GetBoolean());
        var errors = refused.GetProperty("errors").EnumerateArray().Select(item => item.GetString()!).ToList();
        Assert.Contains(errors, error => error.Contains("Unsupported stage command: teleport"));
        Assert.Contains(errors, error => error.Contains("Duplicate featureId") && error.Contains("F-1"));
        Assert.Contains(errors, error => error.Contains("budgetMs for stage b"));
    }

    [Fact]
    public async Task MqttAgentRunsEveryCommandAndLeavesAWholeEvidencePack()
    {
        var port = TestSupport.FreeTcpPort();
        // The broker listens on a free port. The peer client counts uplinks on sim/up and
        // publishes the downlink on sim/down.
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        try
        {
            var uplinks = 0;
            using var peer = new MqttClientFactory().CreateMqttClient();
            // Incremented with Interlocked because the handler runs on the client's threads while
            // the test reads the count.
            peer.ApplicationMessageReceivedAsync += _ => { Interlocked.Increment(ref uplinks); return Task.CompletedTask; };
            await peer.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).WithClientId("Soldebex_peer").Build());
            await peer.SubscribeAsync("sim/up");

            await using var engine = await TestSupport.StartEngineAsync();
            var flow = new AgentFlow(engine, WriteContract(Operations));
            // The session subscribes to sim/down, the topic on which the peer later publishes the
            // downlink.
            var agentId = await flow.PrepareAsync(new
            {
                protocol = "MQTT",
                host = "127.0.0.1",
                port,
                autoReconnect = true,
                reconnectIntervalMs = 200,
                subscriptions = new[] { new { topic = "sim/down", qos = 1, active = true } }
            });
            await flow.RunAsync("connect");
            await flow.RunAsync("publish", new { route = "sim/up", payload = """{"v":42}""", qos = 1 });
            // The matcher reads commandId from the JSON payload and expects cmd-1 from RunContext.
            // The peer publishes after RunAsync's 200 ms pause, so the wait is already pending.
            await flow.RunAsync("waitDownlink", new
            {
                route = "sim/down",
                matchers = new[] { new { selector = "payload.json:$.commandId", @operator = "equals", expected = "cmd-1" } }
            }, async () =>
            {
                await peer.PublishAsync(new MqttApplicationMessageBuilder().WithTopic("sim/down").WithPayload("""{"commandId":"cmd-1"}""").Build());
            });
            await flow.RunAsync("forceClose");
            await flow.RunAsync("awaitReconnect");
            await flow.RunAsync("publishAgain");
            await flow.RunAsync("pause");
            await flow.RunAsync("resume");
            await flow.RunAsync("replay");
            var get = await flow.RunAsync("get");
            // After pause and resume, get reports the session as connected.
            Assert.Equal("CONNECTED", get.GetProperty("output").GetProperty("state").GetString());
            await flow.RunAsync("cleanup");

            // Delivery to the peer is asynchronous, so the test polls for up to 5 seconds until at
            // least three uplinks have reached sim/up.
            await WaitUntilAsync(() => Volatile.Read(ref uplinks) >= 3);
            // Every operation must appear in the log in order with SUCCESS, and the pack must pass
            // its integrity check.
            await flow.AssertPackHoldsAsync(agentId, Operations);
        }
        finally
        {
            // The using scopes inside try dispose the engine and peer first; finally then stops
            // the broker even after a failed assertion.
            await broker.StopAsync();
        }
    }

    [Fact]
    public async Task TcpAgentSendsAChunkedPublishAndReconnects()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var received = new MemoryStream();
        // Holds the latest accepted client, so the downlink is written to the connection the agent
        // currently uses.
        TcpClient? current = null;
        // The 60-second cancellation bounds the accept loop if the test never reaches stop.Cancel.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var accepting = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop.Token);
                // Volatile makes the accept task's write visible to the test thread that reads
                // current for the downlink.
                Volatile.Write(ref current, client);
                _ = Task.Run(async () =>
                {
                    var buffer = new byte[1024];
                    try
                    {
                        int read;
                        // Every connection appends to one shared stream under the same lock, so
                        // bytes from before and after the reconnect accumulate in one place.
                        while ((read = await client.GetStream().ReadAsync(buffer, stop.Token)) > 0)
                            lock (received) received.Write(buffer, 0, read);
                    }
                    catch (Exception) { }
                });
            }
        });

        await using var engine = await TestSupport.StartEngineAsync();
        var flow = new AgentFlow(engine, WriteContract(Operations));
        var agentId = await flow.PrepareAsync(new { protocol = "TCP", host = "127.0.0.1", port, autoReconnect = false });
        await flow.RunAsync("connect");
        var publish = await flow.RunAsync("publish", new { route = "", chunks = new[] { "AB", "CDE" }, intervalMs = 20 });
        // Two chunks give two receipts in the publish output.
        Assert.Equal(2, publish.GetProperty("output").GetProperty("receipts").GetArrayLength());
        await flow.RunAsync("waitDownlink", new
        {
            route = $"127.0.0.1:{port}",
            matchers = new[] { new { selector = "payload.json:$.correlationId", @operator = "equals", expected = "corr-1" } }
        }, async () =>
        {
            await Volatile.Read(ref current)!.GetStream().WriteAsync("""{"correlationId":"corr-1"}"""u8.ToArray());
        });
        await flow.RunAsync("forceClose");
        await flow.RunAsync("awaitReconnect");
        await flow.RunAsync("publishAgain");
        await flow.RunAsync("cleanup");

        // The peer must receive ABCDE twice: once from publish and once more after the reconnect.
        await WaitUntilAsync(() => { lock (received) return Encoding.UTF8.GetString(received.ToArray()) == "ABCDEABCDE"; });
        // This flow skips pause, resume, replay and get, so the log must hold only the commands
        // sent.
        await flow.AssertPackHoldsAsync(agentId, ["prepare", "connect", "publish", "waitDownlink", "forceClose", "awaitReconnect", "publishAgain", "cleanup"]);
        stop.Cancel();
        listener.Stop();
        // Waits at most one second for the accept loop to end after cancellation.
        await Task.WhenAny(accepting, Task.Delay(1000));
    }

    [Fact]
    public async Task RequestsThatBreakTheContractAreRefusedWithTheirCode()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        var port = TestSupport.FreeTcpPort();
        var flow = new AgentFlow(engine, WriteContract(Operations));

        // A plaintext password without an environment reference: prepare fails and is recorded.
        var plaintext = await flow.PrepareEnvelopeAsync(new { protocol = "MQTT", host = "127.0.0.1", port, password = "hunter2" }, "r-plaintext");
        // PrepareEnvelopeAsync skips the SUCCESS check, so this FAILED envelope can be inspected;
        // the failed prepare still has an agent id and a pack.
        Assert.Equal("FAILED", plaintext.GetProperty("status").GetString());
        Assert.Equal("PLAINTEXT_CREDENTIAL_FORBIDDEN", plaintext.GetProperty("errorCode").GetString());
        var failedAgent = plaintext.GetProperty("agentId").GetString()!;
        Assert.Contains("PLAINTEXT_CREDENTIAL_FORBIDDEN", await File.ReadAllTextAsync(Path.Combine(flow.PackDirectory(failedAgent), "command-log.jsonl")));
        // Reads every file in the pack and joins the text, so the password must appear in none of
        // them.
        Assert.DoesNotContain("hunter2", string.Concat(Directory.GetFiles(flow.PackDirectory(failedAgent), "*", SearchOption.AllDirectories).Select(File.ReadAllText)));

        var agentId = await flow.PrepareAsync(new { protocol = "TCP", host = "127.0.0.1", port, autoReconnect = false });
        // A stage assigned to another command is refused before anything runs.
        var mismatch = await engine.CallFailsAsync("device.agent.connect", new { agentId, requestId = "r-x", stageId = "s-publish" });
        // s-publish is assigned to the publish command, so using it for connect fails the call
        // itself, with no envelope.
        Assert.Equal("CAPTURE_STAGE_COMMAND_MISMATCH", mismatch.Code);
        // A command the agent's state does not allow is refused and recorded.
        var early = await engine.CallAsync("device.agent.publish", new { agentId, requestId = "r-early", stageId = "s-publish", route = "", payload = "x" });
        // Publishing before connect is refused differently: the call returns a FAILED envelope,
        // and the request is logged in the pack.
        Assert.Equal("FAILED", early.GetProperty("status").GetString());
        Assert.Equal("AGENT_STATE_INVALID", early.GetProperty("errorCode").GetString());
        Assert.Contains("r-early", await File.ReadAllTextAsync(Path.Combine(flow.PackDirectory(agentId), "command-log.jsonl")));
        // After both refusals, the pack still verifies with no integrity errors.
        Assert.Empty(await DeviceEvidencePackWriter.VerifyIntegrityAsync(flow.PackDirectory(agentId), CancellationToken.None));
    }

    [Fact]
    public async Task AnInterruptedCommitIsRolledBackAndTheAgentGoesOnAfterARestart()
    {
        var data = TestSupport.NewDirectory();
        var contract = WriteContract(Operations);
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var definition = new { protocol = "TCP", host = "127.0.0.1", port = ((IPEndPoint)listener.LocalEndpoint).Port, autoReconnect = false };
        string agentId;
        AgentFlow flow;
        // Both engines share the data folder, so the second engine finds what the first persisted.
        await using (var first = await TestSupport.StartEngineAsync(data))
        {
            flow = new AgentFlow(first, contract);
            agentId = await flow.PrepareAsync(definition);
        }
        // The runtime died in the middle of a connect: its commit had begun and written a
        // diagnostic, and the commit lock went with the process.
        var context = JsonSerializer.Deserialize<DeviceRunContext>(JsonSerializer.Serialize(RunContext), DRALALINJson.Options)!;
        var contractSha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(contract))).ToLowerInvariant();
        // The run context is round-tripped through JSON with the engine's options to get the typed
        // DeviceRunContext. A writer opened on the same evidence root, agent and contract hash
        // begins a connect commit with requestId r-connect and writes a diagnostic under it.
        var dying = new DeviceEvidencePackWriter(flow.EvidenceRoot, agentId, context, context.ComputeSha256(), contract, contractSha, new System.Text.Json.Nodes.JsonObject());
        var commit = await dying.BeginCommitAsync("connect", "r-connect", "00", CancellationToken.None);
        await dying.WriteDiagnosticAsync("half-written", new { }, CancellationToken.None);
        commit.ReleaseForRecovery();

        await using var second = await TestSupport.StartEngineAsync(data);
        // The same prepare sent again finds the persisted agent instead of making a second one.
        Assert.Equal(agentId, (await second.CallAsync("device.agent.prepare", flow.PrepareRequest(definition))).GetProperty("agentId").GetString());
        // The connect reuses requestId r-connect from the interrupted commit and must still
        // succeed.
        var connect = await second.CallAsync("device.agent.connect", new { agentId, requestId = "r-connect", stageId = "s-connect" });
        Assert.True(connect.GetProperty("status").GetString() == "SUCCESS", connect.GetRawText());
        // The listener must receive a real connection, which shows the command ran after recovery.
        using var accepted = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
        // Exactly one diagnostic reference names the commit-recovery archive. It keeps the
        // interrupted request id and the diagnostic written during it.
        var archive = connect.GetProperty("diagnosticRefs").EnumerateArray().Select(item => item.GetString()!).Single(item => item.Contains("commit-recovery"));
        var recovered = await File.ReadAllTextAsync(Path.Combine(flow.PackDirectory(agentId), archive));
        Assert.Contains("r-connect", recovered);
        Assert.Contains("half-written", recovered);
        // The interrupted commit left no log line of its own, so the log holds only prepare and
        // connect, both SUCCESS.
        await flow.AssertPackHoldsAsync(agentId, ["prepare", "connect"]);
    }

    [Fact]
    public async Task AnMqttAgentWhoseIdentityTheRedactorMasksIsRecoveredWithItAndNoPasswordIsStored()
    {
        var port = TestSupport.FreeTcpPort();
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        // The password reaches the agent only through this environment variable, which the prepare
        // request names.
        Environment.SetEnvironmentVariable("SOLDEBEX_TEST_AGENT_PASSWORD", "Soldebex-secret-pw");
        try
        {
            var data = TestSupport.NewDirectory();
            string agentId;
            AgentFlow flow;
            await using (var first = await TestSupport.StartEngineAsync(data))
            {
                flow = new AgentFlow(first, WriteContract(Operations));
                // Built as a JSON node so runContext.clientId can be replaced and
                // passwordEnvironmentVariable added, neither of which PrepareRequest's object can
                // carry.
                var request = JsonSerializer.SerializeToNode(flow.PrepareRequest(new
                {
                    protocol = "MQTT", host = "127.0.0.1", port, username = "u",
                    subscriptions = new[] { new { topic = "dev/13912345678/down", qos = 1, active = true } }
                }))!.AsObject();
                // The client id is also part of the subscription topic and the publish route.
                request["runContext"]!["clientId"] = "13912345678";
                request["passwordEnvironmentVariable"] = "SOLDEBEX_TEST_AGENT_PASSWORD";
                agentId = (await first.CallAsync("device.agent.prepare", request)).GetProperty("agentId").GetString()!;
                Assert.Equal("SUCCESS", (await first.CallAsync("device.agent.connect", new { agentId, requestId = "r-connect", stageId = "s-connect" })).GetProperty("status").GetString());
                // A snake_case secret key in a payload is masked in the pack.
                Assert.Equal("SUCCESS", (await first.CallAsync("device.agent.publish", new { agentId, requestId = "r-publish", stageId = "s-publish", route = "dev/13912345678/up", payload = """{"auth_code":"A1B2C3D4"}""", qos = 1 })).GetProperty("status").GetString());
            }

            await using var second = await TestSupport.StartEngineAsync(data);
            var get = await second.CallAsync("device.agent.get", new { agentId, requestId = "r-get", stageId = "s-get" });
            Assert.True(get.GetProperty("status").GetString() == "SUCCESS", get.GetRawText());
            var output = get.GetProperty("output");
            Assert.Equal("CONNECTED", output.GetProperty("state").GetString());
            // After the restart, get reports the real client id and topic, so the restored session
            // holds the identity the first engine used.
            Assert.Equal("13912345678", output.GetProperty("session").GetProperty("clientId").GetString());
            Assert.Contains("dev/13912345678/down", output.GetProperty("session").GetRawText());
            // Checks every file in the pack: neither the password nor the auth_code value may
            // appear.
            foreach (var file in Directory.GetFiles(flow.PackDirectory(agentId), "*", SearchOption.AllDirectories))
            {
                var text = await File.ReadAllTextAsync(file);
                Assert.DoesNotContain("Soldebex-secret-pw", text);
                Assert.DoesNotContain("A1B2C3D4", text);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("SOLDEBEX_TEST_AGENT_PASSWORD", null);
            await broker.StopAsync();
        }
    }

    [Fact]
    public async Task AnAgentDisconnectedBeforeARestartReconnectsAfterIt()
    {
        var data = TestSupport.NewDirectory();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string agentId;
        await using (var first = await TestSupport.StartEngineAsync(data))
        {
            var flow = new AgentFlow(first, WriteContract(Operations));
            agentId = await flow.PrepareAsync(new { protocol = "TCP", host = "127.0.0.1", port = ((IPEndPoint)listener.LocalEndpoint).Port, autoReconnect = false });
            await flow.RunAsync("connect");
            // The first engine ends with the agent disconnected by forceClose.
            await flow.RunAsync("forceClose");
        }

        // The fresh host's restored connection is its first, generation 1.
        await using var second = await TestSupport.StartEngineAsync(data);
        // awaitReconnect is the only command sent to the second engine, and it must bring the
        // agent back to CONNECTED.
        var reconnect = await second.CallAsync("device.agent.awaitReconnect", new { agentId, requestId = "r-awaitReconnect", stageId = "s-awaitReconnect" });
        Assert.True(reconnect.GetProperty("status").GetString() == "SUCCESS", reconnect.GetRawText());
        Assert.Equal("CONNECTED", reconnect.GetProperty("output").GetProperty("state").GetString());
    }

    [Fact]
    public async Task AnAlteredEvidencePackBlocksRecovery()
    {
        var data = TestSupport.NewDirectory();
        string agentId;
        AgentFlow flow;
        await using (var first = await TestSupport.StartEngineAsync(data))
        {
            flow = new AgentFlow(first, WriteContract(Operations));
            agentId = await flow.PrepareAsync(new { protocol = "TCP", host = "127.0.0.1", port = TestSupport.FreeTcpPort(), autoReconnect = false });
        }
        // Prepare is the only command, so Single holds: the commands folder has exactly one file.
        var prepare = Directory.GetFiles(Path.Combine(flow.PackDirectory(agentId), "commands")).Single();
        // Rewrites the recorded status of that command file, so its content no longer matches the
        // pack's records.
        await File.WriteAllTextAsync(prepare, (await File.ReadAllTextAsync(prepare)).Replace("SUCCESS", "FAILED"));

        await using var second = await TestSupport.StartEngineAsync(data);
        // The restarted engine refuses the agent outright, and the error names the altered file
        // 0001-prepare.json.
        var refused = await second.CallFailsAsync("device.agent.get", new { agentId, requestId = "r-get", stageId = "s-get" });
        Assert.Equal("ARTIFACT_INTEGRITY_FAILURE", refused.Code);
        Assert.Contains("0001-prepare.json", refused.Message);
    }

    private static string WriteContract(IEnumerable<string> operations)
    {
        // Each operation gets stage s-<operation>, the same string RunAsync sends, and its own
        // feature F-<operation>, so featureIds stay unique. prepare gets a 600000 ms budget and
        // every other stage 10000 ms.
        var path = Path.Combine(TestSupport.NewDirectory(), "capture-contract.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            captureContractVersion = "1.0",
            evidenceContractVersion = "3.0",
            scenarioId = ScenarioId,
            stages = operations.Select(operation => new
            {
                stageId = "s-" + operation,
                command = operation,
                station = "S1",
                phase = "P1",
                budgetMs = operation == "prepare" ? 600_000 : 10_000,
                featureIds = new[] { "F-" + operation }
            })
        }));
        return path;
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls every 20 ms and fails after 5 seconds. The condition is checked before the
        // deadline, so one that is already true returns at once.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met within 5 s");
            await Task.Delay(20);
        }
    }

    /// <summary>Sends the agent requests as a user writes them by hand.</summary>
    private sealed class AgentFlow(SessionEngine engine, string contractPath)
    {
        /// <summary>
        /// Each flow has its own evidence root, so packs from different flows never share a folder.
        /// </summary>
        public string EvidenceRoot { get; } = TestSupport.NewDirectory();
        /// <summary>
        /// Set only by PrepareAsync and read by RunAsync; PrepareEnvelopeAsync leaves it untouched.
        /// </summary>
        private string? _agentId;

        /// <summary>
        /// requestId defaults to r-prepare. Sending the same request again after a restart returns
        /// the persisted agent instead of a new one.
        /// </summary>
        public object PrepareRequest(object sessionDefinition, string requestId = "r-prepare") => new
        {
            requestId,
            stageId = "s-prepare",
            runContext = RunContext,
            captureContractPath = contractPath,
            sessionDefinition,
            evidenceRoot = EvidenceRoot
        };

        public async Task<JsonElement> PrepareEnvelopeAsync(object sessionDefinition, string requestId = "r-prepare")
            => await engine.CallAsync("device.agent.prepare", PrepareRequest(sessionDefinition, requestId));

        public async Task<string> PrepareAsync(object sessionDefinition)
        {
            var envelope = await PrepareEnvelopeAsync(sessionDefinition);
            Assert.True(envelope.GetProperty("status").GetString() == "SUCCESS", envelope.GetRawText());
            // The assignment stores the id for RunAsync and also returns it.
            return _agentId = envelope.GetProperty("agentId").GetString()!;
        }

        /// <summary>
        /// requestId and stageId both come from the operation name, so stage and command always
        /// match the contract. whileRunning runs 200 ms after the call starts, so the command is
        /// already waiting; the reply is bounded at 15 seconds and must be SUCCESS.
        /// </summary>
        public async Task<JsonElement> RunAsync(string operation, object? extra = null, Func<Task>? whileRunning = null)
        {
            var request = JsonSerializer.SerializeToNode(new { agentId = _agentId, requestId = "r-" + operation, stageId = "s-" + operation })!.AsObject();
            if (extra is not null)
                foreach (var pair in JsonSerializer.SerializeToNode(extra)!.AsObject().ToList())
                    request[pair.Key] = pair.Value?.DeepClone();
            var call = engine.CallAsync("device.agent." + operation, request);
            if (whileRunning is not null)
            {
                await Task.Delay(200);
                await whileRunning();
            }
            var envelope = await call.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.True(envelope.GetProperty("status").GetString() == "SUCCESS", envelope.GetRawText());
            return envelope;
        }

        /// <summary>
        /// The pack folder is evidence root, then batchId, then scenarioId from RunContext, then
        /// the agent id.
        /// </summary>
        public string PackDirectory(string agentId) => Path.Combine(EvidenceRoot, "Soldebex_batch_1", ScenarioId, agentId);

        public async Task AssertPackHoldsAsync(string agentId, IEnumerable<string> operations)
        {
            var directory = PackDirectory(agentId);
            var logged = (await File.ReadAllLinesAsync(Path.Combine(directory, "command-log.jsonl")))
                .Select(line => JsonDocument.Parse(line).RootElement)
                .Select(line => (line.GetProperty("operation").GetString(), line.GetProperty("status").GetString()))
                .ToList();
            // The log must list exactly these operations in this order, each with SUCCESS, and no
            // other entries.
            Assert.Equal(operations.Select(operation => ((string?)operation, (string?)"SUCCESS")), logged);
            Assert.Empty(await DeviceEvidencePackWriter.VerifyIntegrityAsync(directory, CancellationToken.None));
        }
    }
}
