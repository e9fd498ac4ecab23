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
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task SessionsAndGroupsSurviveARestartWithTheirEncryptedPassword()
    {
        var directory = TestSupport.NewDirectory();
        using var http = new HttpPeer();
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

            var definition = await engine.CallAsync("session.getDefinition", new { sessionId });
            Assert.False(definition.TryGetProperty("password", out _));
            var edited = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(definition.GetRawText())!;
            edited["name"] = JsonSerializer.SerializeToElement("device http 2");
            await engine.CallAsync("session.update", new { definition = edited });

            var copy = await engine.CallAsync("session.duplicate", new { sessionId });
            var copyId = copy.GetProperty("session").GetProperty("id").GetString()!;
            var doomed = await engine.CallAsync("session.group.create", new { name = "Temp" });
            await engine.CallAsync("session.group.delete", new { groupId = doomed.GetProperty("id").GetString() });
            await engine.CallAsync("session.delete", new { sessionId = copyId });
        }

        var database = await File.ReadAllBytesAsync(Path.Combine(directory, "dralalin.db"));
        Assert.DoesNotContain("s3cret-token", Encoding.UTF8.GetString(database));

        await using (var engine = await TestSupport.StartEngineAsync(directory))
        {
            var sessions = await engine.CallAsync("session.list");
            var session = Assert.Single(sessions.EnumerateArray());
            Assert.Equal("device http 2", session.GetProperty("name").GetString());
            Assert.Equal(groupId, session.GetProperty("groupId").GetString());
            Assert.Equal("Line B", session.GetProperty("groupName").GetString());
            Assert.True(session.GetProperty("pinned").GetBoolean());
            var groups = await engine.CallAsync("session.group.list");
            Assert.DoesNotContain(groups.EnumerateArray(), group => group.GetProperty("name").GetString() == "Temp");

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
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var sessionId = await CreateAsync(engine, "TCP", ((IPEndPoint)listener.LocalEndpoint).Port);
        await engine.CallAsync("session.connect", new { sessionId });
        using var peer = await listener.AcceptTcpClientAsync().WaitAsync(Wait);
        var stream = peer.GetStream();

        await engine.CallAsync("message.send", new { sessionId, payload = "hello", format = "Text" });
        Assert.Equal("hello", Encoding.ASCII.GetString(await ReadAsync(stream, 5)));
        await engine.CallAsync("message.send", new { sessionId, payload = "01 02 ff", format = "Hex" });
        Assert.Equal(new byte[] { 1, 2, 0xff }, await ReadAsync(stream, 3));
        await engine.CallAsync("tcp.sendChunks", new { sessionId, chunks = new[] { "ab", "cd" }, intervalMs = 10 });
        Assert.Equal("abcd", Encoding.ASCII.GetString(await ReadAsync(stream, 4)));

        await stream.WriteAsync(Encoding.ASCII.GetBytes("pong"));
        var inbound = await WaitForLogAsync(engine, sessionId, log => log.GetProperty("direction").GetString() == "in");
        Assert.Equal("pong", inbound.GetProperty("payload").GetString());

        Assert.Equal("HEX_INVALID", (await engine.CallFailsAsync("message.send", new { sessionId, payload = "0g", format = "Hex" })).Code);
        var state = await engine.CallAsync("session.disconnect", new { sessionId });
        Assert.Equal("disconnected", state.GetProperty("state").GetString());
    }

    [Fact]
    public async Task UdpSessionSendsToItsTargetAndReceivesFromIt()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var localPort = FreeUdpPort();
        var sessionId = await CreateAsync(engine, "UDP", 9, new { udpTargetAddress = "127.0.0.1", udpTargetPort = ((IPEndPoint)peer.Client.LocalEndPoint!).Port, udpLocalPort = localPort });
        await engine.CallAsync("session.connect", new { sessionId });
        await engine.CallAsync("message.send", new { sessionId, payload = "ping" });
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
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        await using var engine = await TestSupport.StartEngineAsync();
        var sessionId = await CreateAsync(engine, "MQTT", port, new { clientId = "dev-1", reconnectIntervalMs = 100 });
        var connected = await engine.CallAsync("session.connect", new { sessionId });
        Assert.Equal("connected", connected.GetProperty("state").GetString());
        await engine.CallAsync("mqtt.subscribe", new { sessionId, topic = "lab/+/down", qos = 1 });

        await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(
            new MqttApplicationMessageBuilder().WithTopic("lab/dev-1/down").WithPayload("cmd").Build()));
        var inbound = await WaitForLogAsync(engine, sessionId, log => log.GetProperty("direction").GetString() == "in");
        Assert.Equal("lab/dev-1/down", inbound.GetProperty("endpoint").GetString());

        var receipt = await engine.CallAsync("message.sendWithReceipt", new { sessionId, route = "lab/dev-1/up", payload = "{\"t\":1}", qos = 1 });
        var confirmation = receipt.GetProperty("protocolConfirmation");
        Assert.Equal("PUBACK", confirmation.GetProperty("acknowledgementType").GetString());
        Assert.True(confirmation.GetProperty("isSuccess").GetBoolean());

        var generation = connected.GetProperty("connectionGeneration").GetInt64();
        await engine.CallAsync("mqtt.forceClose", new { sessionId });
        await WaitUntilAsync(async () =>
        {
            var session = (await engine.CallAsync("session.list")).EnumerateArray().Single();
            return session.GetProperty("state").GetString() == "connected" && session.GetProperty("connectionGeneration").GetInt64() > generation
                && session.GetProperty("subscriptionGeneration").GetInt64() == session.GetProperty("connectionGeneration").GetInt64();
        });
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
        var response = await engine.CallAsync("http.request", new { sessionId, method = "POST", path = "/api/echo", body = new { on = true } });
        Assert.Equal(200, response.GetProperty("statusCode").GetInt32());
        Assert.Equal("POST /api/echo {\"on\":true}", response.GetProperty("body").GetString());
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
        await stream.ReadExactlyAsync(buffer, timeout.Token);
        return buffer;
    }

    private static async Task<JsonElement> WaitForLogAsync(SessionEngine engine, string sessionId, Func<JsonElement, bool> match)
    {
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
        var deadline = DateTime.UtcNow + Wait;
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in time");
            await Task.Delay(50);
        }
    }

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>An HTTP server on 127.0.0.1 that answers every request with its method, path and body.</summary>
    private sealed class HttpPeer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public HttpPeer()
        {
            Port = TestSupport.FreeTcpPort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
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
                LastAuthorization = context.Request.Headers["Authorization"];
                using var reader = new StreamReader(context.Request.InputStream);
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
