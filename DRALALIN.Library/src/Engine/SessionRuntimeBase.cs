/*
 * Provides the shared runtime for a protocol session: subclasses supply connect, disconnect and
 * the raw send, and this base keeps connection state, traffic counters and the settings for
 * scheduled sending and auto-reply. Outbound data goes through SendWithReceiptAsync, which decodes
 * the payload, runs the overridable send chain, counts bytes and emits an "out" RuntimeMessage.
 * Inbound data enters through Receive, which counts it, emits an "in" message and starts
 * auto-reply matching without awaiting it. ExecuteAsync dispatches string commands that edit the
 * schedule and rule settings held on Definition. State fields are guarded by _stateGate and rule
 * lists by _autoReplyGate, and SetState and RecordTraffic release _stateGate before raising
 * SnapshotChanged.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DRALALIN.Engine;

public abstract class SessionRuntimeBase : ISessionRuntime, IAsyncDisposable
{
    /// <summary>
    /// Guards the connection state, error, activity, traffic counter and generation fields, so
    /// Snapshot reads them as one consistent set.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Holds, for each rule Id, a queue of Clock timestamps of replies sent within the last minute,
    /// which ConsumeQuota uses as a sliding window; each queue is locked on itself.
    /// </summary>
    private readonly ConcurrentDictionary<string, Queue<long>> _autoReplyWindows = new(StringComparer.Ordinal);
    /// <summary>
    /// Serialises reads and edits of Definition's auto-reply master flag and rule list between
    /// ExecuteAsync commands and the reply path.
    /// </summary>
    private readonly object _autoReplyGate = new();
    /// <summary>
    /// Maps "route:HEX(payload)" of each auto-reply just sent to the Clock timestamp it was sent
    /// at. An inbound message with the same key within three seconds is not matched, so a reply
    /// that comes back on the same route does not trigger another reply.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _replyGuard = new();
    /// <summary>
    /// Belongs to the running schedule loop together with _scheduleTask; both are replaced on start
    /// and cleared by StopScheduleAsync.
    /// </summary>
    private CancellationTokenSource? _scheduleCts;
    private Task? _scheduleTask;
    /// <summary>
    /// SetState treats "connected", "disconnected" and "faulted" specially; any other value set by
    /// a subclass is only passed into the snapshot.
    /// </summary>
    private string _state = "disconnected";
    private DateTimeOffset? _connectedAt;
    /// <summary>
    /// Stores the raw Clock timestamp taken at connect, which is fed to GetElapsedTime for
    /// Duration, so uptime comes from the timestamp counter rather than from wall-clock
    /// differences.
    /// </summary>
    private long? _connectedTimestamp;
    private DateTimeOffset? _lastActivity;
    private string? _errorCode;
    private string? _errorMessage;
    private long _uplinkMessages;
    private long _downlinkMessages;
    private long _uplinkBytes;
    private long _downlinkBytes;
    private bool _timerRunning;
    /// <summary>
    /// Incremented on each transition into "connected" from another state; auto-reply compares it
    /// before and after a delay to drop replies that would cross a reconnect.
    /// </summary>
    private long _connectionGeneration;
    /// <summary>
    /// Set equal to _connectionGeneration by MarkSubscriptionsRestored, so a snapshot reader can
    /// tell that subscriptions were restored for the current connection when the two values match.
    /// </summary>
    private long _subscriptionGeneration;
    private DateTimeOffset _lastStateChangedAt;

    protected SessionRuntimeBase(SessionDefinition definition)
        : this(definition, RuntimeClock.System)
    {
    }

    /// <summary>
    /// Initialises _lastStateChangedAt to construction time, so LastStateChangedAt has a value
    /// before the first SetState.
    /// </summary>
    protected SessionRuntimeBase(SessionDefinition definition, TimeProvider timeProvider)
    {
        Definition = definition;
        Clock = timeProvider;
        _lastStateChangedAt = Clock.GetLocalNow();
    }

    protected TimeProvider Clock { get; }

    public SessionDefinition Definition { get; }

    /// <summary>
    /// Builds a fresh snapshot under _stateGate on every read; an override can pass its own
    /// endpoint, client count or registration flags to BuildSnapshot.
    /// </summary>
    public virtual SessionSnapshot Snapshot
    {
        get
        {
            lock (_stateGate)
            {
                return BuildSnapshot();
            }
        }
    }

    public event EventHandler<SessionSnapshot>? SnapshotChanged;
    public event EventHandler<RuntimeMessage>? MessageReceived;

    /// <summary>
    /// Discards the receipt; the schedule and auto-reply paths call this, so their sends are also
    /// counted and emitted as messages.
    /// </summary>
    public async Task SendAsync(SendMessageRequest request, CancellationToken token = default)
    {
        await SendWithReceiptAsync(request, token);
    }

    public Task<SendReceipt> SendWithReceiptAsync(SendMessageRequest request, CancellationToken token = default)
    {
        return SendWithReceiptAsync(request, null, token);
    }

    /// <summary>
    /// Decodes the payload first, so invalid Hex throws before anything reaches the transport.
    /// Counters and the message are updated only after the transport call returns, so a failing
    /// send leaves the counters unchanged and emits nothing. Cancellation is checked once here and
    /// then left to the send chain.
    /// </summary>
    protected async Task<SendReceipt> SendWithReceiptAsync(
        SendMessageRequest request,
        IReadOnlyDictionary<string, object?>? deviceMetadata,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var payload = DecodePayload(request.Payload, request.Format);
        var interactionId = $"interaction-{Guid.NewGuid():N}";
        // Uses the fresh interaction Id as the correlation Id when the caller gives none, so both
        // metadata fields are always non-empty.
        var correlationId = string.IsNullOrWhiteSpace(request.CorrelationId) ? interactionId : request.CorrelationId!;
        // Takes the route returned by the send chain, which a subclass may change, and uses it for
        // both the message and the receipt instead of request.Route.
        var (route, confirmation) = await SendCoreWithResultAsync(request, payload, token);
        var sentAt = Clock.GetLocalNow();
        RecordTraffic(true, payload.Length);
        var message = new RuntimeMessage(Clock)
        {
            Payload = payload,
            Direction = "out",
            Source = string.IsNullOrWhiteSpace(request.Source) ? "Manual" : request.Source!,
            Route = route,
            Timestamp = sentAt,
            Metadata =
            {
                ["qos"] = request.Qos,
                ["retain"] = request.Retain,
                ["interactionId"] = interactionId,
                ["correlationId"] = correlationId,
                ["resourceId"] = request.ResourceId,
                ["protocolConfirmation"] = confirmation
            }
        };
        // Merges device metadata in the order given, after the standard keys.
        if (deviceMetadata != null)
        {
            foreach (var pair in deviceMetadata)
            {
                message.Metadata.Add(pair.Key, pair.Value);
            }
        }
        EmitMessage(message);
        // Gives the receipt the decoded byte count (Hex "0A 0B" counts 2), the lowercase SHA-256
        // hex of those bytes and a snapshot taken after RecordTraffic, so its counters include
        // this send; LogId links the receipt to the emitted message.
        var receipt = new SendReceipt(
            Definition.Id,
            Definition.Protocol,
            route,
            request.Format,
            request.Qos,
            request.Retain,
            payload.Length,
            Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant(),
            sentAt,
            Snapshot) { ProtocolConfirmation = confirmation, LogId = message.Id, InteractionId = interactionId, CorrelationId = correlationId };
        return receipt;
    }

    /// <summary>
    /// Serves as the override point that can return a route different from the one requested; by
    /// default it passes request.Route through and delegates to the confirmation layer.
    /// </summary>
    protected virtual async Task<(string Route, DRALALIN.Core.MqttPublishConfirmation? Confirmation)> SendCoreWithResultAsync(SendMessageRequest request, byte[] payload, CancellationToken token)
    {
        var confirmation = await SendCoreWithConfirmationAsync(request, payload, token);
        return (request.Route, confirmation);
    }

    /// <summary>
    /// Calls the abstract SendCoreAsync and reports no protocol confirmation; subclasses with
    /// publish acknowledgements can override it to return one.
    /// </summary>
    protected virtual async Task<DRALALIN.Core.MqttPublishConfirmation?> SendCoreWithConfirmationAsync(SendMessageRequest request, byte[] payload, CancellationToken token)
    {
        await SendCoreAsync(request, payload, token);
        return null;
    }

    /// <summary>
    /// Receives the already-decoded bytes; an exception here aborts SendWithReceiptAsync before any
    /// counting or message emission.
    /// </summary>
    protected abstract Task SendCoreAsync(SendMessageRequest request, byte[] payload, CancellationToken token);

    /// <summary>
    /// Returns the updated Snapshot for the schedule and enable/disable commands and clones for
    /// rule edits, so callers never hold the stored rule objects; any unknown command throws
    /// COMMAND_NOT_SUPPORTED unless an override handles it first.
    /// </summary>
    public virtual async Task<object?> ExecuteAsync(string command, JsonElement parameters, CancellationToken token = default)
    {
        switch (command)
        {
            case "schedule.save":
                // Keeps the current schedule when parameters are null or absent; only RetryCount
                // is range-checked here, and the interval is checked when the schedule starts.
                var schedule = Deserialize<ScheduledSendDefinition>(parameters) ?? Definition.ScheduledSend;
                if (schedule.RetryCount is < 0 or > 10)
                {
                    throw new EngineException("SCHEDULE_RETRY_INVALID", "失败重试次数必须在 0 到 10 之间");
                }
                // A running loop keeps the timer period it started with, but reads RepeatCount,
                // ContinueOnError and the send fields from this replaced object on later ticks.
                Definition.ScheduledSend = schedule;
                NotifySnapshot();
                return Definition.ScheduledSend;
            case "schedule.start":
                await StartScheduleAsync(token);
                return Snapshot;
            case "schedule.stop":
            // Pause and stop both cancel the loop, so a later start begins again with its sent
            // count at zero.
            case "schedule.pause":
                await StopScheduleAsync();
                return Snapshot;
            // Sends once with the schedule's retries but without the timer, so _timerRunning is
            // not touched.
            case "schedule.executeOnce":
                await ExecuteScheduledSendAsync(token);
                return Snapshot;
            case "autoReply.save":
                var reply = Deserialize<AutoReplyDefinition>(parameters) ?? Definition.AutoReply;
                AutoReplyRules.Validate(reply, Definition.Protocol);
                lock (_autoReplyGate)
                {
                    // When a separate rule list already existed, this save does not change the
                    // master flag, so the check uses the current flag. Otherwise the saved
                    // definition becomes Definition.AutoReply and its Enabled becomes the master
                    // flag.
                    var hadSeparateRuntimeRules = Definition.AutoReplyRules is not null;
                    // Counts rule activation as on when the saved rule is enabled or any rule
                    // other than the legacy entry is enabled.
                    EnsureAutoReplyActivationAllowed(
                        hadSeparateRuntimeRules ? Definition.AutoReply.Enabled : reply.Enabled,
                        reply.Enabled || HasEnabledRuleOtherThan("legacy-auto-reply"));
                    if (!hadSeparateRuntimeRules)
                    {
                        Definition.AutoReply = CloneRule(reply);
                    }
                    // Stores the legacy copy over the first entry with Id "legacy-auto-reply", or
                    // appends it when there is none.
                    var rules = AutoReplyRules.EnsureList(Definition);
                    var legacyRule = AutoReplyRules.LegacyCopy(reply);
                    var index = rules.FindIndex(rule => rule.Id == "legacy-auto-reply");
                    if (index >= 0) rules[index] = legacyRule;
                    else rules.Add(legacyRule);
                }
                NotifySnapshot();
                return Definition.AutoReply;
            case "autoReply.enable":
                lock (_autoReplyGate)
                {
                    var ruleListWasAbsent = Definition.AutoReplyRules is null;
                    // When no rule list exists yet but the legacy definition has a match value or
                    // a response, enabling also turns on the list's legacy entry; First throws if
                    // EnsureList yields no entry with that Id.
                    var shouldUseLegacyRule = ruleListWasAbsent && (!string.IsNullOrWhiteSpace(Definition.AutoReply.MatchValue) || !string.IsNullOrWhiteSpace(Definition.AutoReply.ResponsePayload));
                    EnsureAutoReplyActivationAllowed(
                        true,
                        shouldUseLegacyRule || AutoReplyRules.Effective(Definition).Any(rule => rule.Enabled));
                    Definition.AutoReply.Enabled = true;
                    if (shouldUseLegacyRule)
                    {
                        AutoReplyRules.EnsureList(Definition).First(rule => rule.Id == "legacy-auto-reply").Enabled = true;
                    }
                }
                NotifySnapshot();
                return Snapshot;
            case "autoReply.disable":
                // Clears only the master flag and leaves each rule's own Enabled as it is, so
                // enabling again restores the same set; switching off cannot conflict with a
                // JsonDevice, so no check runs.
                Definition.AutoReply.Enabled = false;
                NotifySnapshot();
                return Snapshot;
            case "autoReply.list":
                // Returns rule clones taken under _autoReplyGate, together with the master flag.
                return new { masterEnabled = Definition.AutoReply.Enabled, rules = GetAutoReplyRules() };
            case "autoReply.rule.save":
                // Requires the rule under "rule" with strict deserialization; a missing or null
                // value throws AUTO_REPLY_RULE_REQUIRED.
                if (!parameters.TryGetProperty("rule", out var ruleElement) ||
                    DRALALINJson.DeserializeStrict<AutoReplyDefinition>(ruleElement, "auto-reply rule") is not { } rule)
                    throw new EngineException("AUTO_REPLY_RULE_REQUIRED", "缺少回复规则");
                AutoReplyRules.Validate(rule, Definition.Protocol);
                lock (_autoReplyGate)
                {
                    // Rejects the save only when the master flag is on, a JsonDevice is configured
                    // and some rule would be enabled after the save.
                    EnsureAutoReplyActivationAllowed(Definition.AutoReply.Enabled, rule.Enabled || HasEnabledRuleOtherThan(rule.Id));
                    var rules = AutoReplyRules.EnsureList(Definition);
                    // Stores a clone, so the deserialized object and the returned clone never
                    // alias the stored rule; a matching Id is replaced, otherwise the rule is
                    // appended.
                    var storedRule = CloneRule(rule);
                    var index = rules.FindIndex(item => item.Id == storedRule.Id);
                    if (index >= 0) rules[index] = storedRule;
                    else rules.Add(storedRule);
                }
                NotifySnapshot();
                return CloneRule(rule);
            case "autoReply.rule.delete":
                // Removes every entry whose Id matches ordinally and throws when nothing was
                // removed.
                var ruleId = RequiredRuleId(parameters);
                lock (_autoReplyGate)
                {
                    if (AutoReplyRules.EnsureList(Definition).RemoveAll(rule => string.Equals(rule.Id, ruleId, StringComparison.Ordinal)) == 0)
                        throw new EngineException("AUTO_REPLY_RULE_NOT_FOUND", "回复规则不存在");
                }
                NotifySnapshot();
                return new { ruleId };
            case "autoReply.rule.setEnabled":
                var enabledRuleId = RequiredRuleId(parameters);
                // Accepts only a JSON boolean, so the string "true" is rejected.
                if (!parameters.TryGetProperty("enabled", out var enabledElement) ||
                    enabledElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new EngineException("AUTO_REPLY_RULE_ENABLED_REQUIRED", "缺少规则启用状态");
                AutoReplyDefinition existing;
                lock (_autoReplyGate)
                {
                    existing = AutoReplyRules.EnsureList(Definition).FirstOrDefault(rule => string.Equals(rule.Id, enabledRuleId, StringComparison.Ordinal)) ??
                               throw new EngineException("AUTO_REPLY_RULE_NOT_FOUND", "回复规则不存在");
                    EnsureAutoReplyActivationAllowed(Definition.AutoReply.Enabled, enabledElement.GetBoolean() || HasEnabledRuleOtherThan(enabledRuleId));
                    // Changes the stored rule in place; because SameRule compares Enabled, a
                    // delayed reply pending from this rule is dropped once the rule is disabled.
                    existing.Enabled = enabledElement.GetBoolean();
                }
                NotifySnapshot();
                return CloneRule(existing);
            case "autoReply.test":
                // Checks a rule against the given route and text without storing or sending
                // anything.
                return TestAutoReply(parameters);
            default:
                throw new EngineException("COMMAND_NOT_SUPPORTED", "当前会话不支持命令：" + command);
        }
    }

    /// <summary>
    /// Callers hold _stateGate, as Snapshot does. Duration uses the hours component, so 25 hours of
    /// uptime shows as "01:00:00". Protocol-specific fields are null for other protocols.
    /// </summary>
    protected SessionSnapshot BuildSnapshot(string? localEndpoint = null, int? clientCount = null, bool? registered = null, bool? authed = null)
    {
        var duration = _connectedTimestamp is null ? "--:--:--" : Clock.GetElapsedTime(_connectedTimestamp.Value).ToString(@"hh\:mm\:ss");
        var protocol = Definition.Protocol;
        // Gives a display name for protocols with an application-layer name and null for the rest,
        // such as MQTT.
        var appProtocol = protocol switch
        {
            "ModbusTCP" => "Modbus TCP",
            "ModbusRTU" => "Modbus RTU",
            "JT808" => "JT/T 808",
            "DLT645_1997" => "DL/T 645-1997",
            "DLT645_2007" => "DL/T 645-2007",
            "IEC104" => "IEC 60870-5-104",
            _ => null
        };
        // Sets Mode to "Controlled Station Simulator" for IEC104, to "Slave Simulator" for Modbus*
        // and DLT645_*, and to null otherwise. Subscriptions are listed only for "MQTT", and
        // UpTopic/DownTopic are filled from ResponseTopic/RequestTopic only for Modbus RTU over
        // MQTT.
        var snapshot = new SessionSnapshot
        {
            Id = Definition.Id,
            Name = Definition.Name,
            GroupId = Definition.GroupId,
            GroupName = Definition.GroupName,
            UngroupedExpiresAt = Definition.UngroupedExpiresAt,
            Pinned = Definition.Pinned,
            IsEphemeral = Definition.IsEphemeral,
            Protocol = protocol,
            State = _state,
            Host = Definition.Host,
            Port = Definition.Port,
            CreatedAt = Definition.CreatedAt,
            LocalEndpoint = localEndpoint,
            ClientId = Definition.ClientId,
            Username = Definition.Username,
            MqttProtocolVersion = Definition.MqttProtocolVersion,
            KeepAliveSeconds = Definition.KeepAliveSeconds,
            CleanSession = Definition.CleanSession,
            UseTls = Definition.UseTls,
            HttpTlsCertificateSha256 = Definition.HttpTlsCertificateSha256,
            TimeoutMs = Definition.TimeoutMs,
            AutoReconnect = Definition.AutoReconnect,
            ReconnectIntervalMs = Definition.ReconnectIntervalMs,
            TcpLineMode = Definition.TcpLineMode,
            UdpLocalPort = Definition.UdpLocalPort,
            UdpTargetAddress = Definition.UdpTargetAddress,
            UdpTargetPort = Definition.UdpTargetPort,
            UdpBroadcastEnabled = Definition.UdpBroadcastEnabled,
            LastActivity = _lastActivity?.ToLocalTime().ToString("HH:mm:ss") ?? "--",
            TimerRunning = _timerRunning,
            AutoReply = Definition.AutoReply.Enabled,
            UplinkMsgs = _uplinkMessages,
            DownlinkMsgs = _downlinkMessages,
            UplinkBytes = _uplinkBytes,
            DownlinkBytes = _downlinkBytes,
            Duration = duration,
            ConnectedAt = _connectedAt,
            ErrorCode = _errorCode,
            ErrorMessage = _errorMessage,
            ConnectionGeneration = _connectionGeneration,
            LastStateChangedAt = _lastStateChangedAt,
            SubscriptionGeneration = _subscriptionGeneration,
            AppProtocol = appProtocol,
            Transport = Definition.Transport,
            Mode = protocol.StartsWith("Modbus", StringComparison.Ordinal) || protocol.StartsWith("DLT645_", StringComparison.Ordinal) || protocol == "IEC104" ? protocol == "IEC104" ? "Controlled Station Simulator" : "Slave Simulator" : null,
            UnitId = protocol.StartsWith("Modbus", StringComparison.Ordinal) ? Definition.UnitId : null,
            ClientCount = clientCount,
            UpTopic = protocol == "ModbusRTU" && Definition.Transport == "MQTT" ? Definition.ResponseTopic : null,
            DownTopic = protocol == "ModbusRTU" && Definition.Transport == "MQTT" ? Definition.RequestTopic : null,
            JtVersion = protocol == "JT808" ? Definition.JtVersion : null,
            Phone = protocol == "JT808" ? Definition.TerminalPhone : null,
            Registered = registered,
            Authed = authed,
            MeterAddress = protocol.StartsWith("DLT645_", StringComparison.Ordinal) ? Definition.Dlt645MeterAddress : null,
            DltVersion = protocol.StartsWith("DLT645_", StringComparison.Ordinal) ? protocol : null,
            DltPointCount = protocol.StartsWith("DLT645_", StringComparison.Ordinal) ? Definition.Dlt645Points.Count : null,
            Iec104CommonAddress = protocol == "IEC104" ? Definition.Iec104CommonAddress : null,
            Iec104PointCount = protocol == "IEC104" ? Definition.Iec104Points.Count : null,
            Subscriptions = protocol == "MQTT"
                ? Definition.Subscriptions.Select(x => new SubscriptionSnapshot(x.Id, x.Topic, x.Qos, x.Received, x.LastAt?.ToLocalTime().ToString("HH:mm:ss") ?? "--", x.Active)).ToList()
                : null
        };
        return snapshot;
    }

    /// <summary>
    /// Overwrites the error code and message on every call, so a later state set without them
    /// clears an earlier error.
    /// </summary>
    protected void SetState(string state, string? errorCode = null, string? errorMessage = null)
    {
        lock (_stateGate)
        {
            var stateChanged = !string.Equals(_state, state, StringComparison.Ordinal);
            // True only when entering "connected" from another state. Calling with "connected"
            // twice bumps the generation once but resets the connect time both times.
            var connectedEdge = state == "connected" && !string.Equals(_state, "connected", StringComparison.Ordinal);
            _state = state;
            _errorCode = errorCode;
            _errorMessage = errorMessage;
            if (stateChanged) _lastStateChangedAt = Clock.GetLocalNow();
            if (connectedEdge) _connectionGeneration++;
            if (state == "connected")
            {
                _connectedAt = Clock.GetLocalNow();
                _connectedTimestamp = Clock.GetTimestamp();
            }
            else if (state is "disconnected" or "faulted")
            {
                _connectedAt = null;
                _connectedTimestamp = null;
            }
        }
        NotifySnapshot();
    }

    protected void MarkSubscriptionsRestored()
    {
        // Records that subscriptions now belong to the current connection generation.
        lock (_stateGate) _subscriptionGeneration = _connectionGeneration;
        NotifySnapshot();
    }

    /// <summary>
    /// SetState leaves these counters untouched, so they accumulate across reconnects; every call
    /// also refreshes LastActivity.
    /// </summary>
    protected void RecordTraffic(bool outbound, int length)
    {
        lock (_stateGate)
        {
            _lastActivity = Clock.GetLocalNow();
            if (outbound)
            {
                _uplinkMessages++;
                _uplinkBytes += length;
            }
            else
            {
                _downlinkMessages++;
                _downlinkBytes += length;
            }
        }
        NotifySnapshot();
    }

    /// <summary>
    /// Uses the caller's metadata dictionary as given. Auto-reply runs without being awaited, so
    /// Receive returns at once even when rules have response delays.
    /// </summary>
    protected RuntimeMessage Receive(byte[] payload, string route, Dictionary<string, object?>? metadata = null)
    {
        RecordTraffic(false, payload.Length);
        var message = new RuntimeMessage(Clock)
        {
            Payload = payload,
            Direction = "in",
            Route = route,
            Source = "System",
            Metadata = metadata ?? []
        };
        EmitMessage(message);
        _ = TryAutoReplyAsync(payload, route);
        return message;
    }

    protected void EmitMessage(RuntimeMessage message)
    {
        // Passes handlers the result of ProtectMessageForEvidence, which by default is the same
        // instance.
        MessageReceived?.Invoke(this, ProtectMessageForEvidence(message));
    }

    protected virtual RuntimeMessage ProtectMessageForEvidence(RuntimeMessage message) => message;

    protected void NotifySnapshot()
    {
        // Reads Snapshot, taking _stateGate itself, so callers must not hold that lock while
        // sending the snapshot out.
        SnapshotChanged?.Invoke(this, Snapshot);
    }

    /// <summary>
    /// Treats any format other than "Hex" (null included) as UTF-8 text. For Hex, "0A-0b, FF"
    /// becomes "0A0bFF" and then three bytes. Input with only separators gives an empty array, and
    /// the odd-length "ABC" throws HEX_INVALID.
    /// </summary>
    public static byte[] DecodePayload(string? text, string? format)
    {
        if (!string.Equals(format, "Hex", StringComparison.OrdinalIgnoreCase))
        {
            return Encoding.UTF8.GetBytes(text ?? string.Empty);
        }
        var clean = Regex.Replace(text ?? string.Empty, @"[\s,;:-]+", string.Empty);
        if (clean.Length == 0)
        {
            return [];
        }
        if (!Regex.IsMatch(clean, "^[0-9a-fA-F]+$"))
        {
            throw new EngineException("HEX_INVALID", "Hex 数据包含非法字符");
        }
        if (clean.Length % 2 != 0)
        {
            throw new EngineException("HEX_INVALID", "Hex 数据长度必须为偶数");
        }
        try
        {
            // Rethrows any FormatException from the conversion as HEX_INVALID, with the original
            // as the inner exception.
            return Convert.FromHexString(clean);
        }
        catch (FormatException ex)
        {
            throw new EngineException("HEX_INVALID", "Hex 数据包含非法字符", false, ex);
        }
    }

    /// <summary>
    /// Produces the text that auto-reply matching sees; with Encoding.UTF8, invalid sequences
    /// decode to replacement characters.
    /// </summary>
    protected static string DecodeText(byte[] payload)
    {
        try
        {
            return Encoding.UTF8.GetString(payload);
        }
        catch
        {
            return Convert.ToHexString(payload);
        }
    }

    /// <summary>
    /// Does nothing while a loop is running and rejects intervals below 100 ms. The loop is linked
    /// to outerToken, so cancelling the token of the command that started it also ends the loop.
    /// The loop is started but not awaited.
    /// </summary>
    private async Task StartScheduleAsync(CancellationToken outerToken)
    {
        if (_timerRunning)
        {
            return;
        }
        if (Definition.ScheduledSend.IntervalMs < 100)
        {
            throw new EngineException("SCHEDULE_INTERVAL_INVALID", "定时发送间隔不能小于 100ms");
        }
        _scheduleCts = CancellationTokenSource.CreateLinkedTokenSource(outerToken);
        _timerRunning = true;
        NotifySnapshot();
        _scheduleTask = RunScheduleAsync(_scheduleCts.Token);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Treats RepeatCount 0 or less as unlimited. With SendImmediately and RepeatCount 3, it sends
    /// at start and on ticks 1 and 2, then tick 3 sees sent=3 and stops; without SendImmediately,
    /// ticks 1–3 send and tick 4 stops. Failed sends do not count toward RepeatCount.
    /// </summary>
    private async Task RunScheduleAsync(CancellationToken token)
    {
        var sent = 0;
        try
        {
            if (Definition.ScheduledSend.SendImmediately)
            {
                await ExecuteScheduledSendAsync(token);
                sent++;
            }
            // Reads the period once here, so later schedule saves do not change it.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(Math.Max(100, Definition.ScheduledSend.IntervalMs)));
            while (await timer.WaitForNextTickAsync(token))
            {
                if (Definition.ScheduledSend.RepeatCount > 0 && sent >= Definition.ScheduledSend.RepeatCount)
                {
                    break;
                }
                try
                {
                    await ExecuteScheduledSendAsync(token);
                    sent++;
                }
                catch (Exception ex) when (Definition.ScheduledSend.ContinueOnError)
                {
                    EmitMessage(new RuntimeMessage(Clock)
                    {
                        Payload = Encoding.UTF8.GetBytes(ex.Message),
                        Direction = "error",
                        Source = "AutoTimer",
                        Route = Definition.ScheduledSend.Route,
                        Metadata = { ["errorCode"] = "SCHEDULE_SEND_FAILED" }
                    });
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears the flag and raises a snapshot on every exit: repeat limit reached,
            // cancellation or an error.
            _timerRunning = false;
            NotifySnapshot();
        }
    }

    /// <summary>
    /// Builds the request once from the current schedule. RetryCount n allows up to n+1 attempts
    /// with no pause between them; the last failure, or a failure after cancellation, propagates.
    /// </summary>
    private async Task ExecuteScheduledSendAsync(CancellationToken token)
    {
        var cfg = Definition.ScheduledSend;
        var request = new SendMessageRequest
        {
            SessionId = Definition.Id,
            Route = cfg.Route,
            Payload = cfg.Payload,
            Format = cfg.Format,
            Qos = cfg.Qos,
            Retain = cfg.Retain,
            Source = "AutoTimer"
        };
        for (var attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                await SendAsync(request, token);
                return;
            }
            catch (Exception) when (attempt < cfg.RetryCount && !token.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Takes the source with Interlocked.Exchange, so concurrent stops cancel and dispose it once.
    /// It waits for the loop and ignores the loop's errors before disposing, and resets the flag
    /// even when no loop was running.
    /// </summary>
    protected async Task StopScheduleAsync()
    {
        var cts = Interlocked.Exchange(ref _scheduleCts, null);
        cts?.Cancel();
        if (_scheduleTask is not null)
        {
            try { await _scheduleTask; } catch (Exception) { }
        }
        cts?.Dispose();
        _scheduleTask = null;
        _timerRunning = false;
        NotifySnapshot();
    }

    /// <summary>
    /// Skips messages while the master flag is off, drops guard entries older than three seconds,
    /// and ignores a message whose key matches a reply sent recently. It then matches the decoded
    /// text against clones of the enabled rules and runs every matching rule concurrently, so one
    /// message can get several replies.
    /// </summary>
    private async Task TryAutoReplyAsync(byte[] payload, string route)
    {
        if (!Definition.AutoReply.Enabled) return;
        // For route "dev/1" and bytes 01 0A, the key is "dev/1:010A", the same form that
        // TryAutoReplyRuleAsync records for its replies.
        var key = route + ":" + Convert.ToHexString(payload);
        var now = Clock.GetTimestamp();
        foreach (var expired in _replyGuard.Where(x => Clock.GetElapsedTime(x.Value, now) > TimeSpan.FromSeconds(3)).ToList())
            _replyGuard.TryRemove(expired.Key, out _);
        if (_replyGuard.ContainsKey(key)) return;

        var text = DecodeText(payload);
        var rules = GetAutoReplyRules().Where(rule => rule.Enabled && Matches(rule, route, text)).ToList();
        if (rules.Count == 0) return;
        await Task.WhenAll(rules.Select(rule => TryAutoReplyRuleAsync(rule, payload, route)));
    }

    private async Task TryAutoReplyRuleAsync(AutoReplyDefinition rule, byte[] payload, string route)
    {
        try
        {
            var now = Clock.GetTimestamp();
            // Uses up quota before the delay, so a reply later dropped by the runnability check
            // still counts toward MaxPerMinute.
            if (!ConsumeQuota(rule, now)) return;
            // Captures the generation before the delay. The later check requires a connected
            // state, the same generation, the master flag on and a stored enabled rule equal in
            // every field, so reconnects and rule edits during the delay cancel the reply.
            var generation = Snapshot.ConnectionGeneration;
            // Waits without a token, so a disconnect does not shorten the delay; only the check
            // that follows stops the reply.
            if (rule.ResponseDelayMs > 0) await Task.Delay(rule.ResponseDelayMs);
            if (!IsRuleStillRunnable(rule, generation)) return;
            var replyRoute = rule.UseOriginalRoute ? route : rule.TargetRoute;
            var response = DecodePayload(rule.ResponsePayload, rule.ResponseFormat);
            // Records the guard before sending, so an echo that arrives while the send is in
            // progress is already suppressed.
            _replyGuard[replyRoute + ":" + Convert.ToHexString(response)] = Clock.GetTimestamp();
            // Passes the response text to SendAsync, which decodes it again, without a
            // cancellation token, marked with Source "AutoReply".
            await SendAsync(new SendMessageRequest { SessionId = Definition.Id, Route = replyRoute, Payload = rule.ResponsePayload, Format = rule.ResponseFormat, Source = "AutoReply" });
        }
        catch (Exception ex)
        {
            // Turns failures into "error" messages with the rule Id instead of throwing, because
            // nothing awaits this task to observe them.
            EmitMessage(new RuntimeMessage(Clock) { Payload = Encoding.UTF8.GetBytes(ex.Message), Direction = "error", Source = "AutoReply", Route = route, Metadata = { ["errorCode"] = "AUTO_REPLY_FAILED", ["ruleId"] = rule.Id } });
        }
    }

    /// <summary>
    /// Treats MaxPerMinute 0 or less as unlimited. With MaxPerMinute 2, replies at 0 s and 10 s
    /// pass and 30 s is refused; at 61 s the 0 s entry is older than a minute and is removed, so
    /// the reply passes.
    /// </summary>
    private bool ConsumeQuota(AutoReplyDefinition rule, long now)
    {
        if (rule.MaxPerMinute <= 0) return true;
        var window = _autoReplyWindows.GetOrAdd(rule.Id, _ => new Queue<long>());
        lock (window)
        {
            while (window.Count > 0 && Clock.GetElapsedTime(window.Peek(), now) > TimeSpan.FromMinutes(1)) window.Dequeue();
            if (window.Count >= rule.MaxPerMinute) return false;
            window.Enqueue(now);
            return true;
        }
    }

    /// <summary>
    /// Falls back to a case-insensitive payload substring for any unset or unknown MatchMode. "Any"
    /// ignores MatchValue, and "TopicContains" tests the route rather than the payload.
    /// </summary>
    private static bool Matches(AutoReplyDefinition rule, string route, string payload)
    {
        return rule.MatchMode switch
        {
            "Any" => true,
            "TopicContains" => route.Contains(rule.MatchValue, StringComparison.OrdinalIgnoreCase),
            "PayloadRegex" => MatchesRegex(rule.MatchValue, payload),
            _ => payload.Contains(rule.MatchValue, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Uses a default AutoReplyDefinition when "rule" is missing; route and payload are tested as
    /// given, without the Hex or UTF-8 decoding that real messages go through.
    /// </summary>
    private object TestAutoReply(JsonElement parameters)
    {
        var rule = parameters.TryGetProperty("rule", out var ruleElement)
            ? DRALALINJson.DeserializeStrict<AutoReplyDefinition>(ruleElement, "auto-reply test rule") ?? new AutoReplyDefinition()
            : new AutoReplyDefinition();
        var route = parameters.TryGetProperty("route", out var r) ? r.GetString() ?? string.Empty : string.Empty;
        var payload = parameters.TryGetProperty("payload", out var p) ? p.GetString() ?? string.Empty : string.Empty;
        AutoReplyRules.Validate(rule, Definition.Protocol);
        return new { matched = Matches(rule, route, payload) };
    }

    private IReadOnlyList<AutoReplyDefinition> GetAutoReplyRules()
    {
        // Returns clones, so reply tasks and callers never see later edits; IsRuleStillRunnable
        // compares them against the stored rules.
        lock (_autoReplyGate) return AutoReplyRules.Effective(Definition).Select(CloneRule).ToList();
    }

    /// <summary>
    /// Reads Snapshot twice, and each read takes _stateGate separately.
    /// </summary>
    private bool IsRuleStillRunnable(AutoReplyDefinition expected, long generation)
    {
        lock (_autoReplyGate)
        {
            return Definition.AutoReply.Enabled && Snapshot.State == "connected" && Snapshot.ConnectionGeneration == generation &&
                   AutoReplyRules.Effective(Definition).Any(rule => rule.Enabled && SameRule(rule, expected));
        }
    }

    private static bool SameRule(AutoReplyDefinition left, AutoReplyDefinition right)
    {
        // Compares the same eleven fields that CloneRule copies.
        return left.Id == right.Id && left.Name == right.Name && left.Enabled == right.Enabled &&
               left.MatchMode == right.MatchMode && left.MatchValue == right.MatchValue &&
               left.ResponsePayload == right.ResponsePayload && left.ResponseFormat == right.ResponseFormat &&
               left.ResponseDelayMs == right.ResponseDelayMs && left.UseOriginalRoute == right.UseOriginalRoute &&
               left.TargetRoute == right.TargetRoute && left.MaxPerMinute == right.MaxPerMinute;
    }

    private bool HasConfiguredLegacyReply()
        => !string.IsNullOrWhiteSpace(Definition.AutoReply.MatchValue) || !string.IsNullOrWhiteSpace(Definition.AutoReply.ResponsePayload);

    /// <summary>
    /// Tests whether any effective rule with a different Id is enabled; the activation checks use
    /// it to know whether other rules keep auto-reply active.
    /// </summary>
    private bool HasEnabledRuleOtherThan(string id) => AutoReplyRules.Effective(Definition).Any(rule => rule.Enabled && rule.Id != id);

    /// <summary>
    /// Rejects only the combination of a configured JsonDevice, master flag on and some rule
    /// enabled; if any one of the three is off, the check passes.
    /// </summary>
    private void EnsureAutoReplyActivationAllowed(bool masterEnabled, bool anyRuleEnabled)
    {
        if (Definition.JsonDevice is not null && masterEnabled && anyRuleEnabled)
            throw new EngineException("JSON_DEVICE_AUTO_REPLY_CONFLICT", "JsonDevice 与启用的自动回复不能同时使用");
    }

    /// <summary>
    /// Treats an invalid pattern or a match that runs past 250 ms as no match rather than an error.
    /// </summary>
    private static bool MatchesRegex(string pattern, string payload)
    {
        try
        {
            return Regex.IsMatch(payload, pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    private static string RequiredRuleId(JsonElement parameters)
    {
        // Requires "ruleId" to be a non-blank JSON string; JsonElement.GetString throws
        // InvalidOperationException for other value kinds such as numbers.
        if (!parameters.TryGetProperty("ruleId", out var element) || string.IsNullOrWhiteSpace(element.GetString()))
            throw new EngineException("AUTO_REPLY_RULE_ID_REQUIRED", "缺少回复规则 ID");
        return element.GetString()!;
    }

    /// <summary>
    /// Copies each field, and a new AutoReplyDefinition field must be added here and in SameRule or
    /// stored rules will lose it.
    /// </summary>
    private static AutoReplyDefinition CloneRule(AutoReplyDefinition rule) => new()
    {
        Id = rule.Id,
        Name = rule.Name,
        Enabled = rule.Enabled,
        MatchMode = rule.MatchMode,
        MatchValue = rule.MatchValue,
        ResponsePayload = rule.ResponsePayload,
        ResponseFormat = rule.ResponseFormat,
        ResponseDelayMs = rule.ResponseDelayMs,
        UseOriginalRoute = rule.UseOriginalRoute,
        TargetRoute = rule.TargetRoute,
        MaxPerMinute = rule.MaxPerMinute
    };

    protected static T? Deserialize<T>(JsonElement element)
    {
        // Returns default for an absent or null element, letting callers fall back to the current
        // settings.
        return element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? default
            : JsonSerializer.Deserialize<T>(element, DRALALINJson.Options);
    }

    public virtual async ValueTask DisposeAsync()
    {
        // Stops the schedule first, so no timer send runs while the session disconnects.
        await StopScheduleAsync();
        await DisconnectAsync();
    }

    public abstract Task ConnectAsync(CancellationToken token = default);
    public abstract Task DisconnectAsync(CancellationToken token = default);
}
