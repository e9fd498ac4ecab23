/*
 * Runs a Modbus RTU slave session that answers RTU request frames arriving over a TCP connection,
 * an MQTT request topic or a serial channel. TCP and serial bytes collect in a pending buffer and
 * are cut into whole frames, while each MQTT payload is taken as one frame. Every frame then goes
 * through ProcessRequestAsync, which logs it, asks the codec for a reply built from the shared
 * data store, and sends any non-empty reply back over the same transport through SendCoreAsync.
 * The thing-model registry and the codec work on that same store, and operator register commands
 * read and write it too. ConnectAsync starts the receive loop for the chosen transport;
 * DisconnectAsync cancels that loop and releases whichever transport is open.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using DRALALIN.Engine;
using MQTTnet;
using MQTTnet.Protocol;

namespace DRALALIN.Protocols.Modbus;

/// <summary>
/// A session runtime that plays the slave role: it never initiates requests and only replies to
/// frames it receives, plus emitting diagnostic, error and thing-model events into the message log.
/// </summary>
public sealed class ModbusRtuSlaveRuntime : SessionRuntimeBase, IModbusThingModelRuntime
{
    private readonly ModbusThingModelRegistry _thingModels;
    /// <summary>
    /// The single bit and register table behind this slave; the codec answers frames from it and
    /// the registry and operator commands write into it.
    /// </summary>
    private readonly ModbusDataStore _store = new();
    private readonly ModbusCodec _codec;
    /// <summary>
    /// Cancels the current receive loop; it is swapped out atomically in DisconnectAsync so only
    /// one caller cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private TcpClient? _tcpClient;
    private NetworkStream? _tcpStream;
    /// <summary>
    /// The running TCP or serial receive loop; connect logic checks IsCompleted to decide whether
    /// an existing connection is still alive.
    /// </summary>
    private Task? _receiveTask;
    private IMqttClient? _mqttClient;
    /// <summary>
    /// Builds the serial channel from the port definition when SERIAL transport connects, so the
    /// channel type can be supplied by the caller.
    /// </summary>
    private readonly Func<SerialPortDefinition, ISerialByteChannel> _serialFactory;
    private ISerialByteChannel? _serial;

    public ModbusRtuSlaveRuntime(SessionDefinition definition) : this(definition, RuntimeClock.System)
    {
    }

    /// <summary>
    /// Uses WindowsSerialChannel for SERIAL transport with an injectable clock.
    /// </summary>
    internal ModbusRtuSlaveRuntime(SessionDefinition definition, TimeProvider timeProvider)
        : this(definition, options => new WindowsSerialChannel(options), timeProvider)
    {
    }

    /// <summary>
    /// Lets a caller supply how the serial channel is created while keeping the system clock.
    /// </summary>
    public ModbusRtuSlaveRuntime(SessionDefinition definition, Func<SerialPortDefinition, ISerialByteChannel> serialFactory)
        : this(definition, serialFactory, RuntimeClock.System)
    {
    }

    private ModbusRtuSlaveRuntime(SessionDefinition definition, Func<SerialPortDefinition, ISerialByteChannel> serialFactory, TimeProvider timeProvider)
        : base(definition, timeProvider)
    {
        _serialFactory = serialFactory;
        // Only the TCP-over-RTU protocol name is tied to a transport here; other protocol names
        // pass this check with any transport.
        if (definition.Protocol == "ModbusTCP-over-RTU" && definition.Transport != "TCP") throw new EngineException("SESSION_CONFIG_INVALID", "TCP-over-RTU carries RTU frames over TCP only.");
        // The registry is built before the codec because the codec takes the registry's write
        // check and write observer, so writes arriving in frames pass through the thing-model
        // rules.
        _thingModels = new ModbusThingModelRegistry(_store, definition.ModbusThingModels);
        // Thing-model changes are forwarded into the session message log as event entries.
        _thingModels.Activity += EmitThingModelActivity;
        _codec = new ModbusCodec(
            _store,
            definition.UnitId,
            _thingModels.CanAcceptExternalWrite,
            _thingModels.ObserveExternalWrite);
    }

    public IReadOnlyList<ModbusThingModelSnapshot> GetThingModels() => _thingModels.GetSnapshots();

    public void ReloadThingModels(IReadOnlyList<ModbusThingModelDefinition> models)
    {
        // The registry is reloaded first, so if it throws, the definition keeps its previous
        // models.
        _thingModels.Reload(models);
        // A fresh list copy is stored in the definition so later snapshots reflect the reloaded
        // models.
        Definition.ModbusThingModels = [.. models];
        NotifySnapshot();
    }

    public void SetThingModelValue(string identifier, JsonElement value) => _thingModels.SetOperatorValue(identifier, value);

    /// <summary>
    /// The endpoint label shows the serial port name, "MQTT:" plus the request topic, or host:port
    /// for every other transport.
    /// </summary>
    public override SessionSnapshot Snapshot => BuildSnapshot(Definition.Transport == "SERIAL" ? Definition.SerialPort?.PortName : Definition.Transport == "MQTT" ? "MQTT:" + Definition.RequestTopic : $"{Definition.Host}:{Definition.Port}");

    public override async Task ConnectAsync(CancellationToken token = default)
    {
        // The transport match is case-sensitive, so only the exact strings TCP, MQTT and SERIAL
        // get past this line.
        if (Definition.Transport is not ("TCP" or "MQTT" or "SERIAL")) throw new EngineException("SESSION_CONFIG_INVALID", "RTU supports TCP, MQTT or explicitly configured SERIAL only.");
        if (Definition.Transport == "SERIAL")
        {
            // An open serial channel is kept while its receive loop runs, so connecting twice does
            // nothing.
            if (_serial is not null)
            {
                // A live loop means the port is in use; a finished loop means the port failed or
                // closed, so the old channel is torn down and a new one opened.
                if (_receiveTask?.IsCompleted != true) return;
                await DisconnectAsync();
            }
            SerialPortDefinition.Validate(Definition.SerialPort);
            try
            {
                SetState("connecting");
                _serial = _serialFactory(Definition.SerialPort!);
                _cts = new CancellationTokenSource();
                // The loop is started without awaiting, so "connected" only means the channel was
                // created; read failures surface later from the loop as protocol errors.
                _receiveTask = SerialReceiveLoopAsync(_cts.Token);
                SetState("connected");
            }
            catch (Exception error)
            {
                // DisconnectAsync clears the partial setup and sets "disconnected", which the next
                // line then overwrites with "faulted".
                await DisconnectAsync();
                SetState("faulted", error is EngineException ex ? ex.Code : "SERIAL_CONNECT_FAILED", error.Message);
                // Unlike the TCP and MQTT paths, the original exception is rethrown unwrapped.
                throw;
            }
            return;
        }
        if (Definition.Transport.Equals("MQTT", StringComparison.OrdinalIgnoreCase))
        {
            await ConnectMqttAsync(token);
            return;
        }
        await ConnectTcpAsync(token);
    }

    /// <summary>
    /// Opens a TCP connection to the configured host and port, starts the receive loop, and
    /// optionally sends a passive registration frame before reporting "connected".
    /// </summary>
    private async Task ConnectTcpAsync(CancellationToken token)
    {
        if (_tcpClient is not null)
        {
            // An existing client is kept only while the state is connected or connecting and its
            // loop is still running; otherwise it is rebuilt.
            if ((Snapshot.State is "connected" or "connecting") && _receiveTask?.IsCompleted != true) return;
            await DisconnectAsync();
        }
        try
        {
            SetState("connecting");
            _tcpClient = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The connect deadline is at least 500 ms, so a TimeoutMs of 200 still waits 500 ms,
            // and it also ends early if the caller's token is cancelled.
            timeout.CancelAfter(Math.Max(500, Definition.TimeoutMs));
            await _tcpClient.ConnectAsync(Definition.Host, Definition.Port, timeout.Token);
            _tcpStream = _tcpClient.GetStream();
            // The loop token is linked to the caller's token, so cancelling that token after
            // connecting also stops receiving.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            _receiveTask = TcpReceiveLoopAsync(_cts.Token);
            // The registration frame is sent after the stream and loop exist, because the send
            // path needs the stream and the peer may reply at once.
            if (Definition.TcpPassiveRegistration)
            {
                await SendWithReceiptAsync(new SendMessageRequest
                {
                    SessionId = Definition.Id,
                    Format = "Hex",
                    Payload = Convert.ToHexString(FmqPassiveRegistration.Encode(Definition.ClientId)),
                    Route = $"{Definition.Host}:{Definition.Port}",
                    Source = "PassiveTcpRegistration"
                }, token);
            }
            SetState("connected");
        }
        catch (Exception ex)
        {
            await DisconnectAsync(token);
            // Any failure, including the connect timeout or a failed registration send, tears the
            // connection down and is reported and rethrown under one error code.
            SetState("faulted", "MODBUS_RTU_TCP_CONNECT_FAILED", ex.Message);
            throw new EngineException("MODBUS_RTU_TCP_CONNECT_FAILED", ex.Message, true, ex);
        }
    }

    /// <summary>
    /// Connects an MQTT client, subscribes to the request topic, and routes every received message
    /// into the request handler.
    /// </summary>
    private async Task ConnectMqttAsync(CancellationToken token)
    {
        // A client that exists but is no longer connected is replaced by a new one instead of
        // reconnecting it.
        if (_mqttClient?.IsConnected == true) return;
        try
        {
            SetState("connecting");
            var factory = new MqttClientFactory();
            _mqttClient = factory.CreateMqttClient();
            _mqttClient.ApplicationMessageReceivedAsync += OnMqttMessageAsync;
            // A broker-side or network disconnect is shown in the session state without any
            // automatic reconnect here.
            _mqttClient.DisconnectedAsync += _ =>
            {
                SetState("disconnected");
                return Task.CompletedTask;
            };
            var builder = new MqttClientOptionsBuilder()
                .WithTcpServer(Definition.Host, Definition.Port)
                .WithClientId(string.IsNullOrWhiteSpace(Definition.ClientId) ? "dralalin-rtu-" + Definition.Id[..Math.Min(8, Definition.Id.Length)] : Definition.ClientId)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(Math.Max(5, Definition.KeepAliveSeconds)))
                .WithTimeout(TimeSpan.FromMilliseconds(Math.Max(500, Definition.TimeoutMs)));
            if (!string.IsNullOrWhiteSpace(Definition.Username)) builder.WithCredentials(Definition.Username, Definition.Password);
            if (Definition.UseTls) builder.WithTlsOptions(tls => tls.UseTls());
            // MQTTnet applies the options' timeout only to a token that cannot be cancelled.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(500, Definition.TimeoutMs)));
            await _mqttClient.ConnectAsync(builder.Build(), deadline.Token);
            var filter = new MqttTopicFilterBuilder()
                .WithTopic(Definition.RequestTopic)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)Math.Clamp(Definition.Qos, 0, 2))
                .Build();
            var subscribeResult = await _mqttClient.SubscribeAsync(filter, token);
            // MQTT SUBACK codes up to GrantedQoS2 grant the subscription and higher codes are
            // failures, so any refused item fails the whole connect.
            if (subscribeResult.Items.Any(item => (int)item.ResultCode > (int)MqttClientSubscribeResultCode.GrantedQoS2)) throw new EngineException("MQTT_SUBSCRIBE_REJECTED", "Modbus RTU request subscription was rejected.");
            SetState("connected");
        }
        catch (Exception ex)
        {
            await DisconnectAsync(token);
            SetState("faulted", "MODBUS_RTU_MQTT_CONNECT_FAILED", ex.Message);
            throw new EngineException("MODBUS_RTU_MQTT_CONNECT_FAILED", ex.Message, true, ex);
        }
    }

    /// <summary>
    /// Tears down every transport the session might hold, in an order that lets the receive loop
    /// finish before its token source is disposed.
    /// </summary>
    public override async Task DisconnectAsync(CancellationToken token = default)
    {
        var cts = Interlocked.Exchange(ref _cts, null);
        // Cancelling first makes the loop treat the coming stream or port disposal as a requested
        // stop, not a receive error.
        cts?.Cancel();
        _serial?.Dispose();
        _serial = null;
        // Disposing the stream also unblocks a read that is still pending in the loop.
        _tcpStream?.Dispose();
        _tcpClient?.Dispose();
        _tcpStream = null;
        _tcpClient = null;
        if (_receiveTask is not null)
        {
            // The loops catch their own errors, so awaiting here mostly ends normally; a
            // cancellation that escapes is expected during shutdown.
            try { await _receiveTask; }
            catch (OperationCanceledException) { }
        }
        _receiveTask = null;
        // The token source is disposed only after the loop has ended, because the loop was still
        // observing its token.
        cts?.Dispose();
        if (_mqttClient is not null)
        {
            try
            {
                if (_mqttClient.IsConnected) await _mqttClient.DisconnectAsync();
            }
            catch { }
            _mqttClient.Dispose();
            _mqttClient = null;
        }
        // The state ends as "disconnected" on every path, including after a failed connect.
        SetState("disconnected");
    }

    /// <summary>
    /// Writes an already encoded RTU payload to the active transport; the transport choice follows
    /// the definition, not the request.
    /// </summary>
    protected override async Task SendCoreAsync(SendMessageRequest request, byte[] payload, CancellationToken token)
    {
        if (Definition.Transport == "SERIAL")
        {
            await (_serial ?? throw new EngineException("NOT_CONNECTED", "SERIAL RTU slave is disconnected.")).WriteAsync(payload, token);
            return;
        }
        if (Definition.Transport.Equals("MQTT", StringComparison.OrdinalIgnoreCase))
        {
            if (_mqttClient?.IsConnected != true) throw new EngineException("NOT_CONNECTED", "Modbus RTU MQTT 尚未连接");
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(string.IsNullOrWhiteSpace(request.Route) ? Definition.ResponseTopic : request.Route)
                .WithPayload(payload)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)Math.Clamp(request.Qos, 0, 2))
                .Build();
            var result = await _mqttClient.PublishAsync(message, token);
            // A publish the broker does not accept becomes an exception, so auto-responses surface
            // it as a protocol error.
            if (!result.IsSuccess) throw new EngineException("MQTT_PUBLISH_REJECTED", $"Modbus RTU response rejected: {result.ReasonCode}.");
            return;
        }
        if (_tcpStream is null) throw new EngineException("NOT_CONNECTED", "Modbus RTU TCP 尚未连接");
        await _tcpStream.WriteAsync(payload, token);
        // Flushing after each write sends the reply at once instead of leaving it buffered.
        await _tcpStream.FlushAsync(token);
    }

    public override async Task<object?> ExecuteAsync(string command, JsonElement parameters, CancellationToken token = default)
    {
        switch (command)
        {
            // Start and stop return the snapshot taken after the state change, so the caller sees
            // the new state.
            case "modbus.start": await ConnectAsync(token); return Snapshot;
            case "modbus.stop": await DisconnectAsync(token); return Snapshot;
            case "modbus.readRegisters" or "modbus.registers.get" or "modbus.registers.set" or "modbus.writeRegisters" or "modbus.registers.export":
                // Register commands bypass the base handler and use the static helper that the TCP
                // slave also calls.
                return ExecuteRegisterCommand(command, parameters, _store, _thingModels);
            default:
                return await base.ExecuteAsync(command, parameters, token);
        }
    }

    /// <summary>The data-table commands, shared with the Modbus TCP slave.</summary>
    internal static object ExecuteRegisterCommand(string command, JsonElement parameters, ModbusDataStore store, ModbusThingModelRegistry thingModels)
    {
        // All variants read "area" and "start"; a missing property makes GetProperty throw, and
        // checked casts reject start, count or register values outside 0–65535, so 70000 throws
        // OverflowException.
        switch (command)
        {
            case "modbus.readRegisters":
            case "modbus.registers.get":
            {
                var area = ParseArea(parameters.GetProperty("area").GetString());
                var start = checked((ushort)parameters.GetProperty("start").GetInt32());
                var count = checked((ushort)parameters.GetProperty("count").GetInt32());
                // Coils and discrete inputs return booleans, while holding and input registers
                // return 16-bit values.
                return (area == ModbusArea.Coils || area == ModbusArea.DiscreteInputs)
                    ? new { area = area.ToString(), start, values = store.ReadBits(area, start, count) }
                    : new { area = area.ToString(), start, values = store.ReadRegisters(area, start, count) };
            }
            case "modbus.registers.set":
            case "modbus.writeRegisters":
            {
                var area = ParseArea(parameters.GetProperty("area").GetString());
                var start = checked((ushort)parameters.GetProperty("start").GetInt32());
                // Writes go through the thing-model registry, not straight to the store, even for
                // discrete inputs and input registers, which Modbus masters cannot write.
                if (area == ModbusArea.Coils || area == ModbusArea.DiscreteInputs)
                    thingModels.WriteOperatorBits(area, start, parameters.GetProperty("values").EnumerateArray().Select(x => x.GetBoolean()).ToArray());
                else
                    thingModels.WriteOperatorRegisters(area, start, parameters.GetProperty("values").EnumerateArray().Select(x => checked((ushort)x.GetInt32())).ToArray());
                return new { ok = true };
            }
            case "modbus.registers.export":
            {
                var area = ParseArea(parameters.GetProperty("area").GetString());
                var start = checked((ushort)parameters.GetProperty("start").GetInt32());
                var count = checked((ushort)parameters.GetProperty("count").GetInt32());
                // Same read as above, but the values are boxed into one object array and the
                // requested count is echoed back.
                var values = area is ModbusArea.Coils or ModbusArea.DiscreteInputs ? store.ReadBits(area, start, count).Cast<object>().ToArray() : store.ReadRegisters(area, start, count).Cast<object>().ToArray();
                return new { area = area.ToString(), start, count, values };
            }
            default:
                throw new EngineException("COMMAND_NOT_SUPPORTED", "当前会话不支持命令：" + command);
        }
    }

    /// <summary>
    /// Reads the TCP stream into a pending buffer, logs every read as a diagnostic chunk, and maps
    /// each extracted frame back to the chunks that carried its bytes.
    /// </summary>
    private async Task TcpReceiveLoopAsync(CancellationToken token)
    {
        var pending = new List<byte>(512);
        var readBuffer = new byte[4096];
        var receiveId = Guid.NewGuid().ToString("N");
        var chunks = new Queue<TcpReceiveChunk>();
        // streamOffset counts every byte read; frameOffset is where the next unextracted frame
        // starts in that stream.
        long streamOffset = 0;
        long frameOffset = 0;
        long chunkSequence = 0;
        long frameIndex = 0;
        var endReason = "cancelled";
        var route = $"{Definition.Host}:{Definition.Port}";
        while (!token.IsCancellationRequested && _tcpStream is not null)
        {
            try
            {
                var count = await _tcpStream.ReadAsync(readBuffer, token);
                // A zero-byte read means the peer closed the connection, so the loop ends with
                // that reason.
                if (count == 0)
                {
                    endReason = "peer-closed";
                    break;
                }
                // The read buffer is reused on the next read, so the logged chunk needs its own
                // copy.
                var copy = readBuffer.AsSpan(0, count).ToArray();
                var pendingBefore = pending.Count;
                pending.AddRange(copy);
                var chunk = new DRALALIN.Engine.RuntimeMessage(Clock)
                {
                    Payload = copy,
                    Direction = "diagnostic",
                    Source = "Transport",
                    Route = route,
                    Metadata =
                    {
                        ["diagnosticType"] = "tcp.receive.chunk",
                        ["transport"] = "TCP",
                        ["tcpReceiveId"] = receiveId,
                        ["chunkSequence"] = ++chunkSequence,
                        ["streamOffset"] = streamOffset,
                        ["byteLength"] = count,
                        ["payloadSha256"] = FrameSha256(copy),
                        ["pendingBytesBeforeRead"] = pendingBefore,
                        ["pendingBytesAfterRead"] = pending.Count,
                        ["expectedRequestLength"] = ModbusCodec.GetRtuRequestLength(pending.ToArray())
                    }
                };
                // Chunks stay queued until every byte they carried belongs to an extracted frame,
                // so a frame split across reads can still list all its sources.
                chunks.Enqueue(new TcpReceiveChunk(chunk, streamOffset, chunkSequence));
                streamOffset += count;
                EmitMessage(chunk);
                // Frames are processed one at a time and awaited, so replies leave in the same
                // order as the requests.
                while (TryTakeRtuFrame(pending, out var frame))
                {
                    var frameEnd = frameOffset + frame.Length;
                    // With chunks of 5 bytes at offset 0 and 6 bytes at offset 5 and an 8-byte
                    // frame at offset 0, the segments are (chunk 1, length 5, frame offset 0) and
                    // (chunk 2, chunk offset 0, frame offset 5, length 3).
                    var chunkSegments = chunks.Where(chunk => chunk.Offset < frameEnd && chunk.End > frameOffset)
                        .Select(chunk =>
                        {
                            var start = Math.Max(frameOffset, chunk.Offset);
                            return new
                            {
                                chunkLogId = chunk.Message.Id,
                                sequence = chunk.Sequence,
                                chunkStartOffset = (int)(start - chunk.Offset),
                                frameStartOffset = (int)(start - frameOffset),
                                length = (int)(Math.Min(frameEnd, chunk.End) - start)
                            };
                        })
                        .ToArray();
                    var metadata = new Dictionary<string, object?>
                    {
                        ["tcpReceiveId"] = receiveId,
                        ["tcpFrameIndex"] = ++frameIndex,
                        ["tcpFrameOffset"] = frameOffset,
                        ["tcpFrameLength"] = frame.Length,
                        ["tcpChunkSegments"] = chunkSegments,
                        ["tcpPendingAfterFrame"] = pending.Count
                    };
                    // In that example frameOffset moves to 8, the first chunk (end 5) is dropped,
                    // and the second (end 11) stays for the next frame.
                    frameOffset = frameEnd;
                    while (chunks.TryPeek(out var front) && front.End <= frameOffset) chunks.Dequeue();
                    // The frame's metadata dictionary is passed on and ProcessRequestAsync adds
                    // request fields to it.
                    await ProcessRequestAsync(frame, route, token, metadata);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // An oversize frame from TryTakeRtuFrame lands here too and ends the connection as
                // a receive error.
                endReason = token.IsCancellationRequested ? "cancelled" : "receive-error";
                EmitProtocolError(ex, route);
                break;
            }
        }
        // The closing diagnostic records leftover bytes that never formed a whole frame and the
        // chunks that still held them.
        EmitMessage(new DRALALIN.Engine.RuntimeMessage(Clock)
        {
            Payload = pending.ToArray(),
            Direction = "diagnostic",
            Source = "Transport",
            Route = route,
            Metadata =
            {
                ["diagnosticType"] = "tcp.receive.end",
                ["transport"] = "TCP",
                ["tcpReceiveId"] = receiveId,
                ["reason"] = endReason,
                ["streamBytesRead"] = streamOffset,
                ["framesExtracted"] = frameIndex,
                ["pendingBytes"] = pending.Count,
                ["pendingStreamOffset"] = frameOffset,
                ["expectedRequestLength"] = ModbusCodec.GetRtuRequestLength(pending.ToArray()),
                ["pendingChunkLogIds"] = chunks.Select(chunk => chunk.Message.Id).ToArray()
            }
        });
        // When DisconnectAsync stopped the loop, the state is left for DisconnectAsync to set;
        // only a loop that ended on its own reports "disconnected" here.
        if (!token.IsCancellationRequested) SetState("disconnected");
    }

    /// <summary>
    /// A logged TCP read with its starting stream offset; End is the exclusive stream offset just
    /// past its bytes.
    /// </summary>
    private sealed record TcpReceiveChunk(DRALALIN.Engine.RuntimeMessage Message, long Offset, long Sequence)
    {
        public long End => Offset + Message.Payload.Length;
    }

    /// <summary>
    /// Like the TCP loop, this one cuts the byte stream into RTU frames, but it does not log
    /// per-read diagnostics.
    /// </summary>
    private async Task SerialReceiveLoopAsync(CancellationToken token)
    {
        var pending = new List<byte>(512);
        var readBuffer = new byte[4096];
        var route = $"SERIAL:{Definition.SerialPort?.PortName}";
        while (!token.IsCancellationRequested && _serial is not null)
        {
            try
            {
                var count = await _serial.ReadAsync(readBuffer, token);
                // A zero-byte serial read is not treated as closed; the loop waits 5 ms and polls
                // again.
                if (count == 0)
                {
                    await Task.Delay(5, token);
                    continue;
                }
                pending.AddRange(readBuffer.AsSpan(0, count).ToArray());
                while (TryTakeRtuFrame(pending, out var frame)) await ProcessRequestAsync(frame, route, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any read or framing error ends the loop, and the next ConnectAsync replaces the
                // channel.
                EmitProtocolError(ex, route);
                break;
            }
        }
        if (!token.IsCancellationRequested) SetState("disconnected");
    }

    /// <summary>
    /// Each MQTT message is taken as exactly one RTU frame, with no buffering across messages.
    /// </summary>
    private Task OnMqttMessageAsync(MqttApplicationMessageReceivedEventArgs args)
    {
        var frame = args.ApplicationMessage.Payload.ToArray();
        // CancellationToken.None keeps the reply to a received message from being cut off by the
        // session's own cancellation.
        return ProcessRequestAsync(frame, args.ApplicationMessage.Topic, CancellationToken.None);
    }

    /// <summary>
    /// Logs one request frame, gets the codec's reply, sends and logs it, and turns any failure
    /// into an error entry linked to the request.
    /// </summary>
    private async Task ProcessRequestAsync(byte[] frame, string route, CancellationToken token, Dictionary<string, object?>? transportMetadata = null)
    {
        DRALALIN.Engine.RuntimeMessage? request = null;
        try
        {
            var metadata = transportMetadata ?? new Dictionary<string, object?>();
            // Unit ID and function code are null when the frame is too short to hold them.
            metadata["unitId"] = frame.Length > 0 ? frame[0] : null;
            metadata["functionCode"] = frame.Length > 1 ? frame[1] : null;
            // For an 8-byte frame, the CRC over bytes 0–5 is compared with bytes 6–7 read by
            // BitConverter in machine byte order, which on little-endian hosts matches RTU's
            // low-byte-first CRC.
            metadata["crcValid"] = frame.Length >= 4 && ModbusCodec.ComputeCrc(frame.AsSpan(0, frame.Length - 2)) == BitConverter.ToUInt16(frame, frame.Length - 2);
            metadata["transport"] = Definition.Transport;
            metadata["requestSha256"] = FrameSha256(frame);
            // The logged request's Id is later stored on the response and error entries to link
            // them.
            request = Receive(frame, route, metadata);
            var response = _codec.ProcessRtuFrame(frame);
            // An empty reply from the codec means nothing is sent or logged for this frame.
            if (response.Length == 0) return;
            // Over MQTT the reply goes to the configured response topic, not to the topic the
            // request came in on.
            await SendCoreAsync(new SendMessageRequest { SessionId = Definition.Id, Route = Definition.Transport == "MQTT" ? Definition.ResponseTopic : route, Format = "Hex", Qos = Definition.Qos, Source = "ProtocolAutoResponse" }, response, token);
            RecordTraffic(true, response.Length);
            var responseMessage = new DRALALIN.Engine.RuntimeMessage(Clock)
            {
                Payload = response,
                Direction = "out",
                Source = "ProtocolAutoResponse",
                Route = Definition.Transport == "MQTT" ? Definition.ResponseTopic : route
            };
            responseMessage.Metadata["unitId"] = response[0];
            responseMessage.Metadata["functionCode"] = response[1];
            responseMessage.Metadata["crcValid"] = true;
            responseMessage.Metadata["transport"] = Definition.Transport;
            // The request address is bytes 2 and 3 as a big-endian value, so 0x00 0x64 gives 100.
            responseMessage.Metadata["requestAddress"] = frame.Length >= 4 ? (frame[2] << 8) | frame[3] : null;
            responseMessage.Metadata["requestSha256"] = FrameSha256(frame);
            responseMessage.Metadata["requestLogId"] = request.Id;
            responseMessage.Metadata["tcpReceiveId"] = transportMetadata?.GetValueOrDefault("tcpReceiveId");
            responseMessage.Metadata["tcpFrameIndex"] = transportMetadata?.GetValueOrDefault("tcpFrameIndex");
            EmitMessage(responseMessage);
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown, so one bad frame does not stop the receive loop or
            // the MQTT handler.
            EmitProtocolError(ex, route, request);
        }
    }

    /// <summary>
    /// Logs an exception as an error message carrying its code and, when a request was already
    /// logged, that request's ID, hash and TCP receive ID.
    /// </summary>
    private void EmitProtocolError(Exception exception, string route, DRALALIN.Engine.RuntimeMessage? request = null)
    {
        var errorMessage = new DRALALIN.Engine.RuntimeMessage(Clock)
        {
            Payload = System.Text.Encoding.UTF8.GetBytes(exception.Message),
            Direction = "error",
            Source = "System",
            Route = route
        };
        // Frame exceptions keep their own code; everything else is reported under one generic RTU
        // code.
        errorMessage.Metadata["errorCode"] = exception is ModbusFrameException mf ? mf.Code : "MODBUS_RTU_ERROR";
        errorMessage.Metadata["requestLogId"] = request?.Id;
        errorMessage.Metadata["requestSha256"] = request is null ? null : FrameSha256(request.Payload);
        errorMessage.Metadata["tcpReceiveId"] = request?.Metadata.GetValueOrDefault("tcpReceiveId");
        EmitMessage(errorMessage);
    }

    /// <summary>
    /// Removes one whole RTU request from the front of the buffer once enough bytes have arrived.
    /// </summary>
    private static bool TryTakeRtuFrame(List<byte> pending, out byte[] frame)
    {
        frame = [];
        // At least the unit ID and function code are needed before the request length can be
        // worked out.
        if (pending.Count < 2) return false;
        var expected = ModbusCodec.GetRtuRequestLength(pending.ToArray());
        // 256 bytes is the RTU frame limit; a longer expected length or more than 4096 unprocessed
        // bytes throws, and that ends the receive loop.
        if (expected > 256 || pending.Count > 4096) throw new ModbusFrameException("MODBUS_RTU_FRAME_LIMIT", "RTU frame exceeds the bounded receive buffer.");
        // A non-positive length is taken as not yet determinable, so the method waits for more
        // bytes.
        if (expected <= 0 || pending.Count < expected) return false;
        // With 10 pending bytes and an expected length of 8, the first 8 form the frame and 2
        // remain for the next call.
        frame = pending.GetRange(0, expected).ToArray();
        pending.RemoveRange(0, expected);
        return true;
    }

    /// <summary>
    /// The lowercase hex SHA-256 of a frame, 64 characters, links request, response and error log
    /// entries that carry the same bytes.
    /// </summary>
    internal static string FrameSha256(byte[] frame) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(frame)).ToLowerInvariant();

    /// <summary>
    /// The area name is matched case-insensitively and Enum.TryParse also accepts numeric text; a
    /// null or unknown name throws MODBUS_AREA_INVALID.
    /// </summary>
    private static ModbusArea ParseArea(string? value) => Enum.TryParse<ModbusArea>(value, true, out var area) ? area : throw new EngineException("MODBUS_AREA_INVALID", "未知 Modbus 数据区：" + value);

    private void EmitThingModelActivity(ModbusThingModelActivity activity) => EmitMessage(ThingModelActivityMessage(Clock, activity));

    /// <summary>The log entry of a thing-model activity, shared with the Modbus TCP slave.</summary>
    internal static DRALALIN.Engine.RuntimeMessage ThingModelActivityMessage(TimeProvider clock, ModbusThingModelActivity activity)
    {
        // The payload holds the whole activity as JSON, while the metadata repeats its main fields
        // so log entries can be filtered without parsing the payload.
        return new DRALALIN.Engine.RuntimeMessage(clock)
        {
            Payload = JsonSerializer.SerializeToUtf8Bytes(activity, DRALALINJson.Options),
            Direction = "event",
            Source = "ThingModel",
            Route = "local://modbus-thing-model",
            Metadata =
            {
                ["eventType"] = activity.Kind,
                ["modelName"] = activity.ModelName,
                ["identifier"] = activity.Identifier,
                ["oldValue"] = activity.OldValue,
                ["newValue"] = activity.NewValue,
                ["modbus.area"] = activity.DataArea.ToString(),
                ["modbus.address"] = activity.Address,
                ["modbus.length"] = activity.Length,
                ["origin"] = activity.Origin
            }
        };
    }
}
