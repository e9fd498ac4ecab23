/*
 * Simulates a device session over one raw MQTT, TCP or UDP connection. The constructor builds that
 * connection from the session definition and wires its state, message and MQTT-disconnect events
 * into the runtime base. Inbound frames are credited to MQTT subscriptions and passed to the base
 * Receive. Some frames are also queued into bounded channels, which a JSON device worker and an
 * OTA worker drain one item at a time, replying through the base send methods. One semaphore,
 * _deviceStateGate, serializes device execution, state reports, checkpoint restore and worker
 * teardown, and every queued frame carries the connection generation it arrived on so that work
 * from an earlier connection is rejected.
 */
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;
using DRALALIN.Core;
using DRALALIN.Models;
using DRALALIN.Protocols;
using MQTTnet.Packets;

namespace DRALALIN.Engine;

/// <summary>
/// Any protocol string other than MQTT, TCP or UDP makes the constructor throw PROTOCOL_INVALID, so
/// an instance always holds one of the three concrete connections.
/// </summary>
public sealed class RawSessionRuntime : SessionRuntimeBase
{
    /// <summary>
    /// Chosen once from Definition.Protocol and never replaced; its event handlers are attached in
    /// the constructor and removed in DisposeAsync.
    /// </summary>
    private readonly IProtocolConnection _connection;
    /// <summary>
    /// Initial and maximum count are both 1, so it acts as a non-reentrant lock. A method that
    /// holds it must not call StopDeviceCommandsAsync, which takes it again.
    /// </summary>
    private readonly SemaphoreSlim _deviceStateGate = new(1, 1);
    /// <summary>
    /// Report ids already attempted by this runtime, read and written only under _deviceStateGate.
    /// An id is added before its send, so a failed or canceled send still uses it up. Ordinal
    /// comparison treats ids that differ only in case as distinct.
    /// </summary>
    private readonly HashSet<string> _reportAttempts = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the OTA binding set by ota.configure; the OTA worker reads it for every command.
    /// </summary>
    private readonly OtaDeviceState _otaDevice = new();
    /// <summary>
    /// An int rather than a bool so it can be written with Interlocked and read with Volatile from
    /// the event thread. It is 1 only while ConnectAsync runs.
    /// </summary>
    private int _explicitConnect;
    /// <summary>
    /// Resubscription started by OnStateChanged after an automatic MQTT reconnect; DisconnectAsync
    /// takes it and awaits it.
    /// </summary>
    private Task? _subscriptionRestoreTask;
    /// <summary>
    /// Null when the definition has no JsonDevice. In that case device commands, reports and
    /// checkpoints fail with CAPABILITY_NOT_SUPPORTED and inbound frames are not queued for
    /// execution.
    /// </summary>
    private readonly JsonDeviceStateMachine? _jsonDevice;
    /// <summary>
    /// Set only for TCP/UDP JSON devices; MQTT devices leave it null, and reports then carry a null
    /// deviceClientId.
    /// </summary>
    private readonly string? _deviceClientId;
    /// <summary>
    /// Each item holds the payload, the topic or address, and the connection generation read when
    /// the frame arrived; the worker compares that generation with the current one.
    /// </summary>
    private Channel<(byte[] Payload, string Route, long Generation)>? _deviceCommands;
    /// <summary>
    /// Besides stopping the worker, ReportDeviceStateAsync checks this source to confirm the worker
    /// is still live.
    /// </summary>
    private CancellationTokenSource? _deviceCts;
    private Task? _deviceTask;
    private Channel<(byte[] Payload, string Route, long Generation)>? _otaCommands;
    private CancellationTokenSource? _otaCts;
    private Task? _otaTask;
    /// <summary>
    /// Generation of the connection on which the most recent EXECUTED device command ran. A report
    /// is refused unless this equals the current generation.
    /// </summary>
    private long _lastExecutionConnectionGeneration;
    /// <summary>
    /// Set when the first ConnectAsync begins and never cleared, so device.state.restore works only
    /// on a runtime that has never tried to connect.
    /// </summary>
    private bool _connectionAttempted;
    /// <summary>
    /// Caps the distinct report ids per runtime: once 256 ids are recorded, any new id fails with
    /// JSON_DEVICE_REPORT_OVERFLOW.
    /// </summary>
    public const int ReportCapacity = 256;

    public RawSessionRuntime(SessionDefinition definition) : this(definition, RuntimeClock.System) { }

    /// <summary>
    /// The supplied TimeProvider goes to the base; Clock, used below for message timestamps and by
    /// the device state machine, comes from there.
    /// </summary>
    internal RawSessionRuntime(SessionDefinition definition, TimeProvider timeProvider) : base(definition, timeProvider)
    {
        // The generated id is assigned back into the caller's definition object, so the connection
        // config and the caller both see it.
        if (definition.Protocol == "MQTT" && string.IsNullOrWhiteSpace(definition.ClientId))
        {
            // "dralalin-" plus 32 hex digits is cut to 22 characters, which keeps 14 hex digits.
            definition.ClientId = $"dralalin-{Guid.NewGuid():N}"[..22];
        }

        if (definition.JsonDevice is not null)
        {
            // TCP and UDP devices must have a client id, which RequireClientId checks and may
            // reject by throwing; MQTT devices skip that check and pass null.
            _deviceClientId = definition.Protocol is "TCP" or "UDP"
                ? JsonDeviceReportEncoding.RequireClientId(definition.ClientId)
                : null;
            _jsonDevice = new JsonDeviceStateMachine(definition.JsonDevice, _deviceClientId, definition.ClientId, Clock);
        }

        // Copies every transport setting from the definition. Mapping the protocol name to the
        // enum here means an unknown name fails before any connection object exists.
        var connectionConfiguration = new ConnectionConfig
        {
            Id = definition.Id,
            Name = definition.Name,
            Protocol = definition.Protocol switch
            {
                "MQTT" => ProtocolType.Mqtt,
                "TCP" => ProtocolType.Tcp,
                "UDP" => ProtocolType.Udp,
                _ => throw new EngineException("PROTOCOL_INVALID", "未知基础协议：" + definition.Protocol)
            },
            Host = definition.Host,
            Port = definition.Port,
            ClientId = definition.ClientId,
            Username = definition.Username,
            Password = definition.Password,
            UseTls = definition.UseTls,
            KeepAliveSeconds = definition.KeepAliveSeconds,
            CleanSession = definition.CleanSession,
            MqttProtocolVersion = definition.MqttProtocolVersion,
            Transport = definition.Transport,
            MqttWebSocketPath = definition.MqttWebSocketPath,
            TimeoutMs = definition.TimeoutMs,
            AutoReconnect = definition.AutoReconnect,
            ReconnectIntervalMs = definition.ReconnectIntervalMs,
            MqttWillTopic = definition.MqttWillTopic,
            MqttWillPayload = definition.MqttWillPayload,
            MqttWillQos = definition.MqttWillQos,
            MqttWillRetain = definition.MqttWillRetain,
            TcpLineMode = definition.TcpLineMode,
            UdpLocalPort = definition.UdpLocalPort,
            UdpTargetAddress = definition.UdpTargetAddress,
            UdpTargetPort = definition.UdpTargetPort,
            UdpBroadcastEnabled = definition.UdpBroadcastEnabled
        };

        // A second switch on the same strings picks the concrete class; the default arm repeats
        // the same error for completeness.
        _connection = definition.Protocol switch
        {
            "MQTT" => new MqttProtocolConnection(connectionConfiguration),
            "TCP" => new TcpProtocolConnection(connectionConfiguration),
            "UDP" => new UdpProtocolConnection(connectionConfiguration),
            _ => throw new EngineException("PROTOCOL_INVALID", "未知基础协议：" + definition.Protocol)
        };

        _connection.StateChanged += OnStateChanged;
        _connection.MessageReceived += OnMessageReceived;

        if (_connection is MqttProtocolConnection mqttConnection)
        {
            // Only the MQTT connection exposes unexpected disconnects, which OnMqttDisconnected
            // turns into error messages.
            mqttConnection.UnexpectedDisconnected += OnMqttDisconnected;
        }
    }

    /// <summary>
    /// Runs in this order: record the attempt under the gate, start the workers, connect the
    /// transport, then for MQTT subscribe every active subscription including the default one, and
    /// finally start the schedule if configured. Any failure stops the device worker, sets the
    /// state to faulted, and rethrows as EngineException CONNECT_FAILED with the original as inner
    /// exception.
    /// </summary>
    public override async Task ConnectAsync(CancellationToken token = default)
    {
        await _deviceStateGate.WaitAsync(token);
        // Set under the gate so it cannot interleave with device.state.restore, which reads it
        // under the same gate.
        try { _connectionAttempted = true; }
        finally { _deviceStateGate.Release(); }
        try
        {
            // Suppresses the reconnect-restore path in OnStateChanged while this method subscribes
            // by itself.
            Interlocked.Exchange(ref _explicitConnect, 1);
            SetState("connecting");
            // The device worker starts before the transport connects, so frames that arrive right
            // after connecting have a queue to land in. A configured OTA device carries on across a
            // reconnect, so its worker starts again too.
            StartDeviceCommands();
            if (IsOtaDeviceConfigured()) StartOtaCommands();
            await _connection.ConnectAsync(token);
            SetState("connected");

            if (Definition.Protocol == "MQTT")
            {
                // Adds the default function/get topic to Definition.Subscriptions before the loop,
                // so it is subscribed along with the others.
                EnsureDefaultMqttSubscription();
                foreach (var subscription in Definition.Subscriptions.Where(x => x.Active))
                {
                    await _connection.SubscribeAsync(subscription.Topic, subscription.Qos, token);
                }

                // Reached only after every active subscription succeeds; a failing SubscribeAsync
                // jumps to the catch instead.
                MarkSubscriptionsRestored();
            }

            if (Definition.ScheduledSend.Enabled && Definition.ScheduledSend.SendOnConnect)
            {
                // Passes the shared empty-object element as the parameters of schedule.start.
                await ExecuteAsync("schedule.start", Empty, token);
            }
        }
        catch (Exception ex)
        {
            // Tears down the device queue started above so that it does not outlive a failed
            // connect.
            await StopDeviceCommandsAsync();
            SetState("faulted", "CONNECT_FAILED", ex.Message);
            throw new EngineException("CONNECT_FAILED", ex.Message, true, ex);
        }
        finally
        {
            // Reset in finally, whether or not the connect succeeded, so that later automatic
            // reconnects take the restore path in OnStateChanged.
            Interlocked.Exchange(ref _explicitConnect, 0);
        }
    }

    /// <summary>
    /// The workers are stopped before this method takes the gate. StopDeviceCommandsAsync takes the
    /// gate itself, and the device worker needs the gate to finish a frame, so holding the gate
    /// first would deadlock.
    /// </summary>
    public override async Task DisconnectAsync(CancellationToken token = default)
    {
        await StopScheduleAsync();
        await StopOtaCommandsAsync();
        await StopDeviceCommandsAsync();
        await _deviceStateGate.WaitAsync(token);
        try
        {
            await _connection.DisconnectAsync();
            // Waits for any restore started by a reconnect to finish or fail before the state
            // becomes disconnected.
            await AwaitSubscriptionRestoreAsync();
            SetState("disconnected");
        }
        finally
        {
            _deviceStateGate.Release();
        }
    }

    protected override async Task SendCoreAsync(SendMessageRequest request, byte[] payload, CancellationToken token)
    {
        // Discards the route and confirmation that the result-returning variant produces.
        await SendCoreWithResultAsync(request, payload, token);
    }

    /// <summary>
    /// MQTT requires a non-blank publish topic with no wildcard or NUL. TCP and UDP accept a blank
    /// route, which is passed to the connection as null. For MQTT the result is the requested topic
    /// plus the publish confirmation; for TCP and UDP it is the endpoint the connection returns and
    /// a null confirmation.
    /// </summary>
    protected override async Task<(string Route, MqttPublishConfirmation? Confirmation)> SendCoreWithResultAsync(
        SendMessageRequest request, byte[] payload, CancellationToken token)
    {
        if (Definition.Protocol == "MQTT")
        {
            if (string.IsNullOrWhiteSpace(request.Route))
            {
                throw new EngineException("MQTT_TOPIC_REQUIRED", "发布 Topic 不能为空");
            }

            if (!IsValidPublishTopic(request.Route))
            {
                throw new EngineException("MQTT_TOPIC_INVALID", "发布 Topic 不能包含 +、# 或空字符");
            }
        }

        // The Hex flag is matched case-insensitively, so "hex" and "HEX" both select it.
        var protocolRequest = new ProtocolSendRequest(
            string.IsNullOrWhiteSpace(request.Route) ? null : request.Route,
            payload, request.Qos, request.Retain,
            string.Equals(request.Format, "Hex", StringComparison.OrdinalIgnoreCase));
        if (_connection is MqttProtocolConnection mqtt)
        {
            var endpoint = request.Route;
            var confirmation = await mqtt.SendWithConfirmationAsync(protocolRequest, token);
            return (endpoint, confirmation);
        }
        if (_connection is TcpProtocolConnection tcp)
        {
            var endpoint = await tcp.SendWithEndpointAsync(protocolRequest, token);
            return (endpoint, null);
        }
        if (_connection is UdpProtocolConnection udp)
        {
            var endpoint = await udp.SendWithEndpointAsync(protocolRequest, token);
            return (endpoint, null);
        }
        throw new EngineException("PROTOCOL_INVALID", "未知基础协议：" + Definition.Protocol);
    }

    /// <summary>
    /// Dispatches on exact, case-sensitive command names. Any command not handled here goes to the
    /// base implementation.
    /// </summary>
    public override async Task<object?> ExecuteAsync(string command, JsonElement parameters, CancellationToken token = default)
    {
        // To succeed it needs an MQTT session that is currently connected, no JSON device, no
        // enabled static auto-reply rule, and a configuration whose sessionId equals this
        // session's id.
        if (command == "ota.configure")
        {
            if (Definition.Protocol != "MQTT")
            {
                throw new EngineException("CAPABILITY_NOT_SUPPORTED", "OTA device simulation requires an MQTT session.");
            }
            if (Snapshot.State != "connected")
            {
                throw new EngineException("OTA_DEVICE_NOT_CONNECTED", "Connect the MQTT session before configuring OTA simulation.");
            }
            // Because && binds tighter than ||, this is a conflict either when a JSON device
            // exists, or when auto-reply is enabled and at least one effective rule is enabled.
            if (_jsonDevice is not null || Definition.AutoReply.Enabled && AutoReplyRules.Effective(Definition).Any(rule => rule.Enabled))
            {
                throw new EngineException("OTA_DEVICE_CONFLICT", "OTA simulation cannot share a session with JsonDevice or static auto-reply.");
            }
            var configuration = DRALALINJson.DeserializeStrict<OtaDeviceConfiguration>(parameters, "OTA configuration")
                ?? throw new EngineException("REQUEST_INVALID", "OTA configuration is required.");
            if (!string.Equals(configuration.SessionId, Definition.Id, StringComparison.Ordinal))
            {
                throw new EngineException("REQUEST_INVALID", "OTA configuration sessionId does not match this runtime.");
            }
            _otaDevice.Configure(configuration);
            // Does nothing if an OTA worker already exists, so configuring again only replaces the
            // binding.
            StartOtaCommands();
            return _otaDevice.Snapshot();
        }
        if (command == "ota.state.get")
        {
            return _otaDevice.Snapshot();
        }

        if (command == "device.state.get")
        {
            // Returns the snapshot, or throws through ?? when no JSON device is configured.
            return _jsonDevice?.Snapshot ?? throw new EngineException("CAPABILITY_NOT_SUPPORTED", "Configure jsonDevice before reading device state.");
        }

        if (command == "device.state.checkpoint.get")
        {
            return _jsonDevice?.ExportCheckpoint(Definition.Id) ?? throw new EngineException("CAPABILITY_NOT_SUPPORTED", "Configure jsonDevice before capturing device state.");
        }

        if (command == "device.state.restore")
        {
            var device = _jsonDevice ?? throw new EngineException("CAPABILITY_NOT_SUPPORTED", "Configure jsonDevice before restoring device state.");
            await _deviceStateGate.WaitAsync(token);
            try
            {
                // Restore is allowed only on a fresh runtime: no connect ever attempted, transport
                // not connected, and no device worker. Checking under the gate keeps ConnectAsync
                // from setting _connectionAttempted in between.
                if (_connectionAttempted || _connection.IsConnected || _deviceTask is not null)
                {
                    throw new EngineException("JSON_DEVICE_RESTORE_CONNECTED", "Restore must run before the new runtime's first connection; it sends no command or report.");
                }
                // The checkpoint property must be present, or GetProperty throws. A JSON null
                // deserializes to null and is rejected with JSON_DEVICE_CHECKPOINT_INVALID.
                var checkpoint = DRALALINJson.DeserializeStrict<JsonDeviceCheckpoint>(parameters.GetProperty("checkpoint"), "device checkpoint") ?? throw new EngineException("JSON_DEVICE_CHECKPOINT_INVALID", "Checkpoint cannot be null.");
                device.RestoreCheckpoint(Definition.Id, checkpoint);
                // The event reports executionCount 0, changed false and isCommandExecutionEvidence
                // false, so a restored state is not counted as a command that ran on this runtime.
                EmitMessage(new RuntimeMessage(Clock)
                {
                    Direction = "event", Source = "DeviceStateRestore", Route = "local://device-state-restore",
                    Payload = JsonSerializer.SerializeToUtf8Bytes(new { eventType = "RESTORED_CHECKPOINT", checkpoint.HistoricalExecutionCount, executionCount = 0, changed = false }, DRALALINJson.Options),
                    Metadata = { ["valueSource"] = "RESTORED_CHECKPOINT", ["isCommandExecutionEvidence"] = false }
                });
                return device.Snapshot;
            }
            finally { _deviceStateGate.Release(); }
        }

        // Only TCP and UDP support this. The encoded registration bytes are sent as uppercase hex
        // text in Hex format, so the send path turns them back into the same bytes, and the route
        // is the configured host and port.
        if (command == "registration.default.send")
        {
            if (Definition.Protocol is not ("TCP" or "UDP"))
            {
                throw new EngineException("CAPABILITY_NOT_SUPPORTED", "Default registration requires a raw TCP/UDP session; it does not define a business protocol.");
            }
            return await SendWithReceiptAsync(new SendMessageRequest
            {
                SessionId = Definition.Id,
                Format = "Hex",
                Payload = Convert.ToHexString(FmqPassiveRegistration.Encode(Definition.ClientId)),
                Source = "DefaultRegistration",
                Route = $"{Definition.Host}:{Definition.Port}"
            }, token);
        }
        if (command == "device.state.report")
        {
            // Parsing happens before any checks, so a malformed request fails here without
            // touching report state.
            return await ReportDeviceStateAsync(JsonDeviceStateReportRequest.Parse(parameters), token);
        }

        if (command == "mqtt.forceClose")
        {
            if (_connection is not MqttProtocolConnection mqtt)
            {
                throw new EngineException("CAPABILITY_NOT_SUPPORTED", "当前会话不支持 MQTT 强制断开");
            }

            // The snapshot returned is read right after the close call; later state changes arrive
            // through OnStateChanged.
            await mqtt.ForceCloseAsync(token);
            return Snapshot;
        }

        if (command == "tcp.forceClose")
        {
            if (_connection is not TcpProtocolConnection tcp)
            {
                throw new EngineException("CAPABILITY_NOT_SUPPORTED", "当前会话不支持 TCP 强制断开");
            }

            await tcp.ForceCloseAsync(token);
            return Snapshot;
        }

        // Sends each array element as its own SendAsync. String elements go as their text; any
        // other JSON value goes as its raw JSON text. For example, with three chunks and
        // intervalMs 100 there are two delays, one after each of the first two sends.
        if (command == "tcp.sendChunks")
        {
            if (Definition.Protocol != "TCP")
            {
                throw new EngineException("CAPABILITY_NOT_SUPPORTED", "当前会话不支持 TCP 分片发送");
            }

            if (!parameters.TryGetProperty("chunks", out var chunks)
                || chunks.ValueKind != JsonValueKind.Array
                || chunks.GetArrayLength() == 0)
            {
                throw new EngineException("TCP_CHUNKS_REQUIRED", "tcp.sendChunks 至少需要一个 chunks 元素");
            }

            // A missing format or a JSON null format falls back to "Text".
            var format = parameters.TryGetProperty("format", out var formatElement)
                ? formatElement.GetString() ?? "Text"
                : "Text";
            // Accepts a number or a numeric string and clamps the result to 0–60000: "250" gives
            // 250, 90000 gives 60000, and -5 gives 0.
            var intervalMs = parameters.TryGetProperty("intervalMs", out var intervalElement)
                ? Math.Clamp(ParseInt32(intervalElement, "intervalMs"), 0, 60000)
                : 0;
            var sent = 0;
            foreach (var chunk in chunks.EnumerateArray())
            {
                var payload = chunk.ValueKind == JsonValueKind.String
                    ? chunk.GetString() ?? string.Empty
                    : chunk.GetRawText();
                await SendAsync(new SendMessageRequest
                {
                    SessionId = Definition.Id,
                    Payload = payload,
                    Format = format,
                    Source = "Automation"
                }, token);
                sent++;
                // Skips the delay after the last chunk, so no wait follows the final send.
                if (intervalMs > 0 && sent < chunks.GetArrayLength())
                {
                    await Task.Delay(intervalMs, token);
                }
            }

            return new { sent, intervalMs, format };
        }

        // Both commands need an MQTT session and a filter that IsValidTopicFilter accepts.
        if (command is "mqtt.subscribe" or "mqtt.unsubscribe")
        {
            if (Definition.Protocol != "MQTT")
            {
                throw new EngineException("CAPABILITY_NOT_SUPPORTED", "当前会话不支持 MQTT 订阅");
            }

            // A missing topic property throws from GetProperty; a JSON null topic becomes empty
            // and is rejected as MQTT_TOPIC_REQUIRED.
            var topic = parameters.GetProperty("topic").GetString() ?? string.Empty;
            // QoS is clamped, so 5 becomes 2 and -1 becomes 0. A non-integer qos throws from
            // GetInt32.
            var qos = parameters.TryGetProperty("qos", out var qosElement) ? Math.Clamp(qosElement.GetInt32(), 0, 2) : 0;
            if (string.IsNullOrWhiteSpace(topic))
            {
                throw new EngineException("MQTT_TOPIC_REQUIRED", "Topic 不能为空");
            }

            if (!IsValidTopicFilter(topic))
            {
                throw new EngineException("MQTT_TOPIC_INVALID", "订阅 Topic 过滤器无效：+ 和 # 只能按 MQTT 规则使用");
            }

            if (command == "mqtt.subscribe")
            {
                // The definition changes only after the broker call succeeds. Subscribing again to
                // a known topic updates its QoS and marks it active instead of adding a duplicate.
                await _connection.SubscribeAsync(topic, qos, token);
                var existing = Definition.Subscriptions.FirstOrDefault(x => x.Topic == topic);
                if (existing is null)
                {
                    Definition.Subscriptions.Add(new SubscriptionDefinition { Topic = topic, Qos = qos });
                }
                else
                {
                    existing.Qos = qos;
                    existing.Active = true;
                }
            }
            else
            {
                // Removes every entry whose topic string equals the given one exactly; no wildcard
                // matching is applied here.
                await _connection.UnsubscribeAsync(topic, qos, token);
                Definition.Subscriptions.RemoveAll(x => x.Topic == topic);
            }

            // Called after the subscription list in the definition has changed.
            NotifySnapshot();
            return Snapshot;
        }

        return await base.ExecuteAsync(command, parameters, token);
    }

    /// <summary>
    /// Sends one device state sample, under the gate, for a command the device has already
    /// executed. Checks run in this order: the session is connected and the worker is live, the id
    /// is new, capacity remains, and for MQTT the topic and QoS are valid. The state is captured,
    /// the generation is checked, and the id is recorded before the send.
    /// </summary>
    private async Task<JsonDeviceStateReportReceipt> ReportDeviceStateAsync(JsonDeviceStateReportRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_jsonDevice is null)
        {
            throw new EngineException("CAPABILITY_NOT_SUPPORTED", "Configure jsonDevice before reporting device state.");
        }
        if (request.SessionId != Definition.Id)
        {
            throw new EngineException("REQUEST_INVALID", "Report session does not match the device runtime.");
        }

        await _deviceStateGate.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            var connection = Snapshot;
            // A worker canceled by queue overflow or disconnect leaves _deviceCts canceled or
            // null, so reports are refused even if the transport is still up.
            if (connection.State != "connected" || _deviceCts is null || _deviceCts.IsCancellationRequested)
            {
                throw new EngineException("JSON_DEVICE_REPORT_NOT_CONNECTED", "Device must be connected before reporting its state.");
            }
            // Checked before capacity, so a repeated id reports DUPLICATE even when the set is
            // full.
            if (_reportAttempts.Contains(request.ReportId))
            {
                throw new EngineException("JSON_DEVICE_REPORT_DUPLICATE", "Report id was already attempted; it cannot produce another sample.");
            }
            if (_reportAttempts.Count >= ReportCapacity)
            {
                throw new EngineException("JSON_DEVICE_REPORT_OVERFLOW", "Report capacity exhausted; create a new batch session.");
            }
            // Only QoS 0 is rejected here, so MQTT reports use QoS 1 or 2.
            if (Definition.Protocol == "MQTT" && (request.Qos == 0 || !IsValidPublishTopic(request.Route)))
            {
                throw new EngineException("REQUEST_INVALID", "MQTT device state reports require a publish topic and QoS 1 or 2.");
            }

            var state = _jsonDevice.CaptureReport(request.CommandId, request.ReportId);
            // A command must have executed on this connection. For example, a command executed on
            // generation 3 followed by a reconnect to generation 4 blocks reports until a new
            // command runs. The id is not yet recorded at this point.
            if (_lastExecutionConnectionGeneration != connection.ConnectionGeneration)
            {
                throw new EngineException("JSON_DEVICE_REPORT_CONNECTION_STALE", "Execute a new command on the current connection before reporting.");
            }
            // Cancels the send if either the caller cancels or the device worker is stopped, for
            // example by disconnect or queue overflow.
            using var sending = CancellationTokenSource.CreateLinkedTokenSource(token, _deviceCts.Token);
            var sendingToken = sending.Token;
            sendingToken.ThrowIfCancellationRequested();
            // Recorded before sending so that a failed or canceled attempt still cannot be
            // replayed with the same id.
            _reportAttempts.Add(request.ReportId);
            // The captured bytes are decoded as UTF-8 and sent as Text.
            var payload = Encoding.UTF8.GetString(state.Payload);
            SendReceipt receipt;
            try
            {
                receipt = await SendWithReceiptAsync(new SendMessageRequest
                {
                    SessionId = Definition.Id, Route = request.Route,
                    Qos = request.Qos, Payload = payload, Format = "Text",
                    Source = "DeviceStateReport", CorrelationId = request.ReportId
                }, new Dictionary<string, object?>
                {
                    ["batchId"] = request.BatchId, ["commandId"] = request.CommandId, ["reportId"] = request.ReportId,
                    ["deviceFormat"] = state.DeviceFormat, ["valueSource"] = "DEVICE_STATE_MACHINE",
                    ["deviceClientId"] = _deviceClientId,
                    ["reportContractVersion"] = "2026.10.06-1", ["commandSha256"] = state.CommandSha256,
                    ["executionCount"] = state.ExecutionCount, ["executedAt"] = state.ExecutedAt, ["stateCapturedAt"] = state.StateCapturedAt,
                    ["connectionGeneration"] = connection.ConnectionGeneration
                }, sending.Token);
            }
            catch (Exception ex) when (sending.IsCancellationRequested)
            {
                // Any exception raised after the linked token has fired becomes
                // OperationCanceledException, whatever the underlying error was.
                throw new OperationCanceledException("Device state report was canceled; do not replay this report id.", ex, sending.Token);
            }
            // The receipt's session view must show the same connected generation. A reconnect
            // during the send makes the report stale even though the bytes were sent.
            if (receipt.Session.State != "connected" || receipt.Session.ConnectionGeneration != connection.ConnectionGeneration)
            {
                throw new EngineException("JSON_DEVICE_REPORT_CONNECTION_STALE", "Connection changed during report transmission; do not replay this report id.");
            }
            return new JsonDeviceStateReportReceipt(
                Definition.Id, request.BatchId, request.CommandId, request.ReportId, state.DeviceFormat,
                state.CommandSha256, state.ExecutionCount, connection.ConnectionGeneration,
                state.ExecutedAt, state.StateCapturedAt, payload, receipt) { DeviceClientId = _deviceClientId };
        }
        finally
        {
            _deviceStateGate.Release();
        }
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int32, or a string parsed as an invariant-culture integer
    /// (sign and surrounding whitespace allowed). For example, 12 and " 12" give 12, while 1.5,
    /// "1.5" and 3000000000 throw PARAMETER_INVALID.
    /// </summary>
    private static int ParseInt32(JsonElement value, string name)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) { return number; }
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number)) { return number; }
        throw new EngineException("PARAMETER_INVALID", name + " 必须是整数");
    }

    private void OnStateChanged(object? sender, ConnectionStateEventArgs e)
    {
        // Every transport state other than Connecting, Connected and Faulted, including
        // Disconnected, maps to "disconnected".
        var state = e.State switch
        {
            SessionState.Connecting => "connecting",
            SessionState.Connected => "connected",
            SessionState.Faulted => "faulted",
            _ => "disconnected"
        };

        SetState(state, state == "faulted" ? "CONNECTION_ERROR" : null, state == "faulted" ? e.Message : null);

        // Starts resubscription only for MQTT connected transitions that happen outside
        // ConnectAsync, which means automatic reconnects.
        if (state == "connected"
            && Definition.Protocol == "MQTT"
            && Volatile.Read(ref _explicitConnect) == 0)
        {
            // Not awaited because this is an event handler; DisconnectAsync awaits the stored task
            // later.
            _subscriptionRestoreTask = RestoreSubscriptionsAfterReconnectAsync();
        }
    }

    private void EnsureDefaultMqttSubscription()
    {
        // A client id of four '&'-separated parts is reduced to its product key: "S", a non-blank
        // second part, a decimal third part without a leading zero, and an all-digit fourth part.
        // For example, "S&key&42&7" yields "/42/key/function/get", while "dev1" yields
        // "dev1/function/get".
        var parts = Definition.ClientId?.Split('&');
        var productKey = parts?.Length == 4
            && parts[0] == "S"
            && !string.IsNullOrWhiteSpace(parts[1])
            && parts[2].Length > 0 && parts[2][0] is >= '1' and <= '9'
            && parts[2].All(char.IsAsciiDigit)
            && parts[3].Length > 0
            && parts[3].All(char.IsAsciiDigit)
                ? "/" + parts[2] + "/" + parts[1]
                : Definition.ClientId;
        var topic = productKey + "/function/get";
        // Adds the topic with QoS 1 only if no entry has exactly that topic. An existing inactive
        // entry stays inactive and is skipped by the subscribe loops.
        if (Definition.Subscriptions.All(subscription => subscription.Topic != topic))
        {
            Definition.Subscriptions.Add(new SubscriptionDefinition { Topic = topic, Qos = 1 });
        }
    }

    /// <summary>
    /// Runs without a cancellation token. A failed subscribe is not retried here: it sets the
    /// session to faulted with SUBSCRIPTION_RESTORE_FAILED, and the exception is not rethrown.
    /// </summary>
    private async Task RestoreSubscriptionsAfterReconnectAsync()
    {
        try
        {
            EnsureDefaultMqttSubscription();
            foreach (var subscription in Definition.Subscriptions.Where(x => x.Active))
            {
                await _connection.SubscribeAsync(subscription.Topic, subscription.Qos);
            }

            MarkSubscriptionsRestored();
        }
        catch (Exception ex)
        {
            SetState("faulted", "SUBSCRIPTION_RESTORE_FAILED", ex.Message);
        }
    }

    private void OnMqttDisconnected(object? sender, IReadOnlyDictionary<string, object?> details)
    {
        // The disconnect details become the JSON payload, tagged with the generation current when
        // the event fires.
        EmitMessage(new RuntimeMessage(Clock)
        {
            Direction = "error",
            Source = "ConnectionLifecycle",
            Payload = JsonSerializer.SerializeToUtf8Bytes(details, DRALALINJson.Options),
            Metadata =
            {
                ["errorCode"] = "MQTT_DISCONNECTED",
                ["eventType"] = "mqtt.disconnected",
                ["connectionGeneration"] = Snapshot.ConnectionGeneration
            }
        });
    }

    /// <summary>
    /// Interlocked.Exchange hands the pending task to a single caller. Exceptions are ignored
    /// because the restore task reports its own failure through the faulted state.
    /// </summary>
    private async Task AwaitSubscriptionRestoreAsync()
    {
        var restore = Interlocked.Exchange(ref _subscriptionRestoreTask, null);
        if (restore is null)
        {
            return;
        }

        try
        {
            await restore;
        }
        catch
        {
        }
    }

    private void OnMessageReceived(object? sender, ProtocolMessageEventArgs e)
    {
        // Ignores echoes of the runtime's own sends.
        if (e.Direction == MessageDirection.Outbound)
        {
            return;
        }

        if (Definition.Protocol == "MQTT" && !string.IsNullOrWhiteSpace(e.TopicOrAddress))
        {
            // Only the first subscription in list order whose filter matches gets the count, so
            // with overlapping filters like "a/#" and "a/+" only one of them is credited.
            var matched = Definition.Subscriptions.FirstOrDefault(x => TopicMatches(x.Topic, e.TopicOrAddress));
            if (matched is not null)
            {
                matched.Received++;
                matched.LastAt = Clock.GetLocalNow();
            }
        }

        // Every inbound frame reaches the base Receive before any device handling, including
        // frames later rejected for size. Empty metadata is passed as null.
        Receive(e.Payload, e.TopicOrAddress ?? string.Empty,
            e.Metadata.Count == 0 ? null : new Dictionary<string, object?>(e.Metadata));

        // OTA invocations are queued only while a worker exists and a binding is configured.
        if (_otaCommands is not null && IsOtaDeviceConfigured()
            && OtaUpgradeCommandParser.IsInvocation(e.Payload))
        {
            // TryWrite fails once 16 frames are pending or the writer is completed. On failure the
            // OTA worker is canceled and its writer closed, which stops OTA handling until
            // StopOtaCommandsAsync clears the fields.
            if (!_otaCommands.Writer.TryWrite((e.Payload.ToArray(), e.TopicOrAddress ?? string.Empty, Snapshot.ConnectionGeneration)))
            {
                OtaCommandError("OTA_COMMAND_QUEUE_OVERFLOW", "OTA command queue exceeded 16 frames.", e.TopicOrAddress, null, Snapshot.ConnectionGeneration);
                _otaCts?.Cancel();
                _otaCommands.Writer.TryComplete();
            }
        }

        // Frames over 65536 bytes are never queued for the device, though they have already been
        // passed to Receive and the OTA check above.
        if (_jsonDevice is not null && e.Payload.Length > 65536)
        {
            DeviceCommandError("JSON_DEVICE_PAYLOAD_LIMIT", "Device frame exceeded 65536 bytes.", e.TopicOrAddress);
            return;
        }

        if (_jsonDevice is not null && _deviceCommands is not null)
        {
            // A full device queue is handled more severely than an OTA overflow: besides stopping
            // the worker, it marks the whole session faulted.
            if (!_deviceCommands.Writer.TryWrite((e.Payload.ToArray(), e.TopicOrAddress ?? string.Empty, Snapshot.ConnectionGeneration)))
            {
                DeviceCommandError("JSON_DEVICE_QUEUE_OVERFLOW", "Device command queue exceeded 128 frames.", e.TopicOrAddress);
                _deviceCts?.Cancel();
                _deviceCommands.Writer.TryComplete();
                SetState("faulted", "JSON_DEVICE_QUEUE_OVERFLOW", "Device command queue exceeded 128 frames.");
            }
        }
    }

    /// <summary>
    /// Treats "RequireConfiguration does not throw EngineException" as "configured"; any other
    /// exception type propagates.
    /// </summary>
    private bool IsOtaDeviceConfigured()
    {
        try
        {
            _otaDevice.RequireConfiguration();
            return true;
        }
        catch (EngineException)
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing while a task exists. The single reader and many writers match one worker fed by
    /// event callbacks.
    /// </summary>
    private void StartOtaCommands()
    {
        if (_otaTask is not null)
        {
            return;
        }

        _otaCommands = Channel.CreateBounded<(byte[], string, long)>(new BoundedChannelOptions(16)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        _otaCts = new CancellationTokenSource();
        _otaTask = ProcessOtaCommandsAsync(_otaCommands.Reader, _otaCts.Token);
    }

    /// <summary>
    /// Unlike the device teardown, these fields are cleared without the gate. Only cancellation is
    /// swallowed; any other exception from the worker propagates to the caller.
    /// </summary>
    private async Task StopOtaCommandsAsync()
    {
        _otaCommands?.Writer.TryComplete();
        _otaCts?.Cancel();
        if (_otaTask is not null)
        {
            try { await _otaTask; }
            catch (OperationCanceledException) { }
        }
        _otaTask = null;
        _otaCommands = null;
        _otaCts?.Dispose();
        _otaCts = null;
    }

    /// <summary>
    /// For each accepted command: a status 1 reply at progress 0, the download, a status 2 reply at
    /// 50, the install, a status 3 reply at 100, then an ota.installed event. Commands are handled
    /// one at a time, in arrival order.
    /// </summary>
    private async Task ProcessOtaCommandsAsync(ChannelReader<(byte[] Payload, string Route, long Generation)> reader, CancellationToken token)
    {
        await foreach (var received in reader.ReadAllAsync(token))
        {
            OtaUpgradeCommand? command = null;
            OtaDeviceConfiguration? configuration = null;
            bool accepted = false;
            try
            {
                command = OtaUpgradeCommandParser.Parse(received.Payload);
                var connection = Snapshot;
                // Rejects commands queued before a reconnect, because their generation no longer
                // matches.
                if (connection.State != "connected" || connection.ConnectionGeneration != received.Generation)
                {
                    throw new EngineException("OTA_COMMAND_CONNECTION_STALE", "OTA command came from an earlier MQTT connection.");
                }
                configuration = _otaDevice.RequireConfiguration();
                if (!OtaDeviceState.MatchesBoundCommand(configuration, command, received.Route))
                {
                    throw new EngineException("OTA_COMMAND_BINDING_MISMATCH", "OTA command route, topic, or deviceKey does not match the configured device binding.");
                }
                _otaDevice.Begin(command);
                // From here on, a failure also sends a status 4 failure reply, since the device
                // has told the sender it began.
                accepted = true;
                await SendOtaReplyAsync(command, configuration, 1, 0, null, null, token);
                // A new download client is created for each command and disposed when the
                // iteration ends.
                using var downloader = new OtaDownloadClient();
                var download = await downloader.DownloadAsync(command, configuration, token);
                await SendOtaReplyAsync(command, configuration, 2, 50, null, null, token);
                _otaDevice.MarkInstalled(command, download);
                await SendOtaReplyAsync(command, configuration, 3, 100, null, null, token);
                EmitMessage(new RuntimeMessage(Clock)
                {
                    Direction = "event", Source = "OtaDevice", Route = configuration.ReplyTopic,
                    Payload = JsonSerializer.SerializeToUtf8Bytes(new { command.CommandId, command.TaskId, command.Version, download.Sha256, download.Bytes }, DRALALINJson.Options),
                    Metadata = { ["eventType"] = "ota.installed", ["commandId"] = command.CommandId, ["taskId"] = command.TaskId, ["sha256"] = download.Sha256 }
                });
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                var code = ex is EngineException engine ? engine.Code : "OTA_DOWNLOAD_FAILED";
                // Only four specific codes pass through as the message; any other code, for
                // example OTA_COMMAND_BINDING_MISMATCH, gets the message OTA_DOWNLOAD_FAILED while
                // keeping its own code.
                var message = code is "OTA_DOWNLOAD_HASH_MISMATCH" or "OTA_DOWNLOAD_TOO_LARGE" or "OTA_ENDPOINT_REJECTED" or "OTA_REDIRECT_REJECTED"
                    ? code
                    : "OTA_DOWNLOAD_FAILED";
                if (accepted && command is not null && configuration is not null)
                {
                    // If the failure reply cannot be sent, that is reported separately, and the
                    // original error is still emitted below.
                    try { await SendOtaReplyAsync(command, configuration, 4, 0, code, message, token); }
                    catch (Exception) { OtaCommandError("OTA_FAILURE_REPLY_FAILED", "OTA_FAILURE_REPLY_FAILED", configuration.ReplyTopic, command, received.Generation); }
                }
                OtaCommandError(code, message, configuration?.ReplyTopic ?? received.Route, command, received.Generation);
            }
        }
    }

    /// <summary>
    /// QoS is forced to at least 1: a session QoS of 0 sends at 1, and 2 stays 2.
    /// </summary>
    private async Task SendOtaReplyAsync(OtaUpgradeCommand command, OtaDeviceConfiguration configuration, int status, int progress, string? errorCode, string? errorMessage, CancellationToken token)
    {
        await SendWithReceiptAsync(new SendMessageRequest
        {
            SessionId = Definition.Id,
            Route = configuration.ReplyTopic,
            Format = "Text",
            Qos = Math.Clamp(Definition.Qos, 1, 2),
            Payload = OtaUpgradeCommandParser.BuildReply(command, configuration, status, progress, errorCode, errorMessage),
            Source = "OtaDevice",
            CorrelationId = command.CommandId
        }, new Dictionary<string, object?> { ["commandId"] = command.CommandId, ["taskId"] = command.TaskId, ["otaStatus"] = status, ["otaProgress"] = progress }, token);
    }

    private void OtaCommandError(string code, string message, string? route, OtaUpgradeCommand? command, long generation)
    {
        var metadata = new RuntimeMessage(Clock)
        {
            Direction = "error", Source = "OtaDevice", Route = route ?? string.Empty,
            Payload = Encoding.UTF8.GetBytes(message), Metadata = { ["errorCode"] = code, ["connectionGeneration"] = generation }
        };
        // Command ids are attached only when the command was parsed before the failure.
        if (command is not null)
        {
            metadata.Metadata["commandId"] = command.CommandId;
            metadata.Metadata["taskId"] = command.TaskId;
        }
        EmitMessage(metadata);
    }

    /// <summary>
    /// Does nothing without a JSON device or while a worker task exists.
    /// </summary>
    private void StartDeviceCommands()
    {
        if (_jsonDevice is null || _deviceTask is not null)
        {
            return;
        }

        _deviceCommands = Channel.CreateBounded<(byte[] Payload, string Route, long Generation)>(new BoundedChannelOptions(128)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        _deviceCts = new CancellationTokenSource();
        _deviceTask = ProcessDeviceCommandsAsync(_deviceCommands.Reader, _deviceCts.Token);
    }

    /// <summary>
    /// Waits for the worker first because it takes the gate for each frame. Only then are the
    /// fields cleared under the gate, so ReportDeviceStateAsync never sees a half-cleared worker.
    /// </summary>
    private async Task StopDeviceCommandsAsync()
    {
        _deviceCommands?.Writer.TryComplete();
        _deviceCts?.Cancel();
        if (_deviceTask is not null)
        {
            try { await _deviceTask; }
            catch (OperationCanceledException) { }
        }
        await _deviceStateGate.WaitAsync();
        try
        {
            _deviceTask = null;
            _deviceCommands = null;
            _deviceCts?.Dispose();
            _deviceCts = null;
        }
        finally { _deviceStateGate.Release(); }
    }

    /// <summary>
    /// Runs each queued device frame under the gate and replies to it. For TCP it first reassembles
    /// complete JSON values out of the byte stream; for UDP and MQTT each payload is one frame. For
    /// example, the chunk {"a":1}{"b" yields one frame and leaves {"b" pending, and a later :2}
    /// completes the second.
    /// </summary>
    private async Task ProcessDeviceCommandsAsync(ChannelReader<(byte[] Payload, string Route, long Generation)> reader, CancellationToken token)
    {
        var pending = new List<byte>();
        long pendingGeneration = 0;
        await foreach (var command in reader.ReadAllAsync(token))
        {
            JsonDeviceCommandResult? execution = null;
            try
            {
                var frames = new List<byte[]>();
                if (Definition.Protocol == "TCP")
                {
                    // Bytes left over from an earlier connection are dropped so they never join
                    // data from a new one.
                    if (pendingGeneration != command.Generation) { pending.Clear(); }
                    pendingGeneration = command.Generation;
                    // Limits the buffered, still-incomplete data plus the new chunk to 65536
                    // bytes.
                    if (pending.Count + command.Payload.Length > 65536)
                    {
                        throw new EngineException("JSON_DEVICE_PAYLOAD_LIMIT", "Incomplete TCP JSON frame exceeded 65536 bytes.");
                    }
                    pending.AddRange(command.Payload);
                    while (TryTakeJson(pending, out var parsedFrame)) { frames.Add(parsedFrame); }
                }
                else
                {
                    frames.Add(command.Payload);
                }
                foreach (var frame in frames)
                {
                    // Reset for each frame so that an error reports only the execution of the
                    // frame that failed.
                    execution = null;
                    await _deviceStateGate.WaitAsync(token);
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        var connection = Snapshot;
                        if (connection.State != "connected" || connection.ConnectionGeneration != command.Generation)
                        {
                            throw new EngineException("JSON_DEVICE_COMMAND_CONNECTION_STALE", "Command came from an earlier connection.");
                        }
                        if (Definition.Protocol == "TCP")
                        {
                            // For TCP the reassembled value is emitted on its own, since the raw
                            // chunk passed to Receive may hold partial or multiple values.
                            EmitMessage(new RuntimeMessage(Clock) { Payload = frame, Direction = "in", Source = "DeviceFrame", Route = command.Route, Metadata = { ["framing"] = "json-value" } });
                        }
                        var result = _jsonDevice!.Execute(frame);
                        execution = result;
                        if (result.Status == "EXECUTED")
                        {
                            // Only an EXECUTED result counts toward the report rule; other
                            // statuses leave the generation as it was.
                            _lastExecutionConnectionGeneration = command.Generation;
                        }
                        EmitMessage(new RuntimeMessage(Clock)
                        {
                        Direction = "event",
                        Source = "DeviceState",
                        Route = command.Route,
                        Payload = JsonSerializer.SerializeToUtf8Bytes(new { requestId = result.RequestId, requestSha256 = result.RequestSha256, status = result.Status, executionCount = result.ExecutionCount, before = result.Before, after = result.After, executedAt = result.ExecutedAt, connectionGeneration = command.Generation }, DRALALINJson.Options),
                        Metadata = { ["eventType"] = "device.command.executed", ["requestSha256"] = result.RequestSha256 }
                    });
                        try
                        {
                            await SendAsync(new SendMessageRequest
                            {
                                SessionId = Definition.Id,
                                Route = string.IsNullOrWhiteSpace(Definition.JsonDevice!.ResponseRoute) ? command.Route : Definition.JsonDevice.ResponseRoute,
                                Payload = Encoding.UTF8.GetString(result.Response),
                                Format = "Text",
                                Qos = Definition.Qos,
                                Source = "ProtocolAutoResponse",
                                CorrelationId = result.CorrelationId ?? result.RequestId ?? result.RequestSha256
                            }, token);
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                        catch (Exception ex) { throw new EngineException("JSON_DEVICE_REPLY_FAILED", ex.Message, inner: ex); }
                    }
                    finally { _deviceStateGate.Release(); }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Any error drops the partial TCP buffer and the remaining frames of this chunk,
                // so parsing resumes from the next chunk.
                pending.Clear();
                DeviceCommandError(ex is EngineException engine ? engine.Code : "JSON_DEVICE_COMMAND_INVALID", ex.Message, command.Route, execution, command.Generation, ex.InnerException?.GetType().Name ?? ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Looks for one complete JSON value at the start of the buffer. Because isFinalBlock is false,
    /// a value that might continue is not taken: a buffer holding just 42 returns false until a
    /// following byte ends the number. Malformed JSON throws JsonException, which the worker
    /// reports.
    /// </summary>
    private static bool TryTakeJson(List<byte> pending, out byte[] frame)
    {
        frame = Array.Empty<byte>();
        var bytes = pending.ToArray();
        var reader = new Utf8JsonReader(bytes, isFinalBlock: false, state: default);
        if (!reader.Read() || !JsonDocument.TryParseValue(ref reader, out var document)) { return false; }
        using (document)
        {
            // BytesConsumed also counts any whitespace before the value, so that whitespace stays
            // at the front of the frame and is removed from the buffer with it.
            var consumed = checked((int)reader.BytesConsumed);
            frame = bytes[..consumed];
            pending.RemoveRange(0, consumed);
        }
        return true;
    }

    private void DeviceCommandError(string code, string message, string? route, JsonDeviceCommandResult? execution = null, long? generation = null, string? exceptionType = null)
    {
        var metadata = new RuntimeMessage(Clock) { Direction = "error", Source = "DeviceState", Route = route ?? string.Empty, Payload = Encoding.UTF8.GetBytes(message), Metadata = { ["errorCode"] = code } };
        // Reply metadata is added only for reply failures that have an execution result; all other
        // errors carry just the code.
        if (code == "JSON_DEVICE_REPLY_FAILED" && execution is not null)
        {
            metadata.Metadata["correlationId"] = execution.CorrelationId ?? execution.RequestId ?? execution.RequestSha256;
            metadata.Metadata["replyRoute"] = string.IsNullOrWhiteSpace(Definition.JsonDevice!.ResponseRoute) ? route : Definition.JsonDevice.ResponseRoute;
            metadata.Metadata["executionCount"] = execution.ExecutionCount;
            metadata.Metadata["connectionGeneration"] = generation;
            metadata.Metadata["exceptionType"] = exceptionType;
        }
        EmitMessage(metadata);
    }

    /// <summary>
    /// "+" matches exactly one level, possibly empty. "#" matches the rest, including nothing, so
    /// "a/#" matches "a" and "a/b/c". For example, "a/+/c" matches "a/b/c", but "a/+" does not,
    /// because of the final level-count check.
    /// </summary>
    private static bool TopicMatches(string filter, string topic)
    {
        var filterParts = filter.Split('/');
        var topicParts = topic.Split('/');
        for (var index = 0; index < filterParts.Length; index++)
        {
            if (filterParts[index] == "#")
            {
                return true;
            }

            if (index >= topicParts.Length || (filterParts[index] != "+" && !string.Equals(filterParts[index], topicParts[index], StringComparison.Ordinal)))
            {
                return false;
            }
        }

        return filterParts.Length == topicParts.Length;
    }

    private static bool IsValidPublishTopic(string topic)
    {
        // A publish topic must be non-blank and contain no NUL, '+' or '#'.
        return !string.IsNullOrWhiteSpace(topic)
               && topic.IndexOf('\0') < 0
               && topic.IndexOfAny(['+', '#']) < 0;
    }

    /// <summary>
    /// "+" must fill a whole level, and "#" must fill a whole level and be the last one. For
    /// example, "a/+/b" and "#" pass, while "a/b+" and "a/#/b" fail.
    /// </summary>
    private static bool IsValidTopicFilter(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter) || filter.IndexOf('\0') >= 0)
        {
            return false;
        }

        var levels = filter.Split('/');
        for (var index = 0; index < levels.Length; index++)
        {
            var level = levels[index];
            if (level.IndexOf('+') >= 0 && level != "+")
            {
                return false;
            }

            if (level.IndexOf('#') >= 0
                && (level != "#" || index != levels.Length - 1))
            {
                return false;
            }
        }

        return true;
    }

    public override async ValueTask DisposeAsync()
    {
        // Handlers are removed first so that no transport event reaches the runtime while it is
        // being disposed.
        _connection.StateChanged -= OnStateChanged;
        _connection.MessageReceived -= OnMessageReceived;
        if (_connection is MqttProtocolConnection mqtt)
        {
            mqtt.UnexpectedDisconnected -= OnMqttDisconnected;
        }
        await StopOtaCommandsAsync();
        await base.DisposeAsync();
        // The connection is disposed last, after the base, since it was created and owned by this
        // runtime.
        await _connection.DisposeAsync();
    }

    /// <summary>
    /// Clone makes the element independent of its JsonDocument, so it stays usable for the life of
    /// the process.
    /// </summary>
    private static readonly JsonElement Empty = JsonDocument.Parse("{}").RootElement.Clone();
}
