using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DRALALIN.Engine;
using MQTTnet;
using MQTTnet.Server;

namespace DRALALIN.Tests;

public sealed class EngineCoreTests
{
    /// <summary>
    /// Wait is the one time limit behind every helper: accepts, exact reads, JSON reads, log polls
    /// and WaitUntilAsync all give up after it. A hung engine therefore fails a test in about five
    /// seconds instead of blocking the run.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Stores a session and groups, edits, duplicates and deletes them, then restarts over the same
    /// directory. The test checks that only the final state survives, and that the password is
    /// absent from the database files yet still sent as a bearer token.
    /// </summary>
    [Fact]
    public async Task SessionsAndGroupsSurviveARestartWithTheirEncryptedPassword()
    {
        // The same directory goes to both engine starts, which is what lets the second start read
        // what the first one wrote.
        var directory = TestSupport.NewDirectory();
        using var http = new HttpPeer();
        // Both ids are declared outside the first block, so the second engine can look them up
        // after the first one has been disposed.
        string sessionId, groupId;
        await using (var engine = await TestSupport.StartEngineAsync(directory))
        {
            var created = await engine.CallAsync("session.create", new
            {
                definition = new { name = "device http", protocol = "HTTP", host = "127.0.0.1", port = http.Port, password = "s3cret-token" }
            });
            sessionId = created.GetProperty("session").GetProperty("id").GetString()!;
            var group = await engine.CallAsync("session.group.create", new { name = "Line A" });
            groupId = group.GetProperty("id").GetString()!;
            await engine.CallAsync("session.group.update", new { groupId, name = "Line B" });
            await engine.CallAsync("session.group.assign", new { sessionId, groupId });
            await engine.CallAsync("session.setPinned", new { sessionId, pinned = true });

            // getDefinition must leave out the password. The edited copy sent to session.update
            // therefore has no password field, and the Authorization check at the end shows the
            // stored password survives an update that omits it.
            var definition = await engine.CallAsync("session.getDefinition", new { sessionId });
            Assert.False(definition.TryGetProperty("password", out _));
            // The definition is round-tripped through a dictionary so that only the name changes.
            // Every other field goes back exactly as the engine returned it.
            var edited = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(definition.GetRawText())!;
            edited["name"] = JsonSerializer.SerializeToElement("device http 2");
            await engine.CallAsync("session.update", new { definition = edited });

            // The duplicate and the Temp group are deleted before the restart. After the restart
            // exactly one session and no Temp group must exist, so deletions have to be persisted
            // as well as creations.
            var copy = await engine.CallAsync("session.duplicate", new { sessionId });
            var copyId = copy.GetProperty("session").GetProperty("id").GetString()!;
            var doomed = await engine.CallAsync("session.group.create", new { name = "Temp" });
            await engine.CallAsync("session.group.delete", new { groupId = doomed.GetProperty("id").GetString() });
            await engine.CallAsync("session.delete", new { sessionId = copyId });
        }

        // The trailing wildcard matches every file that shares the database prefix, not just one
        // file. Each file is read as raw bytes decoded as UTF-8, so the plain password must not
        // appear anywhere in them.
        foreach (var file in Directory.GetFiles(directory, "dralalin.db*"))
        {
            Assert.DoesNotContain("s3cret-token", Encoding.UTF8.GetString(await File.ReadAllBytesAsync(file)));
        }

        await using (var engine = await TestSupport.StartEngineAsync(directory))
        {
            var sessions = await engine.CallAsync("session.list");
            // Assert.Single both proves that the deleted duplicate stayed gone and returns the one
            // remaining session.
            var session = Assert.Single(sessions.EnumerateArray());
            Assert.Equal("device http 2", session.GetProperty("name").GetString());
            // The stored group id and the name Line B together show that both the assignment and
            // the later rename were written.
            Assert.Equal(groupId, session.GetProperty("groupId").GetString());
            Assert.Equal("Line B", session.GetProperty("groupName").GetString());
            Assert.True(session.GetProperty("pinned").GetBoolean());
            var groups = await engine.CallAsync("session.group.list");
            Assert.DoesNotContain(groups.EnumerateArray(), group => group.GetProperty("name").GetString() == "Temp");

            // The connect and the request run on the restarted engine. The header captured by
            // HttpPeer therefore proves that the password came back from storage in usable form.
            await engine.CallAsync("session.connect", new { sessionId });
            var response = await engine.CallAsync("http.request", new { sessionId, method = "GET", path = "/whoami" });
            Assert.Equal(200, response.GetProperty("statusCode").GetInt32());
            Assert.Equal("Bearer s3cret-token", http.LastAuthorization);
        }
    }

    [Fact]
    public async Task TcpSessionSendsTextHexAndChunksAndReceivesTheReply()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // Port 0 lets the operating system pick a free port, and the chosen port is read back from
        // LocalEndpoint before the session is created.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var sessionId = await CreateAsync(engine, "TCP", port);
        // Connect is called before AcceptTcpClientAsync. The engine's connection waits in the
        // listener backlog until it is accepted, and WaitAsync(Wait) bounds that accept.
        await engine.CallAsync("session.connect", new { sessionId });
        using var peer = await listener.AcceptTcpClientAsync().WaitAsync(Wait);
        var stream = peer.GetStream();

        await engine.CallAsync("message.send", new { sessionId, payload = "hello", format = "Text" });
        Assert.Equal("hello", Encoding.ASCII.GetString(await ReadAsync(stream, 5)));
        // Hex input with spaces turns "01 02 ff" into three bytes, 1, 2 and 255.
        await engine.CallAsync("message.send", new { sessionId, payload = "01 02 ff", format = "Hex" });
        Assert.Equal(new byte[] { 1, 2, 0xff }, await ReadAsync(stream, 3));
        // The chunks "ab" and "cd" are sent 10 ms apart, and ReadExactlyAsync joins them into four
        // bytes however TCP happens to split them.
        await engine.CallAsync("tcp.sendChunks", new { sessionId, chunks = new[] { "ab", "cd" }, intervalMs = 10 });
        Assert.Equal("abcd", Encoding.ASCII.GetString(await ReadAsync(stream, 4)));

        // The peer writes back, and WaitForLogAsync polls until the engine has logged an inbound
        // entry.
        await stream.WriteAsync(Encoding.ASCII.GetBytes("pong"));
        var inbound = await WaitForLogAsync(engine, sessionId, log => log.GetProperty("direction").GetString() == "in");
        Assert.Equal("pong", inbound.GetProperty("payload").GetString());
        // Replies carry the peer under the same name as the frames sent to it.
        Assert.Equal($"127.0.0.1:{port}", inbound.GetProperty("endpoint").GetString());

        // "0g" holds a non-hex digit, so the send is refused. The session stays connected for the
        // disconnect that follows.
        Assert.Equal("HEX_INVALID", (await engine.CallFailsAsync("message.send", new { sessionId, payload = "0g", format = "Hex" })).Code);
        var state = await engine.CallAsync("session.disconnect", new { sessionId });
        Assert.Equal("disconnected", state.GetProperty("state").GetString());
    }

    [Fact]
    public async Task UdpSessionSendsToItsTargetAndReceivesFromIt()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The probe binds and then releases a port, so the session can bind that port as its own
        // local port.
        var localPort = FreeUdpPort();
        // Port 9 is only the value CreateAsync requires. The datagram reaching the peer shows that
        // the session sends to udpTargetAddress and udpTargetPort.
        var sessionId = await CreateAsync(engine, "UDP", 9, new { udpTargetAddress = "127.0.0.1", udpTargetPort = ((IPEndPoint)peer.Client.LocalEndPoint!).Port, udpLocalPort = localPort });
        await engine.CallAsync("session.connect", new { sessionId });
        await engine.CallAsync("message.send", new { sessionId, payload = "ping" });
        // RemoteEndPoint is the session's bound socket, so replying to it gives the engine a
        // datagram it must log as inbound.
        var received = await peer.ReceiveAsync().WaitAsync(Wait);
        Assert.Equal("ping", Encoding.ASCII.GetString(received.Buffer));
        await peer.SendAsync(Encoding.ASCII.GetBytes("pong"), received.RemoteEndPoint);
        var inbound = await WaitForLogAsync(engine, sessionId, log => log.GetProperty("direction").GetString() == "in");
        Assert.Equal("pong", inbound.GetProperty("payload").GetString());
    }

    [Fact]
    public async Task MqttSessionSubscribesPublishesConfirmsAndReconnects()
    {
        var port = TestSupport.FreeTcpPort();
        // An in-process broker on a free port lets the test inject messages and observe publishes
        // without any outside service.
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        await using var engine = await TestSupport.StartEngineAsync();
        // reconnectIntervalMs of 100 keeps the reconnect after forceClose well inside the
        // five-second Wait.
        var sessionId = await CreateAsync(engine, "MQTT", port, new { clientId = "dev-1", reconnectIntervalMs = 100 });
        var connected = await engine.CallAsync("session.connect", new { sessionId });
        Assert.Equal("connected", connected.GetProperty("state").GetString());
        // "+" matches exactly one topic level, so lab/dev-1/down and later lab/dev-2/down both
        // match this filter.
        await engine.CallAsync("mqtt.subscribe", new { sessionId, topic = "lab/+/down", qos = 1 });

        await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(
            new MqttApplicationMessageBuilder().WithTopic("lab/dev-1/down").WithPayload("cmd").Build()));
        var inbound = await WaitForLogAsync(engine, sessionId, log => log.GetProperty("direction").GetString() == "in");
        // An inbound MQTT message is logged with its topic as the endpoint.
        Assert.Equal("lab/dev-1/down", inbound.GetProperty("endpoint").GetString());

        // A QoS 1 publish is confirmed by the broker's PUBACK, which the receipt reports as
        // protocolConfirmation.
        var receipt = await engine.CallAsync("message.sendWithReceipt", new { sessionId, route = "lab/dev-1/up", payload = "{\"t\":1}", qos = 1 });
        var confirmation = receipt.GetProperty("protocolConfirmation");
        Assert.Equal("PUBACK", confirmation.GetProperty("acknowledgementType").GetString());
        Assert.True(confirmation.GetProperty("isSuccess").GetBoolean());
        // A wildcard in a publish topic is refused, and a send with no route at all needs a topic.
        // A filter with "#" anywhere but the last level is refused, following the MQTT topic
        // rules.
        Assert.Equal("MQTT_TOPIC_INVALID", (await engine.CallFailsAsync("message.send", new { sessionId, route = "lab/+/up", payload = "x" })).Code);
        Assert.Equal("MQTT_TOPIC_REQUIRED", (await engine.CallFailsAsync("message.send", new { sessionId, payload = "x" })).Code);
        Assert.Equal("MQTT_TOPIC_INVALID", (await engine.CallFailsAsync("mqtt.subscribe", new { sessionId, topic = "lab/#/down" })).Code);

        // connectionGeneration rises with each connection. The wait below needs a higher
        // generation and a subscriptionGeneration equal to it, meaning subscriptions were applied
        // on the new connection.
        var generation = connected.GetProperty("connectionGeneration").GetInt64();
        await engine.CallAsync("mqtt.forceClose", new { sessionId });
        await WaitUntilAsync(async () =>
        {
            var session = (await engine.CallAsync("session.list")).EnumerateArray().Single();
            return session.GetProperty("state").GetString() == "connected" && session.GetProperty("connectionGeneration").GetInt64() > generation
                && session.GetProperty("subscriptionGeneration").GetInt64() == session.GetProperty("connectionGeneration").GetInt64();
        });
        // The subscription is restored on the new connection.
        await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(
            new MqttApplicationMessageBuilder().WithTopic("lab/dev-2/down").WithPayload("cmd").Build()));
        // Matching on lab/dev-2/down selects only the message injected after the reconnect, so the
        // earlier dev-1 entry cannot satisfy the wait.
        await WaitForLogAsync(engine, sessionId, log => log.GetProperty("endpoint").GetString() == "lab/dev-2/down");
        await engine.CallAsync("session.disconnect", new { sessionId });
        await broker.StopAsync();
    }

    [Fact]
    public async Task HttpSessionRequestsALocalServer()
    {
        using var http = new HttpPeer();
        await using var engine = await TestSupport.StartEngineAsync();
        var sessionId = await CreateAsync(engine, "HTTP", http.Port);
        await engine.CallAsync("session.connect", new { sessionId });
        // HttpPeer answers with "method path body". The expected string checks the method, the
        // path and the compact JSON form of the anonymous body in one comparison.
        var response = await engine.CallAsync("http.request", new { sessionId, method = "POST", path = "/api/echo", body = new { on = true } });
        Assert.Equal(200, response.GetProperty("statusCode").GetInt32());
        Assert.Equal("POST /api/echo {\"on\":true}", response.GetProperty("body").GetString());
    }

    [Fact]
    public async Task TcpSessionAutoRepliesAndSendsOnSchedule()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var sessionId = await CreateAsync(engine, "TCP", ((IPEndPoint)listener.LocalEndpoint).Port);
        // autoReply.save sets up one rule and autoReply.rule.save adds a second one with its own
        // id, which is why the list holds two.
        await engine.CallAsync("autoReply.save", new { sessionId, enabled = true, matchMode = "PayloadContains", matchValue = "ping", responsePayload = "pong" });
        // The regex "^stat" matches "status", and the hex response 4f4b is sent as two bytes, read
        // back as "OK".
        await engine.CallAsync("autoReply.rule.save", new { sessionId, rule = new { id = "hex-rule", enabled = true, matchMode = "PayloadRegex", matchValue = "^stat", responsePayload = "4f4b", responseFormat = "Hex" } });
        var rules = await engine.CallAsync("autoReply.list", new { sessionId });
        Assert.Equal(2, rules.GetProperty("rules").GetArrayLength());
        await engine.CallAsync("session.connect", new { sessionId });
        using var peer = await listener.AcceptTcpClientAsync().WaitAsync(Wait);
        var stream = peer.GetStream();

        await stream.WriteAsync(Encoding.ASCII.GetBytes("ping"));
        Assert.Equal("pong", Encoding.ASCII.GetString(await ReadAsync(stream, 4)));
        await stream.WriteAsync(Encoding.ASCII.GetBytes("status"));
        Assert.Equal("OK", Encoding.ASCII.GetString(await ReadAsync(stream, 2)));
        // Both the rule and auto-reply as a whole are switched off. The stored definition checked
        // at the end must show auto-reply disabled.
        await engine.CallAsync("autoReply.rule.setEnabled", new { sessionId, ruleId = "hex-rule", enabled = false });
        await engine.CallAsync("autoReply.disable", new { sessionId });

        // With repeatCount 2 and sendImmediately, the test expects exactly eight bytes,
        // "ticktick", and then the timer stopping on its own.
        await engine.CallAsync("schedule.save", new { sessionId, enabled = true, intervalMs = 100, repeatCount = 2, sendImmediately = true, payload = "tick" });
        var started = await engine.CallAsync("schedule.start", new { sessionId });
        Assert.True(started.GetProperty("timerRunning").GetBoolean());
        Assert.Equal("ticktick", Encoding.ASCII.GetString(await ReadAsync(stream, 8)));
        await WaitUntilAsync(async () => !(await engine.CallAsync("session.list")).EnumerateArray().Single().GetProperty("timerRunning").GetBoolean());
        // executeOnce sends one more payload after the timer has stopped, without starting it
        // again.
        await engine.CallAsync("schedule.executeOnce", new { sessionId });
        Assert.Equal("tick", Encoding.ASCII.GetString(await ReadAsync(stream, 4)));

        // The schedule payload and the auto-reply flag are read from the stored definition, so
        // these runtime calls must also have written through to it.
        var stored = await engine.CallAsync("session.getDefinition", new { sessionId });
        Assert.Equal("tick", stored.GetProperty("scheduledSend").GetProperty("payload").GetString());
        Assert.False(stored.GetProperty("autoReply").GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task LogsInteractionsEvidenceAndFrameDecodeDescribeTheTraffic()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var sessionId = await CreateAsync(engine, "TCP", ((IPEndPoint)listener.LocalEndpoint).Port);
        await engine.CallAsync("session.connect", new { sessionId });
        using var peer = await listener.AcceptTcpClientAsync().WaitAsync(Wait);
        // The correlationId ties this send to a single interaction, which the lists below are
        // expected to contain alone.
        var receipt = await engine.CallAsync("message.sendWithReceipt", new { sessionId, payload = "A1B2", format = "Hex", correlationId = "corr-1" });
        var interactionId = receipt.GetProperty("interactionId").GetString();
        var logId = receipt.GetProperty("logId").GetString();
        // Waits until the receipt's log entry can be queried, so the interaction and evidence
        // lookups see it.
        await WaitForLogAsync(engine, sessionId, log => log.GetProperty("id").GetString() == logId);

        var interactions = await engine.CallAsync("interaction.list", new { sessionId });
        Assert.Equal("corr-1", Assert.Single(interactions.EnumerateArray()).GetProperty("correlationId").GetString());
        var records = await engine.CallAsync("interaction.get", new { id = interactionId });
        Assert.Equal(logId, Assert.Single(records.EnumerateArray()).GetProperty("id").GetString());
        var evidence = await engine.CallAsync("evidence.get", new { logId });
        Assert.Equal("A1B2", evidence.GetProperty("rawHex").GetString());
        Assert.Equal("PASS", evidence.GetProperty("parseStatus").GetString());

        var root = Directory.CreateDirectory(Path.Combine(TestSupport.NewDirectory(), "Soldebex_core")).FullName;
        // The artifact root is set through the environment for the export only, and is reset to
        // null in finally so later tests do not inherit it.
        Environment.SetEnvironmentVariable("SOLDEBEX_ARTIFACT_ROOT", root);
        try
        {
            var exported = await engine.CallAsync("evidence.export", new { sessionId, formats = new[] { "json", "junit" } });
            Assert.Equal(1, exported.GetProperty("count").GetInt32());
            // Index 1 picks the second artifact path, joined onto the root, and the test expects
            // the raw hex inside it.
            Assert.Contains("A1B2", await File.ReadAllTextAsync(Path.Combine(root, exported.GetProperty("artifactPaths")[1].GetProperty("path").GetString()!)));
            // A path that climbs out of the artifact root through ".." is refused.
            Assert.Equal("EVIDENCE_PATH_FORBIDDEN", (await engine.CallFailsAsync("evidence.export", new { path = Path.Combine(root, "..", "out.json") })).Code);
        }
        finally { Environment.SetEnvironmentVariable("SOLDEBEX_ARTIFACT_ROOT", null); }

        var csv = Path.Combine(TestSupport.NewDirectory(), "logs.csv");
        await engine.CallAsync("logs.export", new { path = csv, sessionId });
        // The CSV export is expected to hold the outbound direction as a quoted field.
        Assert.Contains("\"out\"", await File.ReadAllTextAsync(csv));
        // Colon and dash separators and mixed case are accepted: "0A:1b-2C" gives three bytes.
        // "ABC" has an odd number of hex digits, which cannot form whole bytes.
        var decoded = await engine.CallAsync("frame.decode", new { protocol = "TCP", rawHex = "0A:1b-2C" });
        Assert.Equal(3, decoded.GetProperty("byteCount").GetInt32());
        Assert.Equal("FRAME_HEX_INVALID", (await engine.CallFailsAsync("frame.decode", new { protocol = "TCP", rawHex = "ABC" })).Code);

        await engine.CallAsync("logs.clear", new { sessionId });
        Assert.Equal(0, (await engine.CallAsync("logs.query", new { sessionId })).GetArrayLength());

        // An ephemeral session's frames live in memory; logs.clear, with its id or without one, empties them.
        var ephemeral = (await engine.CallAsync("session.create", new { persist = false, definition = new { name = "eph", protocol = "TCP", host = "127.0.0.1", port = ((IPEndPoint)listener.LocalEndpoint).Port } }))
            .GetProperty("session").GetProperty("id").GetString()!;
        await engine.CallAsync("session.connect", new { sessionId = ephemeral });
        // The loop runs twice, first clearing with the ephemeral session's id and then with an
        // empty object, which is a clear with no id at all.
        foreach (var clear in new object[] { new { sessionId = ephemeral }, new { } })
        {
            await engine.CallAsync("message.send", new { sessionId = ephemeral, payload = "x" });
            // The wait makes sure an outbound entry exists before the clear. Without it, a count
            // of zero afterwards would prove nothing.
            await WaitForLogAsync(engine, ephemeral, log => log.GetProperty("direction").GetString() == "out");
            await engine.CallAsync("logs.clear", clear);
            Assert.Equal(0, (await engine.CallAsync("logs.query", new { sessionId = ephemeral })).GetArrayLength());
        }
    }

    [Fact]
    public async Task ResourcesPointMapsAndPollingTasksAreStoredExportedAndImported()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // The device is saved first. The point map and the polling task both refer to it through
        // deviceResourceId, and the device later reports both of them back.
        await engine.CallAsync("resource.save", new { kind = "devices", resource = new { id = "dev-1", name = "Meter", protocol = "ModbusTCP" } });
        await engine.CallAsync("pointmap.save", new
        {
            resource = new { id = "map-1", name = "Meter map", protocol = "ModbusTCP", deviceResourceId = "dev-1", points = new[] { new { id = "p-1", pointMapId = "map-1", name = "Voltage", address = 10, dataType = "UInt16" } } }
        });
        await engine.CallAsync("polling.save", new { resource = new { id = "poll-1", deviceResourceId = "dev-1", enabled = false, pointIds = new[] { "p-1" } } });
        var device = await engine.CallAsync("resource.get", new { kind = "devices", id = "dev-1" });
        Assert.Equal("map-1", device.GetProperty("pointMapId").GetString());
        Assert.Equal("poll-1", Assert.Single(device.GetProperty("pollingTaskIds").EnumerateArray()).GetString());
        Assert.Equal("Voltage", (await engine.CallAsync("pointmap.get", new { id = "map-1" })).GetProperty("points")[0].GetProperty("name").GetString());
        Assert.Single((await engine.CallAsync("polling.list")).EnumerateArray());
        Assert.Single((await engine.CallAsync("pointmap.list")).EnumerateArray());

        // The same device accepts a disabled polling task, but an enabled one is refused as
        // unsupported.
        Assert.Equal("CAPABILITY_NOT_SUPPORTED", (await engine.CallFailsAsync("polling.save", new { resource = new { id = "poll-2", deviceResourceId = "dev-1", enabled = true } })).Code);
        // A device that the map and polling task still refer to cannot be deleted.
        Assert.Equal("RESOURCE_IN_USE", (await engine.CallFailsAsync("resource.delete", new { kind = "devices", id = "dev-1" })).Code);

        var file = Path.Combine(TestSupport.NewDirectory(), "resources.json");
        // The export is taken while poll-1 exists. After poll-1 is deleted the import brings it
        // back, and Single shows the import did not leave two copies.
        await engine.CallAsync("resource.export", new { path = file });
        Assert.True((await engine.CallAsync("resource.delete", new { kind = "pollingtasks", id = "poll-1" })).GetProperty("deleted").GetBoolean());
        await engine.CallAsync("resource.import", new { path = file });
        var all = await engine.CallAsync("resource.list");
        Assert.Equal("poll-1", Assert.Single(all.GetProperty("pollingTasks").EnumerateArray()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task AppInitializeReportsTheWorkspaceAndDiagnosticsTheRuntime()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // The session is never connected. The test expects that creating it is enough to show one
        // session and one device resource in the workspace.
        await CreateAsync(engine, "UDP", 7002);
        var app = await engine.CallAsync("app.initialize");
        Assert.Contains("MQTT", app.GetProperty("supported").EnumerateArray().Select(item => item.GetString()));
        Assert.Single(app.GetProperty("sessions").EnumerateArray());
        Assert.Single(app.GetProperty("resources").GetProperty("devices").EnumerateArray());
        Assert.Contains(app.GetProperty("groups").EnumerateArray(), group => group.GetProperty("id").GetString() == "system-ungrouped");
        var diagnostics = await engine.CallAsync("app.getDiagnostics");
        Assert.Equal(1, diagnostics.GetProperty("runtime").GetInt32());
        // The diagnostics report a database path that must exist on disk.
        Assert.True(File.Exists(diagnostics.GetProperty("database").GetString()));
    }

    [Fact]
    public async Task JsonDeviceExecutesCommandsReportsStateAndRestoresACheckpointAfterARestart()
    {
        var directory = TestSupport.NewDirectory();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string sessionId;
        JsonElement checkpoint;
        await using (var engine = await TestSupport.StartEngineAsync(directory))
        {
            // The state starts at setpoint 0, and the set command written by the peer raises it to
            // 42.
            var device = new { format = "JSON", initialState = new Dictionary<string, object> { ["setpoint"] = 0 } };
            sessionId = await CreateAsync(engine, "TCP", ((IPEndPoint)listener.LocalEndpoint).Port, new { clientId = "SN-0001", jsonDevice = device });
            await engine.CallAsync("session.connect", new { sessionId });
            using var peer = await listener.AcceptTcpClientAsync().WaitAsync(Wait);
            var stream = peer.GetStream();

            // ReadJsonAsync does one read of up to 4096 bytes, so each reply is expected to arrive
            // whole in that read.
            await stream.WriteAsync(Encoding.UTF8.GetBytes("{\"id\":\"Soldebex_cmd1\",\"method\":\"thing.service.property.set\",\"params\":{\"setpoint\":42}}"));
            Assert.Equal(200, (await ReadJsonAsync(stream)).GetProperty("code").GetInt32());
            Assert.Equal(42, (await engine.CallAsync("device.state.get", new { sessionId })).GetProperty("values").GetProperty("setpoint").GetInt32());

            // The same report ids are used twice; the second report is refused as a duplicate.
            var report = new { sessionId, batchId = "Soldebex_batch", commandId = "Soldebex_cmd1", reportId = "Soldebex_r1" };
            var receipt = await engine.CallAsync("device.state.report", report);
            // The receipt's logId and the logged frame's id name the same entry.
            Assert.Equal(receipt.GetProperty("logId").GetString(), receipt.GetProperty("frame").GetProperty("id").GetString());
            Assert.Equal(42, (await ReadJsonAsync(stream)).GetProperty("setpoint").GetInt32());
            Assert.Equal("JSON_DEVICE_REPORT_DUPLICATE", (await engine.CallFailsAsync("device.state.report", report)).Code);

            // The checkpoint is taken while connected, and restoring it is refused as long as the
            // session is connected.
            checkpoint = await engine.CallAsync("device.state.checkpoint.get", new { sessionId });
            Assert.Equal("JSON_DEVICE_RESTORE_CONNECTED", (await engine.CallFailsAsync("device.state.restore", new { sessionId, checkpoint })).Code);
        }

        await using (var engine = await TestSupport.StartEngineAsync(directory))
        {
            // The second engine never connects the session, so restore is allowed. stateOrigin
            // shows the values came from the checkpoint.
            var restored = await engine.CallAsync("device.state.restore", new { sessionId, checkpoint });
            Assert.Equal(42, restored.GetProperty("values").GetProperty("setpoint").GetInt32());
            Assert.Equal("RESTORED_CHECKPOINT", restored.GetProperty("stateOrigin").GetString());
        }
    }

    [Fact]
    public async Task OtaSimulationIsConfiguredOnAConnectedMqttSession()
    {
        var port = TestSupport.FreeTcpPort();
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        await using var engine = await TestSupport.StartEngineAsync();
        var sessionId = await CreateAsync(engine, "MQTT", port);
        // expectedSha256 is 64 characters, the length of a SHA-256 digest written in hex.
        var ota = new
        {
            sessionId, expectedSha256 = new string('a', 64), currentVersion = "1.0.0", deviceKey = "dev42",
            commandTopic = "ota/dev42/command", replyTopic = "ota/dev42/reply", allowedHosts = new[] { "127.0.0.1" }, allowedPorts = new[] { 8080 }
        };
        // Configuring OTA on a session that is not yet connected is refused.
        Assert.Equal("OTA_DEVICE_NOT_CONNECTED", (await engine.CallFailsAsync("ota.configure", ota)).Code);
        await engine.CallAsync("session.connect", new { sessionId });
        var configured = await engine.CallAsync("ota.configure", ota);
        Assert.True(configured.GetProperty("configured").GetBoolean());
        var state = await engine.CallAsync("ota.state.get", new { sessionId });
        Assert.Equal("1.0.0", state.GetProperty("installedVersion").GetString());
        // The with expression copies the anonymous object with only commandTopic changed. A topic
        // whose device segment differs from deviceKey is refused.
        Assert.Equal("OTA_COMMAND_TOPIC_DEVICE_KEY_MISMATCH", (await engine.CallFailsAsync("ota.configure", ota with { commandTopic = "ota/other/command" })).Code);

        // A command is accepted (status 1), then its loopback download is refused (status 4).
        var replies = new System.Collections.Concurrent.ConcurrentQueue<JsonElement>();
        // Publishes to the reply topic are captured and parsed, and each root is cloned so it
        // stays valid after its JsonDocument is gone.
        broker.InterceptingPublishAsync += e =>
        {
            if (e.ApplicationMessage.Topic == "ota/dev42/reply") replies.Enqueue(JsonDocument.Parse(System.Buffers.BuffersExtensions.ToArray(e.ApplicationMessage.Payload)).RootElement.Clone());
            return Task.CompletedTask;
        };
        // The engine must subscribe to the command topic before the broker can deliver the
        // injected command to it.
        await engine.CallAsync("mqtt.subscribe", new { sessionId, topic = "ota/dev42/command", qos = 1 });
        await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MqttApplicationMessageBuilder().WithTopic("ota/dev42/command").WithPayload(
            "{\"id\":\"cmd-1\",\"method\":\"thing.service.ota.upgrade.invoke\",\"params\":{\"taskId\":7,\"version\":\"2.0.0\",\"url\":\"http://127.0.0.1:8080/fw.bin\"}}").Build()));
        // Replies arrive on the broker's publish path, so the test polls the queue until both
        // replies to the first command are in, then checks their order.
        await WaitUntilAsync(() => Task.FromResult(replies.Count >= 2));
        Assert.Equal([1, 4], replies.Select(reply => reply.GetProperty("params").GetProperty("status").GetInt32()));
        Assert.Equal("OTA_ENDPOINT_REJECTED", replies.Last().GetProperty("params").GetProperty("errorCode").GetString());
        var ext = replies.First().GetProperty("sys").GetProperty("ext");
        Assert.Equal(("ota/dev42/command", "ota/dev42/reply"), (ext.GetProperty("commandTopic").GetString(), ext.GetProperty("replyTopic").GetString()));
        // handledCommands counts commands, not replies, so two replies to one command give 1.
        Assert.Equal(1, (await engine.CallAsync("ota.state.get", new { sessionId })).GetProperty("handledCommands").GetInt32());

        // OTA carries on across a reconnect: a command with a new id is answered again.
        await engine.CallAsync("session.reconnect", new { sessionId });
        await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MqttApplicationMessageBuilder().WithTopic("ota/dev42/command").WithPayload(
            "{\"id\":\"cmd-2\",\"method\":\"thing.service.ota.upgrade.invoke\",\"params\":{\"taskId\":8,\"version\":\"2.0.0\",\"url\":\"http://127.0.0.1:8080/fw.bin\"}}").Build()));
        // Four replies means both commands were answered twice, and the count of handled commands
        // rises to 2.
        await WaitUntilAsync(() => Task.FromResult(replies.Count >= 4));
        Assert.Equal(2, (await engine.CallAsync("ota.state.get", new { sessionId })).GetProperty("handledCommands").GetInt32());
        await engine.CallAsync("session.disconnect", new { sessionId });
        await broker.StopAsync();
    }

    [Fact]
    public async Task SessionAndGroupRequestsAreCheckedBeforeAnythingChanges()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        var sessionId = await CreateAsync(engine, "TCP", 7003);
        // A request with no definition object is refused as malformed, while a definition with
        // port 0 is refused as an invalid configuration.
        Assert.Equal("REQUEST_INVALID", (await engine.CallFailsAsync("session.create", new { protocol = "TCP", persistent = true })).Code);
        Assert.Equal("SESSION_CONFIG_INVALID", (await engine.CallFailsAsync("session.create", new { definition = new { name = "x", protocol = "TCP", port = 0 } })).Code);
        Assert.Equal("SESSION_NOT_FOUND", (await engine.CallFailsAsync("session.connect", new { sessionId = "missing" })).Code);
        // pinned must be a JSON boolean, so the string "yes" is refused.
        Assert.Equal("SESSION_PIN_REQUIRED", (await engine.CallFailsAsync("session.setPinned", new { sessionId, pinned = "yes" })).Code);

        var group = await engine.CallAsync("session.group.create", new { name = "Rack" });
        var groupId = group.GetProperty("id").GetString();
        // Group names are compared case-insensitively, so "rack" clashes with "Rack".
        Assert.Equal("SESSION_GROUP_NAME_CONFLICT", (await engine.CallFailsAsync("session.group.create", new { name = "rack" })).Code);
        // The built-in ungrouped group cannot be deleted.
        Assert.Equal("SESSION_GROUP_PROTECTED", (await engine.CallFailsAsync("session.group.delete", new { groupId = "system-ungrouped" })).Code);
        var assigned = await engine.CallAsync("session.group.assign", new { sessionId, groupId });
        // A session placed in a real group carries no ungroupedExpiresAt.
        Assert.False(assigned.TryGetProperty("ungroupedExpiresAt", out _));

        // Deleting a group hands its sessions back to "ungrouped", which starts their 30-minute deadline.
        Assert.Equal(1, (await engine.CallAsync("session.group.delete", new { groupId })).GetProperty("movedCount").GetInt32());
        var session = Assert.Single((await engine.CallAsync("session.list")).EnumerateArray());
        Assert.Equal("system-ungrouped", session.GetProperty("groupId").GetString());
        // The 29-minute margin leaves room for the time that passes between the delete and this
        // check.
        Assert.True(session.GetProperty("ungroupedExpiresAt").GetDateTimeOffset() > DateTimeOffset.UtcNow.AddMinutes(29));
    }

    [Fact]
    public async Task UngroupedSessionsAreDeletedOnceTheirDeadlinePasses()
    {
        // This test builds a SessionEngine directly with the ManualClock instead of calling
        // StartEngineAsync, so it sets the data directory itself first.
        TestSupport.UseDataDirectory(TestSupport.NewDirectory());
        var clock = new ManualClock();
        await using var engine = new SessionEngine(clock);
        await engine.InitializeAsync();
        // Three sessions are set up: one put into ungrouped explicitly, one left as created, and
        // one assigned to system-local-test.
        var expiring = await CreateAsync(engine, "TCP", 7004);
        await engine.CallAsync("session.group.assign", new { sessionId = expiring, groupId = "system-ungrouped" });
        await CreateAsync(engine, "UDP", 7005);
        var grouped = await CreateAsync(engine, "TCP", 7006);
        await engine.CallAsync("session.group.assign", new { sessionId = grouped, groupId = "system-local-test" });

        // At 29 minutes all three remain. At 31 minutes, past the 30-minute deadline, only the
        // grouped one is left, so the session that was never assigned expires too. Only the
        // reported time moves.
        clock.Advance(TimeSpan.FromMinutes(29));
        Assert.Equal(3, (await engine.CallAsync("session.list")).GetArrayLength());
        clock.Advance(TimeSpan.FromMinutes(2));
        var left = await engine.CallAsync("session.list");
        Assert.Equal(grouped, Assert.Single(left.EnumerateArray()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task ConnectFailuresFaultTheSessionAndSendsNeedAWorkingTransport()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // FreeTcpPort gives a port nothing is listening on, so the connect is refused. It must
        // fail as retryable and leave the session faulted.
        var sessionId = await CreateAsync(engine, "TCP", TestSupport.FreeTcpPort());
        var failure = await engine.CallFailsAsync("session.connect", new { sessionId });
        Assert.Equal("CONNECT_FAILED", failure.Code);
        Assert.True(failure.Retryable);
        var session = Assert.Single((await engine.CallAsync("session.list")).EnumerateArray());
        Assert.Equal("faulted", session.GetProperty("state").GetString());
        // testConnection reports the failure as connected false instead of raising an error.
        var test = await engine.CallAsync("session.testConnection", new { sessionId });
        Assert.False(test.GetProperty("connected").GetBoolean());

        // An empty chunk list is refused before any send is tried.
        Assert.Equal("TCP_CHUNKS_REQUIRED", (await engine.CallFailsAsync("tcp.sendChunks", new { sessionId, chunks = Array.Empty<string>() })).Code);
        // On a plain TCP session the MQTT, OTA and JSON device commands fail with
        // CAPABILITY_NOT_SUPPORTED. modbus.start fails with the different code
        // COMMAND_NOT_SUPPORTED.
        Assert.Equal("CAPABILITY_NOT_SUPPORTED", (await engine.CallFailsAsync("mqtt.subscribe", new { sessionId, topic = "a/b" })).Code);
        Assert.Equal("CAPABILITY_NOT_SUPPORTED", (await engine.CallFailsAsync("ota.configure", new { sessionId })).Code);
        Assert.Equal("CAPABILITY_NOT_SUPPORTED", (await engine.CallFailsAsync("device.state.get", new { sessionId })).Code);
        Assert.Equal("COMMAND_NOT_SUPPORTED", (await engine.CallFailsAsync("modbus.start", new { sessionId })).Code);
    }

    [Fact]
    public async Task AutoReplyRulesAndSchedulesAreValidatedBeforeTheyAreUsed()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        var sessionId = await CreateAsync(engine, "TCP", 7007);
        // An unbalanced "(" does not compile as a regex, so the rule is refused when saved rather
        // than when it is first matched.
        Assert.Equal("AUTO_REPLY_REGEX_INVALID", (await engine.CallFailsAsync("autoReply.rule.save", new { sessionId, rule = new { matchMode = "PayloadRegex", matchValue = "(" } })).Code);
        Assert.Equal("HEX_INVALID", (await engine.CallFailsAsync("autoReply.rule.save", new { sessionId, rule = new { responsePayload = "xyz", responseFormat = "Hex" } })).Code);
        // A rule that turns off the original route and gives no route of its own is refused.
        Assert.Equal("AUTO_REPLY_ROUTE_INVALID", (await engine.CallFailsAsync("autoReply.rule.save", new { sessionId, rule = new { useOriginalRoute = false } })).Code);
        Assert.Equal("AUTO_REPLY_RULE_NOT_FOUND", (await engine.CallFailsAsync("autoReply.rule.delete", new { sessionId, ruleId = "none" })).Code);
        // TopicContains with "DOWN" matches the route "dev/down", so this match ignores case.
        var test = await engine.CallAsync("autoReply.test", new { sessionId, rule = new { matchMode = "TopicContains", matchValue = "DOWN" }, route = "dev/down", payload = "x" });
        Assert.True(test.GetProperty("matched").GetBoolean());

        // retryCount 11 is refused when saved. intervalMs 50 is accepted when saved but refused
        // when the schedule is started.
        Assert.Equal("SCHEDULE_RETRY_INVALID", (await engine.CallFailsAsync("schedule.save", new { sessionId, retryCount = 11 })).Code);
        await engine.CallAsync("schedule.save", new { sessionId, intervalMs = 50, payload = "x" });
        Assert.Equal("SCHEDULE_INTERVAL_INVALID", (await engine.CallFailsAsync("schedule.start", new { sessionId })).Code);

        var device = await CreateAsync(engine, "TCP", 7008, new { clientId = "SN-2", jsonDevice = new { initialState = new { on = true } } });
        // A session that acts as a JSON device refuses to enable auto-reply.
        Assert.Equal("JSON_DEVICE_AUTO_REPLY_CONFLICT", (await engine.CallFailsAsync("autoReply.save", new { sessionId = device, enabled = true, matchMode = "Any", responsePayload = "ok" })).Code);
    }

    [Fact]
    public async Task ConfigImportAddsNewSessionsEachTimeAndRefusesUnknownVersions()
    {
        var file = Path.Combine(TestSupport.NewDirectory(), "config.json");
        await using var engine = await TestSupport.StartEngineAsync();
        // Port 1883 is never contacted. The session exists only so the export holds a password
        // that must not appear in the file.
        var sessionId = await CreateAsync(engine, "MQTT", 1883, new { password = "never-exported" });
        var group = await engine.CallAsync("session.group.create", new { name = "Bench" });
        await engine.CallAsync("session.group.assign", new { sessionId, groupId = group.GetProperty("id").GetString() });
        await engine.CallAsync("config.export", new { path = file });
        Assert.DoesNotContain("never-exported", await File.ReadAllTextAsync(file));

        // Importing the file the engine just exported adds a second session with a new id instead
        // of replacing the first. Both end up in Bench, and only one Bench group exists.
        await engine.CallAsync("config.import", new { path = file });
        var sessions = (await engine.CallAsync("session.list")).EnumerateArray().ToList();
        Assert.Equal(2, sessions.Select(item => item.GetProperty("id").GetString()).Distinct().Count());
        Assert.All(sessions, item => Assert.Equal("Bench", item.GetProperty("groupName").GetString()));
        Assert.Single((await engine.CallAsync("session.group.list")).EnumerateArray(), item => item.GetProperty("name").GetString() == "Bench");

        // A schemaVersion of 1 is refused as unsupported.
        await File.WriteAllTextAsync(file, "{\"schemaVersion\":1,\"sessions\":[]}");
        Assert.Equal("CONFIG_VERSION_UNSUPPORTED", (await engine.CallFailsAsync("config.import", new { path = file })).Code);
    }

    // ---------- helpers ----------

    private static async Task<string> CreateAsync(SessionEngine engine, string protocol, int port, object? extra = null)
    {
        var definition = JsonSerializer.SerializeToNode(new { name = protocol + " session", protocol, host = "127.0.0.1", port, timeoutMs = 2000 })!.AsObject();
        if (extra is not null)
        {
            foreach (var pair in JsonSerializer.SerializeToNode(extra, DRALALINJson.Options)!.AsObject().ToList())
            {
                definition[pair.Key] = pair.Value?.DeepClone();
            }
        }

        var created = await engine.CallAsync("session.create", new { definition });
        return created.GetProperty("session").GetProperty("id").GetString()!;
    }

    private static async Task<byte[]> ReadAsync(NetworkStream stream, int count)
    {
        var buffer = new byte[count];
        using var timeout = new CancellationTokenSource(Wait);
        // ReadExactlyAsync keeps reading until count bytes have arrived, so split TCP segments
        // still fill the buffer. The token cancels it after Wait.
        await stream.ReadExactlyAsync(buffer, timeout.Token);
        return buffer;
    }

    private static async Task<JsonElement> ReadJsonAsync(NetworkStream stream)
    {
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(Wait);
        var count = await stream.ReadAsync(buffer, timeout.Token);
        // Only the bytes actually read are parsed, and Clone gives back an element that no longer
        // depends on the document.
        return JsonDocument.Parse(buffer.AsMemory(0, count)).RootElement.Clone();
    }

    private static async Task<JsonElement> WaitForLogAsync(SessionEngine engine, string sessionId, Func<JsonElement, bool> match)
    {
        // found is set inside the lambda. WaitUntilAsync throws on timeout, so the default value
        // is never returned.
        JsonElement found = default;
        await WaitUntilAsync(async () =>
        {
            var logs = await engine.CallAsync("logs.query", new { sessionId });
            foreach (var log in logs.EnumerateArray())
            {
                if (match(log)) { found = log; return true; }
            }
            return false;
        });
        return found;
    }

    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // The condition is checked before the deadline, so a condition that is already true
        // returns at once. A failing one throws after about five seconds plus one last poll.
        var deadline = DateTime.UtcNow + Wait;
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in time");
            await Task.Delay(50);
        }
    }

    private static int FreeUdpPort()
    {
        // Binding to port 0 makes the system pick a port. The probe is disposed on return, which
        // frees that port for the session to bind.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>A clock the test moves by hand; timers still run on real time.</summary>
    private sealed class ManualClock : TimeProvider
    {
        /// <summary>
        /// The clock starts at the real current time and moves only when Advance adds to it.
        /// </summary>
        private DateTimeOffset _now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => _now;
        public void Advance(TimeSpan by) => _now += by;
    }

    /// <summary>An HTTP server on 127.0.0.1 that answers every request with its method, path and body.</summary>
    private sealed class HttpPeer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public HttpPeer()
        {
            // The port is chosen before the prefix is added, and the same value is exposed as Port
            // for sessions to target.
            Port = TestSupport.FreeTcpPort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            // The serve loop is not awaited. It ends when GetContextAsync throws after Dispose
            // closes the listener.
            _ = ServeAsync();
        }

        public int Port { get; }
        public string? LastAuthorization { get; private set; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // Each request overwrites LastAuthorization, so it holds the header of the most
                // recent request only.
                LastAuthorization = context.Request.Headers["Authorization"];
                using var reader = new StreamReader(context.Request.InputStream);
                // TrimEnd drops the trailing space left by an empty body, so a GET to /whoami is
                // answered with "GET /whoami".
                var body = $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {await reader.ReadToEndAsync()}".TrimEnd();
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = 200;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
