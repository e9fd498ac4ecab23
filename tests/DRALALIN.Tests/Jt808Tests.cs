/*
 * Checks the JT808 protocol support against an in-process platform: a single terminal session
 * going through register, authenticate, heartbeat, location and trajectory steps; a multi-terminal
 * fleet with pause, resume, reconnect and stop; frame decoding; and error codes. Each test starts
 * its own engine through TestSupport and drives it only by named engine calls. The nested Platform
 * listens on loopback, decodes each uplink with the project's codec, records it in a queue and
 * answers it, while tests poll that queue with WaitForAsync and Count. WaitUntilAsync polls engine
 * state the same way, since registration and authentication complete asynchronously.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DRALALIN.Engine;
using DRALALIN.Protocols.Jt808;

namespace DRALALIN.Tests;

public sealed class Jt808Tests
{
    [Fact]
    public async Task TerminalSessionRegistersAuthenticatesReportsAndAnswersLocationQuery()
    {
        await using var platform = new Platform();
        await using var engine = await TestSupport.StartEngineAsync();
        // The created session targets the platform's port; connecting must report the connected
        // state before any JT808 message is sent.
        var id = await CreateSessionAsync(engine, platform.Port);
        Assert.Equal("connected", (await engine.CallAsync("session.connect", new { sessionId = id })).GetProperty("state").GetString());

        await engine.CallAsync("jt808.register", new { sessionId = id });
        var register = await platform.WaitForAsync(0x0100);
        Assert.Equal("013800138000", register.Phone);
        // The registered flag is set only once the platform's 0x8100 answer has been processed, so
        // it is polled rather than read once.
        await WaitUntilAsync(async () => (await engine.CallAsync("jt808.deviceState.get", new { sessionId = id })).GetProperty("registered").GetBoolean());

        await engine.CallAsync("jt808.authenticate", new { sessionId = id });
        // The auth code handed out in 0x8100 is the one sent back.
        Assert.Equal("AUTH138000"u8.ToArray(), (await platform.WaitForAsync(0x0102)).Body);
        await WaitUntilAsync(async () => (await engine.CallAsync("jt808.deviceState.get", new { sessionId = id })).GetProperty("authenticated").GetBoolean());

        await engine.CallAsync("jt808.heartbeat", new { sessionId = id });
        await platform.WaitForAsync(0x0002);
        await engine.CallAsync("jt808.sendLocation", new { sessionId = id, location = new { latitude = 30.09, longitude = 120.0, speed = 12 } });
        var location = await platform.WaitForAsync(0x0200);
        // In the 0x0200 body, the 4-byte alarm flag and 4-byte status come first, so latitude
        // starts at offset 8 in millionths of a degree: 30.09 becomes 30_090_000.
        Assert.Equal(30_090_000u, BinaryPrimitives.ReadUInt32BigEndian(location.Body.AsSpan(8)));
        // Speed sits at offset 18, after latitude, longitude and a 2-byte altitude, in tenths of
        // km/h: speed 12 is read back as 120.
        Assert.Equal(120, BinaryPrimitives.ReadUInt16BigEndian(location.Body.AsSpan(18)));

        // The platform's location query is answered with 0x0201: its sequence, then the last location.
        await platform.SendAsync(0x8201, 0x4242, []);
        var reply = await platform.WaitForAsync(0x0201);
        Assert.Equal(0x4242, BinaryPrimitives.ReadUInt16BigEndian(reply.Body));
        // The reply starts with the 2-byte query sequence, so the location block starts at offset
        // 2 and its latitude at 2 + 8.
        Assert.Equal(30_090_000u, BinaryPrimitives.ReadUInt32BigEndian(reply.Body.AsSpan(2 + 8)));

        // Earlier uplinks are dropped so the trajectory checks below see only the packets the
        // trajectory sends.
        platform.Clear();
        var started = await engine.CallAsync("jt808.startTrajectory", new
        {
            sessionId = id,
            points = new[] { new { latitude = 31.0, longitude = 121.0 }, new { latitude = 31.1, longitude = 121.1 } },
            intervalMs = 100,
            loop = true
        });
        Assert.Equal("running", started.GetProperty("state").GetString());
        // A report at 31.1 degrees shows the trajectory reached its second point.
        await platform.WaitForAsync(0x0200, packet => BinaryPrimitives.ReadUInt32BigEndian(packet.Body.AsSpan(8)) == 31_100_000u);
        Assert.Equal("paused", (await engine.CallAsync("jt808.pauseTrajectory", new { sessionId = id })).GetProperty("state").GetString());
        // The first delay lets a send already under way land before counting; the 300 ms after it
        // spans three 100 ms intervals in which a paused trajectory must send nothing.
        await Task.Delay(150);
        var count = platform.Count(0x0200);
        await Task.Delay(300);
        Assert.Equal(count, platform.Count(0x0200));
        Assert.Equal("stopped", (await engine.CallAsync("jt808.stopTrajectory", new { sessionId = id })).GetProperty("state").GetString());

        var state = await engine.CallAsync("jt808.deviceState.get", new { sessionId = id });
        Assert.True(state.GetProperty("registered").GetBoolean() && state.GetProperty("authenticated").GetBoolean());
        // The platform's replies are logged as correlated to the uplink they answer.
        var logs = await engine.CallAsync("logs.query", new { sessionId = id, limit = 200 });
        Assert.Contains(logs.EnumerateArray(), log => log.GetProperty("direction").GetString() == "out" &&
            log.GetProperty("source").GetString() == "ProtocolAutoResponse");
        Assert.Contains(logs.EnumerateArray(), log => log.GetProperty("direction").GetString() == "in" &&
            log.GetProperty("metadata").TryGetProperty("correlatedResponse", out var correlated) && correlated.GetBoolean());
    }

    [Fact]
    public async Task FleetRegistersAuthenticatesAndReportsAgainstPlatform()
    {
        await using var platform = new Platform();
        await using var engine = await TestSupport.StartEngineAsync();
        // Three terminals connect at up to five per second, reporting every 500 ms and sending
        // heartbeats every 5 s.
        await engine.CallAsync("jt808.fleet.start", new
        {
            host = "127.0.0.1", port = platform.Port, version = "2013", terminalCount = 3, basePhone = "018900000000",
            connectPerSecond = 5, locationIntervalMs = 500, heartbeatSeconds = 5
        });
        // Paused while still connecting: terminals register and authenticate, but report nothing,
        // and the pause outlasts the end of connecting.
        Assert.Equal("paused", (await engine.CallAsync("jt808.fleet.pause")).GetProperty("status").GetString());
        await WaitUntilAsync(async () =>
        {
            var fleet = await engine.CallAsync("jt808.fleet.get");
            return fleet.GetProperty("registered").GetInt32() == 3 && fleet.GetProperty("authenticated").GetInt32() == 3;
        });
        // 600 ms is longer than one 500 ms location interval, so a missed pause would have let at
        // least one 0x0200 arrive.
        await Task.Delay(600);
        Assert.Equal("paused", (await engine.CallAsync("jt808.fleet.get")).GetProperty("status").GetString());
        Assert.Equal(0, platform.Count(0x0200));
        // One 0x0102 per terminal shows all three authenticated while paused.
        Assert.Equal(3, platform.Count(0x0102));

        Assert.Equal("running", (await engine.CallAsync("jt808.fleet.resume")).GetProperty("status").GetString());
        // After resuming, the fleet must count at least three acknowledged messages.
        await WaitUntilAsync(async () => (await engine.CallAsync("jt808.fleet.get")).GetProperty("acknowledged").GetInt64() >= 3);
        var terminal = await engine.CallAsync("jt808.fleet.terminal.get", new { terminalId = "018900000001" });
        Assert.True(terminal.GetProperty("authenticated").GetBoolean());
        Assert.True(terminal.GetProperty("sent").GetInt64() >= 3);

        var stopped = await engine.CallAsync("jt808.fleet.stop");
        Assert.Equal("stopped", stopped.GetProperty("status").GetString());
        // Stopping the fleet removes its terminals, so looking one up afterwards fails with a
        // not-found code.
        Assert.Equal("JT808_FLEET_TERMINAL_NOT_FOUND", (await engine.CallFailsAsync("jt808.fleet.terminal.get", new { terminalId = "018900000001" })).Code);
    }

    [Fact]
    public async Task FleetTerminalThatFailedToConnectRegistersOnceAndReportsAfterReconnect()
    {
        // The platform comes up only after the first connect failed, so the terminal goes through
        // a reconnect; afterwards it must report locations, not re-register every 3 s. With only
        // the far-off reconnect queued, the scheduler must still wake for newly queued actions.
        var port = TestSupport.FreeTcpPort();
        await using var engine = await TestSupport.StartEngineAsync();
        await engine.CallAsync("jt808.fleet.start", new { host = "127.0.0.1", port, version = "2013", terminalCount = 1, locationIntervalMs = 500, connectTimeoutMs = 500 });
        // An error counted by the fleet confirms the first connect attempt failed before the
        // platform exists.
        await WaitUntilAsync(async () => (await engine.CallAsync("jt808.fleet.get")).GetProperty("errors").GetInt64() > 0);
        await using var platform = new Platform(port);
        await platform.WaitForAsync(0x0200, timeoutSeconds: 5);
        // Exactly one 0x0100 means the reconnect did not trigger a second registration.
        Assert.Equal(1, platform.Count(0x0100));
        await engine.CallAsync("jt808.fleet.stop");
    }

    [Fact]
    public async Task FrameDecodeAndJt808DecodeReadTheFrame()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        var body = Jt808Codec.BuildLocationBody(new Jt808Location { Latitude = 30.5, Longitude = 120.25, SpeedKph = 60.5 });
        // The frame is encoded with version 2019, message id 0x0200 and sequence 7, and decoded
        // back through the engine.
        var hex = Convert.ToHexString(Jt808Codec.Encode(0x0200, 7, "013800138000", "2019", body));
        var decoded = await engine.CallAsync("frame.decode", new { protocol = "JT808", rawHex = hex });
        Assert.Equal("PASS", decoded.GetProperty("status").GetString());
        var fields = decoded.GetProperty("fields");
        Assert.Equal(0x0200, fields.GetProperty("jt808.messageId").GetInt32());
        Assert.Equal("2019", fields.GetProperty("jt808.version").GetString());
        Assert.Equal(30.5, fields.GetProperty("jt808.location.latitude").GetDouble());

        // Port 1 suffices because this session is never connected; it only supplies context for
        // jt808.decode.
        var id = await CreateSessionAsync(engine, 1);
        var packet = await engine.CallAsync("jt808.decode", new { sessionId = id, hex });
        Assert.Equal(7, packet.GetProperty("sequence").GetInt32());
        // The 2019 header carries the phone as 20 digits, so the 12-digit number comes back
        // left-padded with zeros.
        Assert.Equal("00000000013800138000", packet.GetProperty("phone").GetString());
        Assert.Equal(Convert.ToHexString(body), packet.GetProperty("bodyHex").GetString());

        // A broken checksum is an error for jt808.decode.
        var broken = hex[..^4] + (hex[^4..^2] == "00" ? "01" : "00") + "7E";
        Assert.Equal("JT808_CHECKSUM_INVALID", (await engine.CallFailsAsync("jt808.decode", new { sessionId = id, hex = broken })).Code);
    }

    [Fact]
    public async Task CommandsFailCleanlyOnBadInputOrWhenNothingRuns()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // A free port with nothing listening makes the connect attempt fail.
        var id = await CreateSessionAsync(engine, TestSupport.FreeTcpPort());
        Assert.Equal("NOT_CONNECTED", (await engine.CallFailsAsync("jt808.register", new { sessionId = id })).Code);
        Assert.Equal("JT808_CONNECT_FAILED", (await engine.CallFailsAsync("session.connect", new { sessionId = id })).Code);
        // 0x1FFFF does not fit in a 16-bit message id, so it is rejected.
        Assert.Equal("JT808_MESSAGE_ID_INVALID", (await engine.CallFailsAsync("jt808.send", new { sessionId = id, messageId = "0x1FFFF" })).Code);
        Assert.Equal("JT808_TRAJECTORY_NOT_RUNNING", (await engine.CallFailsAsync("jt808.pauseTrajectory", new { sessionId = id })).Code);
        Assert.Equal("JT808_TRAJECTORY_POINTS_REQUIRED", (await engine.CallFailsAsync("jt808.startTrajectory", new { sessionId = id })).Code);
    }

    /// <summary>
    /// Creates a TCP session for JT808 version 2013 with terminal phone 013800138000, a 3600 s
    /// heartbeat and a 1000 ms timeout, and returns its id.
    /// </summary>
    private static async Task<string> CreateSessionAsync(SessionEngine engine, int port)
    {
        var created = await engine.CallAsync("session.create", new
        {
            definition = new
            {
                name = "JT808 terminal", protocol = "JT808", transport = "TCP", host = "127.0.0.1", port,
                jtVersion = "2013", terminalPhone = "013800138000", heartbeatSeconds = 3600, timeoutMs = 1000
            }
        });
        return created.GetProperty("session").GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Polls every 20 ms until the condition holds, throwing TimeoutException once the deadline has
    /// passed and the condition is still false.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition, double timeoutSeconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in time");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// The JT808 platform, played in-process with the project's codec: 0x0100 is answered with
    /// 0x8100 (result 0, auth code "AUTH" + the last six phone digits), other uplinks but the
    /// terminal responses 0x0001/0x0201 with 0x8001 result 0.
    /// </summary>
    private sealed class Platform : IAsyncDisposable
    {
        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Every decoded uplink in arrival order, read by Count and WaitForAsync from the test
        /// thread while connection handlers append to it.
        /// </summary>
        private readonly ConcurrentQueue<Jt808Packet> _received = new();
        /// <summary>
        /// The last packet seen on each open connection, which supplies the phone and version for
        /// downlinks that SendAsync sends.
        /// </summary>
        private readonly ConcurrentDictionary<NetworkStream, Jt808Packet> _peers = new();
        /// <summary>
        /// Sequence for platform-originated replies, incremented before each send and shared by all
        /// connections.
        /// </summary>
        private ushort _sequence;

        /// <summary>
        /// Port 0 lets the OS choose a free port; a fixed port is used when a test must start the
        /// platform on a port chosen earlier.
        /// </summary>
        public Platform(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public int Port { get; }

        public int Count(ushort messageId) => _received.Count(packet => packet.MessageId == messageId);

        public void Clear() => _received.Clear();

        /// <summary>
        /// Polls the received packets every 20 ms for the first one with the given message id that
        /// also passes the optional filter, throwing TimeoutException after the deadline.
        /// </summary>
        public async Task<Jt808Packet> WaitForAsync(ushort messageId, Func<Jt808Packet, bool>? match = null, double timeoutSeconds = 3)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                var found = _received.FirstOrDefault(packet => packet.MessageId == messageId && (match?.Invoke(packet) ?? true));
                if (found is not null) return found;
                await Task.Delay(20);
            }

            throw new TimeoutException($"no 0x{messageId:X4} from the terminal");
        }

        /// <summary>Sends a downlink to every connected terminal.</summary>
        public async Task SendAsync(ushort messageId, ushort sequence, byte[] body)
        {
            foreach (var (stream, last) in _peers)
                await stream.WriteAsync(Jt808Codec.Encode(messageId, sequence, last.Phone, last.Version, body));
        }

        /// <summary>
        /// Each accepted client is served without awaiting; the loop ends when disposal cancels the
        /// token or stops the listener, and that exception is swallowed.
        /// </summary>
        private async Task AcceptAsync()
        {
            try
            {
                while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync(_cts.Token));
            }
            catch (Exception) { }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using var _ = client;
            var stream = client.GetStream();
            var pending = new List<byte>();
            var buffer = new byte[4096];
            try
            {
                int read;
                while ((read = await stream.ReadAsync(buffer, _cts.Token)) > 0)
                {
                    // Bytes accumulate across reads, since one read may hold part of a frame or
                    // several frames.
                    pending.AddRange(buffer.AsSpan(0, read).ToArray());
                    // TryTakeFrame takes complete frames from the front of the pending bytes; any
                    // partial frame stays for the next read.
                    while (FleetTerminal.TryTakeFrame(pending, out var frame))
                    {
                        var packet = Jt808Codec.Decode(frame);
                        _peers[stream] = packet;
                        _received.Enqueue(packet);
                        // The 5-byte reply starts with the uplink's sequence; in the general case
                        // it continues with the message id and a zero result byte.
                        var reply = new byte[5];
                        BinaryPrimitives.WriteUInt16BigEndian(reply, packet.Sequence);
                        // For phone 013800138000 the registration reply body is the sequence,
                        // result 0 and AUTH138000, which is the code the terminal must send back
                        // in 0x0102.
                        if (packet.MessageId == 0x0100)
                            reply = [reply[0], reply[1], 0, .. "AUTH"u8, .. System.Text.Encoding.ASCII.GetBytes(packet.Phone[^6..])];
                        else if (packet.MessageId is not (0x0001 or 0x0201))
                            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), packet.MessageId);
                        else continue;
                        // Registration is answered with 0x8100, every other uplink with the
                        // general 0x8001.
                        await stream.WriteAsync(Jt808Codec.Encode(packet.MessageId == 0x0100 ? (ushort)0x8100 : (ushort)0x8001,
                            ++_sequence, packet.Phone, packet.Version, reply), _cts.Token);
                    }
                }
            }
            catch (Exception) { }
            finally { _peers.TryRemove(stream, out var _); }
        }

        /// <summary>
        /// Cancelling the token ends the pending accept and all reads, which closes each client
        /// through its using declaration.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            _cts.Cancel();
            _listener.Stop();
            return ValueTask.CompletedTask;
        }
    }
}
