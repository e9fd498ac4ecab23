/*
 * Simulates a JT/T 808 vehicle terminal on one TCP link to a platform. ConnectAsync opens the link
 * and starts two loops on a per-link cancellation source. The receive loop cuts frames out of the
 * byte stream, decodes them and hands each one to HandlePacketAsync, which updates the
 * registration and authentication flags from platform replies and sends automatic answers. The
 * heartbeat loop sends 0x0002 while the terminal is authenticated. Commands, heartbeats, answers
 * and the trajectory runner all send through SendFrameAsync, which gives each frame the next
 * sequence and records it so that replies can be matched. DisconnectAsync, or the platform closing
 * the link, cancels all of this and clears the session flags.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Jt808;

/// <summary>
/// JT/T 808 终端模拟器运行时：作为 TCP 客户端连接平台，发送注册、鉴权、心跳、位置与轨迹，
/// 并自动应答平台的位置查询 0x8201。
/// </summary>
public sealed class Jt808TerminalRuntime : SessionRuntimeBase
{
    /// <summary>
    /// Keeps frames from commands, heartbeats, automatic answers and trajectories from interleaving
    /// their bytes on the one stream.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Guards _sentMessages, which the sending tasks fill and the receive loop reads and prunes.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>Sequence to message id of recent uplinks, so platform replies can be correlated.</summary>
    private readonly Dictionary<ushort, ushort> _sentMessages = new();
    private TcpClient? _tcpClient;
    private NetworkStream? _stream;
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;
    private Task? _heartbeatTask;
    /// <summary>
    /// Incremented with Interlocked and cut to 16 bits in SendFrameAsync, so the first frame after
    /// construction carries sequence 1.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// Written by the receive loop and read by the heartbeat loop and by commands on other threads.
    /// </summary>
    private volatile bool _registered;
    private volatile bool _authenticated;
    /// <summary>
    /// Filled only from a successful 0x8100 reply that carries bytes after the result, and reset on
    /// every new link.
    /// </summary>
    private byte[]? _platformAuthCode;
    /// <summary>
    /// Starts with only the current time set and every other field at its default, so a 0x8201
    /// query answered before any location send reports those defaults.
    /// </summary>
    private Jt808Location _lastLocation;
    /// <summary>
    /// Kept after a run ends, so the trajectory snapshot can still report its final state and
    /// counters.
    /// </summary>
    private TrajectoryRun? _trajectory;

    public Jt808TerminalRuntime(SessionDefinition definition) : this(definition, RuntimeClock.System) { }

    internal Jt808TerminalRuntime(SessionDefinition definition, TimeProvider timeProvider) : base(definition, timeProvider)
    {
        _lastLocation = new Jt808Location { Time = Clock.GetLocalNow() };
    }

    public override SessionSnapshot Snapshot => BuildSnapshot(Endpoint, null, _registered, _authenticated);

    private string Endpoint => Definition.Host + ":" + Definition.Port.ToString(CultureInfo.InvariantCulture);

    public override async Task ConnectAsync(CancellationToken token = default)
    {
        // A stream whose client no longer reports Connected falls through, and a new client is
        // made.
        if (_stream is not null && _tcpClient?.Connected == true)
        {
            return;
        }

        try
        {
            SetState("connecting");
            TcpClient client = new();
            // Either the caller's token or the timer aborts the connect. For example, a TimeoutMs
            // of 200 still waits 500 ms, and 3000 waits 3 s.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The connect timeout is never shorter than 500 ms, as for the fleet terminals.
            timeout.CancelAfter(Math.Max(500, Definition.TimeoutMs));
            await client.ConnectAsync(Definition.Host, Definition.Port, timeout.Token);
            _tcpClient = client;
            _stream = client.GetStream();
            // A new link starts unregistered. The loops live as long as the link, not the call.
            _registered = _authenticated = false;
            _platformAuthCode = null;
            _cts = new CancellationTokenSource();
            SetState("connected");
            _receiveTask = ReceiveLoopAsync(_cts.Token);
            _heartbeatTask = HeartbeatLoopAsync(_cts.Token);
        }
        catch (Exception ex)
        {
            // DisconnectAsync clears any partial state and sets "disconnected", so "faulted" is
            // set after it to be the state that remains.
            await DisconnectAsync(token);
            SetState("faulted", "JT808_CONNECT_FAILED", ex.Message);
            throw new EngineException("JT808_CONNECT_FAILED", ex.Message, retryable: true, inner: ex);
        }
    }

    public override async Task DisconnectAsync(CancellationToken token = default)
    {
        // Stopping the trajectory first keeps its runner from sending while the link is torn down.
        await StopTrajectoryAsync();
        // Swapping the field out means a second disconnect, or one after the platform closed the
        // link, finds nothing to cancel.
        var cts = Interlocked.Exchange(ref _cts, null);
        cts?.Cancel();
        // Disposing the stream also ends a read that the receive loop may still be waiting on.
        _stream?.Dispose();
        _tcpClient?.Dispose();
        _stream = null;
        _tcpClient = null;
        // Both loops are awaited so that neither one is still running when the flags are reset and
        // the state is set.
        foreach (var task in new[] { _receiveTask, _heartbeatTask })
        {
            if (task is null) continue;
            try { await task; } catch (OperationCanceledException) { }
        }

        _receiveTask = _heartbeatTask = null;
        cts?.Dispose();
        // The flags are cleared even when the receive loop had already closed the link.
        _registered = _authenticated = false;
        SetState("disconnected");
    }

    protected override async Task SendCoreAsync(SendMessageRequest request, byte[] payload, CancellationToken token)
    {
        // The stream is captured once, so a disconnect during the send does not swap it out under
        // the write.
        var stream = _stream ?? throw new EngineException("NOT_CONNECTED", "JT808 会话尚未连接。");
        await _sendGate.WaitAsync(token);
        try
        {
            await stream.WriteAsync(payload, token);
            await stream.FlushAsync(token);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public override async Task<object?> ExecuteAsync(string command, JsonElement parameters, CancellationToken token = default)
    {
        // Cancellation is checked once up front; after that the token is passed on to each send.
        token.ThrowIfCancellationRequested();
        switch (command)
        {
            case "jt808.register":
                return await SendFrameAsync(0x0100, Jt808Codec.BuildRegistrationBody(Definition), "Manual", token);
            case "jt808.authenticate":
                // The code handed out in 0x8100 wins over the configured one.
                return await SendFrameAsync(0x0102, _platformAuthCode ?? Encoding.UTF8.GetBytes(Definition.AuthCode ?? string.Empty), "Manual", token);
            case "jt808.heartbeat":
                return await SendFrameAsync(0x0002, [], "Manual", token);
            case "jt808.logout":
                return await SendFrameAsync(0x0003, [], "Manual", token);
            case "jt808.sendLocation":
                {
                    // Fields that are not given are taken from the last location, so a call with
                    // only a speed keeps the previous position.
                    var location = ParseLocation(parameters);
                    var result = await SendFrameAsync(0x0200, Jt808Codec.BuildLocationBody(location), "Manual", token);
                    // Set only after the send returns, so a failed send leaves the previous
                    // location for later 0x8201 answers.
                    _lastLocation = location;
                    return result;
                }
            case "jt808.send":
                // A missing bodyHex sends the frame with whatever body an empty hex text decodes
                // to.
                return await SendFrameAsync(ParseMessageId(parameters), ParseHex(parameters, "bodyHex", required: false), "Manual", token);
            case "jt808.decode":
                {
                    // Decodes the given frame without touching the link; the packet fields come
                    // back with the body as hex.
                    var packet = Jt808Codec.Decode(ParseHex(parameters, "hex", required: true));
                    var fields = Describe(packet);
                    fields["bodyHex"] = Convert.ToHexString(packet.Body);
                    return fields;
                }
            // Reads the fields without locking; "connected" only tells whether a stream is
            // currently held.
            case "jt808.deviceState.get":
                return new
                {
                    sessionId = Definition.Id,
                    phone = Definition.TerminalPhone,
                    version = Definition.JtVersion,
                    connected = _stream is not null,
                    registered = _registered,
                    authenticated = _authenticated,
                    authCodeReceived = _platformAuthCode is not null,
                    lastLocation = DescribeLocation(_lastLocation),
                    trajectory = TrajectorySnapshot()
                };
            case "jt808.startTrajectory":
                return await StartTrajectoryAsync(parameters);
            case "jt808.pauseTrajectory":
                {
                    var run = _trajectory;
                    if (run is null || run.State != "running")
                        throw new EngineException("JT808_TRAJECTORY_NOT_RUNNING", "当前没有运行中的轨迹");
                    // Resume is set under the run's lock, the same lock that resuming uses to
                    // complete it. The runner checks it only before its next batch, so a batch
                    // already being sent still goes out.
                    lock (run) run.Resume ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    run.State = "paused";
                    return TrajectorySnapshot();
                }
            case "jt808.stopTrajectory":
                await StopTrajectoryAsync();
                return TrajectorySnapshot();
            default:
                return await base.ExecuteAsync(command, parameters, token);
        }
    }

    private async Task<object> SendFrameAsync(ushort messageId, byte[] body, string source, CancellationToken token)
    {
        // The cast keeps the low 16 bits, so sequence 65535 is followed by 0, and the int
        // overflowing after 2^31 sends keeps the same run of values.
        var sequence = unchecked((ushort)Interlocked.Increment(ref _sequence));
        var frame = Jt808Codec.Encode(messageId, sequence, Definition.TerminalPhone, Definition.JtVersion, body);
        // The sequence is recorded before the frame is written, so a reply that arrives before the
        // send returns can still be matched.
        lock (_gate)
        {
            // Replies older than the last 1024 uplinks are no longer correlated.
            if (_sentMessages.Count >= 1024) _sentMessages.Clear();
            _sentMessages[sequence] = messageId;
        }

        // The frame goes to the base as hex text marked "Hex", with its message id and sequence
        // attached as receipt metadata.
        var receipt = await SendWithReceiptAsync(new SendMessageRequest
        {
            SessionId = Definition.Id,
            Route = Endpoint,
            Payload = Convert.ToHexString(frame),
            Format = "Hex",
            Source = source
        }, new Dictionary<string, object?> { ["messageId"] = messageId, ["sequence"] = sequence }, token);
        return new { messageId, sequence, hex = Convert.ToHexString(frame), receipt };
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        // Holds the bytes of a partly received frame across reads.
        var pending = new List<byte>(1024);
        var buffer = new byte[8192];
        try
        {
            // The loop also ends when the stream field has been cleared by a disconnect.
            while (!token.IsCancellationRequested && _stream is { } stream)
            {
                var read = await stream.ReadAsync(buffer, token);
                // A zero-byte read means the platform closed the link; the finally block then
                // tears it down.
                if (read == 0) break;
                pending.AddRange(buffer.AsSpan(0, read).ToArray());
                // One read may yield several frames or none, so frames are taken until no complete
                // one remains.
                while (FleetTerminal.TryTakeFrame(pending, out var frame))
                {
                    Jt808Packet packet;
                    try
                    {
                        packet = Jt808Codec.Decode(frame);
                    }
                    catch (EngineException ex)
                    {
                        // An undecodable frame is still logged, with the error code and text in
                        // its metadata, and the loop moves on to the next frame.
                        Receive(frame, Endpoint, new() { ["errorCode"] = ex.Code, ["error"] = ex.Message });
                        continue;
                    }

                    // Awaited inline, so automatic answers go out before the next frame is handled
                    // and stay in the order of the requests.
                    await HandlePacketAsync(packet, frame, token);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is logged here, and the finally block then closes the link.
            EmitError("JT808_RECEIVE_FAILED", ex.Message);
        }
        finally
        {
            // Reached without our cancellation only when the platform closed or reading failed.
            if (!token.IsCancellationRequested)
            {
                // Cancelling the link source also ends the heartbeat loop and any trajectory,
                // because the trajectory token is linked to it.
                var active = Interlocked.Exchange(ref _cts, null);
                active?.Cancel();
                Interlocked.Exchange(ref _stream, null)?.Dispose();
                Interlocked.Exchange(ref _tcpClient, null)?.Dispose();
                _registered = _authenticated = false;
                SetState("disconnected", "JT808_REMOTE_CLOSED", "JT808 平台已关闭连接。");
            }
        }
    }

    private async Task HandlePacketAsync(Jt808Packet packet, byte[] frame, CancellationToken token)
    {
        var metadata = Describe(packet);
        var body = packet.Body;
        // 0x8001 names the answered uplink in bytes 2-3; 0x8100 always answers 0x0100.
        ushort? answered = packet.MessageId switch
        {
            0x8001 when body.Length >= 5 => BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(2, 2)),
            0x8100 when body.Length >= 3 => 0x0100,
            _ => null
        };
        // Worked example: a 0x8001 body of 00 07 01 02 00 gives reply sequence 7, answered id
        // 0x0102 and result 0 from byte 4. For 0x8100 the result is byte 2.
        if (answered is { } answeredId)
        {
            var responseSequence = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(0, 2));
            var result = packet.MessageId == 0x8100 ? body[2] : body[4];
            // A reply counts as correlated only if its sequence was recorded for the same message
            // id. Remove runs only on that match, so a mismatched reply leaves the entry in place,
            // and a duplicate of a matched reply reports false.
            lock (_gate)
            {
                metadata["correlatedResponse"] = _sentMessages.TryGetValue(responseSequence, out var sentId) && sentId == answeredId &&
                                                 _sentMessages.Remove(responseSequence);
            }

            // State is updated before the reply is logged, so whoever sees the reply sees the state.
            if (packet.MessageId == 0x8100)
            {
                // A failed result clears a registration that had succeeded before. On success,
                // body 00 01 00 41 42 stores the auth code 41 42.
                _registered = result == Jt808Result.Success;
                if (_registered && body.Length > 3) _platformAuthCode = body[3..];
            }
            else if (answeredId == 0x0102)
            {
                // Any non-zero result clears authentication, so heartbeats stop until a later
                // authentication succeeds.
                _authenticated = result == Jt808Result.Success;
            }
            else if (answeredId == 0x0003 && result == Jt808Result.Success)
            {
                // Only a successful logout reply clears the flags; a failed one leaves them as
                // they were.
                _registered = _authenticated = false;
            }
        }

        Receive(frame, Endpoint, metadata);
        if (packet.MessageId == 0x8201)
        {
            // Location query reply: the query's sequence, then the last reported location.
            var location = Jt808Codec.BuildLocationBody(_lastLocation);
            // Worked example: a query with sequence 0x0012 gets a reply body that starts 00 12 and
            // is followed by the location bytes.
            var reply = new byte[2 + location.Length];
            BinaryPrimitives.WriteUInt16BigEndian(reply, packet.Sequence);
            location.CopyTo(reply, 2);
            await SendAutoResponseAsync(0x0201, reply, token);
        }
        else if (answered is null && (packet.MessageId & 0x8000) != 0)
        {
            // Any other platform message is acknowledged with 0x0001, as the fleet terminals do.
            await SendAutoResponseAsync(0x0001, Jt808Codec.BuildTerminalCommonResponse(packet.Sequence, packet.MessageId, Jt808Result.Success), token);
        }
    }

    /// <summary>
    /// Send failures are logged rather than thrown, so one failed answer does not end the receive
    /// loop; cancellation still propagates and ends it.
    /// </summary>
    private async Task SendAutoResponseAsync(ushort messageId, byte[] body, CancellationToken token)
    {
        try
        {
            await SendFrameAsync(messageId, body, "ProtocolAutoResponse", token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            EmitError("JT808_AUTO_RESPONSE_FAILED", ex.Message);
        }
    }

    private async Task HeartbeatLoopAsync(CancellationToken token)
    {
        // A zero or negative interval turns off heartbeats for the whole link.
        if (Definition.HeartbeatSeconds <= 0) return;
        // The timer runs on the session clock, so an injected TimeProvider controls the ticks.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Definition.HeartbeatSeconds), Clock);
        // Cancellation makes the wait throw, which ends the loop; DisconnectAsync swallows that
        // exception.
        while (await timer.WaitForNextTickAsync(token))
        {
            // Heartbeats keep an authenticated link alive; before that the terminal stays silent.
            if (!_authenticated) continue;
            try
            {
                await SendFrameAsync(0x0002, [], "Heartbeat", token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                EmitError("JT808_HEARTBEAT_FAILED", ex.Message);
            }
        }
    }

    private async Task<object?> StartTrajectoryAsync(JsonElement parameters)
    {
        var current = _trajectory;
        // Points that are present and not null always start a new run. Otherwise the call can only
        // resume a paused one.
        var hasPoints = parameters.TryGetProperty("points", out var pointsElement) && pointsElement.ValueKind != JsonValueKind.Null;
        if (!hasPoints)
        {
            // Without points a paused trajectory resumes where it stopped.
            if (current is null || current.State != "paused")
                throw new EngineException("JT808_TRAJECTORY_POINTS_REQUIRED", "轨迹点不能为空");
            // The state change and the completion happen under the lock that pausing uses.
            // Clearing Resume lets the runner's next check find no pause gate.
            lock (current)
            {
                current.State = "running";
                current.Resume?.TrySetResult();
                current.Resume = null;
            }

            return TrajectorySnapshot();
        }

        var points = DRALALINJson.DeserializeStrict<List<TrajectoryPoint>>(pointsElement, "JT808 trajectory points");
        if (points is null || points.Count == 0)
            throw new EngineException("JT808_TRAJECTORY_POINTS_REQUIRED", "轨迹点不能为空");
        // The link's source is captured so that the run's token can be linked to it, and a
        // disconnect or remote close then also cancels the run.
        var connection = _cts ?? throw new EngineException("NOT_CONNECTED", "JT808 会话尚未连接。");
        // Replaces any earlier trajectory. At most 30 points go into one 0x0704 batch, which keeps
        // the body under the 1023-byte limit.
        await StopTrajectoryAsync();
        // Limits: intervalMs is at least 100 and defaults to 1000, so 50 becomes 100. Loop is on
        // only for a JSON true. Batch is clamped to 1–30 with a default of 1, so 0 becomes 1 and
        // 50 becomes 30.
        var run = new TrajectoryRun(
            points,
            Math.Max(100, ReadInt(parameters, "intervalMs") ?? 1000),
            parameters.TryGetProperty("loop", out var loop) && loop.ValueKind == JsonValueKind.True,
            Math.Clamp(ReadInt(parameters, "batch") ?? 1, 1, 30),
            CancellationTokenSource.CreateLinkedTokenSource(connection.Token));
        _trajectory = run;
        // The task is stored on the run so that StopTrajectoryAsync can await it.
        run.Task = RunTrajectoryAsync(run, run.Cancellation.Token);
        return TrajectorySnapshot();
    }

    private async Task RunTrajectoryAsync(TrajectoryRun run, CancellationToken token)
    {
        // Yielding first lets run.Task be assigned, and the command return, before the first frame
        // is sent.
        await Task.Yield();
        try
        {
            while (!token.IsCancellationRequested)
            {
                Task? resume;
                lock (run) resume = run.Resume?.Task;
                // While paused, the runner waits here until it is resumed or its token is
                // cancelled.
                if (resume is not null) await resume.WaitAsync(token);
                // Worked example: 7 points with batch 3 give slices of 3, 3 and 1, because the
                // last GetRange takes Math.Min(3, 7 - 6) = 1.
                var slice = run.Points.GetRange(run.Index, Math.Min(run.Batch, run.Points.Count - run.Index));
                var locations = slice.Select(point => new Jt808Location
                {
                    Latitude = point.Latitude,
                    Longitude = point.Longitude,
                    Altitude = point.Altitude,
                    SpeedKph = point.SpeedKph,
                    Direction = point.Direction,
                    Time = Clock.GetLocalNow()
                }).ToList();
                // With a batch above 1, every slice goes as 0x0704, including a one-point tail; a
                // batch of 1 sends each point as 0x0200.
                if (run.Batch > 1)
                    await SendFrameAsync(0x0704, Jt808Codec.BuildBatchLocationBody(locations), "Trajectory", token);
                else
                    await SendFrameAsync(0x0200, Jt808Codec.BuildLocationBody(locations[0]), "Trajectory", token);
                // The slice's last point becomes the location that 0x8201 answers and later manual
                // sends start from.
                _lastLocation = locations[^1];
                run.Sent += locations.Count;
                run.Index += locations.Count;
                // Without looping, the run ends as "completed" right after the last send, with no
                // final delay.
                if (run.Index >= run.Points.Count)
                {
                    if (!run.Loop) { run.State = "completed"; return; }
                    run.Index = 0;
                }

                // A point's dwell time is spent on top of the interval before moving on.
                var delay = TimeSpan.FromMilliseconds(run.IntervalMs) + TimeSpan.FromSeconds(Math.Max(0, slice.Max(point => point.DwellSeconds)));
                // Worked example: an interval of 1000 ms with slice dwells of 0 and 5 gives a 6 s
                // delay. A negative dwell counts as 0.
                await Task.Delay(delay, Clock, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation marks the run "stopped", whether it was running or paused.
            run.State = "stopped";
        }
        catch (Exception ex)
        {
            // A failed send ends the run as "faulted"; it is not retried.
            run.State = "faulted";
            EmitError("JT808_TRAJECTORY_FAILED", ex.Message);
        }
    }

    private async Task StopTrajectoryAsync()
    {
        var run = _trajectory;
        // Taking the task out makes a second stop a no-op.
        if (run?.Task is not { } task) return;
        run.Task = null;
        // Only the run's own source is cancelled; the link and its loops stay up.
        run.Cancellation.Cancel();
        try { await task; } catch (OperationCanceledException) { }
        // A run that already ended as "completed" or "faulted" keeps that state.
        if (run.State is "running" or "paused") run.State = "stopped";
        // Disposed only after the runner has finished, so nothing is still using its token.
        run.Cancellation.Dispose();
    }

    /// <summary>
    /// Before any run has been started, the snapshot reports "stopped".
    /// </summary>
    private object? TrajectorySnapshot() => _trajectory is not { } run ? new { state = "stopped" } : new
    {
        state = run.State,
        index = run.Index,
        total = run.Points.Count,
        sent = run.Sent,
        loop = run.Loop,
        intervalMs = run.IntervalMs,
        batch = run.Batch
    };

    private Jt808Location ParseLocation(JsonElement parameters)
    {
        // Omitted fields keep the last reported values; the time is always now.
        var last = _lastLocation;
        var location = new Jt808Location
        {
            Alarm = last.Alarm,
            Status = last.Status,
            Latitude = last.Latitude,
            Longitude = last.Longitude,
            Altitude = last.Altitude,
            SpeedKph = last.SpeedKph,
            Direction = last.Direction,
            Time = Clock.GetLocalNow()
        };
        // An absent or null location sends a copy of the last one with the current time. Any other
        // non-object value is an error.
        if (!parameters.TryGetProperty("location", out var value) || value.ValueKind == JsonValueKind.Null) return location;
        if (value.ValueKind != JsonValueKind.Object)
            throw new EngineException("JT808_LOCATION_INVALID", "location 必须是对象");
        foreach (var property in value.EnumerateObject())
        {
            // Every property must be numeric, even one whose name is then ignored. Strings such as
            // "31.25" are parsed with the invariant culture, and names match in any case.
            var number = ReadDouble(property.Value, property.Name);
            switch (property.Name.ToLowerInvariant())
            {
                case "latitude": location.Latitude = number; break;
                case "longitude": location.Longitude = number; break;
                // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
                case "altitude": location.Altitude = (int)Math.Round(number); break;
                case "speed": location.SpeedKph = number; break;
                case "direction": location.Direction = (int)Math.Round(number); break;
                // Alarm and status must be whole numbers in range, so 1.5 and -1 are both
                // rejected.
                case "alarm": location.Alarm = ToUInt32(number, property.Name); break;
                case "status": location.Status = ToUInt32(number, property.Name); break;
            }
        }

        return location;
    }

    private static Dictionary<string, object?> Describe(Jt808Packet packet) => new()
    {
        ["messageId"] = packet.MessageId,
        ["sequence"] = packet.Sequence,
        ["phone"] = packet.Phone,
        ["version"] = packet.Version,
        ["checksumValid"] = true,
        ["isSubpackage"] = packet.IsSubpackage,
        ["packageTotal"] = packet.PackageTotal,
        ["packageIndex"] = packet.PackageIndex,
        ["bodyLength"] = packet.Body.Length
    };

    private static object DescribeLocation(Jt808Location location) => new
    {
        latitude = location.Latitude,
        longitude = location.Longitude,
        altitude = location.Altitude,
        speedKph = location.SpeedKph,
        direction = location.Direction,
        alarm = location.Alarm,
        status = location.Status,
        time = location.Time
    };

    private static ushort ParseMessageId(JsonElement parameters)
    {
        // A number, or a hex string with or without 0x, such as "0x8300" or "0200".
        if (parameters.TryGetProperty("messageId", out var value))
        {
            // A JSON number must fit in 0–65535. A number out of range, such as 70000, falls
            // through to the text path with empty text and is rejected. Strings are always read as
            // hex, so "512" is 0x512 and "0200" is 512.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetUInt16(out var number)) return number;
            var text = value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() ?? string.Empty : string.Empty;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
            if (ushort.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out number)) return number;
        }

        throw new EngineException("JT808_MESSAGE_ID_INVALID", "messageId 必须是 0 到 0xFFFF 的消息 ID");
    }

    private static byte[] ParseHex(JsonElement parameters, string name, bool required)
    {
        // A value that is not a string counts as missing.
        var text = parameters.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        if (required && string.IsNullOrWhiteSpace(text))
            throw new EngineException("PARAMETER_REQUIRED", name + " 不能为空。");
        try
        {
            return DecodePayload(text ?? string.Empty, "Hex");
        }
        catch (EngineException ex)
        {
            // The decode error is re-raised under a JT808 code, with the parameter name in the
            // message.
            throw new EngineException("JT808_HEX_INVALID", name + " 不是有效十六进制：" + ex.Message);
        }
    }

    private static double ReadDouble(JsonElement value, string name)
    {
        if (value.ValueKind == JsonValueKind.Number) return value.GetDouble();
        if (value.ValueKind == JsonValueKind.String &&
            double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number;
        throw new EngineException("JT808_LOCATION_INVALID", name + " 必须是数字");
    }

    /// <summary>
    /// The floor test rejects fractions; 4294967295 is accepted and 4294967296 is not.
    /// </summary>
    private static uint ToUInt32(double value, string name) => value is >= 0 and <= uint.MaxValue && value == Math.Floor(value)
        ? (uint)value
        : throw new EngineException("JT808_LOCATION_INVALID", name + " 必须是 0 到 4294967295 的整数");

    private static int? ReadInt(JsonElement parameters, string name)
    {
        // Absent or null returns null, so the caller's default applies. A fraction or a string
        // such as "1000" is an error.
        if (!parameters.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
        throw new EngineException("PARAMETER_INVALID", name + " 必须是整数。");
    }

    private void EmitError(string code, string message)
    {
        // Errors go out as "error" messages from "System" on the endpoint route, with the code in
        // the metadata.
        EmitMessage(new RuntimeMessage(Clock)
        {
            Payload = Encoding.UTF8.GetBytes(message),
            Direction = "error",
            Source = "System",
            Route = Endpoint,
            Metadata = { ["errorCode"] = code }
        });
    }

    public override async ValueTask DisposeAsync()
    {
        // The base disposal is awaited first, and only then is the send gate disposed.
        await base.DisposeAsync();
        _sendGate.Dispose();
    }

    /// <summary>
    /// Shared between command calls and its runner task. Resume is read and written under a lock on
    /// the run, State is volatile, and Index and Sent are written only by the runner.
    /// </summary>
    private sealed class TrajectoryRun(List<TrajectoryPoint> points, int intervalMs, bool loop, int batch, CancellationTokenSource cancellation)
    {
        public List<TrajectoryPoint> Points { get; } = points;
        public int IntervalMs { get; } = intervalMs;
        public bool Loop { get; } = loop;
        public int Batch { get; } = batch;
        public CancellationTokenSource Cancellation { get; } = cancellation;
        public Task? Task { get; set; }
        public TaskCompletionSource? Resume { get; set; }
        public volatile string State = "running";
        public int Index;
        /// <summary>
        /// Counts every point sent across all loops; for example, 4 points looped twice give 8,
        /// with Index back at 0.
        /// </summary>
        public long Sent;
    }
}
